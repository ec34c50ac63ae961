/*
 * Edits the PID gains of one channel and hands the result back as a PRM9Config. LoadConfig clones
 * the incoming configuration and takes from that clone the coil A and B PID objects (Coils) or the
 * position PID object (Sensor). It fills the PIDControl panels with their values and the PIDConfig
 * limits, and applies the status bits that enable each gain and the on switch. GetConfig writes
 * the panel values back into those same objects and sets the matching use flag, then returns the
 * clone, so LoadConfig must run first. Before that, only the use flag of the fresh default config
 * can change.
 */
using QUANETIX.Objects;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Логика взаимодействия для PIDView.xaml
    /// </summary>
    public partial class PIDView : UserControl, IConfigControl
    {
        /// <summary>
        /// Coils uses two panels, one per coil; Sensor uses only the first panel, for the position
        /// controller.
        /// </summary>
        public enum Channel
        {
            Coils,
            Sensor
        }

        private Channel channel;
        private PRM9Config config = new PRM9Config();
        /// <summary>
        /// Set by LoadConfig from the clone held in config; pidCfgB stays null for Sensor, so
        /// GetConfig skips it.
        /// </summary>
        private PIDConfig pidCfgA;
        private PIDConfig pidCfgB;
        private IConfigTracker cfgTracker;

        public PIDView(IConfigTracker cfgTracker, Channel channel)
        {
            InitializeComponent();
            this.channel = channel;
            this.cfgTracker = cfgTracker;
        }

        public PRM9Config GetConfig()
        {
            if (pidCfgA != null)
            {
                // A gain whose panel is disabled keeps its loaded value; Kt has no enable bit and
                // is always written.
                if (pida.EnabledKp) pidCfgA.Kp = pida.KpSlider.Value;
                if (pida.EnabledKi) pidCfgA.Ki = pida.KiSlider.Value;
                if (pida.EnabledKd) pidCfgA.Kd = pida.KdSlider.Value;
                pidCfgA.Kt = pida.KtSlider.Value;
            }

            if (pidCfgB != null)
            {
                // With a single coil the second panel is hidden, so coil B takes every value from
                // the first panel.
                if (config.SingleCoilConfig)
                {
                    if (pida.EnabledKp) pidCfgB.Kp = pida.KpSlider.Value;
                    if (pida.EnabledKi) pidCfgB.Ki = pida.KiSlider.Value;
                    if (pida.EnabledKd) pidCfgB.Kd = pida.KdSlider.Value;
                    pidCfgB.Kt = pida.KtSlider.Value;
                }
                else
                {
                    if (pidb.EnabledKp) pidCfgB.Kp = pidb.KpSlider.Value;
                    if (pidb.EnabledKi) pidCfgB.Ki = pidb.KiSlider.Value;
                    if (pidb.EnabledKd) pidCfgB.Kd = pidb.KdSlider.Value;
                    pidCfgB.Kt = pidb.KtSlider.Value;
                }
            }
            // When the checkbox is disabled, usePidCurrent or usePidPosition keeps its loaded
            // value.
            if (controlEnable.IsEnabled)
            {
                switch (channel)
                {
                    case Channel.Coils:
                        config.usePidCurrent = controlEnable.IsChecked.GetValueOrDefault();
                        break;
                    case Channel.Sensor:
                        config.usePidPosition = controlEnable.IsChecked.GetValueOrDefault();
                        break;
                }
            }
            return config;
        }

        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            config = cfg.clone();
            switch (channel)
            {
                case Channel.Coils:
                    pidCfgA = config.CoilA_PID;
                    pidCfgB = config.CoilB_PID;
                    setControl(pidCfgB, pidb);
                    setControl(pidCfgA, pida);

                    // Enable bits are read from cfg, the configuration passed in, while the values
                    // come from its clone.
                    pida.EnabledKp = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_A_KP_EN);
                    pida.EnabledKi = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_A_KI_EN);
                    pida.EnabledKd = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_A_KD_EN);

                    pidb.EnabledKp = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_B_KP_EN);
                    pidb.EnabledKi = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_B_KI_EN);
                    pidb.EnabledKd = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_B_KD_EN);

                    // Collapsing only hides pidb; it still holds coil B's loaded values and enable
                    // bits.
                    if (config.SingleCoilConfig)
                    {
                        pidb.Visibility = Visibility.Collapsed;
                        copyButtons.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        pidb.Visibility = Visibility.Visible;
                        copyButtons.Visibility = Visibility.Visible;
                    }
                    controlEnable.IsChecked = config.usePidCurrent;
                    controlEnable.IsEnabled = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_CURRENT_ON);
                    pida.Caption = App.ResString("ControllerCoilA");
                    pidb.Caption = App.ResString("ControllerCoilB");
                    break;
                case Channel.Sensor:
                    pidCfgA = config.Position_PID;
                    setControl(pidCfgA, pida);

                    pida.EnabledKp = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_POS_KP_EN);
                    pida.EnabledKi = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_POS_KI_EN);
                    pida.EnabledKd = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_POS_KD_EN);

                    pidb.Visibility = Visibility.Collapsed;
                    copyButtons.Visibility = Visibility.Collapsed;
                    controlEnable.IsChecked = config.usePidPosition;
                    controlEnable.IsEnabled = cfg.IsEnabled((uint)PRM9Config.StatusBit.CTRL_PID_POSITION_ON);
                    pida.Caption = App.ResString("GroupBoxREG_POS");
                    break;
            }
            // Tracking starts only after every control holds the loaded values.
            cfgTracker.CfgTrackerStart(this);
        }

        private void setControl(PIDConfig cfg, PIDControl ctrl)
        {
            setSlider(ctrl.KpSlider, cfg.Kp, PIDConfig.Kp_Limits.min, PIDConfig.Kp_Limits.max);
            setSlider(ctrl.KiSlider, cfg.Ki, PIDConfig.Ki_Limits.min, PIDConfig.Ki_Limits.max);
            setSlider(ctrl.KdSlider, cfg.Kd, PIDConfig.Kd_Limits.min, PIDConfig.Kd_Limits.max);
            setSlider(ctrl.KtSlider, cfg.Kt, PIDConfig.Kt_Limits.min, PIDConfig.Kt_Limits.max);
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because a Slider keeps Value inside its range;
        /// set first, a value of 20 against the default maximum of 10 would become 10.
        /// </summary>
        private void setSlider(Slider slider, double value, double min, double max)
        {
            slider.Minimum = min;
            slider.Maximum = max;
            slider.Value = value;
        }

        /// <summary>
        /// Copying goes through slider Value, which raises valueChanged and refreshes the target
        /// boxes. The target's range still applies, and disabled gains are copied too, though
        /// GetConfig ignores them.
        /// </summary>
        private void copyLeft_Click(object sender, RoutedEventArgs e)
        {
            pida.KpSlider.Value = pidb.KpSlider.Value;
            pida.KiSlider.Value = pidb.KiSlider.Value;
            pida.KdSlider.Value = pidb.KdSlider.Value;
            pida.KtSlider.Value = pidb.KtSlider.Value;
        }

        private void copyRight_Click(object sender, RoutedEventArgs e)
        {
            pidb.KpSlider.Value = pida.KpSlider.Value;
            pidb.KiSlider.Value = pida.KiSlider.Value;
            pidb.KdSlider.Value = pida.KdSlider.Value;
            pidb.KtSlider.Value = pida.KtSlider.Value;
        }
    }
}
