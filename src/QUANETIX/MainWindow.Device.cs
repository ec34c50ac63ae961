/*
 * The device side of the main window. Connecting opens the chosen serial port, identifies the
 * device, logs in and reads the configuration and the service calibration; the flow chart is then
 * the start page. The window is the views' IConfigTracker: the view that edits the configuration
 * registers itself, and its edited configuration is taken back before a write, a save, a print or
 * a change of view. It is also their IIoReportNotification: while anyone subscribes, one loop
 * polls the I/O report and hands it on, on the UI thread; dialogs that talk to the device
 * themselves run with that loop paused.
 */
using CML;
using Microsoft.Win32;
using PRM9_mobile.Objects;
using QUANETIX.Controls;
using QUANETIX.Dialogs;
using QUANETIX.Objects;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using UtilsLib;

namespace QUANETIX
{
    public partial class MainWindow : IConfigTracker, IIoReportNotification
    {
        /// <summary>
        /// The I/O report is never polled faster than this, whatever period a view asks for.
        /// </summary>
        const int MIN_IO_PERIOD = 50;

        /// <summary>
        /// Open serial port of the current connection, or null; disconnect closes and clears it.
        /// </summary>
        SerialPort? port;
        /// <summary>
        /// Non-null exactly while connected, since the connected property only tests this field;
        /// set after the port opens and cleared in disconnect, while the menu handlers below use it
        /// with ! and assume a connection.
        /// </summary>
        PRM9Protocol? protocol;
        /// <summary>
        /// One token source per connection: cancelling it ends ioLoop and the pending commands, and
        /// connect replaces it with a new one.
        /// </summary>
        CancellationTokenSource? cancel;
        /// <summary>
        /// Reply to the info command; it supplies the serial number for save and print and the
        /// ability bits for the flow chart, and is null when disconnected, so those fall back to
        /// placeholders.
        /// </summary>
        CmdInfo? info;
        /// <summary>
        /// The password of the login, handed on to the firmware update.
        /// </summary>
        string password = "";

        /// <summary>
        /// Null until a device read or a file open succeeds, and while null no view is built and
        /// the view, save and print items stay disabled; it outlives disconnect, so the table view
        /// can still show it offline.
        /// </summary>
        PRM9Config? config;
        /// <summary>
        /// Replaced only by readDevice or by a serial number write the device accepted.
        /// </summary>
        PRM9ServiceCalib serviceCalib = new PRM9ServiceCalib();
        /// <summary>
        /// View registered through CfgTrackerStart, from which takeConfig pulls edits; cleared
        /// whenever config is replaced wholesale, so the old view's copy cannot overwrite the new
        /// one.
        /// </summary>
        IConfigControl? trackedControl;
        /// <summary>
        /// Set only when the flow chart view is built, so takeConfig can refresh its button states.
        /// </summary>
        ServiceControl? flowChart;
        /// <summary>
        /// Name of the view last shown; rebuilt after reads and config changes.
        /// </summary>
        string currentView = "";

        /// <summary>
        /// ioLoop iterates a copy of this list, so a subscriber may unsubscribe while being
        /// notified.
        /// </summary>
        List<IIoReportNotification.IoNotifyDelegate> ioSubscribers = new();
        /// <summary>
        /// One period shared by all subscribers: the last IoSetNotifyPeriod call wins, for example
        /// A asking 200 and then B asking 20 leaves 50.
        /// </summary>
        int ioPeriod = 1000;
        /// <summary>
        /// Above 0 while a dialog uses the protocol itself.
        /// </summary>
        int ioPaused = 0;
        /// <summary>
        /// Last generator parameters given to SetGenerator, kept and returned even when nothing was
        /// sent.
        /// </summary>
        GeneratorParams generator = new GeneratorParams();

        bool connected => protocol != null;

        #region connection

        /// <summary>
        /// Rebuilds the port list each time the menu opens, so newly attached ports show up.
        /// </summary>
        private void portMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened is a routed event and can arrive from a child item; only the port
            // menu's own opening rebuilds the list.
            if (e.OriginalSource != portMenu)
            {
                return;
            }
            portMenu.Items.Clear();
            foreach (string name in SerialPort.GetPortNames())
            {
                // The check mark shows the port of the live connection.
                var item = new MenuItem { Header = name, IsChecked = connected && port?.PortName == name };
                item.Click += async (s, a) => await connect(name);
                portMenu.Items.Add(item);
            }
            portMenu.Items.Add(new Separator());
            // Disconnect is offered only while connected.
            var disconnectItem = new MenuItem { Header = App.ResString("Disconnect"), IsEnabled = connected };
            disconnectItem.Click += (s, a) => disconnect();
            portMenu.Items.Add(disconnectItem);
        }

