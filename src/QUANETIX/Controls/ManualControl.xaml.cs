/*
 * Shows a test-signal generator as one tab per signal shape and converts its values to and from
 * generator parameters. Each value letter (A, O, P, T) has one slider and one text box per tab,
 * and all sliders with the same letter are kept at the same value. So the public properties read
 * and write the shared value through one tab's slider. GetGenerator fills the controls from the
 * device parameters. SetGenerator builds parameters from the controls and sends them unless a
 * GetGenerator call is still running.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls {
	/// <summary>
	/// Interaction logic for ManualControl.xaml
	/// </summary>
	public partial class ManualControl : UserControl {
		public double Amplitude {
			get { return sliderA1.Value; }
			set { sliderA1.Value = value; }
		}

		public double Offset {
			get { return sliderO2.Value; }
			set { sliderO2.Value = value; }
		}

		public double T1 {
			get { return sliderP2.Value; }
			set { sliderP2.Value = value; }
		}

		public double T2 {
			get { return sliderT2.Value; }
			set { sliderT2.Value = value; }
		}

		/// <summary>
		/// Maps the selected tab index to a mode code and back. Tab 0 and any unknown code both map
		/// to 210.
		/// </summary>
		public int mode {
			get {
				switch (modeTabs.SelectedIndex) {
				case 1: return 209;
				case 4: return 211;
				case 2: return 212;
				case 3: return 213;
				default: return 210;
				}
			}
			set {
				modeTabs.SelectedIndex = (value) switch {
					209 => 1,
					211 => 4,
					212 => 2,
					213 => 3,
					_ => 0
				};
			}
		}

		bool lockChange;
		/// <summary>
		/// Set while GetGenerator writes the properties, so a SetGenerator call made during that
		/// time does not send anything.
		/// </summary>
		bool norifyLock;
		public event EventHandler? ValueChanged;

		public ManualControl() {
			InitializeComponent();
			// Names with no text box and slider pair in the layout, such as O1 or T4, are skipped
			// inside setControl.
			for (int i = 1; i <= 4; i++) { setControl($"A{i}"); setControl($"O{i}"); setControl($"P{i}"); setControl($"T{i}"); }
			T1 = 1.0;
			T2 = 1.0;
		}

		public void GetGenerator(Objects.IIoReportNotification ioNotification) {
			try {
				norifyLock = true;
				var generator = ioNotification.GetGenerator();
				// Device values are scaled so that 16384 equals 100. For example, a Data value of
				// 8192 gives 50.
				Amplitude = ((double)generator.Data * 100.0) / 16384;
				Offset = ((double)generator.Offset * 100.0) / 16384;
				T1 = generator.T1;
				T2 = generator.T2;
				mode = generator.Mode;
			} finally { norifyLock = false; }
		}

		public void SetGenerator(Objects.IIoReportNotification ioNotification) {
			var generator = new Objects.GeneratorParams();
			generator.Mode = (byte)mode;
			var value = Amplitude;
			// This is the inverse of the GetGenerator scaling. For example, 50 becomes 163.84 × 50
			// = 8192.
			generator.Data = (int)Math.Round(163.84 * value);

			value = Offset;
			generator.Offset = (int)Math.Round(163.84 * value);

			value = T1;
			var t2 = generator.Mode switch {
				212 or 213 => T2,
				_ => 0
			};
			// The combined time is kept at 0.05 or more. For example, in mode 212 with T1 = 0.01
			// and T2 = 0.02, the sum is 0.03, so T1 becomes 0.03. In other modes T1 alone must
			// reach 0.05, and T2 is still passed through.
			if ((value + t2) < 0.05) {
				value = 0.05 - t2;
			}
			generator.T1 = value;
			generator.T2 = generator.Mode switch {
				212 or
				213 => t2,
				_ => T2
			};
			generator.Input = (App.UILevel < PRM9_mobile.Objects.CmdAuthResp.CmdAuthResult.Guest) ? 1 : 0;
			if (!norifyLock) {
				CML.AppLog.Write($"updateManualMode {generator}");
				ioNotification.SetGenerator(generator);
			}
		}

		private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			var slider = sender as Slider;
			// For example, "sliderA2" becomes "A2", which finds "textA2". The "x0" fallback
			// matches no text box, so nothing happens.
			var name = slider?.Name.Replace("slider", "") ?? "x0";
			var tb = FindName($"text{name}") as TextBox;
			if ((tb != null) && (slider != null)) {
				// The copies below run this handler again for each sibling; only the outermost
				// call clears the lock and raises ValueChanged.
				bool wasLocked = lockChange;
				try {
					lockChange = true;
					tb.Text = slider.Value.ToString(tb.Tag as string);
					// Copies the new value to the same-letter slider on every tab. This is what
					// keeps each property in step with the tab that is showing.
					for (int i = 1; i <= 4; i++) {
						var s = FindName($"slider{name[0]}{i}") as Slider;
						if ((s != null) && (s.Value != slider.Value)) { s.Value = slider.Value; }
					}
				} finally { lockChange = wasLocked; doValueChange(); }
			}
		}
		private void setControl(string name) {
			var tb = FindName($"text{name}") as TextBox;
			var slider = FindName($"slider{name}") as Slider;
			if ((tb != null) && (slider != null)) {
				tb.PreviewTextInput += TextEditUtils.DoubleEditor_PreviewTextInput;
				tb.PreviewKeyDown += numeric_PreviewKeyDown;
				tb.LostFocus += numeric_LostFocus;
				slider.ValueChanged += slider_ValueChanged;
			}
		}
		private void numeric_LostFocus(object sender, RoutedEventArgs e) {
			var tb = sender as TextBox;
			var slider = FindName($"slider{tb.Name.Replace("text", "")}") as Slider;

			// Uses the slider's current value as the default for the parse, then clamps the result
			// to the slider's range. The value is reformatted with the text box's Tag as the
			// format string.
			var value = Objects.Utils.ParseDef(tb.Text, slider.Value);
			value = Objects.Utils.Clamp(value, slider.Minimum, slider.Maximum);
			tb.Text = value.ToString(tb.Tag as string);
			slider.Value = value;
		}

		private void numeric_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
			// Pressing Enter commits the typed value the same way as leaving the field.
			if (e.Key == System.Windows.Input.Key.Enter) { numeric_LostFocus(sender, new RoutedEventArgs()); }
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			doValueChange();
		}
		private void doValueChange() {
			if (!lockChange) { CML.AppLog.Write("doValueChange()"); ValueChanged?.Invoke(this, new EventArgs()); }
		}
	}
}
