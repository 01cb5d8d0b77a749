/*
 * A window hosting a GraphControl that shows one period of a sine and of a square wave, each held
 * in a memory-based fixed-frequency signal. The constructor builds a sine plotter with the square
 * plotter as its sub-plotter and adds both to the control as one graph. It then fills both signals
 * with 500 samples through FillSignal, tells the control the data changed and fits the view. Main
 * initializes FileMapperCache before the form runs and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GraphComponent;
using Libraries.Signals;
using Libraries.Themes;

namespace GraphExample
{
	/// <summary>
	/// The graph component's example: a form hosting GraphControl as the generators' channel frame
	/// does, with one period of a sine and of a square wave.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Frequency of both waves in hertz. FillSignal derives the sample step from it, so each
		/// filled buffer spans 1/Frequency = 1 ms.
		/// </summary>
		private const double Frequency = 1000;
		private const int PointsPerPeriod = 500;
		private readonly GraphControl _graph = new GraphControl();
		private readonly SignalFixedFreq _sineSignal = SignalFixedFreq.CreateNewSignalMemoryBased("sine", "group");
		private readonly SignalFixedFreq _squareSignal = SignalFixedFreq.CreateNewSignalMemoryBased("square", "group");

		public MainForm()
		{
			Text = "Graph component example";
			ClientSize = new Size(800, 500);
			_graph.Dock = DockStyle.Fill;
			Controls.Add(_graph);

			var plotter = new PlotterY_t(_sineSignal, new ThemePen(Color.DarkRed), LineStyle.Solid)
			{
				SubPlotterAdaptor = new SubPlotterMarkersAsParent(
					new PlotterY_t(_squareSignal, new ThemePen(Color.Blue), LineStyle.Dash), true, null),
			};
			_graph.AddGraph(new SimpleGraph(plotter, "Signal", "V") { Visible = true }, null);

			var sine = new List<double>();
			var square = new List<double>();
			for (int i = 0; i < PointsPerPeriod; i++)
			{
				sine.Add(Math.Sin(2 * Math.PI * i / PointsPerPeriod));
				// Integer division gives 500 / 2 = 250, so samples 0..249 are 1 and samples
				// 250..499 are -1.
				square.Add(i < PointsPerPeriod / 2 ? 1 : -1);
			}
			FillSignal(_sineSignal, sine);
			FillSignal(_squareSignal, square);
			_graph.DataChanged();
			_graph.FitToWindow();
		}

		// as the channel frame fills its signals: the whole buffer spans one period
		private static void FillSignal(SignalFixedFreq signal, IList<double> data)
		{
			var samples = new List<DataSampleFix>(data.Count);
			foreach (double value in data)
				samples.Add(new DataSampleFix((float)value));
			signal.Clear();
			// The step is 1/(Frequency * count). For 500 samples at 1000 Hz that is 1/500000 s = 2
			// µs, so the 500 samples cover exactly one 1 ms period.
			signal.AddSamples(0, 1 / (Frequency * data.Count), samples);
		}

		protected override void Dispose(bool disposing)
		{
			// base.Dispose disposes the child GraphControl first, so the signals it plots are
			// released only after the control that reads them.
			base.Dispose(disposing);
			if (disposing)
			{
				_sineSignal.Dispose();
				_squareSignal.Dispose();
			}
		}

		[STAThread]
		public static void Main()
		{
			// The cache is initialized before any form exists, and the finally block disposes it
			// even if Run throws.
			FileMapperCache.Inst.Init();
			try
			{
				Application.EnableVisualStyles();
				Application.Run(new MainForm());
			}
			finally
			{
				FileMapperCache.Inst.Dispose();
			}
		}
	}
}
