/*
 * Edits one gain, deadband and threshold block of a PRM9Config and plots the input-to-output curve
 * that block produces. LoadConfig clones the configuration and picks the block by Channel. It then
 * shapes the panel for that channel (sensor mode, single-coil range, per-function enabling), loads
 * the block into the sliders, and only then starts the config tracker. The sliders hold the
 * working values: each ValueChanged copies the value into the text box whose name is the slider's
 * minus "Slider" and redraws, while a committed text box is parsed, clamped and written back into
 * its slider. build redraws the canvas from the sliders through XPos/YPos, and GetConfig copies
 * the sliders back into the block and returns the clone.
 */
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for GainView.xaml
    /// </summary>
    public partial class GainView : UserControl, IConfigControl
    {
        /// <summary>
        /// Chooses which block LoadConfig edits: User_GDT, Service_GDT (with the Active checkboxes)
        /// or Sensor_GDT (sensor mode).
        /// </summary>
        public enum Channel
        {
            User,
            Service,
            Sensor,
        }
        /// <summary>
        /// True only while the Negative polarity radio is checked; XPos uses it to mirror the plot
        /// left to right.
        /// </summary>
        private bool Negative => polarityNegative.IsChecked ?? false;

        /// <summary>
        /// Set from SingleCoilConfig for the User and Service channels; it switches the plot to a
        /// 0..100 range on both axes and hides the Negative group.
        /// </summary>
        private bool positiveOnly = false;
        /// <summary>
        /// Private clone of the loaded configuration; edits reach the caller only through the
        /// object GetConfig returns.
        /// </summary>
        private PRM9Config config;
        private GdtConfig gdt;
        private IConfigTracker cfgTracker;
        private Channel channel;
        private bool SensorMode = false;

        /// <summary>
        /// Bounds of the plotted value range in percent; LoadConfig raises minimValue in
        /// single-coil mode.
        /// </summary>
        private double minimValue = -100;
        private double maximValue = 100;

        /// <summary>
        /// Corners of the value-space plot frame that DestPointX clips against; LoadConfig rebuilds
        /// them once minimValue is final.
        /// </summary>
        private Point minXminY = new Point(-100, -100);
        private Point maxXminY = new Point(100, -100);
        private Point minXmaxY = new Point(-100, 100);
        private Point maxXmaxY = new Point(100, 100);

        public GainView(IConfigTracker cfgTracker, Channel channel)
        {
            this.cfgTracker = cfgTracker;
            this.channel = channel;
            InitializeComponent();
            scrollView.SizeChanged += ScrollView_SizeChanged;
            graph.SizeChanged += Graph_SizeChanged;
            content.SizeChanged += GraphContent_SizeChanged;
        }

        /// <summary>
        /// The canvas's pixel size feeds XPos/YPos, so every layout change of the plot needs a full
        /// redraw.
        /// </summary>
        private void GraphContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            build();
        }

        private void ScrollView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Puts the plot back to its 250-pixel default on every viewer resize;
            // Graph_SizeChanged then fits it again to the space the group box gets.
            row1.Height = new GridLength(250);
            column2.Width = new GridLength(250);
        }

        private void Graph_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Keeps the plot square with the largest side that still leaves room for the rulers.
            // For example, a 600x400 area gives 600-40-40 = 520 and 400-30-10 = 360, so the side
            // is 360.
            var width = e.NewSize.Width - column1.Width.Value - column3.Width.Value;
            var height = e.NewSize.Height - row2.Height.Value - row3.Height.Value;
            var val = Math.Min(width, height);
            row1.Height = new GridLength(val);
            column2.Width = new GridLength(val);
        }

        public PRM9Config GetConfig()
        {
            // gdt is null until LoadConfig has run; in that case no slider values are stored and a
            // fresh PRM9Config is returned.
            if (gdt != null)
            {
                gdt.PositiveGain = positiveGainSlider.Value;
                gdt.NegativeGain = negativeGainSlider.Value;
                gdt.PositiveDeadband = positiveDeadbandSlider.Value;
                gdt.NegativeDeadband = negativeDeadbandSlider.Value;
                gdt.Threshold = thresholdSlider.Value;
            }

            var result = config ?? new PRM9Config();
            if (SensorMode)
            {
                result.InvPolSen = polarityNegative.IsChecked ?? false;
            }
            // The Active flags are written only for the Service channel, where the group is shown,
            // and only for checkboxes that are enabled, so a flag the panel cannot edit keeps its
            // loaded value.
            if (activeGroup.Visibility == Visibility.Visible)
            {
                if (gainActive.IsEnabled)
                    result.useGainService = gainActive.IsChecked ?? false;
                if (deadbandActive.IsEnabled)
                    result.useOffsetService = deadbandActive.IsChecked ?? false;
                if (tresholdActive.IsEnabled)
                    result.useThrService = tresholdActive.IsChecked ?? false;
            }
            return result;
        }

        private void setSensorMode()
        {
            // In sensor mode the deadband columns are hidden and collapsed to zero width. The
            // threshold slider becomes an offset that may go down to -100, and the polarity choice
            // is shown; build then draws with build_sensor.
            SensorMode = true;

            positiveDeadbandSlider.Visibility = Visibility.Collapsed;
            positiveDeadband.Visibility = Visibility.Collapsed;
            positiveDeadbandLabel.Visibility = Visibility.Collapsed;

            negativeDeadbandSlider.Visibility = Visibility.Collapsed;
            negativeDeadband.Visibility = Visibility.Collapsed;
            negativeDeadbandLabel.Visibility = Visibility.Collapsed;

            positiveDeadbandColumn.Width = new GridLength(0);
            negativeDeadbandColumn.Width = new GridLength(0);

            thresholdSlider.Minimum = -100;
            thresholdGroup.Header = App.ResString("OffsetPercent");
            negativeGroup.Visibility = Visibility.Visible;
        }


        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            // The clone means that cancelling the panel leaves cfg untouched.
            config = cfg.clone();
            switch (channel)
            {
                case Channel.Service:
                    gdt = config.Service_GDT;

                    activeGroup.Visibility = Visibility.Visible;
                    // Checking a box fires active_Checked, which can reset the gain, deadband and
                    // threshold sliders of unchecked functions to neutral values; the slider
                    // loading further down must stay after this so the stored block overwrites
                    // those resets.
                    tresholdActive.IsChecked = config.useThrService;
                    deadbandActive.IsChecked = config.useOffsetService;
                    gainActive.IsChecked = config.useGainService;
                    positiveOnly = config.SingleCoilConfig;
                    break;
                case Channel.Sensor:
                    gdt = config.Sensor_GDT;

                    setSensorMode();

                    // Setting these radios fires polarityPositive_Checked, which redraws with the
                    // loaded polarity.
                    polarityNegative.IsChecked = config.InvPolSen;
                    polarityPositive.IsChecked = !config.InvPolSen;
                    contentGroup.Header = App.ResString("SensorGainAndOffset");
                    break;
                default:
                    gdt = config.User_GDT;
                    positiveOnly = config.SingleCoilConfig;
                    // Each function the device does not report as enabled leaves its text box and
                    // slider read-only, while the value is still loaded and saved.
                    var enabled = cfg.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.GAIN_PLUS);
                    positiveGain.IsEnabled = enabled;
                    positiveGainSlider.IsEnabled = enabled;

                    enabled = cfg.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.GAIN_MINUS);
                    negativeGain.IsEnabled = enabled;
                    negativeGainSlider.IsEnabled = enabled;

                    enabled = cfg.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.DEADBAND_PLUS);
                    positiveDeadband.IsEnabled = enabled;
                    positiveDeadbandSlider.IsEnabled = enabled;

                    enabled = cfg.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.DEADBAND_MINUS);
                    negativeDeadband.IsEnabled = enabled;
                    negativeDeadbandSlider.IsEnabled = enabled;

                    enabled = cfg.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.THRESHOLD);
                    threshold.IsEnabled = enabled;
                    thresholdSlider.IsEnabled = enabled;

                    activeGroup.Visibility = Visibility.Collapsed;
                    tresholdActive.Visibility = Visibility.Collapsed;

                    gainActive.IsEnabled = config.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.SERVICE);
                    deadbandActive.IsEnabled = config.IsEnabled(PRM9Config.SUPPORTED_FUNCTIONS.DEADBAND_ACTIVE);

                    contentGroup.Header = App.ResString("CommandSignalUserDeadbandAndThreshold");

                    break;
            }

            // Each assignment fires valueChanged, which fills the matching text box and redraws.
            positiveGainSlider.Value = gdt.PositiveGain;
            negativeGainSlider.Value = gdt.NegativeGain;
            positiveDeadbandSlider.Value = gdt.PositiveDeadband;
            negativeDeadbandSlider.Value = gdt.NegativeDeadband;
            thresholdSlider.Value = gdt.Threshold;

            // Single-coil mode has no negative half: the rulers are relabelled 0..100 in steps of
            // 10, and XPos/YPos map 0 to the bottom-left corner.
            if (positiveOnly)
            {
                minimValue = 0.000001;
                horizontalRuller.Minimum = 0;
                horizontalRuller.Step = 10;
                verticalRuller1.Minimum = 0 ;
                verticalRuller1.Step = 10;
                verticalRuller2.Minimum = 0 ;
                verticalRuller2.Step = 10;
                negativeGainDeadbandGroup.Visibility = Visibility.Collapsed;
            }

            minXminY = new Point(minimValue, minimValue);
            maxXminY = new Point(maximValue, minimValue);
            minXmaxY = new Point(minimValue, maximValue);
            maxXmaxY = new Point(maximValue, maximValue);

            // Called last, so the tracker starts from controls that already hold the loaded
            // values.
            cfgTracker.CfgTrackerStart(this);
        }

        /// <summary>
        /// Builds the segment of equ from sourceX to destX and tests it against the frame edges in
        /// the order left, bottom, right, top. It returns the first intersection LinesIntersection
        /// reports, or the unclipped end point when there is none, so the caller gets the visible
        /// end of the line.
        /// </summary>
        private Point DestPointX(CanvasUtils.LineEquation equ, double sourceX, double destX)
        {
            var source = new Point(sourceX, equ.y(sourceX));
            var dest = new Point(destX, equ.y(destX));
            var res = CanvasUtils.LineEquation.LinesIntersection(source, dest, minXminY, minXmaxY);
            if (res != null)
                return res.Value;
            res = CanvasUtils.LineEquation.LinesIntersection(source, dest, minXminY, maxXminY);
            if (res != null)
                return res.Value;
            res = CanvasUtils.LineEquation.LinesIntersection(source, dest, maxXmaxY, maxXminY);
            if (res != null)
                return res.Value;
            res = CanvasUtils.LineEquation.LinesIntersection(source, dest, maxXmaxY, minXmaxY);
            if (res != null)
                return res.Value;
            return dest;
        }

        private void build_cross(out double vcenter, out double hcenter)
        {
            // Draws the zero axes through the canvas centre, which is where XPos(0) and YPos(0)
            // fall in the bipolar mapping.
            vcenter = canvas.ActualHeight / 2;
            hcenter = canvas.ActualWidth / 2;
            var line = new Line() { X1 = 0, X2 = canvas.ActualWidth, Y1 = vcenter, Y2 = vcenter, Stroke = Brushes.Black, StrokeThickness = 1, SnapsToDevicePixels = true };
            canvas.Children.Add(line);
            line = new Line() { X1 = hcenter, X2 = hcenter, Y1 = 0, Y2 = canvas.ActualHeight, Stroke = Brushes.Black, StrokeThickness = 1, SnapsToDevicePixels = true };
            canvas.Children.Add(line);
        }

        private void build_ain()
        {
            if (positiveOnly)
            {
                build_ain_unipolar();
                return;
            }
            build_ain_bipolar();
        }

        private void build_ain_bipolar()
        {
            double vcenter;
            double hcenter;
            build_cross(out vcenter, out hcenter);

            var points = new PointCollection();
            var positiveEqu = new CanvasUtils.LineEquation(positiveGainSlider.Value, -1, positiveDeadbandSlider.Value);
            var maxPoint = DestPointX(positiveEqu, 0, maximValue);
            // The green helper line shows the raw positive equation, from (0, positive deadband)
            // to its clipped end.
            var line = new Line() { X1 = XPos(0), X2 = XPos(maxPoint.X), Y1 = YPos(positiveDeadbandSlider.Value), Y2 = YPos(maxPoint.Y), Stroke = Brushes.Green, StrokeThickness = 1, SnapsToDevicePixels = true };
            canvas.Children.Add(line);

            // When the clipped end lies left of the right edge, the output has already saturated,
            // so the trace starts flat at the right edge. The points run from +100 input down to
            // zero and then on into the negative side, which gives one continuous polyline.
            if (maxPoint.X < maximValue)
                points.Add(new Point(XPos(maximValue), YPos(maxPoint.Y)));
            // A threshold past the saturation point means the whole sloped part is cut off: the
            // output stays saturated down to the threshold, then drops straight to zero.
            if (thresholdSlider.Value >= maxPoint.X)
            {
                points.Add(new Point(XPos(thresholdSlider.Value), YPos(maxPoint.Y)));
                points.Add(new Point(XPos(thresholdSlider.Value), YPos(0)));
            }
            else
            {
                // For example, with the line clipped at (45, 100) and a threshold of 20, the
                // points are (100,100), (45,100), (20, y(20)), (20,0), and then the origin. Inputs
                // below the threshold give zero.
                points.Add(new Point(XPos(maxPoint.X), YPos(maxPoint.Y)));
                if (thresholdSlider.Value > 0)
                {
                    points.Add(new Point(XPos(thresholdSlider.Value), YPos(positiveEqu.y(thresholdSlider.Value))));
                    points.Add(new Point(XPos(thresholdSlider.Value), YPos(0)));
                }
                else
                {
                    // With no threshold, the curve drops vertically at the origin by the positive
                    // deadband.
                    points.Add(new Point(XPos(0), YPos(positiveDeadbandSlider.Value)));
                }
            }

            // 0 centrale
            points.Add(new Point(XPos(0), YPos(0)));

            // The negative half mirrors the positive one: the line passes through (0, -negative
            // deadband) and is clipped towards minimValue.
            var negativeEqu = new CanvasUtils.LineEquation(negativeGainSlider.Value, -1, -negativeDeadbandSlider.Value);
            maxPoint = DestPointX(negativeEqu, 0, minimValue);
            line = new Line() { X1 = XPos(0), X2 = XPos(maxPoint.X), Y1 = YPos(-negativeDeadbandSlider.Value), Y2 = YPos(maxPoint.Y), Stroke = Brushes.Green, StrokeThickness = 1, SnapsToDevicePixels = true };
            canvas.Children.Add(line);
            
            // Here the threshold lies beyond the negative clip point, so the trace goes from zero
            // at -threshold straight down to the bottom edge and along to the bottom-left corner.
            if (-thresholdSlider.Value < maxPoint.X)
            {
                points.Add(new Point(XPos(-thresholdSlider.Value), YPos(0)));
                points.Add(new Point(XPos(-thresholdSlider.Value), YPos(minimValue)));
                // fix angoli
                points.Add(new Point(XPos(minimValue), YPos(minimValue)));
            }
            else
            {
                if (thresholdSlider.Value > 0)
                {
                    points.Add(new Point(XPos(-thresholdSlider.Value), YPos(0)));
                    points.Add(new Point(XPos(-thresholdSlider.Value), YPos(negativeEqu.y(-thresholdSlider.Value))));
                }
                else
                {
                    points.Add(new Point(XPos(0), YPos(-negativeDeadbandSlider.Value)));

                }
                points.Add(new Point(XPos(maxPoint.X), YPos(maxPoint.Y)));
                if (maxPoint.X > minimValue)
                    points.Add(new Point(XPos(minimValue), YPos(maxPoint.Y)));
            }
            // StrokeMiterLimit 0 keeps the sharp vertical threshold steps from spiking past their
            // points.
            var poly = new Polyline()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                SnapsToDevicePixels = true,
                StrokeMiterLimit = 0,
                Points = points

            };
            canvas.Children.Add(poly);
        }

        /// <summary>
        /// Same trace as the positive half of build_ain_bipolar without the axis cross, because the
        /// origin is the bottom-left corner in this mode. Clipping is done here directly: if y(100)
        /// is above 100, the end is moved to the input where the line reaches 100.
        /// </summary>
        private void build_ain_unipolar()
        {
            var points = new PointCollection();
            var positiveEqu = new CanvasUtils.LineEquation(positiveGainSlider.Value, -1, positiveDeadbandSlider.Value);
            var maxPoint = new Point(maximValue, positiveEqu.y(maximValue));
            if (maxPoint.Y> maximValue)
            {
                maxPoint.Y = maximValue;
                maxPoint.X = positiveEqu.x(maximValue);
            }
            var line = new Line() { X1 = XPos(0), X2 = XPos(maxPoint.X), Y1 = YPos(positiveDeadbandSlider.Value), Y2 = YPos(maxPoint.Y), Stroke = Brushes.Green, StrokeThickness = 1, SnapsToDevicePixels = true };
            canvas.Children.Add(line);

            if (maxPoint.X < maximValue)
                points.Add(new Point(XPos(maximValue), YPos(maxPoint.Y)));
            if (thresholdSlider.Value >= maxPoint.X)
            {
                points.Add(new Point(XPos(thresholdSlider.Value), YPos(maxPoint.Y)));
                points.Add(new Point(XPos(thresholdSlider.Value), YPos(0)));
            }
            else
            {
                points.Add(new Point(XPos(maxPoint.X), YPos(maxPoint.Y)));
                if (thresholdSlider.Value > 0)
                {
                    points.Add(new Point(XPos(thresholdSlider.Value), YPos(positiveEqu.y(thresholdSlider.Value))));
                    points.Add(new Point(XPos(thresholdSlider.Value), YPos(0)));
                }
                else
                {
                    points.Add(new Point(XPos(0), YPos(positiveDeadbandSlider.Value)));
                }
            }

            // 0 centrale
            points.Add(new Point(XPos(0), YPos(0)));

            var poly = new Polyline()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                SnapsToDevicePixels = true,
                StrokeMiterLimit = 0,
                Points = points

            };
            canvas.Children.Add(poly);
        }

        /// <summary>
        /// Draws a two-slope line through (threshold, 0): the positive gain slider sets the slope
        /// above it, the negative gain slider the slope below it, and each end is clipped at ±100.
        /// </summary>
        private void build_sensor()
        {
            build_cross(out double vcenter, out double hcenter);

            var points = new PointCollection();
            double gain;
            double negativeSlope;
            var thr = thresholdSlider.Value;
            gain = positiveGainSlider.Value;
            negativeSlope = negativeGainSlider.Value;
            var maxY = 100d;
            var minY = -100d;
            var maxX = 100d;
            var minX = -100d;

            // Example: with threshold 10, slopes 2 and 1, maxY = 2*90 = 180 is clipped, giving
            // maxX = 100/2+10 = 60, and minY = -110 is clipped, giving minX = 10-100 = -90. The
            // points are then (-100,-100), (-90,-100), (10,0), (60,100), (100,100).
            maxY = gain * (100d - thr);
            minY = negativeSlope * (-100d - thr);

            if (minY < -100)
            {
                minY = -100;
                minX = thr - 100d / negativeSlope;
                points.Add(new Point(XPos(-100), YPos(-100)));
                points.Add(new Point(XPos(minX), YPos(-100)));
            }
            else
                points.Add(new Point(XPos(-100), YPos(minY)));

            points.Add(new Point(XPos(thr), YPos(0)));

            if (maxY > 100)
            {
                maxY = 100;
                maxX = 100 / gain + thr;
                points.Add(new Point(XPos(maxX), YPos(100)));
                points.Add(new Point(XPos(100), YPos(100)));
            }
            else
                points.Add(new Point(XPos(100), YPos(maxY)));

            var poly = new Polyline()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                SnapsToDevicePixels = true,
                StrokeMiterLimit = 0,
                Points = points

            };
            canvas.Children.Add(poly);
        }


        public void build()
        {
            // Slider ValueChanged can fire while InitializeComponent is still setting up the
            // sliders (the gain sliders' minimum of 0.1 moves their value), before every named
            // field is assigned, so drawing is skipped until all of them exist.
            if (positiveGainSlider == null || negativeGainSlider == null|| positiveDeadbandSlider==null || negativeDeadbandSlider==null || thresholdSlider == null || graph == null || canvas == null)
                return;
            // Every draw starts from an empty canvas, so the axes, helper lines and curve are
            // never duplicated.
            canvas.Children.Clear();
            if (SensorMode)
            {
                build_sensor();
                return;
            }
            build_ain();
        }

        /// <summary>
        /// Maps a value in percent to a canvas X in pixels. Bipolar: -100, 0 and 100 go to 0, half
        /// the width and the full width. Negative polarity mirrors this, so 100 goes to 0.
        /// Single-coil: 0..100 goes to 0..width.
        /// </summary>
        private double XPos(double x)
        {
            if (positiveOnly)
                return (x + 0) / 100 * canvas.ActualWidth;
            if (Negative)
                return (100 - x) / 200 * canvas.ActualWidth;
            return (x + 100) / 200 * canvas.ActualWidth;
        }

        /// <summary>
        /// Canvas Y grows downward, so 100 maps to the top and the minimum to the bottom; in the
        /// bipolar range, 0 lands at half the height.
        /// </summary>
        private double YPos(double y)
        {
            if (positiveOnly)
                return canvas.ActualHeight - (y) / 100 * canvas.ActualHeight;
            return canvas.ActualHeight - (y + 100) / 200 * canvas.ActualHeight;
        }
        private void valueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            if (slider != null)
            {
                // The matching text box is found by name convention, for example
                // positiveGainSlider becomes positiveGain, and its Tag holds the number format, so
                // 1.5 shows as "1.50" with Tag "0.00".
                var txt = FindName(slider.Name.Replace("Slider", "")) as TextBox;
                if (txt != null)
                    txt.Text = slider.Value.ToString(txt.Tag as string);
            }
            build();
        }

        private void numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
        }

        private void numeric_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits the typed value the same way leaving the field does, without moving
            // focus.
            if (e.Key == Key.Enter)
                numeric_LostFocus(sender, new RoutedEventArgs());
        }

        private void numeric_LostFocus(object sender, RoutedEventArgs e)
        {
            var txt = sender as TextBox;
            // The reverse name convention: the text box name plus "Slider" names the slider that
            // holds the value.
            var sld = FindName(txt.Name + "Slider") as Slider;
            double value;
            // Text that ParseDef cannot read gets the current slider value as its default, so a
            // bad entry falls back to the last good value.
            value = txt.Text.ParseDef(sld.Value);
            // Clamping to the slider's own range: for example, 15 typed into positiveGain
            // (0.1..10) becomes 10 and is shown as "10.00".
            value = Utils.Clamp(value, sld.Minimum, sld.Maximum);
            txt.Text = value.ToString(txt.Tag as string);
            // Setting the slider fires valueChanged, which reformats the text and redraws.
            sld.Value = value;
        }

        private void polarityPositive_Checked(object sender, RoutedEventArgs e)
        {
            // Both radios share this handler; a redraw is enough, because XPos reads the polarity
            // on every call.
            build();
        }

        private void active_Checked(object sender, RoutedEventArgs e)
        {
            // Guards the case where the handler fires before these named controls are all
            // assigned.
            if (positiveGain == null || negativeGain == null || positiveGainSlider == null || negativeGainSlider == null)
                return;
            // All three functions are re-evaluated on every change, whichever box fired. An
            // inactive function is locked and reset to its neutral value: gain 1, deadband 0,
            // threshold 0.
            var act = gainActive.IsChecked ?? false;
            positiveGain.IsEnabled = act;
            negativeGain.IsEnabled = act;
            positiveGainSlider.IsEnabled = act;
            negativeGainSlider.IsEnabled = act;
            if (!act)
            {
                positiveGainSlider.Value = 1;
                negativeGainSlider.Value = 1;
            }
            
            act = deadbandActive.IsChecked ?? false;
            positiveDeadband.IsEnabled = act;
            negativeDeadband.IsEnabled = act;
            positiveDeadbandSlider.IsEnabled = act;
            negativeDeadbandSlider.IsEnabled = act;
            if (!act)
            {
                positiveDeadbandSlider.Value = 0;
                negativeDeadbandSlider.Value = 0;
            }
            
            act = tresholdActive.IsChecked ?? false;
            threshold.IsEnabled = act;
            thresholdSlider.IsEnabled = act;
            if (!act)
            {
                thresholdSlider.Value = 0;
            }
        }
    }
}
