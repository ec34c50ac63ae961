/*
 * Shows the device configuration as a table that can be driven by keyboard or mouse, and opens a
 * per-value editor on Enter or on a short click. When connected, it also shows a live monitor of
 * input values and status flags. Rows come from ValueAccessor objects over a working PRM9Config.
 * After each edit the table is refreshed, and it is rebuilt when SingleCoilConfig changes. The
 * monitor is laid out once in initGrid, and each IO report updates its labels in the same order.
 * LoadConfig sets the config and DAC selection that GetConfig reads; Loaded starts IO
 * notifications and Unloaded stops them together with the config tracker.
 */
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.ObjectModel;
using CML;
using System.Collections.Specialized;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for TableView.xaml
    /// </summary>
    public partial class TableView : UserControl, IConfigControl
    {
        /// <summary>
        /// Receives this control in LoadConfig and is stopped on unload.
        /// </summary>
        IConfigTracker cfgTracker;

        /// <summary>
        /// Working copy that the row editors change; LoadConfig replaces it with a clone of the
        /// caller's config, and GetConfig returns it.
        /// </summary>
        public PRM9Config config { get; set; } = new PRM9Config();

        /// <summary>
        /// Bound to the DataGrid; rows are refreshed by removing and reinserting them, because
        /// TableRow raises no change notifications.
        /// </summary>
        public ObservableCollection<TableRow> rows = new ObservableCollection<TableRow>();


        /// <summary>
        /// Monitor accessors, kept in the same order as labels; only initGrid sets this field, and
        /// initConfig uses its own local list.
        /// </summary>
        private OrderedDictionary accList = new OrderedDictionary();

        /// <summary>
        /// Value TextBlocks of the monitor grid; entry i shows the value of accList entry i.
        /// </summary>
        private List<TextBlock> labels = new List<TextBlock>();

        /// <summary>
        /// Flags of the last report, so the status list is rebuilt only when they change; null
        /// until the first report, which always builds it.
        /// </summary>
        private PRM9_mobile.Objects.CmdIoReportResp.FlagsEnum? lastFlags;

        /// <summary>
        /// SingleCoilConfig at the time the rows were built; if the current value differs,
        /// updateConfig rebuilds the rows.
        /// </summary>
        private bool sigleCoilConfig;

        private IIoReportNotification ioNotification;

        public TableView(IConfigTracker cfgTracker, QUANETIX.Objects.IIoReportNotification ioNotification, bool connected)
        {
            this.cfgTracker = cfgTracker;
            this.ioNotification = ioNotification;
            this.InitializeComponent();

            this.ioNotification = ioNotification;


            // Column widths: index sized to its header, description fills the remaining space,
            // value 200 px, unit 50 px, change mark 20 px.
            table.Columns[0].Width = new DataGridLength(1.0, DataGridLengthUnitType.SizeToHeader);
            table.Columns[1].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
            table.Columns[2].Width = new DataGridLength(200.0, DataGridLengthUnitType.Pixel);
            table.Columns[3].Width = new DataGridLength(50.0, DataGridLengthUnitType.Pixel);
            table.Columns[4].Width = new DataGridLength(20.0, DataGridLengthUnitType.Pixel);

            // dacConfig is a field initializer, so it is already filled when this loop runs; combo
            // item i corresponds to dacConfig[i].
            foreach (var d in dacConfig)
            {
                dacOutput.Items.Add(d.ToString());
            }


            table.ItemsSource = rows;

            initConfig();
            updateConfig();

            // Only a connected device gets the monitor grid; otherwise the whole top row is
            // collapsed.
            if (connected)
            {
                initGrid();
                Grid.SetColumnSpan(table, 2);
            }
            else
            {
                monitorGrid.Visibility = Visibility.Collapsed;
            }



            manualControl.GetGenerator(ioNotification);

        }

        /// <summary>
        /// Runs for each IO report. Each enum member that is set in Flags and overlaps the fixed
        /// mask gets a localized line, looked up by its enum name with that name as fallback. A
        /// zero-valued member never passes the mask test. If no line is shown, a single OK line
        /// appears. Every value label is then refreshed from the accessor at the same index.
        /// </summary>
        private void IoNotification_OnIoReport(CmdIoReportResp io)
        {
            if (lastFlags != io.Flags)
            {

                lastFlags = io.Flags;

                stateList.Children.Clear();

                int titleCnt = 0;
                var enumvals = Enum.GetValues(typeof(CmdIoReportResp.FlagsEnum));
                foreach (var enval in enumvals)
                {
                    if (io.Flags.HasFlag((CmdIoReportResp.FlagsEnum)enval) && ((ulong)enval & 0x00FFFFE90000000FUL) != 0)
                    {
                        var tb = new TextBlock() { Text = App.ResString($"{enval}", enval.ToString() ?? "") };
                        tb.FontSize = 10;
                        stateList.Children.Add(tb);
                        ++titleCnt;
                    }
                }
                if (titleCnt == 0)
                {
                    var tb = new TextBlock() { Text = App.ResString("OK") };
                    tb.FontSize = 10;
                    stateList.Children.Add(tb);
                }
            }
            // Relies on labels and accList having been filled together by initGrid; when not
            // connected, labels is empty and nothing is updated.
            for (int i = 0; i < labels.Count; ++i)
            {
                var accessor = accList[i] as ValueAccessor;
                labels[i].Text = accessor?.GetString(io, true);
            }
        }

        /// <summary>
        /// Builds the monitor as four auto-width columns, which hold two label/value pairs per row.
        /// Example with accessors A, B, C, where C is a section separator: A goes to row 0 columns
        /// 0-1 and B to columns 2-3. The row is then full, so C starts row 1 at column 0. If B were
        /// the separator instead, it would begin row 1 and leave A alone in row 0.
        /// </summary>
        private void initGrid()
        {
            ColumnDefinition colDef() => new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Auto) };

            // An empty report instance serves only to discover the accessors; initial texts are
            // read with a null object.
            CmdIoReportResp io = new CmdIoReportResp();
            inputsGrid.RowDefinitions.Clear();
            inputsGrid.ColumnDefinitions.Clear();
            labels.Clear();

            inputsGrid.ColumnDefinitions.Add(colDef());
            inputsGrid.ColumnDefinitions.Add(colDef());
            inputsGrid.ColumnDefinitions.Add(colDef());
            inputsGrid.ColumnDefinitions.Add(colDef());

            // Values flagged NOT_IN_VALUE_MONITOR are left out of the monitor.
            accList = ValueInfoAttribute.GetAccessors(io, accesor => !accesor.attribute.valueFlags.HasFlag(ValueInfoAttribute.ValueInfoFlags.NOT_IN_VALUE_MONITOR));

            RowDefinition rowDef() => new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Auto) };

            int col = 0;
            int row = 0;
            foreach (var v in accList.Values)
            {
                var accessor = v as ValueAccessor;

                // A separator forces a new row unless the current row is still empty.
                if (accessor.attribute.valueFlags.HasFlag(ValueInfoAttribute.ValueInfoFlags.SECTION_SEPARATOR) && col > 0)
                {
                    ++row;
                    col = 0;
                }
                // A row definition is added only when a new row is started.
                if (col == 0)
                {
                    inputsGrid.RowDefinitions.Add(rowDef());
                }

                var textblock = new TextBlock() { Text = accessor?.ReadableName + ":", Margin = new Thickness(5,0,5,2), HorizontalAlignment = HorizontalAlignment.Right };
                textblock.FontSize = 10;
                Grid.SetColumn(textblock, col + 0);
                Grid.SetRow(textblock, row);
                inputsGrid.Children.Add(textblock);

                // Kept in labels so IoNotification_OnIoReport can update it by index.
                var textblockValue = new TextBlock() { Text = accessor?.GetString(null, true), MinWidth=70, Margin = new Thickness(5, 0, 5, 2) };
                textblockValue.FontSize = 10;
                labels.Add(textblockValue);
                Grid.SetColumn(textblockValue, col + 1);
                Grid.SetRow(textblockValue, row);
                inputsGrid.Children.Add(textblockValue);

                col += 2;
                if (col >= 4)
                {
                    ++row;
                    col = 0;
                }
            }



        }

        /// <summary>
        /// Rebuilds all rows from the visible accessors of config, numbered from 1. Read-only rows
        /// get '-' in the change column and the others start blank, so '*' marks from earlier edits
        /// are cleared.
        /// </summary>
        private void initConfig()
        {
            int index = 1;

            sigleCoilConfig = config.SingleCoilConfig;

            var accList = ValueInfoAttribute.GetAccessors(config, accesor => accesor.IsVisible(null));

            rows.Clear();
            foreach (var d in accList.Values)
            {
                var acc = d as ValueAccessor;
                rows.Add(new TableRow(acc) { RowIndex = index++, Changed = acc.IsReadOnly(null) ? "-" : "" });
            };


        }

        /// <summary>
        /// Rebuilds the rows only when SingleCoilConfig changed since they were built, then
        /// refreshes every row.
        /// </summary>
        private void updateConfig()
        {
            if (sigleCoilConfig != config.SingleCoilConfig)
            {
                initConfig();
            }

            updateTable();
        }

        public void table_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void table_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {

        }

        /// <summary>
        /// Selects, focuses and scrolls to a row. The index is passed through Utils.Clamp with
        /// bounds 0 and Count - 1; if the result is negative, the method returns without touching
        /// the selection.
        /// </summary>
        private void setTableIndex(int index)
        {

            index = Utils.Clamp(index, 0, table.Items.Count - 1);
            if (index < 0) return;
            Application.Current.Dispatcher.Invoke(delegate ()
                {
                    table.Focus();
                    Keyboard.Focus(table);
                    table.SelectedIndex = index;
                    table.ScrollIntoView(table.SelectedItem);
                }
            );
        }

        /// <summary>
        /// Replaces the grid's own key navigation: handled keys move the selection through
        /// setTableIndex, Enter opens the editor and Tab jumps to the DAC combo box. Other keys
        /// fall through to the grid.
        /// </summary>
        private void table_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    {
                        e.Handled = true;
                        Application.Current.Dispatcher.Invoke(delegate ()
                        {
                            // The index is read before onClick, because the editor and the refresh
                            // change the selection; it is selected again afterwards.
                            var ix = table.SelectedIndex;
                            onClick(ix);
                            setTableIndex(ix);
                        });
                        return;
                    }

                case Key.Down:
                    {
                        e.Handled = true;
                        setTableIndex(table.SelectedIndex + 1);
                        return;
                    }

                case Key.Up:
                    {
                        e.Handled = true;
                        setTableIndex(table.SelectedIndex - 1);
                        return;
                    }

                case Key.Home:
                    {
                        e.Handled = true;
                        setTableIndex(0);
                        return;
                    }

                case Key.End:
                    {
                        e.Handled = true;
                        setTableIndex(table.Items.Count - 1);
                        return;
                    }

                // Page keys move the selection by ten rows.
                case Key.PageDown:
                    {
                        e.Handled = true;
                        setTableIndex(table.SelectedIndex + 10);
                        return;
                    }

                case Key.PageUp:
                    {
                        e.Handled = true;
                        setTableIndex(table.SelectedIndex - 10);
                        return;
                    }

                case Key.Tab:
                    {
                        e.Handled = true;
                        Application.Current.Dispatcher.Invoke(delegate ()
                        {
                            dacOutput.Focus();
                            Keyboard.Focus(dacOutput);
                        });
                        return;
                    }
            }

        }

        /// <summary>
        /// Every key-up is marked handled in the preview phase, so the grid never receives it.
        /// </summary>
        private void table_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Renumbers each row from 1, then removes and reinserts it at the same position so the
        /// grid reads Description, StrValue and Unit again.
        /// </summary>
        private void updateTable()
        {
            for (int i = 0; i < rows.Count; ++i)
            {
                TableRow row = rows[i];
                row.RowIndex = i + 1;
                rows.RemoveAt(i);
                rows.Insert(i, row);
            }
        }

        /// <summary>
        /// The same refresh as updateTable, for a single row.
        /// </summary>
        private void updateRow(int index)
        {
            TableRow row = rows[index];
            row.RowIndex = index + 1;
            rows.RemoveAt(index);
            rows.Insert(index, row);
        }

        /// <summary>
        /// Press position, pending flag and press time, recorded on left button down so the release
        /// can be recognized as a short click.
        /// </summary>
        private Point pt;

        private bool down;

        private DateTime time = DateTime.Now;


        private void table_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pt = e.GetPosition(sender as DataGrid);
            time = DateTime.Now;
            down = true;
        }

        /// <summary>
        /// A release counts as a click when it comes within 500 ms of the press and the pointer
        /// moved less than 20 units. Example: press at (100, 40), release at (110, 45) after 200
        /// ms; the distance is about 11.2, so the selected row is edited. Only releases within 500
        /// ms of a pending press clear down, are marked handled and release mouse capture.
        /// </summary>
        private void table_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var delta = DateTime.Now - time;
            AppLog.Write($"Delta {delta.TotalMilliseconds}");
            if (delta.TotalMilliseconds < 500 && down)
            {
                down = false;
                if ((e.GetPosition(sender as DataGrid) - pt).Length < 20.0)
                {
                    // The selection already follows the press, so SelectedIndex names the clicked
                    // row; -1 means no row is selected.
                    int index = (sender as DataGrid)?.SelectedIndex ?? -1;
                    if (index >= 0)
                    {
                        onClick(index);
                    }
                }
                e.Handled = true;

                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Opens the modal editor for a writable row and then refreshes that row. The '*' mark is
        /// set before the dialog opens, so it stays even if nothing changes. Afterwards
        /// updateConfig may rebuild all rows, which clears the marks. Exceptions from the editor or
        /// from indexing rows are logged and swallowed.
        /// </summary>
        private void onClick(int index)
        {
            try
            {
                TableRow row = rows[index];
                if (row.Accessor.IsReadOnly(null))
                {
                    return;
                }

                row.Changed = "*";

                var win = row.Accessor.CreateEditor(config);
                // Ties the dialog to the window that contains this control.
                win.Owner =  Window.GetWindow(this);
                win.ShowDialog();
                updateConfig();
                updateRow(index);
                setTableIndex(index);

            }
            catch (Exception e)
            {
                AppLog.Write(e, "onClick");
            }
        }

        /// <summary>
        /// Any text change in the lang box makes every row text be read again.
        /// </summary>
        private void lang_TextChanged(object sender, TextChangedEventArgs e)
        {
            updateTable();
        }

        /// <summary>
        /// One DAC test output choice: Mode is the value stored in the config, and Name is the key
        /// for its caption, looked up as DAC_$ plus Name with Name as fallback.
        /// </summary>
        private class DacOutput
        {

            public DacOutput(uint mode, string name)
            {
                Mode = mode;
                Name = name;
            }

            public uint Mode;

            public string Name;

            public override string ToString()
            {
                return App.ResString("DAC_$" + Name, Name);
            }
        };


        /// <summary>
        /// The order of this list defines the combo box items; LoadConfig and GetConfig map between
        /// list index and Mode.
        /// </summary>
        private DacOutput[] dacConfig = new DacOutput[]{
            new DacOutput(0, "0V"),
            new DacOutput(26, "5V"),

            new DacOutput(3, "ain_setp"),
            new DacOutput(4, "inv_setp"),
            new DacOutput(5, "thr_setp"),
            new DacOutput(6, "nolin_setp"),
            new DacOutput(7, "ramp_setp"),
            new DacOutput(8, "gain_setp"),
            new DacOutput(9, "off_setp"),

            new DacOutput(11, "add_pos"),
            new DacOutput(12, "reg_pos"),

            new DacOutput(13, "reg_out_a"),
            new DacOutput(14, "reg_out_b"),

            new DacOutput(15, "pwm_a"),
            new DacOutput(16, "pwm_b"),

            new DacOutput(19, "curr_a"),
            new DacOutput(20, "curr_b"),

            new DacOutput(21, "ain_sen"),
            new DacOutput(22, "inv_sen"),
            new DacOutput(23, "off_sen"),
            new DacOutput(24, "gain_sen"),
            new DacOutput(25, "nolin_sen"),
        };


        /// <summary>
        /// Works on a clone, so edits stay local until GetConfig is called. The DAC combo selects
        /// the entry whose Mode matches the config and falls back to the first entry when none
        /// matches. The tracker is started only after the config and the selection are in place.
        /// </summary>
        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            config = cfg.clone();
            initConfig();
            updateConfig();

            dacOutput.SelectedIndex = 0;
            for (int i = 0; i < dacConfig.Length; ++i)
            {
                if (dacConfig[i].Mode == cfg.Dac.DacOutput)
                {
                    dacOutput.SelectedIndex = i;
                    break;
                }
            }

            cfgTracker.CfgTrackerStart(this);

            Focusable = true;
            table.Focus();
            Keyboard.Focus(table);
        }

        /// <summary>
        /// Writes the selected DAC mode into the working config and returns that same instance.
        /// </summary>
        public PRM9Config GetConfig()
        {
            config.Dac.DacOutput = dacConfig[dacOutput.SelectedIndex].Mode;

            return config;
        }

        /// <summary>
        /// Invoke runs the async delegate, which returns at its first await. About one second
        /// later, IoStartNotify registers IoNotification_OnIoReport with 1000 as its second
        /// argument, unless the control was unloaded in the meantime.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            table.Focusable = true;
            table.Focus();
            Keyboard.Focus(table);

            Application.Current?.Dispatcher.Invoke(new Action(async delegate ()
                {
                    await Task.Delay(1000);

                    if (IsLoaded)
                        ioNotification.IoStartNotify(this.IoNotification_OnIoReport, 1000);
                }
            ));


        }

        /// <summary>
        /// Undoes Loaded and LoadConfig by stopping IO reports and the config tracker.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ioNotification.IoStopNotify(this.IoNotification_OnIoReport);
            cfgTracker.CfgTrackerStop();

        }

        /// <summary>
        /// Passes the setting of the sending ManualControl to the IO source through SetGenerator.
        /// </summary>
        private void ManualControl_ValueChanged(object sender, EventArgs e)
        {
            var v = sender as ManualControl;
            v?.SetGenerator(ioNotification);
        }
    }
}
