/*
 * Plots the selected device channels live and edits controller settings. Each IO report is
 * decimated, scaled per channel and queued while recording. The timer moves queued samples into
 * Data on the UI thread, scrolls the time axis to the window and redraws less often when drawing
 * is slow. Start clears the data, locks channel choice and calls startAxis to set scale factors
 * and axes; Stop unlocks them. The sliders set the sampling interval and window length. showConfig
 * and makeConfig use the copy stored by LoadConfig, and makeConfig sends it only when it has
 * changed.
 */
using CML;
using Microsoft.Win32;
using PRM9_mobile.Objects;
using ScottPlot;
using ScottPlot.Control;
using ScottPlot.Renderable;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QUANETIX.Dialogs;
using QUANETIX.Objects;

namespace QUANETIX.Controls
{
	public partial class GraphView : UserControl, IConfigControl
	{
		// Nastavení os u jednotlivých kanálů
		#region Axis

		// Tato funkce je volána po dokončení mapování senzoru. Rozděluje osu Y mezi různé kanály
		// a nastavuje škálovací koeficienty pro jednotlivé kanály.
		void startAxis()
		{
			// Span and minimum of the first selected channel's range; every later channel is scaled
			// and shifted into it.
			double axis0TotalHeight = 0, axis0Min = 0;
			HashSet<string> axisNames = new HashSet<string>();

			axisInfos.Clear();
			for (int i = 0; i < graphChanels.Count; i++)
			{
				DoubleAccessor? accessor = graphChanels[i].SelectedAccessor;
				if (accessor is not null)
				{
					// Units and limits come from the last received report, so they reflect the
					// device state at Start.
					string unit = accessor.unit(lastIo).Trim();

					double min = -125, max = 125;

					if (string.IsNullOrWhiteSpace(unit) || unit == "%")
					{
						unit = "%";
					}
					else
					{
						var limits = accessor.Limits(lastIo);
						max = limits.max;
						min = limits.min;
					}

					// U prvního kanálu nastavme koeficient na velikost rozsahu primární osy
					// Toho dosáhneme pomocí multiplikace – tím se hodnoty z tohoto kanálu přepočítají na rozsah primární osy.
					if (axis0TotalHeight == 0)
					{
						// Example: channel 0 in % spans 250, factor 1; channel 1 with limits 0..10
						// gets factor 250/10 = 25 and offset -125, so a reading of 4 is stored as
						// -25, level with 4 on its own axis.
						axis0TotalHeight = (max - min);
						axis0Min = min;
						chanelMultiply[i] = 1;
					}
					else
					{
						chanelMultiply[i] = axis0TotalHeight / (max - min);
					}
					chanelOffset[i] = axis0Min - min * chanelMultiply[i];

					// Pokud má kanál stejnou jednotku jako předchozí, pak další osa nebude vytvořena.
					if (!axisNames.Contains(unit))
					{
						axisInfos.Add(new AxisInfo(min, max, unit, chanelMultiply[i]));
						axisNames.Add(unit);
					}
				}
			}
			// Rebuilds the series so their names carry the current units.
			updateDataSeries();
		}

		// Vytvoření os z mapovací třídy AxisInfo
		void updateAxis(double start, double end)
		{
			// Runs on every redraw, so the extra axes are removed and created again each time.
			foreach (var axis in axisList) graph.Plot.RemoveAxis(axis);
			axisList.Clear();

			for (int ix = 0; ix < axisInfos.Count; ix++)
			{
				var info = axisInfos[ix];
				// The first entry uses the primary Y axis; the others get new left axes, the
				// second entry at index 2.
				if (ix > 0)
				{
					var axis = graph.Plot.AddAxis(Edge.Left, ix + 1, info.unit);
					graph.Plot.SetAxisLimits(start, end, info.min, info.max, 0, ix + 1);

					axisList.Add(axis);
				}
				else
				{
					graph.Plot.SetAxisLimits(start, end, info.min, info.max, 0, 0);
					graph.Plot.YAxis.Label(info.unit);
				}
			}

			graph.Plot.Legend(true, ScottPlot.Alignment.LowerLeft).Orientation = ScottPlot.Orientation.Horizontal;
		}
	
