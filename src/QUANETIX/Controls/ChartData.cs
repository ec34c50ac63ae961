/*
 * The live graph's data. DataSerie describes one plotted channel, ChartDataItem is one sample time
 * with a value per channel (null where a channel has none), CharDataCollection is the thread-safe
 * queue that the IO report handler fills and the timer empties, and ChartData keeps the samples,
 * feeds them to one plot series per channel and exports them as CSV.
 */
using System.Globalization;
using System.Text;
using ScottPlot;
using ScottPlot.Plottable;

namespace QUANETIX.Controls
{
	public class DataSerie
	{
		public string Name { get; }
		public System.Drawing.Color Color { get; }
		public float LineWidth { get; }
		public float MarkerSize { get; }
		public MarkerShape MarkerShape { get; }
		public LineStyle LineStyle { get; }

		public DataSerie(string name, System.Drawing.Color color, float lineWidth, float markerSize, MarkerShape markerShape, LineStyle lineStyle)
		{
			Name = name;
			Color = color;
			LineWidth = lineWidth;
			MarkerSize = markerSize;
			MarkerShape = markerShape;
			LineStyle = lineStyle;
		}
	}

	public class ChartDataItem
	{
		public double Time { get; }
		/// <summary>
		/// One value per series, in series order; null where the channel has no value.
		/// </summary>
		public double?[] Values { get; }

		public ChartDataItem(double time, double?[] values)
		{
			Time = time;
			Values = values;
		}
	}

	public class CharDataCollection
	{
		readonly object sync = new object();
		List<ChartDataItem> items = new List<ChartDataItem>();

		public int Count
		{
			get { lock (sync) return items.Count; }
		}

		public void Add(ChartDataItem item)
		{
			lock (sync) items.Add(item);
		}

		/// <summary>
		/// Takes every queued item out of the queue and hands them to action.
		/// </summary>
		public void DoAndRemove(Action<List<ChartDataItem>> action)
		{
			List<ChartDataItem> taken;
			lock (sync)
			{
				taken = items;
				items = new List<ChartDataItem>();
			}
			action(taken);
		}
	}

	public class ChartData
	{
		readonly DataSerie[] series;
		/// <summary>
		/// Visibility per series index; the caller's array is kept, so the state outlives this
		/// object.
		/// </summary>
		readonly bool[] visible;
		readonly List<ChartDataItem> items = new List<ChartDataItem>();
		List<ScatterPlotList> loggers = new List<ScatterPlotList>();

		public double MaxTime { get; private set; }

		public ChartData(DataSerie[] series, bool[] visible)
		{
			this.series = series;
			this.visible = visible;
		}

		/// <summary>
		/// Replaces the plot's series with one per DataSerie, in the same order.
		/// </summary>
		public void BuildLoggers(WpfPlot plot)
		{
			plot.Plot.Clear();
			loggers = new List<ScatterPlotList>();
			for (int i = 0; i < series.Length; i++)
			{
				DataSerie s = series[i];
				ScatterPlotList logger = plot.Plot.AddScatterList(s.Color, s.LineWidth, s.MarkerSize, s.Name, s.MarkerShape, s.LineStyle);
				logger.IsVisible = visible[i];
				loggers.Add(logger);
			}
		}

		public void AddData(List<ChartDataItem> newItems)
		{
			foreach (ChartDataItem item in newItems)
			{
				items.Add(item);
				MaxTime = Math.Max(MaxTime, item.Time);
				// A null value adds no point to its series.
				for (int i = 0; i < loggers.Count; i++)
				{
					if (item.Values[i] is double value) loggers[i].Add(item.Time, value);
				}
			}
		}

		public void SetVisible(int index, bool isVisible)
		{
			visible[index] = isVisible;
			if (index < loggers.Count) loggers[index].IsVisible = isVisible;
		}

		public void ClearData()
		{
			items.Clear();
			MaxTime = 0;
			foreach (ScatterPlotList logger in loggers) logger.Clear();
		}

		/// <summary>
		/// A header "time" plus the series names, then one line per sample; numbers in the
		/// invariant culture, an empty field where a channel has no value.
		/// </summary>
		public string ToCSV()
		{
			StringBuilder sb = new StringBuilder("time");
			foreach (DataSerie s in series) sb.Append(',').Append(s.Name);
			sb.AppendLine();
			foreach (ChartDataItem item in items)
			{
				sb.Append(item.Time.ToString(CultureInfo.InvariantCulture));
				foreach (double? value in item.Values)
				{
					sb.Append(',');
					if (value.HasValue) sb.Append(value.Value.ToString(CultureInfo.InvariantCulture));
				}
				sb.AppendLine();
			}
			return sb.ToString();
		}
	}
}