        /// <summary>
        /// Drops any previous connection, opens the port, identifies the device, logs in and reads
        /// it, and only then starts I/O polling and shows the flow chart; any failed step ends in
        /// disconnect.
        /// </summary>
        async Task connect(string portName)
        {
            // Choosing a port, even the same one again, always starts from a clean disconnect.
            disconnect();
            cancel = new CancellationTokenSource();
            port = new SerialPort(portName, 115200);
            // Shown modeless so the awaits below keep running; it gets this connection's token
            // source and port.
            var dlg = new ConnectDialog(cancel, port) { Owner = this };
            dlg.Show();
            try
            {
                port.Open();
                protocol = new PRM9Protocol(port);
                // A null reply means the device did not answer, which is reported and ends the
                // attempt.
                info = await protocol.CmdInfoCommand(CmdInfo.Default(), cancel.Token);
                if (info == null)
                {
                    dlg.Close();
                    MsgBox.ShowError(this, App.ResString("FW_TheDeviceIsNotResponding"));
                    disconnect();
                    return;
                }
                // Set before readDevice parses the configuration.
                App.ConfigVersion = info.ConfigVersion;

                // Login is modal; it returns the level by ref and the password by out, the
                // password being kept for the firmware update.
                await dlg.HideAnimation();
                var level = CmdAuthResp.CmdAuthResult.NoAuthorized;
                if (!LoginDialog.ShowLoginDialog(this, protocol, info.SerialNumber, ref level, out password, cancel.Token))
                {
                    dlg.Close();
                    disconnect();
                    return;
                }
                // The level decides which menu items are enabled and which flow chart variant is
                // built.
                App.UILevel = level;
                await dlg.ShowAnimation();

                bool ok = await readDevice();
                dlg.Close();
                if (!ok)
                {
                    disconnect();
                    return;
                }
                // Not awaited; the loop runs bound to this connection's token until the next
                // disconnect cancels it.
                ioLoop(cancel.Token);
                showView("FlowChart");
            }
            catch (Exception ex)
            {
                // Any exception, such as a port that cannot be opened, is only logged and drops
                // the connection.
                AppLog.Write(ex);
                dlg.Close();
                disconnect();
            }
            // Reached after the exception path too; the early returns rely on disconnect's own
            // updateMenu.
            updateMenu();
        }

