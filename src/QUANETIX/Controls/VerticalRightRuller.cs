/*
 * Draws a vertical scale with ticks on its left edge and numeric labels to their right, with
 * values growing upward. Each build clears all children and recreates the lines and labels from
 * the inherited Minimum, Maximum, Step, visible range and NumberFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QUANETIX.Controls
{
    class VerticalRightRuller : HorizontalRuller
    {
        protected override void build()
        {
            this.Children.Clear();
            var minimum = this.Minimum;
            var maximum = this.Maximum;
            var step = this.Step;
            // Nothing is drawn when the area is too small, the range is empty or reversed, or the
            // scale would need 50 or more steps. Example: a range of 0..10 with step 0.1 is 100
            // steps, so the scale stays blank.
            if (this.ActualWidth > 40.0 && this.ActualHeight > 10.0 && minimum < maximum)
            {
                if ((maximum - minimum) / step < 50.0)
                {
                    double minv = Math.Max(minimum, this.MinimumVisible);
                    double maxv = Math.Min(maximum, this.MaximumVisible);
                    // Pixels per unit. Example: a height of 200 and a range of 0..10 give 20 px
                    // per unit.
                    double s = this.ActualHeight / (maximum - minimum);
                    Line line = new Line
                    {
                        Y1 = this.ActualHeight - s * (minv - minimum) - 2.0,
                        Y2 = this.ActualHeight - s * (maxv - minimum) + 2.0,
                        X1 = 1.5,
                        X2 = 1.5,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1.0
                    };
                    this.Children.Add(line);
                    List<TextBlock> labels = new List<TextBlock>();
                    double max = 0;
                    // The 0.1-step tolerance keeps the last tick even when repeated additions
                    // introduce rounding error.
                    for (double x = minv; x <= maxv + 0.1 * step; x += step)
                    {
                        // Measured from the bottom, so larger values sit higher; in the example
                        // above, 4 lands at 200 - 4 * 20 = 120.
                        double y = this.ActualHeight - (x - minimum) * s;
                        // End ticks move 2 px inward so they stay inside the area: 0 is drawn at
                        // 198 and 10 at 2.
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
                            X1 = 1.5,
                            X2 = 10.0,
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

                        // The left margin temporarily holds the label width; the loop below turns
                        // it into the real position.
                        textBlock.Margin = new Thickness(size.Width,
                            y - size.Height / 2.0, 0.0, 0.0);

                        max = Math.Max(max, size.Width);
                        this.Children.Add(textBlock);
                        labels.Add(textBlock);

                    }

                    // Right-aligns all labels at 12 plus the widest label width. Example: widths
                    // 20 and 30 give left edges 22 and 12, and both labels end at 42.
                    foreach (var t in labels)
                    {
                        t.Margin= new Thickness(12 + max -
                            t.Margin.Left, t.Margin.Top, 0.0, 0.0);
                    }
                }
            }
        }
    }

}
