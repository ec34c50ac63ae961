/*
 * Keeps each gain slider and its numeric text box showing the same value. Moving a slider rewrites
 * its box in the format held in the box's Tag. Committing a box with Enter or by leaving it parses
 * the text, limits it and pushes it back into the slider. The pairing rests only on names: box
 * "Kp" goes with slider "KpSlider", so renaming either side breaks the sync. Kp, Ki and Kd expose
 * range, value and enabled state as properties; the Kt pair has none and is reached through its
 * slider field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for PIDControl.xaml
    /// </summary>
    public partial class PIDControl : UserControl
    {
        /// <summary>
        /// These setters act on the slider alone; the box is rewritten only when a changed Value
        /// raises valueChanged.
        /// </summary>
        public double MinimumKp { get { return KpSlider.Minimum; } set { KpSlider.Minimum = value; } }
        public double MaximumKp { get { return KpSlider.Maximum; } set { KpSlider.Maximum = value; } }
        public double MinimumKi { get { return KiSlider.Minimum; } set { KiSlider.Minimum = value; } }
        public double MaximumKi { get { return KiSlider.Maximum; } set { KiSlider.Maximum = value; } }
        public double MinimumKd { get { return KdSlider.Minimum; } set { KdSlider.Minimum = value; } }
        public double MaximumKd { get { return KdSlider.Maximum; } set { KdSlider.Maximum = value; } }

        public double ValueKp { get { return KpSlider.Value; } set { KpSlider.Value = value; } }
        public double ValueKi { get { return KiSlider.Value; } set { KiSlider.Value = value; } }
        public double ValueKd { get { return KdSlider.Value; } set { KdSlider.Value = value; } }

        public string Caption
        {
            get => pidCaption.Header as string ?? "";
            set => pidCaption.Header = value;
        }

        public PIDControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Slider and box are disabled together, so a disabled gain can be edited neither way; the
        /// getter reports only the slider's state.
        /// </summary>
        public bool EnabledKp
        {
            get => KpSlider.IsEnabled;
            set
            {
                KpSlider.IsEnabled = value;
                Kp.IsEnabled = value;
            }
        }
        public bool EnabledKi
        {
            get => KiSlider.IsEnabled;
            set
            {
                KiSlider.IsEnabled = value;
                Ki.IsEnabled = value;
            }
        }
        public bool EnabledKd
        {
            get => KdSlider.IsEnabled;
            set
            {
                KdSlider.IsEnabled = value;
                Kd.IsEnabled = value;
            }
        }
        /// <summary>
        /// Strips "Slider" from the sender's name to find its box, then formats with the box's Tag,
        /// so 1.23456 with "0.000" becomes "1.235".
        /// </summary>
        private void valueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is Slider s)
            {
                if (FindName(s.Name.Replace("Slider", "")) is TextBox textBox)
                {
                    textBox.Text = s.Value.ToString(textBox.Tag as string);
                }
            }
        }

        private void numeric_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
        }

        /// <summary>
        /// Enter commits the text at once by running the same handler as losing focus, without
        /// moving focus.
        /// </summary>
        private void numeric_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                numeric_LostFocus(sender, new RoutedEventArgs());
            }
        }

        private void numeric_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtBox = sender as TextBox;
            Slider slider = FindName(txtBox.Name + "Slider") as Slider;
            if (slider == null) return;
            // The slider's current value is passed as ParseDef's default, then the value is held
            // to the slider's range: typing 7.5 when Maximum is 5 shows "5.000" and sets the
            // slider to 5.
            double value = Objects.Utils.ParseDef(txtBox.Text, slider.Value);
            value = Objects.Utils.Clamp(value, slider.Minimum, slider.Maximum);
            txtBox.Text = value.ToString(txtBox.Tag as string);
            slider.Value = value;
        }
    }
}
