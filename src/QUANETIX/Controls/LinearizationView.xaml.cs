/*
 * Shows the curve as two parallel point arrays: points holds curve values (-100..100, or 0..100 in
 * positive-only mode) and canvasPoints holds the same points in canvas pixels. Text edits and
 * loading go from nltConfig to points to canvasPoints through updateFromText and buidCanvas. Mouse
 * drags and the context menu go the other way: canvasPoints is changed first, then
 * updateFromCanvas converts it back into points and nltConfig and redraws. The mouse handlers
 * share the drag index, the clicked position and the neighbour indices between events. LoadConfig
 * must run before GetConfig returns the edited curve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using QUANETIX.Objects;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Логика взаимодействия для LinearizationView.xaml
    /// </summary>
    public partial class LinearizationView : UserControl, IConfigControl
    {
        /// <summary>
        /// Chooses which NLT block, enable property and header LoadConfig uses.
        /// </summary>
        public enum Channel
        {
            User,
            Service,
            Sensor
        }


        /// <summary>
        /// When true, movePoint keeps each point's value between its neighbours' values, so a drag
        /// keeps the curve non-decreasing.
        /// </summary>
        bool yPointAlwaysUp = true;
        /// <summary>
        /// Set by LoadConfig from SingleCoilConfig; moves the origin to the bottom-left corner and
        /// the value range to 0..100.
        /// </summary>
        bool positiveOnly = false;
        /// <summary>
        /// When true, buidCanvas draws flat lines from the first and last points to the canvas
        /// sides instead of extending the end segments.
        /// </summary>
        bool clampMode = false;
        /// <summary>
        /// When true, an end point that sits on a vertical segment gets its horizontal line carried
        /// out to the canvas side even when that line runs along the top or bottom edge.
        /// </summary>
        bool infiniteOveflow100percent = false;

        /// <summary>
        /// Both arrays always have the same length; updateFromText and the add and remove handlers
        /// replace them together.
        /// </summary>
        Point[] points = new Point[9];
        Point[] canvasPoints = new Point[9];
        Channel channel;
        IConfigTracker cfgTracker;
        PRM9Config config = new PRM9Config();
        NLTConfig nltConfig = new NLTConfig();
        /// <summary>
        /// Name of the bool config property that LoadConfig and GetConfig read and write through
        /// ValueAccessor.
        /// </summary>
        String nltEnableProperty = "";

        /// <summary>
        /// clampRound limits converted values to this range; LoadConfig sets minValue to 0 in
        /// positive-only mode and to -100 otherwise.
        /// </summary>
        double minValue = -100;
        double maxValue = 100;

        /// <summary>
        /// InitializeComponent must run before the handlers are attached, because it creates the
        /// named elements. The first reset draws while the canvas has no size yet;
        /// Canvas_SizeChanged redraws once layout has run.
        /// </summary>
        public LinearizationView(IConfigTracker cfgTracker, Channel channel)
        {
            this.cfgTracker = cfgTracker;
            this.channel = channel;
            this.InitializeComponent();

            canvas.SizeChanged += new SizeChangedEventHandler(Canvas_SizeChanged);
            graph.SizeChanged += new SizeChangedEventHandler(Graph_SizeChanged);
            canvas.MouseMove += new System.Windows.Input.MouseEventHandler(Canvas_MouseMove);
            canvas.PreviewMouseRightButtonUp += new MouseButtonEventHandler(Canvas_MouseRightButtonDown);

            reset();
        }

        /// <summary>
        /// Set on right click and read by the menu handlers: the index of the point to remove, or
        /// the index after which a new point is inserted.
        /// </summary>
        int point1Param = 0;
        int point2Param = 0;

        /// <summary>
        /// Canvas position of the last right click; menuAddPoint_Click inserts the new point there.
        /// </summary>
        double pointDownX = 0;
        double pointDownY = 0;

        /// <summary>
        /// Attached to PreviewMouseRightButtonUp, so it runs before the context menu opens and sets
        /// which menu item is visible and which indices the item's handler will use.
        /// </summary>
        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps later handlers from seeing the click while editing
            // is disabled.
            if (!linEnable.IsEnabled)
            {
                e.Handled = true;
                return;
            }

            var canvasPoint = e.GetPosition(canvas);
            pointDownX = canvasPoint.X;
            pointDownY = canvasPoint.Y;

            // MouseMove sets SizeAll only when the pointer is within about 4.5 px of a point, so a
            // click there removes the nearest point.
            if (canvas.Cursor == Cursors.SizeAll)
            {
                double minDistance = Double.MaxValue;
                int minPointIndex = -1;
                for (int ci = 0; ci < canvasPoints.Length; ci++)
                {
                    var d = (canvasPoint - canvasPoints[ci]).LengthSquared;
                    if (d < minDistance)
                    {
                        minDistance = d;
                        minPointIndex = ci;
                    }
                }

                point1Param = minPointIndex;

                menuAddPoint.Visibility = Visibility.Hidden;
                menuRemovePoint.Visibility = Visibility.Visible;

                return;
            }

            menuAddPoint.Visibility = Visibility.Visible;
            menuRemovePoint.Visibility = Visibility.Hidden;

            // Finds the first point at or right of the click. Example: points at X 0, 50 and 100
            // with a click at 70 give ci = 2 and point1Param = 1, so the new point goes in at
            // index 2. A click left of the first point gives point1Param = -1 and an insert at
            // index 0; a click right of the last point appends.
            point1Param = 0;
            point2Param = 1;
            if (canvasPoint.X > canvasPoints[canvasPoints.Length - 1].X)
            {
                point1Param = canvasPoints.Length - 1;
                point2Param = canvasPoints.Length - 1;
            }
            else
                for (int ci = 0; ci < canvasPoints.Length; ci++)
                {
                    if (canvasPoint.X <= canvasPoints[ci].X)
                    {
                        point1Param = ci - 1;
                        point2Param = ci;
                        break;
                    }
                }
        }

        // Move point by drag&drop
        int mouseDragPoint = -1;

        /// <summary>
        /// Finds the point nearest the mouse on every move. It starts a drag when the left button
        /// is pressed near a point, moves that point while the button stays down and ends the drag
        /// on release.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!linEnable.IsEnabled)
                return;

            bool pressed = e.LeftButton == MouseButtonState.Pressed;

            double minDistance = Double.MaxValue;
            int minPointIndex = -1;
            Point mousePoint = e.GetPosition(canvas);
            // Capture is held only while dragging; it is released on the first move after the
            // button goes up.
            if (!pressed && Mouse.Captured == canvas)
                Mouse.Capture(null);

            var cp0 = canvasPoints[0];
            for (int ci = 0; ci < canvasPoints.Length; ci++)
            {
                var d = (mousePoint - canvasPoints[ci]).LengthSquared;
                if (d < minDistance)
                {
                    minDistance = d;
                    minPointIndex = ci;
                }
                else
                    if (d == minDistance && ci > 0)
                {
                    if (canvasPoints[ci].X == cp0.X || canvasPoints[ci].Y == cp0.Y)
                    {
                        minDistance = d;
                        minPointIndex = ci;
                    }
                }
            }

            // While a drag is running the nearest point is ignored, so the dragged point stays
            // selected even when it passes near another point.
            if (mouseDragPoint >= 0)
            {
                if (pressed)
                {
                    canvas.Cursor = Cursors.Cross;
                    movePoint(mousePoint);
                }
                else
                {
                    mouseDragPoint = -1;
                    canvas.Cursor = Cursors.Arrow;
                }
                return;
            }

            if (pressed)
            {
                // minDistance is a squared distance in pixels, so 20 means a radius of about 4.5
                // px.
                if (minDistance < 20)
                {
                    mouseDragPoint = minPointIndex;
                    canvas.Cursor = Cursors.SizeAll;
                    Mouse.Capture(canvas);
                }
                else
                {
                    canvas.Cursor = Cursors.Arrow;
                }
            }
            else
            {
                if (minDistance < 20)
                    canvas.Cursor = Cursors.SizeAll;
                else
                    canvas.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Clamps the mouse position to the canvas and between the neighbouring points, stores it
        /// in canvasPoints and then converts everything back to values through updateFromCanvas.
        /// </summary>
        private void movePoint(Point mousePoint)
        {
            if (mouseDragPoint < 0)
                return;
            if (mouseDragPoint >= canvasPoints.Length)
                return;

            mousePoint.X = CanvasUtils.Clamp(mousePoint.X, 0, canvas.ActualWidth);
            mousePoint.Y = CanvasUtils.Clamp(mousePoint.Y, 0, canvas.ActualHeight);
            // Neighbour X limits keep the points ordered left to right; a point may share its
            // neighbour's X, which makes a vertical segment.
            if (mouseDragPoint > 0)
            {
                if (mousePoint.X < canvasPoints[mouseDragPoint - 1].X)
                    mousePoint.X = canvasPoints[mouseDragPoint - 1].X;
                // Canvas Y grows downward, so a point may not be placed lower on screen than the
                // point before it or higher than the point after it.
                if (yPointAlwaysUp)
                {
                    if (mousePoint.Y > canvasPoints[mouseDragPoint - 1].Y)
                        mousePoint.Y = canvasPoints[mouseDragPoint - 1].Y;
                }
            }

            if (mouseDragPoint < canvasPoints.Length - 1)
            {
                if (mousePoint.X > canvasPoints[mouseDragPoint + 1].X)
                    mousePoint.X = canvasPoints[mouseDragPoint + 1].X;
                if (yPointAlwaysUp)
                {
                    if (mousePoint.Y < canvasPoints[mouseDragPoint + 1].Y)
                        mousePoint.Y = canvasPoints[mouseDragPoint + 1].Y;
                }
            }

            canvasPoints[mouseDragPoint] = mousePoint;
            updateFromCanvas();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            buidCanvas();
        }

        /// <summary>
        /// Keeps the chart square: the side is the smaller of the free width (minus the ruler
        /// column) and the free height (minus the ruler row and the bottom row). Example: a 400 x
        /// 300 graph, a 40 px ruler column and 20 px of rows give a side of 280. At 50 px or less
        /// the sizes are left unchanged.
        /// </summary>
        private void Graph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double sw = e.NewSize.Width - column1.ActualWidth;
            double sh = e.NewSize.Height - row2.ActualHeight - row3.ActualHeight;

            double size = Math.Min(sw, sh);
            if (size > 50)
            {
                row1.Height = new GridLength(size);
                column2.Width = new GridLength(size);
            }
        }

        /// <summary>
        /// Gives the points editor the current nltConfig and redraws from it.
        /// </summary>
        private void reset()
        {
            pointsEditor.SetNLT(nltConfig);
            updateFromText();
        }

        /// <summary>
        /// Reads the curve from nltConfig into points and allocates a new canvasPoints of the same
        /// length; buidCanvas then fills canvasPoints from points.
        /// </summary>
        private void updateFromText()
        {
            points = new Point[nltConfig.points.Count];
            canvasPoints = new Point[nltConfig.points.Count];
            for (int i = 0; i < nltConfig.points.Count; i++)
            {
                points[i].X = nltConfig.points[i].Input;
                points[i].Y = nltConfig.points[i].Output;
            }

            buidCanvas();
        }


        /// <summary>
        /// Read on every redraw, so points and line turn grey when editing is disabled.
        /// </summary>
        private Brush polineBrush
        {
            get { return linEnable.IsEnabled ? Brushes.Red : Brushes.Gray; }
        }

        /// <summary>
        /// Converts canvasPoints back to values. Example in bipolar mode on a 300 x 300 canvas:
        /// pixel (225, 75) gives ((225 - 150) * 200 / 300, (150 - 75) * 200 / 300) = (50, 50). In
        /// positive-only mode the origin is the bottom-left corner and the scale is 100 / size.
        /// </summary>
        private void updateFromCanvas()
        {
            double center_y;
            double center_x;

            double scale_x;
            double scale_y;

            if (positiveOnly)
            {
                center_y = canvas.ActualHeight;
                center_x = 0;

                scale_x = 100 / canvas.ActualWidth;
                scale_y = 100 / canvas.ActualHeight;
            }
            else
            {
                center_y = canvas.ActualHeight / 2;
                center_x = canvas.ActualWidth / 2;

                scale_x = 200 / canvas.ActualWidth;
                scale_y = 200 / canvas.ActualHeight;
            }

            // Only the list length has to match here; every entry is overwritten by the loop
            // below, so which entries are removed, and the zero values of added ones, do not
            // matter.
            while (canvasPoints.Length < nltConfig.points.Count)
                nltConfig.points.RemoveAt(0);

            while (canvasPoints.Length > nltConfig.points.Count)
                nltConfig.points.Add(new NLTPoint(0, 0));


            for (int i = 0; i < canvasPoints.Length; i++)
            {
                Point cp = canvasPoints[i];
                Point p = new Point(
                    clampRound((cp.X - center_x) * scale_x),
                    clampRound((center_y - cp.Y) * scale_y)
                    );
                points[i] = p;
                nltConfig.points[i].Input = p.X;
                nltConfig.points[i].Output = p.Y;
            }

            pointsEditor.SetNLT(nltConfig);
            buidCanvas();
        }

        /// <summary>
        /// Rebuilds all canvas children: the axes, a dot and number for each point, and one
        /// polyline through the points with an extension at each end. It also recomputes
        /// canvasPoints from points, so pixel positions follow any resize.
        /// </summary>
        private void buidCanvas()
        {
            canvas.Children.Clear();

            double ch = canvas.ActualHeight / 2;
            double cw = canvas.ActualWidth / 2;

            // Pixel row that the ends of the curve may stop at: the zero line in bipolar mode, the
            // top edge in positive-only mode.
            double end = canvas.ActualHeight * 0.5;

            double scale_w = 200;
            double scale_h = 200;

            if (positiveOnly)
            {
                end = 0;
                ch = canvas.ActualHeight;
                cw = 0;

                scale_w = 100;
                scale_h = 100;
            }
            else
            {
                canvas.Children.Add(new Line() { X1 = 0, X2 = canvas.ActualWidth, Y1 = ch, Y2 = ch, Stroke = Brushes.Black, StrokeThickness = 1, SnapsToDevicePixels = true });
                canvas.Children.Add(new Line() { X1 = cw, X2 = cw,Y1 = 0, Y2 = canvas.ActualHeight,  Stroke = Brushes.Black, StrokeThickness = 1, SnapsToDevicePixels = true });
            }

            PointCollection polylinePoints = new PointCollection();

            double scale_w_canvas = canvas.ActualWidth / scale_w;
            double scale_h_canvas = canvas.ActualHeight / scale_h;

            // Example in bipolar mode on a 300 px wide canvas: value X = 50 gives 50 * 300 / 200 +
            // 150 = 225 px.
            for (int i = 0; i < canvasPoints.Length; i++)
            {
                Point p = new Point(points[i].X * scale_w_canvas + cw, -points[i].Y * scale_h_canvas + ch);
                canvasPoints[i] = p;
            }

            // Nearest point before the last one that is not at the same position, or null if all
            // points coincide; it sets the direction of the right-hand extension.
            Nullable<Point> beforeLast()
            {
                Nullable<Point> rv = null;
                var last = canvasPoints[canvasPoints.Length - 1];

                for (int i = canvasPoints.Length - 2; i >= 0; i--)
                {
                    if (canvasPoints[i].X != last.X || canvasPoints[i].Y != last.Y)
                    {
                        rv = canvasPoints[i];
                        break;
                    }
                }

                return rv;
            }

            // Same search from the start: the first point after point 0 at a different position.
            Nullable<Point> nextFirst()
            {
                Nullable<Point> rv = null;
                var last = canvasPoints[0];

                for (int i = 1; i < canvasPoints.Length; i++)
                {
                    if (canvasPoints[i].X != last.X || canvasPoints[i].Y != last.Y)
                    {
                        rv = canvasPoints[i];
                        break;
                    }
                }

                return rv;
            }

            // The left extension is added before point 0. A vertical first segment gets a
            // horizontal stub; otherwise the first segment is extended to the left edge, stopping
            // where it crosses the end row or leaves the canvas.
            for (int i = 0; i < canvasPoints.Length; i++)
            {
                var p = canvasPoints[i];
                if (i == 0)
                {
                    if (clampMode)
                    {
                        polylinePoints.Add(new Point(0, p.Y));
                    }
                    else
                    {
                        var p1 = canvasPoints[0];
                        var nextp = nextFirst();

                        if (nextp != null)
                        {
                            // Vertical first segment: a point above the end row moves the stub to
                            // the top edge, one below it to the bottom edge. The stub reaches x =
                            // 0 only on the end row or when infiniteOveflow100percent is set.
                            if (p1.X == nextp.Value.X)
                            {
                                double end2 = end;
                                if (p1.Y < nextp.Value.Y && p1.Y < end2)
                                    end2 = 0;
                                else if (p1.Y > nextp.Value.Y && p1.Y > end2)
                                    end2 = canvas.ActualHeight;

                                if (infiniteOveflow100percent || end2 == end)
                                    polylinePoints.Add(new Point(0, end2));
                                polylinePoints.Add(new Point(p1.X, end2));
                            }
                            else
                            {
                                // k is the slope and b is the line's Y at x = 0. Example with end
                                // 150: p1 (100, 100) and next (200, 0) give k = -1 and b = 200, so
                                // the line crosses row 150 at px = 50; the curve runs flat from
                                // (0, 150) to (50, 150) and then up to p1.
                                double dx = (nextp.Value.X - p1.X);
                                double k = (nextp.Value.Y - p1.Y) / dx;
                                double b = p1.Y - p1.X * k;

                                if (p1.Y > nextp.Value.Y && b > end && p1.Y < end)
                                {
                                    double px = p1.X + (end - p1.Y) / k;
                                    polylinePoints.Add(new Point(0, end));
                                    polylinePoints.Add(new Point(px, end));
                                }
                                else
                                    if (p1.Y < nextp.Value.Y && b < end && p1.Y > end)
                                {
                                    double px = p1.X + (end - p1.Y) / k;
                                    polylinePoints.Add(new Point(0, end));
                                    polylinePoints.Add(new Point(px, end));
                                }
                                else
                                    if (b < 0)
                                {
                                    double xp = p1.X - p1.Y / k;
                                    polylinePoints.Add(new Point(xp, 0));
                                }
                                else
                                    if (b > canvas.ActualHeight)
                                {
                                    double xp = p1.X + (canvas.ActualHeight - p1.Y) / k;
                                    polylinePoints.Add(new Point(xp, canvas.ActualHeight));
                                }
                                else polylinePoints.Add(new Point(0, b));
                            }
                        }
                    }
                }

                polylinePoints.Add(p);

                Ellipse ellips = new Ellipse() { Width = 5, Height = 5, Fill = polineBrush, SnapsToDevicePixels = true };
                ellips.Margin = new Thickness(p.X - 2.5, p.Y - 2.5, 0, 0);

                canvas.Children.Add(ellips);

                // The label goes above and right when the next point is lower on screen, below and
                // left when the previous point is higher, otherwise above and left, so it keeps
                // off the adjacent segment.
                TextBlock tb = new TextBlock() { Text = (i + 1).ToString(), Foreground = polineBrush, SnapsToDevicePixels = true };

                Size tbSize = CanvasUtils.MeasureString(tb, null);
                if (i < canvasPoints.Length - 1 && canvasPoints[i].Y < canvasPoints[i + 1].Y)
                    tb.Margin = new Thickness(p.X + tbSize.Width - 2, p.Y - tbSize.Height - 2, 0, 0);
                else
                    if (i > 0 && canvasPoints[i].Y > canvasPoints[i - 1].Y)
                    tb.Margin = new Thickness(p.X - tbSize.Width - 2, p.Y + 2, 0, 0);
                else
                    tb.Margin = new Thickness(p.X - tbSize.Width - 2, p.Y - tbSize.Height - 2, 0, 0);

                canvas.Children.Add(tb);
            }

            var last = canvasPoints[canvasPoints.Length - 1];

            // Right-hand extension, built like the left one but from the last point and
            // beforeLast.
            if (clampMode)
            {
                polylinePoints.Add(new Point(canvas.ActualWidth, last.Y));
            }
            else
            {
                var nextp = beforeLast();

                if (nextp != null)
                {
                    if (last.X == nextp.Value.X)
                    {
                        double end2 = end;

                        if (last.Y < nextp.Value.Y && last.Y < end2)
                            end2 = 0;
                        else if (last.Y > nextp.Value.Y && last.Y > end2)
                            end2 = canvas.ActualHeight;

                        polylinePoints.Add(new Point(last.X, end2));

                        if (infiniteOveflow100percent || end2 == end)
                            polylinePoints.Add(new Point(canvas.ActualWidth, end2));
                    }
                    else
                    {
                        double dx = (last.X - nextp.Value.X);
                        double k = (last.Y - nextp.Value.Y) / dx;
                        // Here b is the line's Y at the right edge of the canvas, not at x = 0.
                        double b = last.Y + (canvas.ActualWidth - last.X) * k;

                        if (last.Y > nextp.Value.Y && b > end && last.Y < end)
                        {
                            double px = last.X + (end - last.Y) / k;
                            polylinePoints.Add(new Point(px, end));
                            polylinePoints.Add(new Point(canvas.ActualWidth, end));
                        }
                        else
                        if (last.Y < nextp.Value.Y && b < end && last.Y > end)
                        {
                            double px = last.X + (end - last.Y) / k;
                            polylinePoints.Add(new Point(px, end));
                            polylinePoints.Add(new Point(canvas.ActualWidth, end));
                        }
                        else
                        if (b < 0)
                        {
                            double xp = last.X - last.Y / k;
                            polylinePoints.Add(new Point(xp, 0));
                        }
                        else
                        if (b > canvas.ActualHeight)
                        {
                            double xp = last.X + (canvas.ActualHeight - last.Y) / k;
                            polylinePoints.Add(new Point(xp, canvas.ActualHeight));
                        }
                        else polylinePoints.Add(new Point(canvas.ActualWidth, b));
                    }
                }
            }

            Polyline polyline = new Polyline();
            polyline.Stroke = polineBrush;

            polyline.StrokeThickness = 1.5;
            polyline.SnapsToDevicePixels = true;
            polyline.StrokeMiterLimit = 0;
            polyline.Points = polylinePoints;

            canvas.Children.Add(polyline);
        }

        /// <summary>
        /// Example: 123.456 is clamped to 100; -12.345 becomes -12.3.
        /// </summary>
        private double clampRound(double value)
        {
            return Math.Round(Utils.Clamp(value, minValue, maxValue), 1);
        }

        /// <summary>
        /// Works on a clone of cfg and chooses the curve, enable property and value range by
        /// channel. The order is: set up ranges, read the enable flag, draw, start the tracker,
        /// then reset to refresh the points editor.
        /// </summary>
        public void LoadConfig(PRM9Config cfg, PRM9ServiceCalib serviceCalib)
        {
            config = cfg.clone();

            switch (channel)
            {
                case Channel.User:
                    nltConfig = config.User_NLT;
                    nltEnableProperty = "useUserNlt";
                    positiveOnly = config.SingleCoilConfig;
                    // Only the user channel enables or disables the checkbox and editor from cfg;
                    // the other channels keep their current state.
                    linEnable.IsEnabled = cfg.IsEnabled(PRM9Config.ENABLED_FUNCTION_NLT);
                    pointsEditor.IsEnabled = linEnable.IsEnabled;
                    contentGroup.Header = App.ResString("CommandSignalUserLinearization");
                    break;

                case Channel.Service:
                    nltConfig = config.Service_NLT;
                    nltEnableProperty = "useNolinSetpCal";
                    positiveOnly = config.SingleCoilConfig;
                    break;

                case Channel.Sensor:
                    nltConfig = config.Sensor_NLT;
                    nltEnableProperty = "useNolinSen";
                    contentGroup.Header = App.ResString("SensorLinearization");
                    break;
            }

            pointsEditor.PositiveOnly = positiveOnly;
            // Positive-only raises minValue to 0 and switches the rulers to a 0-based scale with a
            // step of 10; otherwise the -100 limit and the rulers' default minimum come back.
            if (positiveOnly)
            {
                minValue = 0;
                horizontalRuler.Minimum = 0;
                horizontalRuler.Step = 10;

                verticalRuler.Minimum = 0;
                verticalRuler.Step = 10;
            }
            else
            {
                minValue = -100;
                horizontalRuler.ClearValue(HorizontalRuller.MinimumProperty);
                verticalRuler.ClearValue(HorizontalRuller.MinimumProperty);
            }

            // A missing or unreadable property reads as false, leaving the curve switched off.
            bool enable = ValueAccessor.GetValue<bool>(config, nltEnableProperty, false);
            linEnable.IsChecked = enable;

            cfgTracker.CfgTrackerStart(this);

            reset();
        }

        /// <summary>
        /// Only the enable flag is written here; a null config yields a fresh default PRM9Config.
        /// </summary>
        public PRM9Config GetConfig()
        {
            ValueAccessor.SetValue<bool>(config, nltEnableProperty, linEnable.IsChecked.GetValueOrDefault());

            return config != null ? config : new PRM9Config();
        }

        /// <summary>
        /// Redraws the chart after the curve has been changed as text.
        /// </summary>
        private void pointsEditor_ValueChanged(object sender, EventArgs e)
        {
            updateFromText();
        }

        /// <summary>
        /// At most 21 points. The new point is stored in pixels in both arrays; updateFromCanvas at
        /// once replaces the values in points with converted ones.
        /// </summary>
        private void menuAddPoint_Click(object sender, RoutedEventArgs e)
        {
            if (canvasPoints.Length >= 21)
                return;

            // point1Param + 1 is the insertion index worked out on right click, from 0 to
            // canvasPoints.Length.
            List<Point> l = new List<Point>(canvasPoints);
            l.Insert(point1Param + 1, new Point(pointDownX, pointDownY));

            canvasPoints = l.ToArray();
            points = l.ToArray();
            updateFromCanvas();
        }

        private void menuRemovePoint_Click(object sender, RoutedEventArgs e)
        {
            // At least three points are always kept, and the point removed is the nearest one
            // found on right click.
            if (canvasPoints.Length <= 3)
                return;

            List<Point> l = new List<Point>(canvasPoints);
            l.RemoveAt(point1Param);

            canvasPoints = l.ToArray();
            points = l.ToArray();

            updateFromCanvas();
        }
    }
}
