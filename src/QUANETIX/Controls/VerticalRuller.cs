/*
 * Draws a vertical scale along the right edge, with ticks pointing left and labels right-aligned
 * before them, with values growing upward; every build recreates all children.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QUANETIX.Controls
{
    class VerticalRuller : HorizontalRuller
    {
        protected override void build()
        {
            this.Children.Clear();
            var minimum = this.Minimum;
            var maximum = this.Maximum;
            var step = this.Step;
            // Nothing is drawn for a small area, an empty or reversed range, or 50 or more steps.
            if (this.ActualWidth > 40.0 && this.ActualHeight > 10.0 && minimum < maximum)
            {
                if ((maximum - minimum) / step < 50.0)
                {
                    double minv = Math.Max(minimum, this.MinimumVisible);
                    double maxv = Math.Min(maximum, this.MaximumVisible);
                    double s = (this.ActualHeight) / (maximum - minimum);
                    // The axis sits one pixel inside the right edge, and the ticks span the 10 px
                    // before it.
                    double r = this.ActualWidth - 1.0;
                    Line line = new Line { 
                        Y1 = this.ActualHeight - s * (minv - minimum) - 2.0,
                        Y2 = this.ActualHeight - s * (maxv - minimum) + 2.0,
                        X1 = r, X2 = r, 
                        Stroke = Brushes.Black,
                        StrokeThickness = 1.0,
                        SnapsToDevicePixels = true };
                    this.Children.Add(line);
                    // The 0.1-step tolerance keeps the last tick despite accumulated rounding.
                    for (double x = minv; x <= maxv + 0.1 * step; x += step)
                    {
                        // Example: a height of 200 and a range of 0..10 give 20 px per unit, so
                        // value 4 sits 120 px from the top; the first and last ticks move 2 px
                        // inward.
                        double y = this.ActualHeight - (x - minimum) * s;
                        if (x == minv)
                        {
                            y -= 2.0;
                        }
                        else if (x > maxv - 0.1 * step)
                        {
                            y += 2.0;
                        }

                        Line tick = new Line
                        {
                            Y1 = y,
                            Y2 = y,
                            X1 = r - 10.0,
                            X2 = r,
                            Stroke = Brushes.Black,
                            StrokeThickness = 1.0,
                            SnapsToDevicePixels = true
                        };
                        this.Children.Add(tick);
                        string text = x.ToString(this.NumberFormat);
                        TextBlock textBlock = new TextBlock
                        {
                            Text = text,
                            FontSize = 12.5,
                            Foreground = Brushes.Black
                        };
                        var size = CanvasUtils.MeasureString(textBlock);
                        // Each label ends 15 px left of the axis. Example: a width of 100 puts the
                        // axis at 99, so a 30 px label starts at 54.
                        textBlock.Margin= new Thickness(r - 15.0 - size.Width,
                            y - size.Height / 2.0, 0.0, 0.0);

                        this.Children.Add(textBlock);
                    }
                }
            }
        }
    }


}
