/*
 * Builds the live chart control and holds the state shared with the rest of the class. The
 * constructor stores the requested inputs and starts a timer that first fires after 1000 ms and
 * then every refreshPeriod ms. It gathers the channel pickers and their labels by name, builds one
 * series per picker, sets the sliders to a 60 s window and a 0.1 s interval, and applies the
 * default percent range. updateDataSeries replaces Data with empty series each time it runs.
 */
using CML;
using Microsoft.Win32;
using PRM9_mobile.Objects;
using ScottPlot.Control;
using ScottPlot.Renderable;
using QUANETIX.Objects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANETIX.Controls
{
	public partial class GraphView:UserControl, IConfigControl
	{
		string input;
		string input2;
		Timer refreshTimer = null;
		int refreshPeriod = 20;
		/// <summary>
		/// Redraws to skip between timer ticks, recomputed from the measured draw time; refreshSkip
		/// counts the ticks since the last redraw.
		/// </summary>
		int refeshSkipCount = 0;
		int refreshSkip;
		bool isStarted = false;
		bool[] loggerVisible = new bool[] { true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true };
		PRM9Config? config;
		string compareConfig = "";
		double start = 0;
		bool btnInit = true;
		CmdIoReportResp lastIo = new CmdIoReportResp();
		/// <summary>
		/// Only every scanPeriod-th report is kept; 0 or 1 keeps every report.
		/// </summary>
		int scanPeriod = 1;
		int scanCounter = 0;
		DateTime startTime = DateTime.Now;
		double receiveTime = 0;
		double startTimestamp;
		double scanTimestamp;
		CharDataCollection inputData = new CharDataCollection();
		List<GraphChanel> graphChanels = new List<GraphChanel>();
		List<TextBlock> graphLabels = new List<TextBlock>();
		/// <summary>
		/// Per-channel factor and offset set by startAxis and applied to each value before it is
		/// stored.
		/// </summary>
		double[] chanelMultiply = new double[8];
		double[] chanelOffset = new double[8];
		List<AxisInfo> axisInfos = new List<AxisInfo>();
		IIoReportNotification ioNotification;
		ChartData Data;
		public GraphView(IIoReportNotification ioNotification, string input, string input2="")
		{
			InitializeComponent();
			this.input = input;
			this.input2 = input2;
			Data=new ChartData(new DataSerie[0], loggerVisible);
			this.ioNotification = ioNotification;

			refreshTimer = new Timer(timer, null, 1000, refreshPeriod);

			Unloaded += GraphView_Unloaded;
			Loaded += GraphView_Loaded;

			// Nastavení grup kanálů
			for (int i = 1; i < 8; i++)
			{
				// Pickers and labels that are not found are skipped, so both lists must stay
				// index-aligned with each other and with the series order.
				if (FindName("chanel" + i.ToString()) is GraphChanel gc) graphChanels.Add(gc);
				if (FindName($"chanel{i}Label") is TextBlock label) graphLabels.Add(label);
			}

			// Generátor
			manualControl.GetGenerator(ioNotification);
			// Grafy
			updateDataSeries();
			// Setting the sliders runs their ValueChanged handlers, which set ActualWindowSize and
			// the notify period.
			windowSizeSlider.Value = ValueToLogSlider(windowSizeSlider, 60);
			intervalSlider.Value = ValueToLogSlider(intervalSlider, 0.1);

			graph.Plot.SetAxisLimits(0, 60, -125, 125);
			graph.Plot.YAxis.Label("%");

			graph.Refresh();
		}

		// Vytvoření dočasných datasérií pro předání do tabulkového grafu
		void updateDataSeries()
		{
			List<DataSerie> dataSeries = new List<DataSerie>();
			foreach (GraphChanel c in graphChanels)
			{
				Color col = c.LineColor;
				string name = c.SelectedAccessor?.ReadableName ?? "";
				if (name.Length > 0)
				{
					// A channel with unit V is named, for example, "X [V]".
					string unit = c.SelectedAccessor?.unit(null);
					if (!string.IsNullOrWhiteSpace(unit)) name += " [" + unit + "]";
				}
				dataSeries.Add(new DataSerie(name,
					System.Drawing.Color.FromArgb(col.A, col.R, col.G, col.B),
					2f, 5f, ScottPlot.MarkerShape.none, ScottPlot.LineStyle.Solid));
			}
			// One series per picker, in graphChanels order, so a series index equals a channel
			// index; any plotted data is dropped.
			Data = new(dataSeries.ToArray(), loggerVisible);
			Data.BuildLoggers(graph);
		}

		/// <summary>
		/// Extra Y axes added by updateAxis, kept so the next call can remove them.
		/// </summary>
		List<Axis> axisList = new List<Axis>();
		double labelTimestamp;
		int repCnt = 0;
		Point lastLeftDown;
		bool lockVisibility = false;
		bool lockConfigChange = false;
		double ActualWindowSize = 60;
	}
}
