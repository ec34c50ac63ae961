/*
 * Stand-in for ScottPlot 4 (WpfPlot in assembly ScottPlot.WPF), which is not served here; the
 * served ScottPlot 5 has another API. It holds only the members that QUANETIX's GraphView and its
 * chart classes (ChartData) call. Plot keeps the plot state: axis limits and labels, the extra Y
 * axes, the series and the legend. WpfPlot draws it plainly in OnRender: each visible series as a
 * line within the current axis limits, the axis scales with their labels, and the legend. SaveFig
 * writes the same picture to a PNG file. There is no mouse pan or zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Plottable;
using ScottPlot.Renderable;

namespace ScottPlot
{
	public enum MarkerShape { none }

	public enum LineStyle { Solid }

	public enum Alignment { LowerLeft }

	public enum Orientation { Horizontal }

	public class WpfPlot : System.Windows.Controls.Control
	{
		public Plot Plot { get; } = new Plot();
		public ScottPlot.Control.Configuration Configuration { get; } = new ScottPlot.Control.Configuration();

		// WPF draws the control on its next render pass.
		public void Refresh()
		{
			InvalidateVisual();
		}

		public void RefreshRequest()
		{
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext dc)
		{
			Plot.Render(dc, ActualWidth, ActualHeight, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		}
	}

	public class Plot
	{
		const double AxisWidth = 60, TopMargin = 20, BottomMargin = 40, RightMargin = 10, FontSize = 11;

		readonly List<Axis> axes = new List<Axis>();
		readonly List<ScatterPlotList> series = new List<ScatterPlotList>();
		readonly Renderable.Legend legend = new Renderable.Legend();

		public Axis BottomAxis { get; } = new Axis(Edge.Bottom, 0);
		public Axis YAxis { get; } = new Axis(Edge.Left, 0);

		public Plot()
		{
			axes.Add(BottomAxis);
			axes.Add(YAxis);
		}

		public void SetAxisLimits(double xMin, double xMax, double yMin, double yMax, int xAxisIndex = 0, int yAxisIndex = 0)
		{
			Axis x = axes.First(a => a.Edge == Edge.Bottom && a.AxisIndex == xAxisIndex);
			Axis y = axes.First(a => a.Edge == Edge.Left && a.AxisIndex == yAxisIndex);
			x.Dims.Min = xMin;
			x.Dims.Max = xMax;
			y.Dims.Min = yMin;
			y.Dims.Max = yMax;
		}

		public Axis AddAxis(Edge edge, int axisIndex, string title)
		{
			Axis axis = new Axis(edge, axisIndex);
			axis.Label(title);
			axes.Add(axis);
			return axis;
		}

		public void RemoveAxis(Axis axis)
		{
			axes.Remove(axis);
		}

		public Renderable.Legend Legend(bool enable, Alignment location)
		{
			legend.IsVisible = enable;
			legend.Location = location;
			return legend;
		}

		// A series drawn against the bottom axis and the primary Y axis.
		public ScatterPlotList AddScatterList(System.Drawing.Color color, float lineWidth, float markerSize, string label, MarkerShape markerShape, LineStyle lineStyle)
		{
			ScatterPlotList s = new ScatterPlotList(color, lineWidth, markerSize, label, markerShape, lineStyle);
			series.Add(s);
			return s;
		}

		// Removes every series; the axes and their limits stay.
		public void Clear()
		{
			series.Clear();
		}

		public void SaveFig(string path, int width, int height)
		{
			DrawingVisual visual = new DrawingVisual();
			using (DrawingContext dc = visual.RenderOpen())
			{
				Render(dc, width, height, 1.0);
			}
			RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(visual);
			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			using (FileStream stream = File.Create(path))
			{
				encoder.Save(stream);
			}
		}

		internal void Render(DrawingContext dc, double width, double height, double pixelsPerDip)
		{
			dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

			// The primary Y axis sits next to the data area, each further left axis one column
			// further out.
			List<Axis> leftAxes = axes.Where(a => a.Edge == Edge.Left).OrderBy(a => a.AxisIndex).ToList();
			double left = leftAxes.Count * AxisWidth;
			Rect area = new Rect(left, TopMargin, Math.Max(1, width - left - RightMargin), Math.Max(1, height - TopMargin - BottomMargin));
			Pen framePen = new Pen(Brushes.Gray, 1);
			dc.DrawRectangle(null, framePen, area);

			for (int i = 0; i < leftAxes.Count; i++)
			{
				Axis axis = leftAxes[i];
				double x = area.Left - i * AxisWidth;
				for (int t = 0; t <= 5; t++)
				{
					double value = axis.Dims.Min + (axis.Dims.Max - axis.Dims.Min) * t / 5;
					double y = area.Bottom - area.Height * t / 5;
					dc.DrawLine(framePen, new Point(x - 4, y), new Point(x, y));
					FormattedText text = Text(value.ToString("G4"), pixelsPerDip);
					dc.DrawText(text, new Point(x - 6 - text.Width, y - text.Height / 2));
				}
				dc.DrawText(Text(axis.LabelText, pixelsPerDip), new Point(x - AxisWidth + 2, 2));
			}

			Axis xAxis = BottomAxis;
			for (int t = 0; t <= 5; t++)
			{
				double value = xAxis.Dims.Min + (xAxis.Dims.Max - xAxis.Dims.Min) * t / 5;
				double x = area.Left + area.Width * t / 5;
				dc.DrawLine(framePen, new Point(x, area.Bottom), new Point(x, area.Bottom + 4));
				FormattedText text = Text(value.ToString("G4"), pixelsPerDip);
				dc.DrawText(text, new Point(x - text.Width / 2, area.Bottom + 5));
			}
			FormattedText xLabel = Text(xAxis.LabelText, pixelsPerDip);
			dc.DrawText(xLabel, new Point(area.Left + (area.Width - xLabel.Width) / 2, height - xLabel.Height - 2));

			AxisDimensions xd = xAxis.Dims, yd = YAxis.Dims;
			Point ToPixel(double x, double y) => new Point(
				area.Left + (x - xd.Min) / (xd.Max - xd.Min) * area.Width,
				area.Bottom - (y - yd.Min) / (yd.Max - yd.Min) * area.Height);

			dc.PushClip(new RectangleGeometry(area));
			foreach (ScatterPlotList s in series.Where(s => s.IsVisible && s.Xs.Count >= 2))
			{
				// The x values come in ascending order (time), so only the points within the limits
				// and one on each side are drawn.
				int first = 0, last = s.Xs.Count - 1;
				while (first < last && s.Xs[first + 1] < xd.Min) first++;
				while (last > first && s.Xs[last - 1] > xd.Max) last--;
				if (first == last) continue;

				StreamGeometry geometry = new StreamGeometry();
				using (StreamGeometryContext ctx = geometry.Open())
				{
					ctx.BeginFigure(ToPixel(s.Xs[first], s.Ys[first]), false, false);
					List<Point> points = new List<Point>();
					for (int i = first + 1; i <= last; i++) points.Add(ToPixel(s.Xs[i], s.Ys[i]));
					ctx.PolyLineTo(points, true, true);
				}
				geometry.Freeze();
				dc.DrawGeometry(null, new Pen(s.Brush, s.LineWidth), geometry);
			}
			dc.Pop();

			// The legend lists the visible named series in one row in the lower left corner of the
			// data area, the only place and orientation callers ask for.
			List<ScatterPlotList> entries = series.Where(s => s.IsVisible && !string.IsNullOrEmpty(s.LabelText)).ToList();
			if (legend.IsVisible && entries.Count > 0)
			{
				List<FormattedText> texts = entries.Select(s => Text(s.LabelText, pixelsPerDip)).ToList();
				double rowHeight = texts.Max(t => t.Height);
				double boxWidth = texts.Sum(t => 20 + 4 + t.Width + 10) + 6;
				Rect box = new Rect(area.Left + 6, area.Bottom - 6 - rowHeight - 6, boxWidth, rowHeight + 6);
				dc.DrawRectangle(Brushes.White, framePen, box);
				double x = box.Left + 6;
				double y = box.Top + 3 + rowHeight / 2;
				for (int i = 0; i < entries.Count; i++)
				{
					dc.DrawLine(new Pen(entries[i].Brush, entries[i].LineWidth), new Point(x, y), new Point(x + 20, y));
					dc.DrawText(texts[i], new Point(x + 24, y - texts[i].Height / 2));
					x += 20 + 4 + texts[i].Width + 10;
				}
			}
		}

		static FormattedText Text(string text, double pixelsPerDip)
		{
			return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
				FontSize, Brushes.Black, pixelsPerDip);
		}
	}
}

namespace ScottPlot.Control
{
	public enum QualityMode { High }

	public class Configuration
	{
		public QualityMode Quality { get; set; }
	}
}

namespace ScottPlot.Renderable
{
	public enum Edge { Left, Bottom }

	public class AxisDimensions
	{
		public double Min { get; internal set; } = 0;
		public double Max { get; internal set; } = 1;
	}

	public class Axis
	{
		internal Edge Edge { get; }
		internal int AxisIndex { get; }
		internal string LabelText { get; private set; } = "";
		public AxisDimensions Dims { get; } = new AxisDimensions();

		internal Axis(Edge edge, int axisIndex)
		{
			Edge = edge;
			AxisIndex = axisIndex;
		}

		public void Label(string label)
		{
			LabelText = label;
		}
	}

	public class Legend
	{
		internal bool IsVisible { get; set; }
		internal Alignment Location { get; set; }
		public Orientation Orientation { get; set; }
	}
}

namespace ScottPlot.Plottable
{
	// One series whose points are added one by one.
	public class ScatterPlotList
	{
		internal List<double> Xs { get; } = new List<double>();
		internal List<double> Ys { get; } = new List<double>();
		internal Brush Brush { get; }
		internal float LineWidth { get; }
		internal float MarkerSize { get; }
		internal string LabelText { get; }
		internal MarkerShape MarkerShape { get; }
		internal LineStyle LineStyle { get; }
		public bool IsVisible { get; set; } = true;

		internal ScatterPlotList(System.Drawing.Color color, float lineWidth, float markerSize, string label, MarkerShape markerShape, LineStyle lineStyle)
		{
			Brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
			Brush.Freeze();
			LineWidth = lineWidth;
			MarkerSize = markerSize;
			LabelText = label;
			MarkerShape = markerShape;
			LineStyle = lineStyle;
		}

		public void Add(double x, double y)
		{
			Xs.Add(x);
			Ys.Add(y);
		}

		public void Clear()
		{
			Xs.Clear();
			Ys.Clear();
		}
	}
}
