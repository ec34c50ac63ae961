/*
 * Edits each coil's maximum current and dither amplitude and frequency, working on a private clone
 * of the loaded configuration. LoadConfig copies values into the sliders and dither controls,
 * hides coil B for a single-coil setup, and enables each control group from a flag. It then starts
 * the config tracker. GetConfig writes the current UI values back into that clone, so fields this
 * view does not show keep their loaded values. Slider changes update the matching text box, and
 * typed text updates the slider when the box loses focus or Enter is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using QUANETIX.Objects;

namespace QUANETIX.Controls {
	/// <summary>
	/// Interaction logic for OuputView.xaml
	/// </summary>
	public partial class OuputView : UserControl , IConfigControl {
		private IConfigTracker? cfgTracker;
		public OuputView(IConfigTracker cfgTracker) {
			InitializeComponent();
			this.cfgTracker = cfgTracker;
		}
		PRM9Config config = new PRM9Config();

		/// <summary>
		/// Returns the same stored instance on every call and updates it in place.
		/// </summary>
		public PRM9Config GetConfig() {
			config.CoilA_Dithering.MaxCurrent = currentASlider.Value;
			config.CoilB_Dithering.MaxCurrent = currentBSlider.Value;

			config.CoilA_Dithering.Amplitude = ditherA.Amplitude;
			config.CoilA_Dithering.Frequency = ditherA.Frequency;
			config.CoilB_Dithering.Amplitude = ditherB.Amplitude;
			config.CoilB_Dithering.Frequency = ditherB.Frequency;
			return config;
		}
		public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib) {
			config = cfg.clone();
			currentASlider.Value = config.CoilA_Dithering.MaxCurrent;
			currentBSlider.Value = config.CoilB_Dithering.MaxCurrent;

			ditherA.Amplitude = config.CoilA_Dithering.Amplitude;
			ditherA.Frequency = config.CoilA_Dithering.Frequency;
			ditherB.Amplitude = config.CoilB_Dithering.Amplitude;
			ditherB.Frequency = config.CoilB_Dithering.Frequency;
			// Collapsing the coil B panels and setting columns 3 to 5 to zero width removes coil B
			// and the copy buttons from the layout. Nothing in this method makes them visible
			// again.
			if (config.SingleCoilConfig) {
				copyButtons.Visibility = Visibility.Collapsed;
				ditherB.Visibility = Visibility.Collapsed;
				ditherBGroup.Visibility = Visibility.Collapsed;
				column3.Width = new GridLength(0);
				column4.Width = new GridLength(0);
				column5.Width = new GridLength(0);
			}
			// Each group is enabled by its own flag passed to IsEnabled. The dither flag enables
			// both coils' dither controls together.
			var enabled = cfg.IsEnabled(PRM9Config.ENABLED_FUNCTION_CURRENT_A);
			currentASlider.IsEnabled = enabled;
			currentA.IsEnabled = enabled;
			enabled = cfg.IsEnabled(PRM9Config.ENABLED_FUNCTION_CURRENT_B);
			currentBSlider.IsEnabled = enabled;
			currentB.IsEnabled = enabled;
			enabled = cfg.IsEnabled(PRM9Config.ENABLED_FUNCTION_DITHERING);
			ditherA.IsEnabled = enabled;
			ditherB.IsEnabled = enabled;

			// Runs after every control has been filled, so tracking starts with the loaded values
			// in place.
			cfgTracker?.CfgTrackerStart(this);
		}

		private void numeric_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) {
			TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
		}

		private void numeric_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
			if (e.Key == System.Windows.Input.Key.Enter) { numeric_LostFocus(sender, new RoutedEventArgs()); }
		}

		private void numeric_LostFocus(object sender, RoutedEventArgs e) {
			var tb = sender as TextBox;
			// The text box name plus "Slider" gives its slider, for example "currentA" gives
			// "currentASlider". Text that does not parse falls back to the current slider value,
			// and the result is clamped to the slider's range.
			var slider = FindName($"{tb.Name}Slider") as Slider;

			var value = Objects.Utils.ParseDef(tb.Text, slider.Value);
			value = Objects.Utils.Clamp(value, slider.Minimum, slider.Maximum);
			tb.Text = value.ToString(tb.Tag as string);
			slider.Value = value;
		}
		private void valueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			var slider = sender as Slider;
			if (slider != null) {
				var tb = FindName(slider.Name.Replace("Slider", "")) as TextBox;
				if (tb != null) {
					tb.Text = slider.Value.ToString(tb.Tag as string);
				}
			}
		}

		private void copyLeft_Click(object sender, RoutedEventArgs e) {
			currentASlider.Value = currentBSlider.Value;
			ditherA.Amplitude = ditherB.Amplitude;
			ditherA.Frequency = ditherB.Frequency; 
		}

		private void copyRight_Click(object sender, RoutedEventArgs e) {
			currentBSlider.Value = currentASlider.Value;
			ditherB.Amplitude = ditherA.Amplitude;
			ditherB.Frequency = ditherA.Frequency;
		}
	}
}
