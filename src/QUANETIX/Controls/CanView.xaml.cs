/*
 * Settings page for the CAN node number and bit rate. LoadConfig clones the given configuration,
 * sets the matching radio button and list entry, then starts the tracker. After that, each radio
 * or list change writes straight into the clone, and GetConfig returns that same clone.
 */
using Microsoft.Win32;
using QUANETIX.Objects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Логика взаимодействия для CanView.xaml
    /// </summary>

    public partial class CanView : UserControl, IConfigControl
    {
        /// <summary>
        /// Null until the first LoadConfig, so both handlers skip their writes before then.
        /// </summary>
        PRM9Config config;
        IConfigTracker cfgTracker;
        public CanView(IConfigTracker cfgTracker)
        {
            InitializeComponent();
            this.cfgTracker = cfgTracker;

            // The items are boxed ints, so LoadConfig and the selection handler compare and parse
            // their string forms.
            for( int i = 1; i <= 127; i++)
            {
                nodeId.Items.Add(i);
            }
        }

        public PRM9Config GetConfig()
        {
            return config;
        }

    

        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            config = cfg.clone();
            // The button name is built from the rate: 250 gives "baudrate250". A rate with no such
            // button leaves the radios unchanged. Checking a button raises baudrate_Checked, which
            // writes the same value back into the clone.
            string name = $"baudrate{config.CanBaudRate}";

            if (FindName(name) is RadioButton radio) radio.IsChecked = true;

            string nodeId = config.CanId.ToString();

            // A CanId outside 1–127 matches no item and leaves the previous selection in place.
            for( int i = 0; i < this.nodeId.Items.Count; i++)
            {
                if(this.nodeId.Items[i].ToString() == nodeId)
                {
                    this.nodeId.SelectedIndex = i;
                    break;
                }
            }
               
            cfgTracker.CfgTrackerStart(this);
        }

        private void baudrate_Checked(object sender, RoutedEventArgs e)
        {
            object? value = (sender as RadioButton)?.Tag;
            if (value != null)
            {
                // Tags are the rate strings set on each radio button. Checked fires only for the
                // button being turned on.
                if (config != null) config.CanBaudRate = uint.Parse(value.ToString() ?? "125");
            }
        }

        private void nodeId_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string? nodeId = this.nodeId.SelectedItem.ToString();
            // Items run from 1 to 127, so any selected item fits in a byte.
            if (config != null) config.CanId = byte.Parse(nodeId ?? "1");
        }
    }
}
