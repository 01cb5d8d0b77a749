/*
 * Builds a shown 800×500 form whose GraphControl plots a sine signal, and optionally a cosine,
 * then fits the graph to the window. Tests use its helpers to drain the message loop, look up
 * child controls by name, read fields by reflection, call protected mouse and click handlers
 * directly, and count pixels of a colour. Dispose closes every other open form before the host
 * form, then disposes both signals.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Libraries.Signals;
using Libraries.Themes;

namespace GraphComponent.Tests
{
	/// <summary>
	/// A form hosting a GraphControl with a sine (and a cosine) as a host application has it; the
	/// user's mouse is simulated through the controls' protected handlers.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		public readonly Form Form = new Form { ClientSize = new Size(800, 500) };
		public readonly GraphControl Graph = new GraphControl { Dock = DockStyle.Fill };
		public readonly SignalFixedFreq Sine = Signal(i => (float)Math.Sin(i / 20.0));
		/// <summary>
		/// Amplitude 3 gives the cosine a value range different from the sine's.
		/// </summary>
		public readonly SignalFixedFreq Cos = Signal(i => (float)(3 * Math.Cos(i / 20.0)));
		public readonly GraphWrapper SineW, CosW;

		public Host(bool two = false)
		{
			Form.Controls.Add(Graph);
			SineW = Graph.AddGraph(new SimpleGraph(new PlotterY_t(Sine, new ThemePen(Color.Green), LineStyle.Solid), "sine", "V") { Visible = true }, null);
			if (two)
				CosW = Graph.AddGraph(new SimpleGraph(new PlotterY_t(Cos, new ThemePen(Color.Blue)), "cos", "A") { Visible = true }, null);
			// Each pump lets the form handle its queued messages: first the ones from showing it,
			// then the ones that DataChanged and FitToWindow cause.
			Form.Show();
			Pump();
			Graph.DataChanged();
			Graph.FitToWindow();
			Pump();
		}

		public static SignalFixedFreq Signal(Func<int, float> f, int count = 200, double dT = 0.001)
		{
			var signal = SignalFixedFreq.CreateNewSignalMemoryBased("s", "g");
			signal.AddSamples(0, dT, Enumerable.Range(0, count).Select(i => new DataSampleFix(f(i))).ToList());
			return signal;
		}

		public static void Pump(int n = 10)
		{
			for (int i = 0; i < n; i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
		}

		public T Find<T>(string name) where T : class
		{
			// Searches all nested child controls; returns null when no control has that name or
			// the first match is not a T.
			return Graph.Controls.Find(name, true).FirstOrDefault() as T;
		}

		public ToolStrip ToolStrip => Find<ToolStrip>("_toolStrip");

		public static object Field(object o, string name)
		{
			// Walks up the base types because GetField does not return private fields declared in
			// a base class.
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (f != null)
					return f.GetValue(o);
			}
			throw new MissingFieldException(o.GetType().Name, name);
		}

		public static void Mouse(object target, string what, MouseButtons b, int x, int y)
		{
			// The what argument omits the "On" prefix, so "MouseDown" calls OnMouseDown; the click
			// count is 0 for MouseButtons.None and 1 otherwise.
			target.GetType().GetMethod("On" + what, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)
				.Invoke(target, new object[] { new MouseEventArgs(b, b == MouseButtons.None ? 0 : 1, x, y, 0) });
		}

		public static void Click(Control c)
		{
			c.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null)
				.Invoke(c, new object[] { EventArgs.Empty });
		}

		public static int Count(Bitmap bmp, Color color)
		{
			int n = 0;
			for (int y = 0; y < bmp.Height; y++)
				for (int x = 0; x < bmp.Width; x++)
					if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
						n++;
			return n;
		}

		public void Dispose()
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
				f.Close();
			Form.Close();
			Form.Dispose();
			Sine.Dispose();
			Cos.Dispose();
		}
	}
}