		// Převod logaritmické řady na DoubleCollection za použití skalovací funkce ValueToLogSlider
		DoubleCollection LogSliderTicks(Slider slider, double[] ticks)
		{
			// Maps each tick value to a slider position, so the ticks sit under their values on
			// the power-scaled slider.
			List<double> dbl = [];
			foreach (double t in ticks)
			{
				dbl.Add(ValueToLogSlider(slider, t));
			}

			return new DoubleCollection(dbl);
		}
		#endregion

		// Aktualizace dat v reakci na přijatou zprávu
		void IoNotification_OnIoReport(CmdIoReportResp io)
		{
			// Kept so startAxis can read units and limits.
			lastIo = io;

			// The whole panel starts disabled in the layout and becomes usable after the fifth
			// report.
			if (btnInit)
			{
				repCnt++;
				if (repCnt >= 5)
				{
					btnInit = false;
					scroll.IsEnabled = true;
				}
			}

			bool setupLabels = false;
			// Refreshes the channel labels when device time moves more than 500 ms from the last
			// refresh; Abs also catches a timestamp that jumps backwards.
			if (Math.Abs(labelTimestamp - io.TimestampIO) > 500)
			{
				labelTimestamp = io.TimestampIO;
				setupLabels = true;
			}

			// Výpočet vzorkovací frekvence grafu
			if (isStarted || setupLabels)
			{
				scanTimestamp = 0;
				// Example: with scanPeriod 3, reports 3, 6, 9… are kept. A label refresh while
				// stopped also advances the counter.
				if (++scanCounter >= scanPeriod)
				{
					scanCounter = 0;
					// Channels without an accessor stay null in their slot, so slot i always
					// matches channel i.
					double?[] values = new double?[graphChanels.Count];

					for (int i = 0; i < graphChanels.Count; i++)
					{
						DoubleAccessor? accessor = graphChanels[i].SelectedAccessor;
						if (accessor is not null)
						{
							// A value that is not a double is stored as 0 on the channel's own axis.
							values[i] = chanelMultiply[i] * (accessor.GetValue(io) as double?).GetValueOrDefault() + chanelOffset[i];

							// Po připojení slideru nebo spuštění grafu aktualizujte názvy kanálů
							if (setupLabels)
							{
								graphLabels[i].Text = string.Format(App.ResString("chanelP1P2"), i + 1, accessor.GetString(io, true));
							}
						}
					}

					if (isStarted)
					{
						// Seconds since startTimestamp; for example, 15300 against 12300 gives
						// 3.0.
						receiveTime = 0.001 * (io.TimestampIO - startTimestamp);
						inputData.Add(new ChartDataItem(receiveTime, values));
					}
				}
			}

			// While stopped, startTimestamp follows each report, so the first recorded sample is
			// timed from the last report before Start.
			if (!isStarted)
			{
				startTimestamp = io.TimestampIO;
				scanTimestamp = 0;
			}
		}

		#region Events

		private void GraphView_Loaded(object sender, RoutedEventArgs e)
		{
			// Inicializace grafů podle dostupných vstupů
			if (string.IsNullOrWhiteSpace(input))
			{
				foreach (GraphChanel chanel in graphChanels)
				{
					// Restores each picker's last choice, stored under the picker's name.
					chanel.SelectChanel(SecureStorage.Get(chanel.Name, "----"));
				}
			}
			else
			{
				// Explicit inputs replace the stored choices; input2 applies only to the second
				// picker.
				graphChanels[0].SelectChanel(input);
				if (!string.IsNullOrWhiteSpace(input2))
				{
					graphChanels[1].SelectChanel(input2);
				}
			}

			// Přihlášení se k příjmu dat z PRM9
			Application.Current?.Dispatcher.Invoke(async () =>
			{
				await Task.Delay(1000);
				ioNotification.IoStartNotify(IoNotification_OnIoReport, 100);
			});
		}

