/*
 * Edits a double limited by accessor.Limits(obj). The dialog shows the unit and the minimum and
 * maximum formatted with accessor.format, and starts from the current value clamped into that
 * range. It filters typed characters through TextEditUtils and checks the text again on every
 * change. Result holds the parsed value, or NaN when the text is out of range or fails to parse.
 * OK writes only a non-NaN Result, and Cancel resets Result to NaN.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANETIX.Controls;
using QUANETIX.Objects;

namespace QUANETIX.Dialogs
{
    public partial class EditParameter : Window
    {
        private DoubleAccessor accessor;
        private object obj;
        /// <summary>
        /// NaN means there is no valid value to write; callers reading Result after the dialog
        /// closes see NaN after Cancel.
        /// </summary>
        public double Result = Double.NaN;
        /// <summary>
        /// The limits are kept so the TextChanged handler can check against them without calling
        /// Limits again.
        /// </summary>
        double minValidate;
        double maxValidate;
        public EditParameter(DoubleAccessor accessor, object obj)
        {
            InitializeComponent();
            DataContext = this;
            this.obj = obj;
            this.accessor = accessor;
            this.mainGroup.Header = App.ResString(accessor.Name);
            this.unit.Content = accessor.unit(obj);
            double? value = accessor.GetValue(null) as double?;
            double min = accessor.Limits(obj).min;
            double max = accessor.Limits(obj).max;
            this.minimum.Content = min.ToString(accessor.format) + " " + accessor.unit(obj);
            minValidate = min;
            this.maximum.Content = max.ToString(accessor.format) + " " + accessor.unit(obj);
            maxValidate = max;
            value = Utils.Clamp<double>(value ?? 0.0, min, max);
            valueEditor.PreviewTextInput += TextEditUtils.DoubleEditor_PreviewTextInput;
            // Attached before Text is set, so the initial value is checked at once and Result
            // holds it before any edit.
            valueEditor.TextChanged += ValueEditor_TextChanged;
            valueEditor.Text = value?.ToString(accessor.format);
            valueEditor.SelectAll();
            valueEditor.Focus();
        }

        private void ValueEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool errored = false;
            try
            {
                double val = Utils.ParseDef(valueEditor.Text, Double.NaN);
                // The limits are inclusive: a value equal to min or max is accepted. Text that
                // does not parse gives NaN and is refused.
                errored = Double.IsNaN(val) || val < minValidate || val > maxValidate;
            }
            catch
            {
                // Any exception from parsing counts as invalid input.
                errored = true;
            }
            // Red text marks the value that OK will refuse to write.
            valueEditor.Foreground = errored ? Brushes.Red : Brushes.Black;
            Result = errored ? Double.NaN : Utils.ParseDef(valueEditor.Text, 0.0);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // When the last text was invalid, OK closes without changing the value.
            if (!Double.IsNaN(Result))
            {
                accessor.SetValue(Result, null);
            }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = Double.NaN;
            Close();
        }
    }
}
