/*
 * Edits the dithering amplitude and frequency of one coil inside a private configuration and draws
 * a triangle-wave preview of them on the canvas. LoadConfig picks the coil's Dithering object and
 * pushes its values into the two sliders. From then on the sliders are the working state, and
 * GetConfig writes them back as integers. Slider moves, committed text boxes and drags on the
 * preview all end by setting a slider, whose ValueChanged handler updates the matching text box
 * and calls build. build redraws everything and stores the handle positions that testMousePos and
 * canvas_MouseMove use to start and steer drags.
 */
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for DitherView.xaml
    /// </summary>
    public partial class DitherView : UserControl, IConfigControl
    {
        /// <summary>
        /// Chooses whether LoadConfig edits CoilA_Dithering or CoilB_Dithering of the
        /// configuration.
        /// </summary>
        public enum DitherCoil { CoilA, CoilB };

        private PRM9Config config;
        private IConfigTracker cfgTracker;
        private DitherCoil coil;
        /// <summary>
        /// Set only by LoadConfig; until then it is null and GetConfig does not save the sliders.
        /// </summary>
        private Dithering dithering;
        /// <summary>
        /// Y of the zero axis from the last build. testMousePos separates the period and amplitude
        /// handles on it, and the amplitude drag scales against it.
        /// </summary>
        double periodYTest;
        /// <summary>
        /// X of the period marker from the last build, the hit target for period drags.
        /// </summary>
        double periodXTest;
        /// <summary>
        /// Y of the blue peak line from the last build, the hit target for amplitude drags.
        /// </summary>
        double amplitudeYTest;

        /// <summary>
        /// Set by testMousePos on a hit: true for the period marker, false for the peak line. It is
        /// read while a drag runs.
        /// </summary>
        bool dragPeriodMode;
        /// <summary>
        /// True from the move that starts a drag until the first move seen with the left button up.
        /// It also stops frequencySlider_ValueChanged from redrawing, since the period drag redraws
        /// itself.
        /// </summary>
        bool mouseDrag = false;

        public DitherView(IConfigTracker cfgTracker, DitherCoil coil)
        {
            this.cfgTracker = cfgTracker;
            this.coil = coil;
            InitializeComponent();
        }

        public PRM9Config GetConfig()
        {
            if (dithering != null)
            {
                // Values are truncated, so a slider at 12.9 is saved as 12.
                dithering.Amplitude = (int)amplitudeSlider.Value;
                dithering.Frequency = (int)frequencySlider.Value;
            }
            // Before LoadConfig a new default configuration is returned.
            return config ?? new PRM9Config();
        }

        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            config = cfg.clone();
            dithering = coil == DitherCoil.CoilA ? config.CoilA_Dithering : config.CoilB_Dithering;
            // Setting the sliders raises their ValueChanged handlers, which fill the text boxes
            // and redraw the preview. CfgTrackerStart is reached only after both sliders hold the
            // loaded values.
            amplitudeSlider.Value = dithering.Amplitude;
            frequencySlider.Value = dithering.Frequency;
            cfgTracker.CfgTrackerStart(this);
        }

        private void graph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var h = graph.ActualHeight;
            // The side columns are subtracted by their Width.Value, which is used as a pixel
            // count. The middle cell becomes the largest square that fits: a 500 x 300 graph with
            // 50 px side columns gives min(300, 400) = 300.
            var w = graph.ActualWidth - column1.Width.Value - column3.Width.Value;
            var r = Math.Min(h, w);
            column2.Width = new GridLength(r); // lower of width/height
            row1.Height = new GridLength(r);
        }

        private void scrollView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any resize of the scroll viewer sets the square back to 200 x 200 px.
            column2.Width = new GridLength(200);
            row1.Height = new GridLength(200);
        }

        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            build();
        }

        private void build()
        {
            // build runs from SizeChanged and ValueChanged handlers, which can fire before
            // InitializeComponent has assigned every named element.
            if (frequencySlider == null || amplitudeSlider == null || canvas == null) return;

            canvas.Children.Clear();

            //horizontal
            double yPos = canvas.ActualHeight / 2;
            // The axis sits at half the canvas height and is kept so the mouse handlers can test
            // against it without redrawing.
            periodYTest = yPos;

            canvas.Children.Add(new Line
            {
                X1 = 0,
                X2 = canvas.ActualWidth,
                Y1 = yPos,
                Y2 = yPos,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                SnapsToDevicePixels = true
            });

            //draw principle

            double repeat = 8 * canvas.ActualWidth / frequencySlider.Value / 4;

            // repeat is a quarter period in pixels, 2W / frequency, so the canvas shows frequency
            // / 8 periods: W = 400 and frequency 16 give repeat 50 and a 200 px period. maxAmp
            // maps amplitude 120 to half the height, the top edge: H = 240 and amplitude 60 give
            // 60 px.
            double maxAmp = amplitudeSlider.Value * canvas.ActualHeight / 240;
            amplitudeYTest = yPos - maxAmp;

            PointCollection points = new PointCollection();

            // Each pass adds one period as four points (zero, peak, zero, trough) and moves x by
            // four repeats in total. Running two repeats past the right edge carries the line to
            // the border.
            for (double x = 0; x < canvas.ActualWidth + repeat * 2; x += repeat)
            {
                points.Add(new Point(x, yPos));
                x += repeat;
                points.Add(new Point(x, yPos - maxAmp));
                x += repeat;
                points.Add(new Point(x, yPos));
                x += repeat;
                points.Add(new Point(x, yPos + maxAmp));
            }

            var waveform = new Polyline()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                SnapsToDevicePixels = true,
                StrokeMiterLimit = 0,
                Points = points
            };

            canvas.Children.Add(waveform);

            canvas.Children.Add(new Line
            {
                X1 = 0,
                X2 = canvas.ActualWidth,
                Y1 = yPos - maxAmp,
                Y2 = yPos - maxAmp,
                Stroke = Brushes.Blue,
                StrokeThickness = 0.5,
                SnapsToDevicePixels = true,
            });

            // Vertical marker at the end of the first period, from the axis to the bottom;
            // periodXTest hit-tests it.
            canvas.Children.Add(new Line
            {
                X1 = repeat * 4,
                X2 = repeat * 4,
                Y1 = yPos,
                Y2 = canvas.ActualHeight,
                Stroke = Brushes.Blue,
                StrokeThickness = 0.5,
                SnapsToDevicePixels = true,
            });

            // Ceiling plus 0.5 puts the 1 px arrow on a pixel centre, since it is drawn without
            // device-pixel snapping. Math.Max keeps the arrow at least 0.1 px long when the
            // amplitude is zero.
            double x0 = double.Ceiling(repeat * 3) + 0.5;
            var arrowAmp = CanvasUtils.BuildOuterArrow(x0, yPos - Math.Max(0.1, maxAmp), x0, yPos);
            waveform = new Polyline()
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                SnapsToDevicePixels = false,
                StrokeMiterLimit = 0,
                Points = arrowAmp
            };

            var ampText = buildText(amplitude.Text + "%");
            var size = CanvasUtils.MeasureString(ampText);

            // The label sits 10 px above the peak line and to the right of the arrow.
            ampText.Margin = new Thickness(x0 + 5, yPos - maxAmp - 10 - size.Height, 0, 0);

            canvas.Children.Add(ampText);
            canvas.Children.Add(waveform);

            //period
            double y0 = canvas.ActualHeight - 10.5;

            // Uses the same half-pixel alignment as the amplitude arrow, at the end of the first
            // period. y0 is 10.5 px above the bottom.
            x0 = double.Ceiling(repeat * 4) + 0.5;
            periodXTest = x0;

            // Gives the period in milliseconds from the frequency: 50 gives "20 msec" and 3 gives
            // "333.33 msec".
            var freqText = (1000 / frequencySlider.Value).ToString("0.## msec");
            
            var freqTextBlock = buildText(freqText);
            size = CanvasUtils.MeasureString(freqTextBlock);

            PointCollection outerArr;
            // When the marker is more than 1.5 label widths from the left edge, the label is
            // centred over a double arrow from 0 to x0. Otherwise it goes 10 px right of the
            // marker with an outer arrow.
            if (x0 > size.Width * 1.5)
            {
                freqTextBlock.Margin = new Thickness((x0 - size.Width)*0.5, y0 - 10 - size.Height, 0, 0);
                outerArr = CanvasUtils.BuildDoubleArrow(x0, y0, 0, y0);
            }
            else
            {
                freqTextBlock.Margin = new Thickness(x0 + 10, y0 - 10 - size.Height, 0, 0);
                outerArr = CanvasUtils.BuildOuterArrow(x0, y0, 0, y0);
            }
            waveform = new Polyline()
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                SnapsToDevicePixels = false,
                StrokeMiterLimit = 0,
                Points = outerArr
            };

            canvas.Children.Add(freqTextBlock);
            canvas.Children.Add(waveform);
        }


        private void frequencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            frequency.Text = e.NewValue.ToString("0");
            // During a drag, the period branch of canvas_MouseMove calls build after setting the
            // value, so the redraw is skipped here to draw only once.
            if (!mouseDrag)
                build();
        }

        private void amplitudeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            amplitude.Text = e.NewValue.ToString("0");
            // Amplitude drags rely on this call for their redraw.
            build();
        }

        private void numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
        }

        private void numeric_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter commits the text the same way as leaving the box.
                numeric_LostFocus(sender, new RoutedEventArgs());
            }
        }

        TextBlock buildText(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = Brushes.Black
            };
        }

        private void numeric_LostFocus(object sender, RoutedEventArgs e)
        {
            var el = sender as TextBox;
            // The slider is found by name, so each text box needs a slider named after it plus
            // "Slider": amplitude pairs with amplitudeSlider.
            var slider = this.FindName(el.Name + "Slider") as Slider;

            // The slider's current value is passed to ParseDef as the default, and the result is
            // clamped to the slider's range. The text is written with the format string in the
            // box's Tag; if the value changed, the slider's ValueChanged handler then rewrites it
            // with format "0".
            var val = Utils.ParseDef(el.Text, slider.Value);
            val = Utils.Clamp(val, slider.Minimum, slider.Maximum);
            el.Text = val.ToString(el.Tag as string);
            slider.Value = val;
        }

        private bool testMousePos(double xPos, double yPos)
        {
            bool result = false;

            // Screen y grows downward, so this is the area below the axis, where the period marker
            // runs. Being within 20 px of the marker horizontally selects period mode.
            if (yPos > periodYTest)
            {
                result = Math.Abs(xPos - periodXTest) < 20;
                if (result)
                    dragPeriodMode = true;
            }

            // Otherwise, points no more than 20 px below the axis hit the peak line if they are
            // within 20 px of it vertically. With the axis at 100 and the peak line at 50, a point
            // at y 60 selects amplitude mode. On a miss, dragPeriodMode keeps its old value.
            if (!result && yPos < (periodYTest + 20))
            {
                result = Math.Abs(yPos - amplitudeYTest) < 20;
                if (result)
                    dragPeriodMode = false;
            }

            return result;
        }

        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Drags are driven only by mouse moves: the button state is polled here, and capture
            // is released on the first move seen with the button up.
            bool mouseDown = e.LeftButton == MouseButtonState.Pressed;
            Point pos = e.GetPosition(canvas);

            if (!mouseDown && Mouse.Captured == canvas)
            {
                Mouse.Capture(null);
            }

            if (mouseDrag)
            {
                if (!mouseDown) // drag disabled
                {
                    canvas.Cursor = Cursors.Arrow;
                    mouseDrag = false;
                    return;
                }

                if (dragPeriodMode) // period mode
                {
                    canvas.Cursor = Cursors.SizeWE;
                    // Inverts the period width 8W / frequency so the marker follows the pointer: W
                    // = 400 and x = 200 give 16. Math.Max keeps the divisor at 5 px or more when
                    // the pointer is at or left of the canvas edge.
                    var newVal = 8 * (canvas.ActualWidth / Math.Max(5, pos.X));
                    frequencySlider.Value = Utils.Clamp(newVal, frequencySlider.Minimum, frequencySlider.Maximum);
                    build();
                }
                else // amplitude mode
                {
                    canvas.Cursor = Cursors.SizeNS;
                    // Inverts maxAmp, since the axis is at half the height: axis 100 and y 50 give
                    // 60. Points below the axis give negative values before the clamp to the
                    // slider range.
                    double newVal = 120.0 * (periodYTest - pos.Y) / periodYTest;
                    amplitudeSlider.Value = Utils.Clamp(newVal, amplitudeSlider.Minimum, amplitudeSlider.Maximum);
                }
            }
            else
            {
                if (testMousePos(pos.X, pos.Y))
                {
                    canvas.Cursor = dragPeriodMode ? Cursors.SizeWE : Cursors.SizeNS;

                    if (mouseDown)
                    {
                        mouseDrag = true;
                        // Capturing the mouse keeps move events coming when the pointer leaves the
                        // canvas during the drag.
                        Mouse.Capture(canvas);
                    }
                }
                else
                    canvas.Cursor = Cursors.Arrow;
            }
        }
    }
}
