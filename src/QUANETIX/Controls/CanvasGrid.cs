/*
 * A canvas that draws an evenly spaced light grid behind its content and records where each line
 * falls. Changing XCount, YCount or the size triggers a redraw. Each render clears and refills
 * XPositions and YPositions, then hands the grid pen to renderForeground so subclasses can draw on
 * top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANETIX.Controls
{
    class CanvasGrid : Canvas
    {
        public static readonly DependencyProperty XCountProperty = DependencyProperty.Register("XCount", typeof(double), typeof(CanvasGrid), new UIPropertyMetadata(10.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty YCountProperty = DependencyProperty.Register("YCount", typeof(double), typeof(CanvasGrid), new UIPropertyMetadata(10.0, new PropertyChangedCallback(propertyChanged)));

        private static void propertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CanvasGrid g)
            {
                g.InvalidateVisual();
            }
        }

        public double XCount { get => (double)GetValue(XCountProperty); set => SetValue(XCountProperty, value); }
        public double YCount { get => (double)GetValue(YCountProperty); set => SetValue(YCountProperty, value); }

        /// <summary>
        /// Filled only by OnRender, so these lists hold the lines of the last drawn grid and are
        /// empty when the canvas was too small to draw one.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public List<double> XPositions = new List<double>();
        [System.ComponentModel.Bindable(true)]
        public List<double> YPositions = new List<double>();

        public CanvasGrid()
        {
            SizeChanged += CanvasGrid_SizeChanged;
        }

        private void CanvasGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected virtual void renderForeground(DrawingContext dc, double width, double height, Pen gridPen)
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            XPositions.Clear();
            YPositions.Clear();

            var w = ActualWidth;
            var h = ActualHeight;
            double x = 0;
            double y = 0;
            // Counts are clamped to the range 2 to 100, so a count of 0 still draws two cells.
            var xCount = Math.Max(2, Math.Min(100, XCount));
            var yCount = Math.Max(2, Math.Min(100, YCount));
            // Each cell must be more than two units wide and tall, so with 10 cells nothing, not
            // even the foreground, is drawn unless the width exceeds 20.
            if (w > (xCount * 2) && h > (yCount * 2))
            {
                var xStep = w / xCount;
                var gridPen = CanvasUtils.BuildPen(CanvasUtils.BuildColor(0x20000000), 1);
                // The 0.1 tolerance keeps the closing line at the far edge despite rounding: a
                // width of 300 with 10 cells gives steps of 30 and 11 lines, at 0 through 300.
                while (x < w + 0.1)
                {
                    dc.DrawLine(gridPen, new Point(x, 0), new Point(x, h));
                    XPositions.Add(x);
                    x += xStep;
                }

                var yStep = h / yCount;
                while (y < h + 0.1)
                {
                    dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
                    YPositions.Add(y);
                    y += yStep;
                }
                renderForeground(dc, w, h, gridPen);
            }
        }
    }
}
