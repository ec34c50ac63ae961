/*
 * Shows one plotted channel as a row with an on/off tick box, a colour sample line and a drop-down
 * of measured values. The constructor fills the drop-down, plus a parallel list of accessors, from
 * the graphable values of the report type, with a blank entry at index 0. Picking an item or
 * calling SelectChanel keeps the drop-down and tick box in step, and both kinds of change are
 * passed on as events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System.Collections.Specialized;
using System.Security.Cryptography;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for GraphChannel.xaml
    /// </summary>
    public partial class GraphChanel : UserControl
    {
        /// <summary>
        /// A new colour goes through colorChanged, which repaints the sample line.
        /// </summary>
        public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(GraphChanel), new UIPropertyMetadata(Colors.Black, new PropertyChangedCallback(colorChanged)));
        public Color LineColor {
            get { return (Color)GetValue(LineColorProperty); }
            set { SetValue(LineColorProperty, value); } 
        }
        private static void colorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GraphChanel newLine)
            {
                newLine.line.Stroke = new SolidColorBrush((Color)e.NewValue);
            }
        }
        public event SelectionChangedEventHandler? SelectionChanged;
        /// <summary>
        /// Index 0 is the blank entry and -1 means nothing is selected, so both give null.
        /// </summary>
        public DoubleAccessor? SelectedAccessor => cbxMeasurePoints.SelectedIndex>0 ? accessors[cbxMeasurePoints.SelectedIndex]:null;
        /// <summary>
        /// Entry i belongs to drop-down item i, and entry 0 is null for the blank item.
        /// </summary>
        List<DoubleAccessor?> accessors = new();
        public bool ChanelIsEnabled
        {
            get => chanelEnabled.IsChecked ?? false;
            set=> chanelEnabled.IsChecked = value;
        }
        public event EventHandler<RoutedEventArgs> EnableChanged;
        public bool ChanelChangeIsEnabled
        {
            get=>cbxMeasurePoints.IsEnabled;
            set=>cbxMeasurePoints.IsEnabled = value; 
        }
        public GraphChanel()
        {
            InitializeComponent();
            try
            {
                // The blank item and its null accessor go in first, so the two lists stay aligned.
                // If anything throws, the error is logged and the lists keep whatever was already
                // added.
                OrderedDictionary dict = ValueInfoAttribute.GetAccessors(new CmdIoReportResp(),filter);
                cbxMeasurePoints.Items.Add("");
                accessors.Add(null);
                foreach (var fi in dict.Values!) 
                    if(fi is DoubleAccessor acc)
                    {
                        cbxMeasurePoints.Items.Add(acc.ReadableName);
                        accessors.Add(acc);
                    }
                
            }
            catch (Exception ex)
            {
                CML.AppLog.Write(ex);
            }

        }

        private bool filter(ValueAccessor accessor)
        {
            return !accessor.attribute.valueFlags.HasFlag(ValueInfoAttribute.ValueInfoFlags.NO_GRAPH);
        }
        public bool SelectChanel(string channelName)
        {
            for (int i = 0; i < cbxMeasurePoints.Items.Count;i++)
            {
                // The loop runs over the drop-down count but indexes accessors, so both lists must
                // have the same length.
                if (accessors[i]?.Name == channelName)
                {
                    cbxMeasurePoints.SelectedIndex = i;
                    chanelEnabled.IsChecked = true;
                    return true;
                }
            }

            // With no match, the channel is switched off and the drop-down selection is left
            // unchanged.
            chanelEnabled.IsChecked = false;
            return false;
        }
        private void channelEnabled_Checked(object sender, RoutedEventArgs e)
        {
            // This handler is wired to both Checked and Unchecked, so listeners read
            // ChanelIsEnabled to get the new state.
            EnableChanged?.Invoke(this, e);
        }
 
        private void cbxMeasurePoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selected = cbxMeasurePoints.SelectedIndex;
            // Clearing the selection to -1 re-enters this handler before the rest of this call
            // runs, so SelectionChanged is raised twice.
            if (selected == 0)
            {
                if (sender is ComboBox oldCombo)
                {
                    oldCombo.SelectedIndex = -1;
                }
            }
            // For 0 or -1 the search uses "---", which unticks the box unless an accessor has that
            // name. For a real item it finds the same index again and ticks the box.
            SelectChanel(selected<=0 ? "---": accessors[selected]?.Name ?? "");
            SelectionChanged?.Invoke(this,e);
        }
    }
}