		private void GraphView_Unloaded(object sender, RoutedEventArgs e)
		{
			// Zapamatování online grafu
			foreach (GraphChanel chanel in graphChanels)
			{
				// Saved so the next Loaded can restore the choices.
				string name = chanel.SelectedAccessor?.Name ?? "-----";
				SecureStorage.Set(chanel.Name, name);
			}

			// Odhlášení od zpráv z PRM9
			ioNotification?.IoStopNotify(IoNotification_OnIoReport);
			refreshTimer.Dispose();
		}

		void timerFunc()
		{
			try
			{
				if (inputData.Count > 0)
				{
					// Hands the samples queued by IoNotification_OnIoReport to Data through
					// DoAndRemove.
					inputData.DoAndRemove((items) =>
					{
						Data.AddData(items);
					});
				}

				// Start má nastavený maximální rozsah pro případný zoom...
				start = Math.Max(0, receiveTime - ActualWindowSize);
				updateAxis(start, start + ActualWindowSize);

				graph.RefreshRequest();
			}
			catch (Exception ex)
			{
				// Logged so a failed redraw does not escape the dispatcher callback.
				AppLog.Write(ex);
			}
		}

		void timer(object? state)
		{
			// While stopped, queued samples are discarded each tick, so none appear after a later
			// Start.
			if (!isStarted)
			{
				refeshSkipCount = 0;
				inputData.DoAndRemove((items) =>
				{
				});
				return;
			}

			// Example: a 40 ms draw with refreshPeriod 20 gives refeshSkipCount = 3*40/20 = 6, so
			// a redraw happens on every 7th tick (about 140 ms); the count is capped at 100.
			if (refreshSkip++ >= refeshSkipCount)
			{
				refreshSkip = 0;
				try
				{
					// Invoke blocks the timer thread until the draw on the UI thread ends, so the
					// measured time is the real draw time.
					Application.Current?.Dispatcher.Invoke(() =>
					{
						DateTime time_sta = DateTime.Now;
						timerFunc();
						double work_time_ms = (DateTime.Now - time_sta).TotalMilliseconds;

						// Dopočítáme dobu, zda graf zvládám překreslovat v požadovaném čase.
						// Pokud ho nezvládám překreslovat, vynecháme ho.
						refeshSkipCount = Math.Min(100, (int)(3 * work_time_ms / refreshPeriod));
					});
				}
				catch (Exception e)
				{
					AppLog.Write(e);
				}
			}
		}

		private void graph_MouseMove(object sender, MouseEventArgs e)
		{
			// A plain left-button drag that has moved from the press point keeps the view from
			// panning before time 0 or too far past the data.
			if (!(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) ||
				  Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ||
				  Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) &&
				e.LeftButton == MouseButtonState.Pressed && e.GetPosition(graph) != lastLeftDown)
			{
				var ax = graph.Plot.BottomAxis.Dims as AxisDimensions;
				if (ax is not null)
				{
					// Example: dragged to -5..55 becomes 0..60; with MaxTime 100 and width 60, a
					// view past 106 is pulled back to 46..106.
					if (ax.Min < 0)
					{
						var w = ax.Max - ax.Min;
						updateAxis(0, w);
						graph.Refresh();
					}
					else if (ax.Min > 0)
					{
						var w = ax.Max - ax.Min;
						var n = Data.MaxTime + 0.1 * w;
						if (ax.Max > n)
						{
							updateAxis(n - w, n);
							graph.Refresh();
						}
					}
				}
				e.Handled = true;
			}
		}

