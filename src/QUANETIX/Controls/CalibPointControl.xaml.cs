/*
 * Shows one calibration point: the stored input, ADC and reference values, the live ADC and
 * reference measurements, and a box for entering the input value. Freeze takes the entered input
 * and the live measurements into the stored point and marks the panel as written. Once checked,
 * the select checkbox cannot be cleared by the user, and while it is visible it controls whether
 * the point can be edited and frozen. Owners hear of changes through CheckedChanged and
 * WritePressed.
 */
using QUANETIX.Objects;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for CalibPointControl.xaml
    /// </summary>
    public partial class CalibPointControl : UserControl
    {
        public event EventHandler CheckedChanged;
        public event EventHandler WritePressed;

        /// <summary>
        /// The point this panel holds; GetCalibPoint returns this instance itself.
        /// </summary>
        private PRM9CalibPoint calibPoint = new PRM9CalibPoint();

        private string defaultText = string.Empty;

        public CalibPointControl()
        {
            InitializeComponent();

            inputEnter.PreviewTextInput += TextEditUtils.DoubleEditor_ExponentialPreviewTextInput;
            // Key and mouse presses, both down and up, go to the same handlers, which swallow them
            // while the box is checked.
            selectCheck.PreviewKeyDown += SelectCheck_PreviewKeyDown;
            selectCheck.PreviewKeyUp += SelectCheck_PreviewKeyDown;
            selectCheck.PreviewMouseDown += SelectCheck_PreviewMouseDown;
            selectCheck.PreviewMouseUp += SelectCheck_PreviewMouseDown;
        }

        public bool IsSelected { get { return selectCheck.IsChecked ?? false; } set { selectCheck.IsChecked = value; } }

        public string PointLabel { get { return groupBox.Header.ToString() ?? ""; } set { groupBox.Header = value; } }

        public bool ViewChecked { get { return selectCheck.Visibility == Visibility.Visible; } set { selectCheck.Visibility = value ? Visibility.Visible : Visibility.Hidden; updateChecked(); } }

        /// <summary>
        /// Written means any background other than the shared transparent brush; setting it to true
        /// paints the panel light green.
        /// </summary>
        public bool IsWritten { get { return !(groupBox.Background == Brushes.Transparent); } set { groupBox.Background = value ? new SolidColorBrush(Color.FromRgb(0xE0, 0xFF, 0xE0)) : Brushes.Transparent; } }

        public string InputName { get { return inputName.Text; } set { inputName.Text = value; } }

        public string DefaultText { get { return defaultText; } set { inputEnter.Text = value; defaultText = value; } }

        private void updateChecked()
        {
            // Editing is allowed when the point is selected or when the checkbox is hidden, so
            // setting ViewChecked to false enables the button even while the box is unchecked.
            writeButton.IsEnabled = (selectCheck.IsChecked ?? false) || ((selectCheck.Visibility == Visibility.Visible) == false);
            inputEnter.IsEnabled = writeButton.IsEnabled;
        }

        public void SetCalibPoint(PRM9CalibPoint point, bool valid)
        {
            calibPoint = point.Copy();
            if (valid)
            {
                // Values are shown with four significant digits, so 2.71828 becomes 2.718.
                input.Text = point.inputValue.ToString("G4");
                adc.Text = point.measuredValue.ToString("G4");
                reference.Text = point.referenceVoltage.ToString("G4");
            }
            else
            {
                input.Text = "----";
                adc.Text = "----";
                reference.Text = "----";
                calibPoint.inputValue = double.NaN;
                calibPoint.measuredValue = double.NaN;
                calibPoint.referenceVoltage = double.NaN;
                groupBox.Background = Brushes.Transparent;
            }
        }

        public void Reset()
        {
            SetCalibPoint(new PRM9CalibPoint(), false);
        }

        public PRM9CalibPoint GetCalibPoint()
        {
            return calibPoint;
        }

        public void SetCalibMeasure(double measuredValue, double referenceVoltage)
        {
            setValue(adcMeasure, measuredValue);
            setValue(referenceMeasure, referenceVoltage);
        }

        private void SelectCheck_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is CheckBox check)
            {
                // Once checked, the box swallows its own clicks, so the user cannot uncheck it;
                // only IsSelected or other code can clear it.
                if (check.IsChecked ?? false) e.Handled = true;
            }
        }

        private void SelectCheck_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is CheckBox check)
            {
                if (check.IsChecked ?? false) e.Handled = true;
            }
        }

        private void selectCheck_Checked(object sender, RoutedEventArgs e)
        {
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            updateChecked();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CML.AppLog.Write("WritePressed");
            IsWritten = true;
            // Each value passes its previous stored value to ParseDef as the fallback. The two
            // measurements are read back from the displayed text, so they carry the four-digit
            // rounding applied by setValue.
            calibPoint.inputValue = Utils.ParseDef(inputEnter.Text, calibPoint.inputValue);
            calibPoint.referenceVoltage = Utils.ParseDef(referenceMeasure.Text, calibPoint.referenceVoltage);
            calibPoint.measuredValue = Utils.ParseDef(adcMeasure.Text, calibPoint.measuredValue);
            // Redisplays the stored point as valid.
            SetCalibPoint(calibPoint, true);
            WritePressed?.Invoke(this, EventArgs.Empty);
        }

        private void setValue(TextBlock text, double value)
        {
            // NaN or infinite measurements show as dashes instead of number text.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                text.Text = "----";
                return;
            }
            text.Text = value.ToString("G4");
        }
    }
}
