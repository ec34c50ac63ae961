/*
 * Keeps four ramp times in step across sliders, ramp graphics and text boxes, and writes them back
 * into a config object. LoadConfig stores a clone, pushes the values into sliders and ramps, hides
 * the B columns in single-coil mode, and then starts the tracker. GetConfig reads the sliders
 * back. Every handler finds its sibling controls by name suffix (AUp, ADown, BUp, BDown), so
 * control names must keep that pattern. Down sliders hold their value inverted, and getValue and
 * setValue undo this.
 */
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Логика взаимодействия для RampView.xaml
    /// </summary>
    public partial class RampView : UserControl, IConfigControl
    {
        /// <summary>
        /// Null until LoadConfig runs. GetConfig overwrites only the ramp values, so every other
        /// setting comes from this stored copy.
        /// </summary>
        private PRM9Config config;
        /// <summary>
        /// Started with this control as the last step of LoadConfig.
        /// </summary>
        private IConfigTracker cfgTracker;

        public RampView(IConfigTracker cfgTracker)
        {
            this.cfgTracker = cfgTracker;
            InitializeComponent();
        }

        // IConfigControl
        public PRM9Config GetConfig()
        {
            // If GetConfig runs before LoadConfig, a new config is created so the ramp values
            // still have somewhere to go.
            if (config == null) config = new PRM9Config();
            config.Ramp.PositiveRampUp = getValue(sliderAUp);
            config.Ramp.PositiveRampDown = getValue(sliderADown);
            // In single-coil mode the B sliders are hidden, so the negative ramps copy the
            // positive ones; for example, PositiveRampUp 1.5 also gives NegativeRampUp 1.5.
            if (config.SingleCoilConfig == true)
            {
                config.Ramp.NegativeRampUp = config.Ramp.PositiveRampUp;
                config.Ramp.NegativeRampDown = config.Ramp.PositiveRampDown;
            }
            else // if config.SingleCoilConfig == false
            {
                config.Ramp.NegativeRampUp = getValue(sliderBUp);
                config.Ramp.NegativeRampDown = getValue(sliderBDown);
            }
            return config;
        }

        // IConfigControl
        public void LoadConfig(PRM9Config config, PRM9ServiceCalib serviceCalib)
        {
            // Only the clone is kept, while the rest of this method reads from the passed config.
            this.config = config.clone();
            // When a slider value changes, slider_ValueChanged also updates the matching ramp and
            // text box; the ramp assignments below set the same values directly in case a value
            // did not change.
            this.setValue(sliderAUp, config.Ramp.PositiveRampUp);
            this.setValue(sliderADown, config.Ramp.PositiveRampDown);
            this.setValue(sliderBUp, config.Ramp.NegativeRampUp);
            this.setValue(sliderBDown, config.Ramp.NegativeRampDown);

            rampAUp.Value = config.Ramp.PositiveRampUp;
            rampADown.Value = config.Ramp.PositiveRampDown;
            rampBUp.Value = config.Ramp.NegativeRampUp;
            rampBDown.Value = config.Ramp.NegativeRampDown;

            // Hides the B column in single-coil mode and shows it again otherwise;
            // contentGrid_SizeChanged reads config again and keeps columns 3 and 4 at zero width on
            // later resizes.
            if(config.SingleCoilConfig == true)
            {
                this.column3.Width = new GridLength(0);
                this.column4.Width = new GridLength(0);
                this.label3.Visibility = this.label4.Visibility = Visibility.Collapsed;
                this.rampBUp.Visibility = this.rampBDown.Visibility = Visibility.Collapsed;
                this.sliderBDown.Visibility = Visibility.Collapsed;
                this.labelSeconds3.Visibility = labelSeconds4.Visibility = Visibility.Collapsed;
                this.sliderBUp.Visibility = Visibility.Collapsed;
                this.sliderBDown.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.column3.Width = this.column4.Width = this.column1.Width;
                this.label3.Visibility = this.label4.Visibility = Visibility.Visible;
                this.rampBUp.Visibility = this.rampBDown.Visibility = Visibility.Visible;
                this.labelSeconds3.Visibility = labelSeconds4.Visibility = Visibility.Visible;
                this.sliderBUp.Visibility = this.sliderBDown.Visibility = Visibility.Visible;
            }
            // Called last, after every control already holds the loaded values.
            cfgTracker.CfgTrackerStart(this);
        }

        // Private
        private void contentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The graph size s is 0.22 of (width − 20), capped at 0.9 of (height − 80) and never
            // below 120. Each column is s + 30 wide and the graph row is s high. For example, a
            // 1000×500 grid gives s = min(215.6, 378) = 215.6, columns of 245.6 and a graph row of
            // 215.6.
            double k = 0.9;
            double k1 = 0.22;

            double w = e.NewSize.Width - 20;
            double h = e.NewSize.Height - 80;

            double s = w * k1;
            double v = h * k;

            s = Math.Max(Math.Min(s, v), 120);
            v = s + 30;
            this.column1.Width = new GridLength(v);
            this.column2.Width = new GridLength(v);
            // While config is still null, before LoadConfig, all four columns get width.
            if (config?.SingleCoilConfig == true)
            {
                this.column3.Width = new GridLength(0);
                this.column4.Width = new GridLength(0);
            }
            else
            {
                this.column3.Width = new GridLength(v);
                this.column4.Width = new GridLength(v);
            }

            // Places each seconds label just right of its centred text box: half a column, plus
            // half the box width, plus 5. With v = 245.6 and a 50-wide box the left margin is
            // 152.8.
            Thickness t = new Thickness(v / 2 + this.textAUp.Width / 2 + 5, 0, 0, 0);
            this.labelSeconds1.Margin = t;
            this.labelSeconds2.Margin = t;
            this.labelSeconds3.Margin = t;
            this.labelSeconds4.Margin = t;

            this.graphRow.Height = new GridLength(s);
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = sender as Slider;
            // Strips the prefix to get a suffix such as "AUp", which is used to find the ramp and
            // text box of the same column.
            string name = slider.Name.Replace("slider", "");

            Ramp ramp = this.FindName("ramp" + name) as Ramp;
            // getValue turns an inverted down-slider position into a time before it is shown.
            double val = getValue(slider);
            if (ramp != null) ramp.Value = val;

            TextBox text = this.FindName("text" + name) as TextBox;
            if (text != null) text.Text = val.ToString("0.0");
        }

        /// <summary>
        /// Same sync in the other direction: a ramp change goes to its slider through setValue and
        /// to its text box with one decimal.
        /// </summary>
        private void ramp_valueChanged(object sender, ValueChangedEventArgs e)
        {
            Ramp ramp = sender as Ramp;
            string name = ramp.Name.Replace("ramp", "");
            Slider slider = this.FindName("slider" + name) as Slider;
            if (slider != null) setValue(slider, ramp.Value);

            TextBox text = this.FindName("text" + name) as TextBox;
            if (text != null) text.Text = ramp.Value.ToString("0.0");
        }

        // TextBox events
        private void text_LostFocus(object sender, RoutedEventArgs e)
        {
            this.textChanged(sender as TextBox);
        }

        private void text_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed value; marking the event handled keeps the key from going
            // any further.
            if (e.Key == Key.Enter)
            {
                this.textChanged(sender as TextBox);
                e.Handled = true;
            }
        }

        private void text_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Filters typed characters through TextEditUtils before they reach the box.
            TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
        }
                
        /// <summary>
        /// If parsing fails, nothing is updated and the text stays as typed. If the
        /// CanvasUtils.Clamp result differs from the typed number, the text is rewritten to it with
        /// the caret at the end. With a slider Maximum of 10, typing 12 shows 10.0.
        /// </summary>
        private void textChanged(TextBox text)
        {
            string name = text.Name.Replace("text", "");
            double value;
            if (Utils.TryParse(text.Text, out value))
            {
                Slider slider = this.FindName("slider" + name) as Slider;
                if (slider != null)
                {
                    double location = CanvasUtils.Clamp(value, slider.Minimum, slider.Maximum);
                    if (location != value)
                    {
                        text.Text = location.ToString("0.0");
                        text.Select(text.Text.Length, 0);
                        value = location;
                    }
                    // Setting the slider raises slider_ValueChanged, which rewrites this text box
                    // and the ramp as well.
                    this.setValue(slider, value);
                }

                // The ramp gets the value after the slider range has been applied, so all three
                // controls agree.
                Ramp ramp = this.FindName("ramp" + name) as Ramp;
                if (ramp != null) ramp.Value = value;
            }
        }

        /// <summary>
        /// Up sliders return their value directly. Down sliders return Maximum − Value, so they
        /// read reversed; with Maximum 10 and Value 3 the time is 7.
        /// </summary>
        private double getValue(Slider slider)
        {
            return slider.Name.Contains("Up") ? slider.Value : slider.Maximum - slider.Value;
        }

        /// <summary>
        /// Inverse of getValue, so getValue after setValue(x) returns x.
        /// </summary>
        private void setValue(Slider slider, double value)
        {
            slider.Value = slider.Name.Contains("Up") ? value : slider.Maximum - value;
        }
    }
}