        /// <summary>
        /// Runs also when nothing is connected, as each step handles the null fields.
        /// </summary>
        void disconnect()
        {
            cancel?.Cancel();
            try
            {
                // A failing close is only logged, so the fields below are still cleared.
                port?.Close();
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
            port = null;
            protocol = null;
            info = null;
            App.UILevel = CmdAuthResp.CmdAuthResult.NoAuthorized;
            // Keeps an existing configuration visible in the table view; with none, the content is
            // emptied.
            showView(config != null ? "TableView" : "");
            updateMenu();
        }

        /// <summary>
        /// Reads the configuration (page 0) and the service calibration (page 0x81), as the service
        /// calibration does; a calibration that cannot be read is replaced by a new one.
        /// </summary>
        async Task<bool> readDevice()
        {
            // The configuration must parse as OK; otherwise an error is shown, false returned and
            // no field changed.
            var response = await protocol!.CmdReadCfg(CmdCfg.PAGE_CONFIG, cancel!.Token);
            var cfg = new PRM9Config();
            if (response?.Data == null || cfg.readConfig(new ByteBuffer(response.Data)) != PRM9Config.ReadConfigResult.OK)
            {
                MsgBox.ShowError(this, App.ResString("CommunicationError"));
                return false;
            }
            // A service calibration that fails to read or parse is no error: a new one takes its
            // place.
            var calib = new PRM9ServiceCalib();
            response = await protocol.CmdReadCfg(CmdCfg.PAGE_SERVICE_CALIB, cancel.Token);
            if (response?.Data == null || !calib.ReadBinary(new ByteBuffer(response.Data)))
            {
                calib = new PRM9ServiceCalib();
            }
            // Fields are swapped only after both reads, and clearing the tracked view makes the
            // caller's showView keep this fresh configuration instead of pulling the old view's
            // copy.
            trackedControl = null;
            config = cfg;
            serviceCalib = calib;
            return true;
        }

        /// <summary>
        /// Writes the configuration to page 0; a Result of 0 is success.
        /// </summary>
        async Task<bool> writeConfig()
        {
            // Edits of the shown view are taken first so they are what gets written.
            takeConfig();
            ByteBuffer buffer = new ByteBuffer(512);
            config!.writeConfig(buffer, -1);
            // A null reply counts as failure just like a nonzero Result.
            bool ok = (await protocol!.CmdWriteCfg(new CmdCfg(protocol.AuthToken, CmdCfg.PAGE_CONFIG, buffer.ToArray()), cancel!.Token))?.Result == 0;
            if (!ok)
            {
                MsgBox.ShowError(this, App.ResString("CommunicationError"));
            }
            return ok;
        }

        /// <summary>
        /// Runs a dialog that talks to the device itself, with the I/O polling paused.
        /// </summary>
        bool? showDeviceDialog(Window dialog)
        {
            // A counter rather than a flag, so nested device dialogs keep polling paused; the
            // finally restores it even if ShowDialog throws.
            ioPaused++;
            try
            {
                dialog.Owner = this;
                return dialog.ShowDialog();
            }
            finally
            {
                ioPaused--;
            }
        }

        void updateMenu()
        {
            // Every device menu item follows the connection, and the lines below narrow some of
            // them by login level.
            foreach (MenuItem item in deviceMenu.Items.OfType<MenuItem>())
            {
                item.IsEnabled = connected;
            }
            enabledFunctionsItem.IsEnabled = connected && App.UILevel >= CmdAuthResp.CmdAuthResult.Technician;
            serviceCalibItem.IsEnabled = connected && App.UILevel >= CmdAuthResp.CmdAuthResult.Service;
            inputCalibItem.IsEnabled = connected && App.UILevel >= CmdAuthResp.CmdAuthResult.Service;
            // Service means above Technician; view items tagged "service" need it, so a Technician
            // sees them disabled.
            bool service = App.UILevel > CmdAuthResp.CmdAuthResult.Technician;
            foreach (MenuItem item in viewMenu.Items.OfType<MenuItem>())
            {
                // Without a configuration every view item is disabled.
                item.IsEnabled = config != null && (service || !"service".Equals(item.Tag));
            }
            saveItem.IsEnabled = config != null;
            printItem.IsEnabled = config != null;
        }

        #endregion

        #region menu

        /// <summary>
        /// On a failed read the old configuration and view stay untouched.
        /// </summary>
        private async void ReadConfig_Click(object sender, RoutedEventArgs e)
        {
            if (await readDevice())
            {
                showView(currentView);
            }
        }

        private async void WriteConfig_Click(object sender, RoutedEventArgs e)
        {
            await writeConfig();
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            await protocol!.CmdReset(cancel!.Token);
        }

        /// <summary>
        /// After restoring the defaults on the device, the configuration is read back so the window
        /// matches it.
        /// </summary>
        private async void DefaultConfig_Click(object sender, RoutedEventArgs e)
        {
            await protocol!.CmdSetDefaultConfig(cancel!.Token);
            if (await readDevice())
            {
                showView(currentView);
            }
        }

        private async void SerialNumber_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current service calibration; a null Result means it was
            // cancelled.
            var dlg = new SetSnDialog(serviceCalib) { Owner = this };
            dlg.ShowDialog();
            if (dlg.Result != null)
            {
                ByteBuffer buffer = new ByteBuffer(512);
                dlg.Result.WriteBinary(buffer);
                // The local copy is adopted only once the device reports Result 0.
                if ((await protocol!.CmdWriteCfg(new CmdCfg(protocol.AuthToken, CmdCfg.PAGE_SERVICE_CALIB, buffer.ToArray()), cancel!.Token))?.Result == 0)
                {
                    serviceCalib = dlg.Result;
                }
                else
                {
                    MsgBox.ShowError(this, App.ResString("CommunicationError"));
                }
            }
        }

