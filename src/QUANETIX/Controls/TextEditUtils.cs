/*
 * Filters typed text in numeric TextBoxes; a character is kept only if the resulting text still
 * validates as a number, optionally with an exponent.
 */
using CML;
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace QUANETIX.Controls
{
    public class TextEditUtils
    {
        /// <summary>
        /// Comma, dot, apostrophe, semicolon and asterisk are all treated as a typed decimal point.
        /// </summary>
        private static readonly Regex DecimalRegex = new Regex(@"[\,\.\'\;\*]", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Maps any such character to the current culture's decimal separator and inserts the text
        /// over the selection. Utils.ValidateNumberKeyEnter then checks the whole text: if it is
        /// rejected, the inserted text is removed, otherwise the caret moves past it. Example: in a
        /// culture that uses a comma, typing '.' inserts ','. For a TextBox sender the event is
        /// always marked handled, so the text is not inserted a second time.
        /// </summary>
        private static void previewTextInput(object sender, TextCompositionEventArgs e, bool exponential = false)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                string decimalReplace = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator ?? ".";
                string text = e.Text;
                if (DecimalRegex.IsMatch(text))
                {
                    text = DecimalRegex.Replace(text, decimalReplace);
                }

                tb.SelectedText = text;
                if (!Utils.ValidateNumberKeyEnter(tb.Text, exponential))
                {
                    tb.SelectedText = "";
                }
                else
                {
                    tb.Select(tb.SelectionStart + tb.SelectedText.Length, 0);
                }
                e.Handled = true;
            }
        }

        public static void DoubleEditor_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            previewTextInput(sender, e);
        }

        public static void DoubleEditor_ExponentialPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            previewTextInput(sender, e, true);
        }
    }

}