		private void graph_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-click is blocked below service level.
			if (App.UILevel < CmdAuthResp.CmdAuthResult.Service)
				e.Handled = true;
		}

		private void graph_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool isService = App.UILevel >= CmdAuthResp.CmdAuthResult.Service;

			// While recording, left and middle presses are swallowed so the user cannot pan; the
			// press point is still recorded for graph_MouseMove.
			if (isStarted && e.MiddleButton == MouseButtonState.Pressed)
				e.Handled = true;
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				lastLeftDown = e.GetPosition(graph);
				if (isStarted)
					e.Handled = true;
			}
			// Right-button presses reach the plot only at service level.
			if (!isService && e.RightButton == MouseButtonState.Pressed)
				e.Handled = true;
		}

		private void graph_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Wheel zoom is blocked while recording; otherwise the window slider follows the
			// visible width.
			if (isStarted)
			{
				e.Handled = true;
			}
			else
			{
				// Queued, so the width is read after the plot has applied the zoom.
				Dispatcher.InvokeAsync(() =>
				{
					var ax = graph.Plot.BottomAxis.Dims as AxisDimensions;
					if (ax is not null)
					{
						windowSizeSlider.Value = ValueToLogSlider(windowSizeSlider, ax.Max - ax.Min);
					}
				});
			}
		}

		private void intervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The handler can fire while InitializeComponent is still running, before the interval
			// box exists.
			if (interval is null) return;

			double intervalValue = LogSliderToValue(intervalSlider);
			// G2 keeps two significant digits: 1.234 shows as "1.2".
			string val = $"{intervalValue:G2}";
			if (interval.Text != val) interval.Text = val;

			// Long intervals are split: 2.3 s gives d = 2300, scanPeriod 4 and notifyPeriod 575,
			// so every 4th report is kept, one per 2300 ms. The notify period stays between 500
			// and 999 ms.
			long d = (long)TimeSpan.FromSeconds(intervalValue).TotalMilliseconds;
			if (d > 500)
			{
				int scanPeriodVal = (int)(d / 500);
				int notifyPeriod = (int)(d / scanPeriodVal);

				ioNotification.IoSetNotifyPeriod(notifyPeriod);
				this.scanPeriod = scanPeriodVal;
			}
			else
			{
				ioNotification.IoSetNotifyPeriod((int)d);
				// Short intervals are requested directly and every report is kept.
				this.scanPeriod = 0;
			}
		}

		private void windowSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Guards the same initialisation order as intervalSlider_ValueChanged.
			if (windowSize is null) return;

			double size = LogSliderToValue(windowSizeSlider);
			ActualWindowSize = TimeSpan.FromSeconds(size).TotalSeconds;

			// Pokud graf neběží, přizpůsobí se zobrazený rozsah délce okna z posuvníku.
			if (!isStarted)
			{
				var ax = graph.Plot.BottomAxis.Dims as AxisDimensions;
				if (ax is not null)
				{
					// Example: visible end 80, window 30, data up to 70 gives start 50, end 70,
					// start again 40, so the view is 40..70. If Data.MaxTime is 0, the width floor
					// of 0.001 gives 0..0.001.
					double start = Math.Max(0, ax.Max - ActualWindowSize);
					double end = Math.Min(Data.MaxTime, start + ActualWindowSize);
					start = Math.Max(0, end - ActualWindowSize);
					double w = Math.Max(0.001, end - start);
					end = start + w;
					updateAxis(start, end);
					graph.Refresh();
				}
			}

			string val = $"{ActualWindowSize:F1}";
			if (windowSize.Text != val) windowSize.Text = val;
		}

		#region Užitečné funkce pro slidery
		double LogSliderToValue(Slider slider)
		{
			// The slider's Tag holds the exponent as text; a missing or unparsable Tag gives 1, a
			// linear slider.
			double power = Utils.ParseDef(slider.Tag as string, 1.0);

			double es = (slider.Value - slider.Minimum);
			double total = (slider.Maximum - slider.Minimum);

			// Example: range 0..100 with exponent 2: position 50 gives 100*(0.5^2) = 25.
			return total * Math.Pow(es / total, power) + slider.Minimum;
		}
		
		double ValueToLogSlider(Slider slider, double newValue)
		{
			// Invertujme mocninu tak, aby správně fungovala při roundtrip převodu.
			double power = 1.0 / Utils.ParseDef(slider.Tag as string, 1.0);

			newValue = Utils.Clamp(newValue, slider.Minimum, slider.Maximum);
			double es = (newValue - slider.Minimum);
			double total = (slider.Maximum - slider.Minimum);
			return total * Math.Pow(es / total, power) + slider.Minimum;
		}
		#endregion

		private void chanel_EnableChanged(object sender, RoutedEventArgs e)
		{
			// Blocks re-entry while visibility is being applied.
			if (lockVisibility) return;

			try
			{
				lockVisibility = true;
				bool enabled = true;
				for (int i = 0; i < graphChanels.Count; i++)
				{
					GraphChanel c = graphChanels[i];
					if (c is not null)
					{
						enabled &= c.ChanelIsEnabled;
						// Index i selects the series that updateDataSeries built for this channel.
						Data.SetVisible(i, c.ChanelIsEnabled);
					}
				}
				graph.Refresh();
			}
			finally
			{
				lockVisibility = false;
			}
		}

		private void chanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A new selection drops the plotted data; the labels refill on the next label refresh.
			Data.ClearData();
			foreach (TextBlock c in graphLabels)
			{
				c.Text = "";
			}
		}

		private void scroll_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Keeps the content 10 px smaller than the viewport in each direction.
			mainGroup.Width = scroll.ActualWidth - 10;
			mainGroup.Height = scroll.ActualHeight - 10;
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				SaveFileDialog saveFileDialog = new SaveFileDialog
				{
					FileName = "PRM9.png",
					Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg, *.jpeg)|*.jpg;*.jpeg|BMP Files (*.bmp)|*.bmp|CSV Files (*.csv)|*.csv"
				};

				bool? result = saveFileDialog.ShowDialog();
				if (result == true)
				{
					if (Path.GetExtension(saveFileDialog.FileName) == ".csv")
					{
						string buildCsv = Data.ToCSV();
						File.WriteAllText(saveFileDialog.FileName, buildCsv);
					}
					else
					{
						var dim = graph.ActualWidth;
						// The height works out to ActualHeight, so the image matches the on-screen
						// size.
						graph.Plot.SaveFig(saveFileDialog.FileName, width: (int)dim, height: (int)(graph.ActualHeight / graph.ActualWidth * dim));
					}
				}
			}
			catch (Exception ex)
			{
				AppLog.Write(ex);
				MsgBox.Show((App.Current as App)?.MainWindow, ex.ToString(), App.ResString("ERROR_TITLE"), MsgBox.MsgBoxStyle.OK, MsgBox.MsgBoxIcon.Error);
			}
		}

		private void btnStart_Click(object sender, RoutedEventArgs e)
		{
			// isStarted stays false while Data is cleared, so the timer discards the queue instead
			// of drawing; startAxis then rebuilds the axes and series.
			isStarted = false;
			btnStart.IsEnabled = false;
			btnStop.IsEnabled = true;
			Data.ClearData();
			enableChannelChange(false);
			startTime = DateTime.Now;
			isStarted = true;
			startAxis();
		}

		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			isStarted = false;
			btnStop.IsEnabled = false;
			btnStart.IsEnabled = true;
			enableChannelChange(true);
			graph.Configuration.Quality = QualityMode.High;
			graph.Refresh();
		}

		void enableChannelChange(bool enable)
		{
			foreach (GraphChanel c in graphChanels)
			{
				c.ChanelChangeIsEnabled = enable;
			}
		}

		#region Input validations
		private void numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
		}

		private void numeric_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter commits the value the same way as leaving the box.
				numeric_LostFocus(sender, new RoutedEventArgs());
			}
		}

		private void numeric_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb is null) return;
			// Each box is paired with its slider by name, for example interval and intervalSlider.
			var slider = FindName(tb.Name + "Slider") as Slider;
			if (slider is null) return;

			// Unparsable text falls back to the slider's current value; the value is clamped,
			// formatted with the box's Tag, and pushed back to the slider, whose handler sets the
			// text again.
			double val = Utils.ParseDef(tb.Text, LogSliderToValue(slider));
			val = Utils.Clamp(val, slider.Minimum, slider.Maximum);
			tb.Text = val.ToString(tb.Tag as string);
			slider.Value = ValueToLogSlider(slider, val);
		}
		#endregion

		private void ManualControl_ValueChanged(object sender, EventArgs e)
		{
			if (sender is ManualControl man)
			{
				// Sends the manual generator settings to the device on every change.
				man.SetGenerator(ioNotification);
			}
		}
		#endregion
	   
	   #region Config handling

		private void config_LostFocus(object sender, RoutedEventArgs e)
		{
			// Ignored while showConfig is filling the boxes.
			if (!lockConfigChange)
			{
				makeConfig();
			}
		}

		private void config_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				config_LostFocus(sender, new RoutedEventArgs());
			}
		}

		private void showConfig()
		{
			try
			{
				lockConfigChange = true;
				// Each box is enabled by its own flag passed to config.IsEnabled; the four
				// dithering boxes share one flag.
				pidP.Visibility = pidI.Visibility = pidD.Visibility = Visibility.Visible;

				pidP.Text = config.Position_PID.Kp.ToString("G5");
				pidP.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_POS_P);
				pidI.Text = config.Position_PID.Ki.ToString("G5");
				pidI.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_POS_I);
				pidD.Text = config.Position_PID.Kd.ToString("G5");
				pidD.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_POS_D);

				pidCoilAP.Text = config.CoilA_PID.Kp.ToString("G5");
				pidCoilAP.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRA_P);
				pidCoilAI.Text = config.CoilA_PID.Ki.ToString("G5");
				pidCoilAI.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRA_I);
				pidCoilAD.Text = config.CoilA_PID.Kd.ToString("G5");
				pidCoilAD.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRA_D);

				pidCoilBP.Text = config.CoilB_PID.Kp.ToString("G5");
				pidCoilBP.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRB_P);
				pidCoilBI.Text = config.CoilB_PID.Ki.ToString("G5");
				pidCoilBI.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRB_I);
				pidCoilBD.Text = config.CoilB_PID.Kd.ToString("G5");
				pidCoilBD.IsEnabled = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_PID_CURRB_D);

				dithAAmpl.Text = config.CoilA_Dithering.Amplitude.ToString("F0");
				dithAFreq.Text = config.CoilA_Dithering.Frequency.ToString("F0");
				dithBAmpl.Text = config.CoilB_Dithering.Amplitude.ToString("F0");
				dithBFreq.Text = config.CoilB_Dithering.Frequency.ToString("F0");
				bool e = config.IsEnabled(PRM9Config.ENABLED_FUNCTION_DITHERING);
				dithAAmpl.IsEnabled = e;
				dithAFreq.IsEnabled = e;
				dithBAmpl.IsEnabled = e;
				dithBFreq.IsEnabled = e;
			}
			finally
			{
				lockConfigChange = false;
			}
		}

		private double parseText(TextBox textBox, double defValue, double minValue, double maxValue)
		{
			// Unparsable text keeps defValue, and the result is clamped; for example, 15 with
			// limits 0..10 gives 10.
			return Utils.Clamp(Utils.ParseDef(textBox.Text, defValue), minValue, maxValue);
		}

		private void makeConfig()
		{
			config.Position_PID.Kp = parseText(pidP, config.Position_PID.Kp, PIDConfig.Kp_Limits.min, PIDConfig.Kp_Limits.max);
			config.Position_PID.Ki = parseText(pidI, config.Position_PID.Ki, PIDConfig.Ki_Limits.min, PIDConfig.Ki_Limits.max);
			config.Position_PID.Kd = parseText(pidD, config.Position_PID.Kd, PIDConfig.Kd_Limits.min, PIDConfig.Kd_Limits.max);

			config.CoilA_PID.Kp = parseText(pidCoilAP, config.CoilA_PID.Kp, PIDConfig.Kp_Limits.min, PIDConfig.Kp_Limits.max);
			config.CoilA_PID.Ki = parseText(pidCoilAI, config.CoilA_PID.Ki, PIDConfig.Ki_Limits.min, PIDConfig.Ki_Limits.max);
			config.CoilA_PID.Kd = parseText(pidCoilAD, config.CoilA_PID.Kd, PIDConfig.Kd_Limits.min, PIDConfig.Kd_Limits.max);

			// With a single coil, coil B copies coil A, and the hidden B boxes are ignored.
			if (config.SingleCoilConfig)
			{
				config.CoilB_PID.Kp = config.CoilA_PID.Kp;
				config.CoilB_PID.Ki = config.CoilA_PID.Ki;
				config.CoilB_PID.Kd = config.CoilA_PID.Kd;
			}
			else
			{
				config.CoilB_PID.Kp = parseText(pidCoilBP, config.CoilB_PID.Kp, PIDConfig.Kp_Limits.min, PIDConfig.Kp_Limits.max);
				config.CoilB_PID.Ki = parseText(pidCoilBI, config.CoilB_PID.Ki, PIDConfig.Ki_Limits.min, PIDConfig.Ki_Limits.max);
				config.CoilB_PID.Kd = parseText(pidCoilBD, config.CoilB_PID.Kd, PIDConfig.Kd_Limits.min, PIDConfig.Kd_Limits.max);
			}

			config.CoilA_Dithering.Amplitude = parseText(dithAAmpl, config.CoilA_Dithering.Amplitude, Dithering.Amplitude_Limits.min, Dithering.Amplitude_Limits.max);
			config.CoilA_Dithering.Frequency = parseText(dithAFreq, config.CoilA_Dithering.Frequency, Dithering.Frequency_Limits.min, Dithering.Frequency_Limits.max);
			if (config.SingleCoilConfig)
			{
				config.CoilB_Dithering.Amplitude = config.CoilA_Dithering.Amplitude;
				config.CoilB_Dithering.Frequency = config.CoilA_Dithering.Frequency;
			}
			else
			{
				config.CoilB_Dithering.Amplitude = parseText(dithBAmpl, config.CoilB_Dithering.Amplitude, Dithering.Amplitude_Limits.min, Dithering.Amplitude_Limits.max);
				config.CoilB_Dithering.Frequency = parseText(dithBFreq, config.CoilB_Dithering.Frequency, Dithering.Frequency_Limits.min, Dithering.Frequency_Limits.max);
			}

			// Rewrites the boxes with the clamped values that will be sent.
			showConfig();

			// Sends only when the settings differ from the last sent or loaded state, so repeated
			// focus changes do not resend.
			string sig = config.ToComparableString();
			if (compareConfig != sig)
			{
				compareConfig = sig;
				ioNotification.SetConfig(config);
			}
		}

		public void LoadConfig(PRM9Config config, PRM9ServiceCalib serviceCalib)
		{
			// Edits go to a copy; the comparison string comes from the loaded settings, so leaving
			// a box unchanged sends nothing.
			this.config = config.clone();
			compareConfig = config.ToComparableString();
			if (config.SingleCoilConfig)
			{
				// Hidden keeps the layout space of the coil B boxes and labels.
				pidCoilBD.Visibility = Visibility.Hidden;
				pidCoilBI.Visibility = Visibility.Hidden;
				pidCoilBP.Visibility = Visibility.Hidden;
				dithBAmpl.Visibility = Visibility.Hidden;
				dithBFreq.Visibility = Visibility.Hidden;
				dithBLabel.Visibility = Visibility.Hidden;
				pidCoilBDLabel.Visibility = Visibility.Hidden;
				pidCoilBILabel.Visibility = Visibility.Hidden;
				pidCoilBPLabel.Visibility = Visibility.Hidden;
				dithBAmplLabel.Visibility = Visibility.Hidden;
				dithBFreqLabel.Visibility = Visibility.Hidden;
			}
			showConfig();
		}

		public PRM9Config GetConfig()
		{
			// Returns the working copy with any edits; it is null before LoadConfig.
			return config;
		}


		#endregion

	}
}
