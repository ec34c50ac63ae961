/*
 * Presents the analog input signal, range, polarity and error-output choices of a PRM9Config as
 * radio groups. LoadConfig keeps the config, checks the radios that match it, hides signals the
 * config does not offer, enables each group by a flag test and then starts the tracker. GetConfig
 * later writes the checked radios back into that same object and returns it. Both directions find
 * signal radios by the number at the end of their names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QUANETIX.Objects;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for AnalogInputView.xaml
    /// </summary>
    public partial class AnalogInputView : UserControl, ICommandSource, ICommand, IConfigControl
    {
        /// <summary>
        /// Execute forwards to this command when it is set, and CanExecute always reports true.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        [System.Windows.Localizability(System.Windows.LocalizationCategory.NeverLocalize)]
        public ICommand Command { get; set; }

        [System.ComponentModel.Bindable(true)]
        public bool NegativeRange { get; set; }

        /// <summary>
        /// PositiveRange, PositivePolarity and OutputErrorDisable store nothing themselves; each
        /// reads and writes the inverse of its partner bool.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public bool PositiveRange { get { return !NegativeRange; } set { NegativeRange = !value; } }

        [System.ComponentModel.Bindable(true)]
        public bool NegativePolarity { get; set; }

        [System.ComponentModel.Bindable(true)]
        public bool PositivePolarity { get { return !NegativePolarity; } set { NegativePolarity = !value; } }

        [System.ComponentModel.Bindable(true)]
        public bool OutputErrorEnable { get; set; }

        [System.ComponentModel.Bindable(true)]
        public bool OutputErrorDisable { get { return !OutputErrorEnable; } set { OutputErrorEnable = !value; } }

        /// <summary>
        /// Indexed by the number in each radio's name, with null slots for numbers that have no
        /// radio.
        /// </summary>
        private List<RadioButton> inputSignalRadio = new List<RadioButton>();

        private PRM9Config config;
        private IConfigTracker cfgTracker;

        public AnalogInputView(IConfigTracker cfgTracker)
        {
            DataContext = this;

            this.cfgTracker = cfgTracker;
            InitializeComponent();

            // Probes the names inputSignal0 to inputSignal19; for example, finding inputSignal13
            // pads the list to 14 entries and puts that radio at index 13. A radio numbered 20 or
            // more is never picked up.
            for (int ix = 0; ix < 20; ix++)
            {
                var name = $"inputSignal{ix}";
                var radio = FindName(name) as RadioButton;
                if (radio == null) continue;
                while (ix >= inputSignalRadio.Count)
                {
                    inputSignalRadio.Add(null);
                }
                inputSignalRadio[ix] = radio;
            }
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Command?.Execute(parameter);
        }

        private void enableInputSignals(HashSet<int> signals)
        {
            for (int ix = 0; ix < inputSignalRadio.Count; ix++)
            {
                var radio = inputSignalRadio[ix];
                if (radio == null) continue;
                // Signals missing from the set are collapsed, so they take no space in their group
                // box.
                radio.Visibility = signals.Contains(ix) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void LoadConfig(PRM9Config config, PRM9ServiceCalib serviceCalib)
        {
            this.config = config;

            // The config maps its signal to a radio number; if no radio carries that number,
            // nothing is checked and the current choice stays.
            var inputSignalName = $"inputSignal{config.AnalogInputSignal_MapToControl()}";
            var signal = inputSignalRadio.Find(r => r?.Name == inputSignalName);
            if (signal != null)
            {
                signal.IsChecked = true;
            }
            enableInputSignals(config.AnalogInputSignal_Values());

            polarityNegative.IsChecked = config.polarityInvert;
            polarityPositive.IsChecked = !config.polarityInvert;
            rangeNegative.IsChecked = config.RangeInvert;
            rangePositive.IsChecked = !config.RangeInvert;
            outputErrorEnable.IsChecked = config.errorOutput;
            outputErrorDisable.IsChecked = !config.errorOutput;

            // Each group is enabled only when the config reports the given flag as enabled;
            // disabled radios still show the loaded value.
            var enabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_RANGE);
            rangeNegative.IsEnabled = enabled;
            rangePositive.IsEnabled = enabled;

            enabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_POLARITY);
            polarityNegative.IsEnabled = enabled;
            polarityPositive.IsEnabled = enabled;

            enabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_TYPE_OF_SIGNAL);
            foreach (var radio in inputSignalRadio)
            {
                if (radio == null) continue;
                radio.IsEnabled = enabled;
            }

            enabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_ERROR_OUTPUT);
            outputErrorEnable.IsEnabled = enabled;
            outputErrorDisable.IsEnabled = enabled;

            // Started only after every radio has been set from the config.
            cfgTracker.CfgTrackerStart(this);
        }

        /// <summary>
        /// Needs LoadConfig first, since config is only set there; it changes and returns that same
        /// instance rather than a new one.
        /// </summary>
        public PRM9Config GetConfig()
        {
            var inputSignal = inputSignalRadio.Find(r => r?.IsChecked ?? false);
            if (inputSignal != null)
            {
                // Recovers the number from the checked radio's name, so inputSignal7 gives 7 for
                // AnalogInputSignal_MapToConfig; with no signal checked, the config's signal is
                // left as it was.
                var regex = new Regex(@"inputSignal(\d+)");
                var match = regex.Match(inputSignal.Name);
                if (match.Success)
                {
                    var group = match.Groups[1];
                    if (group.Success)
                    {
                        if (int.TryParse(group.Value, out var index))
                        {
                            config.AnalogInputSignal_MapToConfig(index);
                        }
                    }
                }
            }
            // A null check state counts as false.
            config.polarityInvert = polarityNegative.IsChecked ?? false;
            config.RangeInvert = rangeNegative.IsChecked ?? false;
            config.errorOutput = outputErrorEnable.IsChecked ?? false;
            return config;
        }

    }
}