        private async void EnabledFunctions_Click(object sender, RoutedEventArgs e)
        {
            // Edits are taken so the dialog starts from the current EnabledUser.
            takeConfig();
            var dlg = new EnableDialog(config!.EnabledUser) { Owner = this };
            // Cancel leaves EnabledFunctions as the constructor's init left it.
            uint given = dlg.EnabledFunctions;
            dlg.ShowDialog();
            // The value captured before the dialog tells whether anything changed; an unchanged
            // value writes nothing.
            if (dlg.EnabledFunctions != given)
            {
                config.EnabledUser = dlg.EnabledFunctions;
                config.SetFlagsFromEnabledFunctions(false);
                await writeConfig();
                // The current view is rebuilt from the changed configuration.
                showView(currentView);
            }
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ChangePasswordDialog() { Owner = this };
            dlg.ShowDialog();
            if (dlg.Result != null)
            {
                takeConfig();
                // writeConfig takes the view's configuration again, but takeConfig keeps the user
                // password, so this one survives.
                config!.UserPassword = dlg.Result;
                await writeConfig();
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Json documents (.json)|*.json|Binary documents (.bin)|*.bin" };
            if (dlg.ShowDialog() == true)
            {
                // FilterIndex counts from 1, and the first filter is JSON.
                var loaded = loadFile(this, dlg.FileName, dlg.FilterIndex == 1 ? LoadFileFormat.Json : LoadFileFormat.Binary);
                if (loaded != null)
                {
                    // Clearing the tracked view keeps the old view's edits from overwriting the
                    // loaded file in showView.
                    trackedControl = null;
                    // The loaded configuration takes the password of the one it replaces, or an
                    // empty one.
                    loaded.UserPassword = config?.UserPassword ?? "";
                    config = loaded;
                    // Offline the table view is shown; connected, the current view is rebuilt.
                    showView(connected ? currentView : "TableView");
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            takeConfig();
            var dlg = new SaveFileDialog
            {
                DefaultExt = ".json",
                Filter = "Json documents (.json)|*.json|Binary documents (.bin)|*.bin"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The format follows the file's extension, not the chosen filter, and the
                    // comparison is case-sensitive, so anything but ".bin" is written as JSON.
                    if (Path.GetExtension(dlg.FileName) == ".bin")
                    {
                        ByteBuffer buffer = new ByteBuffer();
                        config!.writeConfig(buffer, -1);
                        File.WriteAllBytes(dlg.FileName, buffer.ToArray());
                    }
                    else
                    {
                        // JSON also carries the service calibration and the serial number, with a
                        // fixed placeholder when not connected.
                        File.WriteAllText(dlg.FileName, ExtendedConfigJson(config!, serviceCalib, info?.SerialNumber ?? "?????????").ToString());
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write(ex);
                    // Write errors are logged and shown; the configuration itself is unchanged.
                    MsgBox.Show(this, string.Format(App.ResString("File_P0_CannotBeWritten"), Path.GetFileName(dlg.FileName)),
                                App.ResString("ERROR_TITLE"), MsgBox.MsgBoxStyle.OK, MsgBox.MsgBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The firmware update gets the login password so it can authenticate on its own.
        /// </summary>
        private void UpdateFirmware_Click(object sender, RoutedEventArgs e)
        {
            // A blank password logged in as "~~user~~" (LoginDialog.doLogin).
            showDeviceDialog(new UpdateWindow(protocol!, string.IsNullOrWhiteSpace(password) ? "~~user~~" : password));
            // The device restarts after an update.
            disconnect();
        }

        /// <summary>
        /// Runs with I/O polling paused, since the dialog sends its own commands.
        /// </summary>
        private void DownloadLog_Click(object sender, RoutedEventArgs e)
        {
            showDeviceDialog(new LogDownloadDialog(protocol!));
        }

        /// <summary>
        /// After a service calibration that reports success, the device is read again and the view
        /// rebuilt.
        /// </summary>
        private async void ServiceCalib_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ServiceCalibDialog(protocol!);
            showDeviceDialog(dlg);
            if (dlg.Result && await readDevice())
            {
                showView(currentView);
            }
        }

        /// <summary>
        /// Calibration mode is entered and left by the dialog itself, with polling paused the whole
        /// time.
        /// </summary>
        private void InputCalib_Click(object sender, RoutedEventArgs e)
        {
            showDeviceDialog(new CalibDialog(protocol!));
        }

        /// <summary>
        /// Prints the configuration as the table view shows it: name, value and unit of each
        /// visible value.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Edits are taken so the printout shows the current values.
            takeConfig();
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            var dims = new PageDimensions(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight, new Thickness(50), 30, 30);
            var rows = new TableRowGroup();
            // Only values whose IsVisible accepts a null argument are printed, one table row each.
            foreach (ValueAccessor accessor in ValueInfoAttribute.GetAccessors(config!, a => a.IsVisible(null)).Values)
            {
                var row = new System.Windows.Documents.TableRow();
                row.Cells.Add(new TableCell(new Paragraph(new Run(accessor.ReadableName))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(accessor.GetString(null, false)))));
                row.Cells.Add(new TableCell(new Paragraph(new Run(accessor.unit(null)))));
                rows.Rows.Add(row);
            }
            var table = new Table();
            table.RowGroups.Add(rows);
            var doc = new FlowDocument(table)
            {
                PagePadding = dims.pageContentMargin,
                FontFamily = Print.Font,
                PageWidth = dims.pageWidth,
                PageHeight = dims.pageHeight,
                ColumnWidth = dims.pageWidth,
            };
            // The paginator also gets the current time and the serial number, which is empty when
            // not connected.
            dlg.PrintDocument(new DocumentPaginatorWrapper(((IDocumentPaginatorSource)doc).DocumentPaginator, dims, DateTime.Now, info?.SerialNumber ?? ""),
                              App.ResString("SPRM9Report"));
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            showView((string)((MenuItem)sender).CommandParameter);
        }

        #endregion

        #region views

        /// <summary>
        /// Shows the view of that name, created anew: a view cannot be shown again once unloaded.
        /// The edited configuration of the view shown so far is taken first.
        /// </summary>
        void showView(string name)
        {
            // Must run before trackedControl is cleared, or the shown view's edits would be lost.
            takeConfig();
            trackedControl = null;
            // Only the flow chart branch sets this again, so other views never get button
            // refreshes.
            flowChart = null;
            currentView = name;
            UIElement? view = null;
            // Without a configuration the content is emptied whatever name was asked.
            if (config != null)
            {
                // An unknown name, including the empty one disconnect uses, gives no view and
                // empty content.
                view = name switch
                {
                    "FlowChart" => flowChart = createFlowChart(),
                    "TableView" => new TableView(this, this, connected),
                    "GraphView" => new GraphView(this, ""),
                    "AnalogInputView" => new AnalogInputView(this),
                    "CanView" => new CanView(this),
                    "OuputView" => new OuputView(this),
                    "RampView" => new RampView(this),
                    "GainUser" => new GainView(this, GainView.Channel.User),
                    "GainService" => new GainView(this, GainView.Channel.Service),
                    "GainSensor" => new GainView(this, GainView.Channel.Sensor),
                    "LinearizationUser" => new LinearizationView(this, LinearizationView.Channel.User),
                    "LinearizationService" => new LinearizationView(this, LinearizationView.Channel.Service),
                    "LinearizationSensor" => new LinearizationView(this, LinearizationView.Channel.Sensor),
                    "PIDCoils" => new PIDView(this, PIDView.Channel.Coils),
                    "PIDSensor" => new PIDView(this, PIDView.Channel.Sensor),
                    "DitherCoilA" => new DitherView(this, DitherView.DitherCoil.CoilA),
                    "DitherCoilB" => new DitherView(this, DitherView.DitherCoil.CoilB),
                    _ => null,
                };
            }
            content.Content = view;
            // Views that edit the configuration get it and the service calibration after being
            // placed; they register themselves through CfgTrackerStart.
            if (view is IConfigControl control)
            {
                control.LoadConfig(config!, serviceCalib);
            }
            updateMenu();
        }

        ServiceControl createFlowChart()
        {
            // Bit 0 of the base abilities, the only ability word the code reads, tells a CAN device.
            bool can = info != null && (info.BaseAbility & 1) != 0;
            // Service variants above Technician, CAN variants by ability bit 0, giving four
            // combinations.
            ServiceControl flow = App.UILevel > CmdAuthResp.CmdAuthResult.Technician
                ? (can ? new ServiceCanFlowControl() : new ServiceFlowControl())
                : (can ? new UserCanFlowControl() : new UserFlowControl());
            // Clicks in the flow chart open views through showView.
            flow.Command = new ViewCommand(this);
            // The buttons register in their own Loaded, which runs after the flow chart's.
            flow.Loaded += (s, e) => Dispatcher.BeginInvoke(() => flow.FlowCharButtonState.SetEnabled(config!));
            return flow;
        }

        /// <summary>
        /// Takes the edited configuration of the tracked view. GetConfig works on a clone, which
        /// drops the user password, so the password is kept.
        /// </summary>
        void takeConfig()
        {
            // With no tracked view or no configuration nothing changes.
            if (trackedControl != null && config != null)
            {
                string userPassword = config.UserPassword;
                config = trackedControl.GetConfig();
                config.UserPassword = userPassword;
                // Flow chart buttons follow the newly taken configuration.
                flowChart?.FlowCharButtonState.SetEnabled(config);
            }
        }

        /// <summary>
        /// Replaces any earlier tracked view without taking its edits.
        /// </summary>
        public void CfgTrackerStart(IConfigControl control)
        {
            trackedControl = control;
        }

        /// <summary>
        /// Takes the edits but leaves the view tracked, so later takeConfig calls still pull from
        /// it until showView or a read clears it.
        /// </summary>
        public void CfgTrackerStop()
        {
            takeConfig();
        }

        /// <summary>
        /// The flow chart's command: its parameter names the view to open.
        /// </summary>
        class ViewCommand : ICommand
        {
            MainWindow window;

            public ViewCommand(MainWindow window)
            {
                this.window = window;
            }

            /// <summary>
            /// Never raised, as CanExecute is always true, so handlers are simply ignored.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter)
            {
                // A null or non-string parameter shows the empty view.
                window.showView(parameter as string ?? "");
            }
        }

        #endregion

        #region I/O reports

        /// <summary>
        /// Polls the I/O report every period while anyone subscribes and no dialog has paused it;
        /// ends with the connection.
        /// </summary>
        async void ioLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A skipped tick, because of a pause, no subscribers or no protocol, still
                    // waits a full period.
                    if (ioPaused == 0 && ioSubscribers.Count > 0 && protocol != null)
                    {
                        var io = await protocol.CmdIoReportCommand(0, token);
                        if (io != null)
                        {
                            // Subscribers run on the UI thread, since the loop starts there and
                            // each await resumes there.
                            foreach (var subscriber in ioSubscribers.ToArray())
                            {
                                subscriber(io);
                            }
                        }
                    }
                    // The period is read on every tick, so a change applies from the next wait.
                    await Task.Delay(ioPeriod, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error ends polling until the next connection starts a new loop.
                AppLog.Write(ex);
            }
        }

        /// <summary>
        /// Adding a subscriber also sets the shared period, 100 ms unless given; a delegate added
        /// twice is notified twice.
        /// </summary>
        public void IoStartNotify(IIoReportNotification.IoNotifyDelegate ioNotify, int period = 100)
        {
            ioSubscribers.Add(ioNotify);
            IoSetNotifyPeriod(period);
        }

        public void IoSetNotifyPeriod(int period)
        {
            // Clamped from below, so a request of 20 ms polls every 50 ms.
            ioPeriod = Math.Max(period, MIN_IO_PERIOD);
        }

        public void IoStopNotify(IIoReportNotification.IoNotifyDelegate ioNotify)
        {
            // Removing a subscriber leaves the period as it was.
            ioSubscribers.Remove(ioNotify);
        }

        /// <summary>
        /// The parameters are stored even when offline; send errors are only logged.
        /// </summary>
        public async void SetGenerator(GeneratorParams genParam)
        {
            generator = genParam;
            try
            {
                if (protocol != null)
                {
                    await protocol.CmdGenerator(genParam.Mode, genParam.Data, genParam.Offset, genParam.T1, genParam.T2, genParam.Input, cancel!.Token);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
        }

        public GeneratorParams GetGenerator()
        {
            return generator;
        }

        /// <summary>
        /// The new configuration keeps the current password and is written to the device when
        /// connected, otherwise only kept.
        /// </summary>
        public async void SetConfig(PRM9Config config)
        {
            string userPassword = this.config?.UserPassword ?? "";
            this.config = config;
            config.UserPassword = userPassword;
            try
            {
                if (connected)
                {
                    await writeConfig();
                }
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
        }

        #endregion
    }
}
