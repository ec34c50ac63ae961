/*
 * Draws a ramp chart on a canvas: a red line slopes between the MinimumX edge of the plot and the
 * threshold Value and then stays flat, and a blue vertical line marks the threshold, which the
 * user drags sideways. Every property change, resize or drag clears the canvas and build redraws
 * all shapes. The plot rectangle and the threshold pixel are kept in fields that the mouse
 * handlers and the value-to-pixel conversions read. CoilA flips the ramp vertically, and MinimumX
 * above MaximumX mirrors it horizontally. Setting Value, by code or by dragging, raises
 * ValueChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using DoubleCollection = System.Windows.Media.DoubleCollection;
using Point = System.Windows.Point;

namespace QUANETIX.Controls
{
    internal class Ramp : Canvas
    {
        /// <summary>
        /// Axis limits printed under the plot; a MinimumX greater than MaximumX reverses the axis,
        /// and any change redraws.
        /// </summary>
        private static readonly DependencyProperty MinimumXProperty =
            DependencyProperty.Register("MinimumX", typeof(double), typeof(Ramp), new UIPropertyMetadata(-120.0, propertyChanged));

        private static readonly DependencyProperty MaximumXProperty =
            DependencyProperty.Register("MaximumX", typeof(double), typeof(Ramp), new UIPropertyMetadata(120.0, propertyChanged));

        /// <summary>
        /// Upper limit applied to Value by ClampValue; it is not drawn.
        /// </summary>
        private static readonly DependencyProperty MaximumValueProperty =
            DependencyProperty.Register("MaximumValue", typeof(double), typeof(Ramp), new UIPropertyMetadata(120.0, propertyChanged));

        private static readonly DependencyProperty MinimumYProperty =
            DependencyProperty.Register("MinimumY", typeof(double), typeof(Ramp), new UIPropertyMetadata(-120.0, propertyChanged));

        private static readonly DependencyProperty MaximumYProperty =
            DependencyProperty.Register("MaximumY", typeof(double), typeof(Ramp), new UIPropertyMetadata(120.0, propertyChanged));

        /// <summary>
        /// Changes raise ValueChanged before redrawing.
        /// </summary>
        private static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(Ramp), new UIPropertyMetadata(0.0, propertyValueChanged));

        private static readonly DependencyProperty CoilAProperty =
            DependencyProperty.Register("CoilA", typeof(bool), typeof(Ramp), new UIPropertyMetadata(true, propertyChanged));

        /// <summary>
        /// Plot rectangle in pixels from the last build. XPos and ChangeValueByPos map through it,
        /// so they rely on an earlier build on a canvas larger than 100 px in both dimensions.
        /// </summary>
        private double left;
        private double top;
        private double right;
        private double bottom;

        /// <summary>
        /// Pixel x of the threshold line from the last build, hit-tested by OnMouseMove.
        /// </summary>
        private double valuePos;

        /// <summary>
        /// True during a drag: set when the button is down within 20 px of the line, cleared by the
        /// first move that reports the button released.
        /// </summary>
        private bool mouseDown = false;

        public Ramp()
            : base()
        {
            // A transparent brush, unlike no background, lets the whole canvas receive mouse
            // moves, not only its shapes.
            Background = new SolidColorBrush(Colors.Transparent);
        }

        public double MinimumX
        {
            get { return (double)GetValue(MinimumXProperty); }
            set { SetValue(MinimumXProperty, value); }
        }

        public double MaximumX
        {
            get { return (double)GetValue(MaximumXProperty); }
            set { SetValue(MaximumXProperty, value); }
        }

        public double MaximumValue
        {
            get { return (double)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        public double MinimumY
        {
            get { return (double)GetValue(MinimumYProperty); }
            set { SetValue(MinimumYProperty, value); }
        }

        public double MaximumY
        {
            get { return (double)GetValue(MaximumYProperty); }
            set { SetValue(MaximumYProperty, value); }
        }

        public bool CoilA
        {
            get { return (bool)GetValue(CoilAProperty); }
            set { SetValue(CoilAProperty, value); }
        }

        public event ValueChangedEventHandler ValueChanged;
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        private static void propertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as Ramp)?.build();
        }

        private static void propertyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Ramp ramp)
            {
                ramp.ValueChanged?.Invoke(ramp, new ValueChangedEventArgs() { Value = ramp.Value });
                ramp.build();
            }
        }

        private void build()
        {
            try
            {
                double width = this.ActualWidth;
                double height = this.ActualHeight;

                this.Children.Clear();

                // Below 100 px in either dimension the canvas stays empty and the layout fields
                // keep their previous values.
                if (width > 100 && height > 100)
                {
                    // E.g. 400 × 300 px gives a 15 px margin.
                    double margin = Math.Min(width, height) * 0.05;

                    double value = ClampValue(Value);
                    var txtMinX = buildText(MinimumX.ToString());
                    this.Children.Add(txtMinX);
                    var txtMaxX = buildText(MaximumX.ToString());
                    this.Children.Add(txtMaxX);
                    var txtMinY = buildText(MinimumY.ToString());
                    this.Children.Add(txtMinY);
                    var txtMaxY = buildText(MaximumY.ToString());
                    this.Children.Add(txtMaxY);
                    var txtValue = buildText(Value.ToString("0.0"));
                    this.Children.Add(txtValue);

                    var minXSize = CanvasUtils.MeasureString(txtMinX);
                    var maxXSize = CanvasUtils.MeasureString(txtMaxX);
                    var minYSize = CanvasUtils.MeasureString(txtMinY);
                    var maxYSize = CanvasUtils.MeasureString(txtMaxY);
                    var valueSize = CanvasUtils.MeasureString(txtValue);

                    // Space is reserved for the Y labels and ticks on the left, the value label
                    // above, and the X labels and ticks below. On 400 × 300 with Y labels 30 px
                    // wide, text 17 px high and a 25 px MaximumX label: left = 60, top = 37, right
                    // = 360, bottom = 253.
                    left = double.Round(margin + 15 + Math.Max(minYSize.Width, maxYSize.Width));
                    top = double.Round(Math.Max(margin, 20) + valueSize.Height);
                    right = double.Round(width - margin - maxXSize.Width);
                    bottom = double.Round(height - margin - 15 - Math.Max(maxXSize.Height, maxYSize.Height));

                    txtMinX.Margin = new Thickness(left - (minXSize.Width / 2), bottom + 15, 0, 0);
                    // Vertical lines at both X limits run from the canvas top to 10 px below the
                    // plot, forming the tick under each label.
                    addLine(left, bottom + 10, left, 0);
                    txtMaxX.Margin = new Thickness(right - (maxXSize.Width / 2), bottom + 15, 0, 0);
                    addLine(right, bottom + 10, right, 0);

                    txtMinY.Margin = new Thickness(left - 15 - minYSize.Width, bottom - (minXSize.Height / 2), 0, 0);
                    // Horizontal lines at the bottom and top of the plot extend 10 px left as Y
                    // ticks.
                    addLine(right, bottom, left - 10, bottom);
                    txtMaxY.Margin = new Thickness(left - 15 - maxYSize.Width, top - (maxXSize.Height / 2), 0, 0);
                    addLine(right, top, left - 10, top);

                    // Drawn at the clamped value; with limits -120..120, left 60 and right 360, a
                    // value of 0 maps to 210.
                    valuePos = XPos(value);
                    double valueX = valuePos;

                    System.Windows.Media.PointCollection line = new System.Windows.Media.PointCollection();
                    System.Windows.Media.PointCollection arrow = new System.Windows.Media.PointCollection();

                    // The arrow and its label sit in the strip 15 px above the top line.
                    double valueY = top - 15;

                    // In every case the slope runs from the MinimumX edge to the threshold: on the
                    // left when MinimumX < MaximumX, otherwise on the right. With CoilA it rises
                    // to the top.
                    if (CoilA)
                    {
                        if (MinimumX < MaximumX)
                        {
                            line.Add(new System.Windows.Point(left, bottom));
                            line.Add(new System.Windows.Point(valuePos, top));
                            line.Add(new System.Windows.Point(right, top));
                            // If the threshold lies in the canvas half nearer the MinimumX edge,
                            // the span is short, so arrows point in from outside and the label
                            // sits beside the line on the far side. Otherwise a double arrow spans
                            // the gap and the label is centred over it.
                            if (valuePos < width / 2)
                            {
                                valueX = valuePos + 10;
                                arrow = CanvasUtils.BuildOuterArrow(valuePos, valueY, left, valueY, 30);
                            }
                            else
                            {
                                // (valuePos + left - width) / 2 is the span's midpoint less half
                                // the label width.
                                valueX = (valuePos + left - valueSize.Width) / 2;
                                arrow = CanvasUtils.BuildDoubleArrow(valuePos, valueY, left, valueY);
                            }
                        }
                        else
                        {
                            line.Add(new System.Windows.Point(left, top));
                            line.Add(new System.Windows.Point(valuePos, top));
                            line.Add(new System.Windows.Point(right, bottom));
                            if (valuePos > width / 2)
                            {
                                valueX = valuePos - 10 - valueSize.Width;
                                arrow = CanvasUtils.BuildOuterArrow(valuePos, valueY, right, valueY, 30);
                            }
                            else
                            {
                                valueX = (valuePos + right - valueSize.Width) / 2;
                                arrow = CanvasUtils.BuildDoubleArrow(valuePos, valueY, right, valueY);
                            }
                        }
                    }
                    else
                    {
                        // Mirror of the CoilA shapes: the line starts at the top and settles at
                        // the bottom.
                        if (MinimumX < MaximumX)
                        {
                            line.Add(new System.Windows.Point(left, top));
                            line.Add(new System.Windows.Point(valuePos, bottom));
                            line.Add(new System.Windows.Point(right, bottom));
                            if (valuePos < width / 2)
                            {
                                valueX = valuePos + 10;
                                arrow = CanvasUtils.BuildOuterArrow(valuePos, valueY, left, valueY, 30);
                            }
                            else
                            {
                                valueX = (valuePos + left - valueSize.Width) / 2;
                                arrow = CanvasUtils.BuildDoubleArrow(valuePos, valueY, left, valueY);
                            }
                        }
                        else
                        {
                            line.Add(new System.Windows.Point(left, bottom));
                            line.Add(new System.Windows.Point(valuePos, bottom));
                            line.Add(new System.Windows.Point(right, top));
                            if (valuePos > width / 2)
                            {
                                valueX = valuePos - 10 - valueSize.Width;
                                arrow = CanvasUtils.BuildOuterArrow(valuePos, valueY, right, valueY, 30);
                            }
                            else
                            {
                                valueX = (valuePos + right - valueSize.Width) / 2;
                                arrow = CanvasUtils.BuildDoubleArrow(valuePos, valueY, right, valueY);
                            }
                        }
                    }
                    // Places the value label just above the arrow row.
                    txtValue.Margin = new Thickness(valueX, top - 20 - valueSize.Height, 0, 0);

                    Polyline polyline = new Polyline()
                    {
                        Stroke = Brushes.Red,
                        StrokeThickness = 3,
                        SnapsToDevicePixels = true,
                        Points = line
                    };
                    this.Children.Add(polyline);
                    Polyline polylineArrow = new Polyline()
                    {
                        Stroke = Brushes.Black,
                        StrokeThickness = 0.5,
                        SnapsToDevicePixels = true,
                        StrokeMiterLimit = 0,
                        Points = arrow
                    };
                    this.Children.Add(polylineArrow);
                    // The blue threshold line runs from the canvas top to the plot bottom and
                    // serves as the drag handle.
                    addLine(valuePos, 0, valuePos, bottom, Brushes.Blue);
                }
            }
            catch (Exception e)
            {
                CML.AppLog.Write(e);
            }
        }

        private void addLine(double x1, double y1, double x2, double y2, Brush brush = null)
        {
            var line = new Line()
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush ?? Brushes.Black,
                StrokeThickness = 1,
                SnapsToDevicePixels = true,
            };
            this.Children.Add(line);
        }

        private double XPos(double pos)
        {
            // Linear value-to-pixel map. E.g. MinimumX 120, MaximumX -120, left 60, right 360: 60
            // maps to 60 + (-60 / -240) × 300 = 135, so a reversed range puts larger values on the
            // left.
            return left + (pos - MinimumX) / (MaximumX - MinimumX) * (right - left);
        }

        private double YPos(double pos)
        {
            return bottom - (pos - MinimumY) / (MaximumY - MinimumY) * (bottom - top);
        }

        private TextBlock buildText(String text)
        {
            return new TextBlock()
            {
                Text = text,
                FontSize = 12.5,
                Foreground = Brushes.Black
            };
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Layout is derived from ActualWidth and ActualHeight, so every resize redraws.
            this.build();
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = e.GetPosition(this);

            // A drag starts only on a move with the left button down while the pointer is within
            // 20 px of the line; once started, it follows any x until a move arrives with the
            // button up.
            var isButtonDown = e.LeftButton.HasFlag(MouseButtonState.Pressed);
            if (isButtonDown == false)
            {
                mouseDown = false;
            }
            if (mouseDown == true)
            {
                this.Cursor = System.Windows.Input.Cursors.SizeWE;
                ChangeValueByPos(p.X);
            }
            else
            {
                if (p.X > valuePos - 20 && p.X < valuePos + 20)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeWE;
                    if (isButtonDown == true)
                    {
                        ChangeValueByPos(p.X);
                        mouseDown = true;
                    }
                }
                else
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        protected void ChangeValueByPos(double pos)
        {
            // Inverse of XPos: MinimumX + (pos - left) × (MaximumX - MinimumX) / (right - left).
            // Both branches match because a reversed range makes the span negative; with the XPos
            // example, pos 135 gives 120 + 75 × -240 / 300 = 60.
            double rescaled = (pos - left) * (MaximumX - MinimumX) / (right - left);
            if (MaximumX < MinimumX)
            {
                rescaled = MinimumX + rescaled;
            }
            else
            {
                rescaled = MinimumX + rescaled;
            }
            Value = ClampValue(rescaled);
            // Setting Value redraws through its callback only when the value changes; this call
            // also redraws when clamping leaves it unchanged.
            build();
        }

        private double ClampValue(double value)
        {
            // Passes the smaller of MinimumX and MaximumX, then MaximumValue, to
            // CanvasUtils.Clamp, so the lower limit follows the axis direction.
            if (MaximumX < MinimumX)
            {
                return CanvasUtils.Clamp(value, MaximumX, MaximumValue);
            }
            return CanvasUtils.Clamp(value, MinimumX, MaximumValue);
        }
    }
}
