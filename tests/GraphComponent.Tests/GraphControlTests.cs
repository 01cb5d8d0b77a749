/*
 * Renders a GraphControl holding one sine curve and one extra drawing into a 400×300 bitmap. It
 * checks that each appears by counting pixels of its exact colour.
 */
using System.Drawing;
using System.Linq;
using Libraries.Drawing;
using Libraries.Signals;
using Libraries.Themes;
using Xunit;

namespace GraphComponent.Tests
{
	public class GraphControlTests
	{
		private static readonly Color CurveColor = Color.FromArgb(255, 0, 160, 0), PatchColor = Color.FromArgb(255, 200, 0, 40);

		/// <summary>
		/// Fills a 20×20 square (400 pixels) at the origin and ignores the theme, so its colour
		/// stays as set. The test asks for more than 100 of those pixels.
		/// </summary>
		private sealed class Patch : IDrawingObject
		{
			public void Draw(DrawBuffer g, Rectangle clip) { g.FillRectangle(new BrushDescr(PatchColor), 0, 0, 20, 20); }
			public void UpdateStyleFromTheme(Theme theme) { }
		}

		[Fact]
		public void ExportedImageShowsThePlottedCurve()
		{
			using (var signal = SignalFixedFreq.CreateNewSignalMemoryBased("sine", "g"))
			using (var graph = new GraphControl())
			{
				// There are 200 samples from time 0 at a 0.001 step, with value sin(i/20).
				signal.AddSamples(0, 0.001, Enumerable.Range(0, 200).Select(i => new DataSampleFix((float)System.Math.Sin(i / 20.0))).ToList());
				graph.AddGraph(new SimpleGraph(new PlotterY_t(signal, new ThemePen(CurveColor)), "sine", "V") { Visible = true }, null);
				graph.FitToWindow();
				graph.AddAdditionalDrawing(DrawingOrder.UnderGrid, new Patch());
				using (Bitmap image = graph.GetGraphAsImage(new Size(400, 300), graph.Theme))
				{
					Assert.True(Host.Count(image, CurveColor) > 0);
					Assert.True(Host.Count(image, PatchColor) > 100);
				}
			}
		}
	}
}
