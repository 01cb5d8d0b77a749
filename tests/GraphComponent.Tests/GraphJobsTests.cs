/*
 * Exercises the graph control through its public members and simulated mouse, keyboard and menu
 * input. It covers plotting into off-screen bitmaps, zoom, scroll, fit and undo of the view,
 * tracking of new data, markers and the sight point, measuring cursors, axis menus, the graph and
 * filter drop-downs, language, themes, the drawing caches, and saving and restoring view state.
 * Most tests build a Host with one or two graphs and dispose it at the end. After each event they
 * pump messages so that layout and menus settle before the assertions run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GraphComponent.Signals;
using GraphComponent.ViewStates;
using Libraries;
using Libraries.Globalization;
using Libraries.Signals;
using Libraries.Themes;
using Xunit;

namespace GraphComponent.Tests
{
	public class GraphJobsTests
	{
		/// <summary>
		/// Two opaque colours, told apart by their pixels in rendered images; C2 marks the
		/// sub-plotter and the cache descriptions changed after use.
		/// </summary>
		private static readonly Color C1 = Color.FromArgb(255, 0, 160, 0), C2 = Color.FromArgb(255, 200, 0, 40);

		/// <summary>
		/// Presses and releases the right button at (x, y) on the named panel, pumps so the menu
		/// can open, then returns the ContextMenuStrip the graph holds under the field name menu;
		/// callers click an item of it by name.
		/// </summary>
		private static ContextMenuStrip RightClick(Host h, string panel, string menu, int x, int y)
		{
			var p = h.Find<Control>(panel);
			Host.Mouse(p, "MouseDown", MouseButtons.Right, x, y);
			Host.Mouse(p, "MouseUp", MouseButtons.Right, x, y);
			Host.Pump();
			return (ContextMenuStrip)Host.Field(h.Graph, menu);
		}

		/// <summary>
		/// The pointer first moves to one pixel right of p and then onto p, so the panel sees a
		/// change of position to p before button b is pressed and released there.
		/// </summary>
		private static void ClickGraph(Host h, Point p, MouseButtons b)
		{
			var panel = h.Find<Control>("_graphPanel");
			Host.Mouse(panel, "MouseMove", MouseButtons.None, p.X + 1, p.Y);
			Host.Mouse(panel, "MouseMove", MouseButtons.None, p.X, p.Y);
			Host.Mouse(panel, "MouseDown", b, p.X, p.Y);
			Host.Mouse(panel, "MouseUp", b, p.X, p.Y);
		}

		[Fact]
		public void PlottersDrawTheirCurves()
		{
			var sorted = new SignalSimpleSorted();
			sorted.AddSamples(Enumerable.Range(0, 100).Select(i => new DataSample(i * 0.01, (float)Math.Sin(i / 10.0))).ToList());
			// An empty batch is added after the real one, so the plot must still come out with the
			// samples already held.
			sorted.AddSamples(new List<DataSample>());
			var prob = SignalFixedFreqProbVal.CreateNewSignalMemoryBased("p", "g");
			// Each sample is (v - 0.1, v, v + 0.1) around cos(i / 10): 100 samples from time 0 at
			// a step of 0.01.
			prob.AddSamples(0, 0.01, Enumerable.Range(0, 100).Select(i => { float v = (float)Math.Cos(i / 10.0); return new DataSampleFixProb(v - .1f, v, v + .1f); }).ToList());
			var plotters = new IPlotter[]
			{
				new PlotterXY(sorted, PlotterXY.PaintSegmentsEnds.None, new ThemePen(C1)),
				new PlotterProb_Y_t(prob, new ThemePen(C1)),
				new PlotterY_t(Host.Signal(i => (float)Math.Sin(i / 10.0)), new ThemePen(C1))
				{
					// The sub-plotter draws a second signal in C2, 5 for the first 100 samples and
					// -5 after, so this plotter's image must show both colours.
					SubPlotterAdaptor = new SubPlotterMarkersAsParent(new PlotterY_t(Host.Signal(i => i < 100 ? 5f : -5f), new ThemePen(C2))),
				},
			};
			// Each plotter is drawn alone in a new control, fitted and rendered at 400 by 300;
			// more than 50 pixels of a colour count as a drawn curve.
			foreach (var plotter in plotters)
				using (var graph = new GraphControl())
				{
					graph.AddGraph(new SimpleGraph(plotter, "g", "V") { Visible = true }, null);
					graph.FitToWindow();
					using (var image = graph.GetGraphAsImage(new Size(400, 300), graph.Theme))
					{
						Assert.True(Host.Count(image, C1) > 50);
						if (plotter.SubPlotterAdaptor != null)
							Assert.True(Host.Count(image, C2) > 50);
					}
				}
		}

		[Fact]
		public void ZoomScrollFitUndoAndLimits()
		{
			using (var h = new Host())
			{
				var g = h.Graph;
				var y = g.Axes[0];
				double x0 = g.XAxis.MinValue, x1 = g.XAxis.MaxValue, y0 = y.MinValue, y1 = y.MaxValue;
				// ToList takes a list of the current view-state entries; assigning it back later
				// is the undo.
				var undo = g.ViewState.ToList();
				// A factor of 2 halves the visible span, for example 0.2 seconds becomes 0.1.
				g.ApplyXZoom(2);
				Assert.Equal((x1 - x0) / 2, g.XAxis.MaxValue - g.XAxis.MinValue, 6);
				// The Y zoom also takes a pixel position on the axis, here its middle.
				g.ApplyYZoom(2, y.Length / 2);
				Assert.Equal((y1 - y0) / 2, y.MaxValue - y.MinValue, 6);
				// Units per pixel at this zoom, so a scroll of 50 pixels must move the minimum by
				// 50 of these units.
				double xs = g.XAxis.MinValue, perPixel = (g.XAxis.MaxValue - xs) / g.XAxis.Length;
				g.ScrollByX(50);
				Assert.Equal(50, (g.XAxis.MinValue - xs) / perPixel, 3);
				double ys = y.MinValue;
				g.ScrollByY(20);
				// A positive Y scroll moves the range down.
				Assert.True(y.MinValue < ys);
				g.ViewState = undo;
				Assert.Equal(x0, g.XAxis.MinValue, 6);
				Assert.Equal(y1, y.MaxValue, 6);
				g.ApplyXZoom(4);
				g.FitToWindowX();
				Assert.Equal(x1, g.XAxis.MaxValue, 6);
				// Zoom is measured as pixels per unit, axis length over span; fitted is the zoom
				// at which the data just fill the width.
				double fitted = g.XAxis.Length / (x1 - x0);
				// The cap is 4 times fitted; five doublings from the fitted view would reach 32
				// times, so the zoom must stop at 4.
				g.XAxis.MaxZoom = fitted * 4;
				for (int i = 0; i < 5; i++)
					g.ApplyXZoom(2);
				Assert.Equal(fitted * 4, g.XAxis.Length / (g.XAxis.MaxValue - g.XAxis.MinValue), 3);
				// zooming out stops at the least zoom before the data fit the window
				g.XAxis.MinZoom = fitted * 2;
				// From 4 times fitted, five halvings would end at an eighth, but MinZoom stops
				// them at 2.
				for (int i = 0; i < 5; i++)
					g.ApplyXZoom(0.5);
				Assert.Equal(fitted * 2, g.XAxis.Length / (g.XAxis.MaxValue - g.XAxis.MinValue), 3);
			}
		}

		[Fact]
		public void TrackingFollowsNewDataOnlyWhereAsked()
		{
			using (var h = new Host())
			{
				var g = h.Graph;
				// With deferral off the change is not held back; Pump then runs whatever the
				// control queued.
				g.DeferDataUpdate = false;
				double x1 = g.XAxis.MaxValue;
				// 200 samples of value 3 extend the sine; with tracking on, the x end must move
				// past its old value and the y range must take in 3.
				h.Sine.AddSamples(Enumerable.Range(0, 200).Select(i => new DataSampleFix(3)).ToList());
				g.DataChanged();
				Host.Pump();
				Assert.True(g.XAxis.MaxValue > x1 + 0.15);
				Assert.True(g.Axes[0].MaxValue > 2.9);

				// With both tracking flags off, new samples of 6 must leave both maxima where they
				// were.
				g.TrackX = false;
				g.TrackY = false;
				double xa = g.XAxis.MaxValue, ya = g.Axes[0].MaxValue;
				h.Sine.AddSamples(Enumerable.Range(0, 200).Select(i => new DataSampleFix(6)).ToList());
				g.DataChanged();
				Host.Pump();
				Assert.Equal(xa, g.XAxis.MaxValue, 6);
				Assert.Equal(ya, g.Axes[0].MaxValue, 6);
			}
		}

		[Fact]
		public void MarkersSightPointAndHeader()
		{
			using (var h = new Host())
			{
				var g = h.Graph;
				var added = new List<MarkerPosInfo>();
				g.MarkerAdded += e => added.Add(e);
				// Floor keeps the click on the pixel that holds the sample at x 0.06 on the sine's
				// axis.
				var p = new Point((int)Math.Floor(g.XAxis.ValueToScreen(0.06)), (int)Math.Floor(h.SineW.Axis.ValueToScreen(Math.Sin(3.0))));
				ClickGraph(h, p, MouseButtons.Left);
				// The marker lands at 0.06 to six places although the click was on a whole pixel.
				Assert.Equal(0.06, added.Single().Position.X, 6);
				Assert.Single(h.SineW.Graph.Markers);
				// Hiding markers changes the mode only; the markers can still be handled.
				g.ShowMarkers = false;
				Assert.Equal(GraphControl.MarkersModeEnum.AllowManipulate_HideMarkers, g.MarkersMode);

				g.SightPointAvailable = true;
				g.ShowSightPoint = true;
				// 0.0605 falls halfway between two samples, so the value read is the mean of their
				// values.
				g.SightPoint = 0.0605;
				Assert.Equal((Math.Sin(3.0) + Math.Sin(3.05)) / 2, g.GetSightPointData().Single().Value, 5);
				Assert.Equal(Graph.Headers.HeaderTool.ViewTypes.CaptionAndValue, g.Header.ViewType);

				// Once the header is hidden, the graph panel must grow into its space.
				var panel = h.Find<Control>("_graphPanel");
				int height = panel.Height;
				g.ShowHeader = false;
				Host.Pump();
				Assert.True(panel.Height > height);
			}
		}

		[Fact]
		public void MeasureToolOpensCursorsFormWithTheCursors()
		{
			using (var h = new Host())
			{
				var axis = h.Graph.XAxis;
				var tool = axis.AddMeasTool(h.Graph.Theme, "A");
				tool.Enabled = true;
				// A width change and Pump make the form lay out again before the tool's button is
				// looked up by its Tag.
				h.Form.Width += 10;
				Host.Pump();
				// Clicking the toolbar button whose Tag is this tool expands it.
				h.ToolStrip.Items.OfType<ToolStripButton>().Single(b => b.Tag == tool).PerformClick();
				Host.Pump();
				Assert.False(tool.Collapsed);
				tool.SetCursors(new[] { 0.02, 0.05, 0.12 });
				Host.Pump();
				var panel = h.Find<Control>("xMeasToolPanel1");
				// The pointer sits between the first two cursors, at 0.035, where the right click
				// opens the tool's menu.
				int x = (int)axis.ValueToScreen(0.035);
				Host.Mouse(panel, "MouseMove", MouseButtons.None, x, 5);
				Host.Mouse(panel, "MouseUp", MouseButtons.Right, x, 5);
				var menu = (ContextMenuStrip)Host.Field(tool, "_menu");
				menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Edit...").PerformClick();
				Host.Pump();
				var form = Application.OpenForms.OfType<CursorsForm>().Single();
				var list = (ListView)form.Controls.Find("_listView", true)[0];
				// Absolute mode shows each cursor in milliseconds: 0.02 s reads "= 20ms".
				Assert.Equal(new[] { "= 20ms", "= 50ms", "= 120ms" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
				Host.Click((CheckBox)form.Controls.Find("_chkRelative", true)[0]);
				// Relative mode shows the step from the previous cursor: 0.05 - 0.02 gives "+
				// 30ms" and 0.12 - 0.05 gives "+ 70ms".
				Assert.Equal(new[] { "= 20ms", "+ 30ms", "+ 70ms" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

				// a cursor moved onto another stays where it was
				Assert.False(tool.MoveCursor(0.05, 0.12));
				Assert.Equal(new[] { 0.02, 0.05, 0.12 }, tool.Cursors);
			}
		}

		[Fact]
		public void AxisMenus()
		{
			using (var h = new Host(two: true))
			{
				var x = h.Graph.XAxis;
				double min = x.MinValue, max = x.MaxValue;
				h.Graph.ApplyXZoom(4);
				// After a 4 times zoom, End must bring the range to the end of the data.
				RightClick(h, "_xAxisPanel", "_xMenu", 100, 5).Items["_xAxisMenu_End"].PerformClick();
				Assert.True(x.MaxValue >= 0.199);
				// Fit X must return exactly to the starting range.
				RightClick(h, "_xAxisPanel", "_xMenu", 100, 5).Items["_xAxisMenu_FitX"].PerformClick();
				Assert.Equal(min, x.MinValue, 9);
				Assert.Equal(max, x.MaxValue, 9);

				Axis first = h.Graph.VisibleAxes[0], second = h.Graph.VisibleAxes[1];
				h.Graph.ApplyYZoom(5, 100);
				double width = second.MaxValue - second.MinValue;
				// A right click at x 2 lands on the first visible axis, so only that axis is
				// fitted to its data range; the second keeps its zoomed width.
				RightClick(h, "_yAxesPanel", "_yMenu", 2, 50).Items["_yAxesMenu_FitYAxis"].PerformClick();
				Assert.True(first.MinValue <= first.Range.Min && first.MaxValue >= first.Range.Max);
				Assert.Equal(width, second.MaxValue - second.MinValue, 9);
				// The axes get the same units before Align, which must then match their maxima.
				second.Units = first.Units;
				RightClick(h, "_yAxesPanel", "_yMenu", 2, 50).Items["_yAxesMenu_AlignYAxes"].PerformClick();
				Assert.Equal(first.MaxValue, second.MaxValue, 9);
			}
		}

		[Fact]
		public void GraphsFiltersAndToolbar()
		{
			using (var h = new Host(two: true))
			{
				var strip = h.ToolStrip;
				var filters = (ToolStripDropDownButton)strip.Items["_toolStripButtonFilters"];
				// The filter button stays hidden until a filter exists.
				Assert.False(filters.Available);
				var graphs = (ToolStripDropDownButton)strip.Items["_toolStripButtonGraphs"];
				graphs.ShowDropDown();
				Host.Pump();
				var cos = graphs.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "cos");
				// A MouseDown on the "cos" item toggles that graph, hiding it.
				Host.Mouse(cos, "MouseDown", MouseButtons.Left, 3, 3);
				Assert.False(h.CosW.Visible);
				graphs.HideDropDown();

				// Once the filter "odd" holds the sine graph, the button appears; clicking the
				// filter hides the graphs it holds.
				var filter = h.Graph.CreateFilter("odd");
				filter.AddGraph(h.SineW);
				Assert.True(filters.Available);
				filters.ShowDropDown();
				Host.Pump();
				Host.Mouse(filters.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "odd"), "MouseDown", MouseButtons.Left, 3, 3);
				Assert.False(h.SineW.Visible);
				filters.HideDropDown();

				var extra = new ToolStripButton("Extra");
				// The new item must sit just after the graphs button.
				h.Graph.InsertToolStripItem(extra, graphs, GraphControl.ToolStripItemInsert.After);
				Assert.Equal(strip.Items.IndexOf(graphs) + 1, strip.Items.IndexOf(extra));
				h.Graph.ShowToolStrip = false;
				Assert.False(strip.Visible);

				// of two graphs with the same name the one asked for is removed
				var first = h.Graph.AddGraph(new SimpleGraph(new PlotterY_t(h.Sine, new ThemePen(C1)), "twin", "V"), h.SineW.Axis);
				var second = h.Graph.AddGraph(new SimpleGraph(new PlotterY_t(h.Sine, new ThemePen(C1)), "twin", "V"), h.SineW.Axis);
				h.Graph.RemoveGraph(second);
				Assert.Equal(new[] { h.SineW, first }, h.SineW.Axis.Graphs);
			}
		}

		[Fact]
		public void MenuTextsFollowTheLanguage()
		{
			using (var h = new Host())
			{
				var xMenu = (ContextMenuStrip)Host.Field(h.Graph, "_xMenu");
				// The menu created under English must change its text when the culture changes,
				// and must read English again after the switch back.
				try
				{
					LocalizationMan.ChangeCurrentCulture("ru");
					Assert.Equal("Показать все", xMenu.Items["_xAxisMenu_FitX"].Text);
					Assert.Equal("Графики", h.ToolStrip.Items["_toolStripButtonGraphs"].Text);
				}
				finally
				{
					// Switching back in finally keeps a failed assertion from leaving Russian for
					// later tests.
					LocalizationMan.ChangeCurrentCulture("en");
				}
				Assert.Equal("Fit X-axis", xMenu.Items["_xAxisMenu_FitX"].Text);
			}
		}

		[Fact]
		public void ThemesChangeTheDrawing()
		{
			using (var h = new Host())
			{
				// Pixel (300, 100) lies in the plot area of a 400 by 300 image, so it shows the
				// theme's background.
				h.Graph.Theme = GraphControl.CreateDefaultDarkTheme();
				using (var image = h.Graph.GetGraphAsImage(new Size(400, 300), h.Graph.Theme))
					Assert.Equal(Color.Black.ToArgb(), image.GetPixel(300, 100).ToArgb());
				h.Graph.Theme = GraphControl.CreateDefaultLightTheme();
				using (var image = h.Graph.GetGraphAsImage(new Size(400, 300), h.Graph.Theme))
					Assert.Equal(Color.White.ToArgb(), image.GetPixel(300, 100).ToArgb());
			}
			// a description equal to a cached one, changed after use, gets its own pen, brush and font
			PenDescr pen = new PenDescr(C1), pen2 = new PenDescr(C1);
			BrushDescr fill = new BrushDescr(C1), fill2 = new BrushDescr(C1);
			FontDescr font = new FontDescr("Arial", 8, FontStyle.Regular), font2 = new FontDescr("Arial", 8, FontStyle.Regular);
			using (var pens = new PenCache())
			using (var brushes = new BrushCache())
			using (var fonts = new FontCache())
			{
				// Each pair of descriptions is equal, and each one is fetched once so that the
				// cache holds entries for it.
				pens.Get(pen); pens.Get(pen2); brushes.Get(fill); brushes.Get(fill2); fonts.Get(font); fonts.Get(font2);
				pen2.Color = C2; fill2.Color = C2; font2.FontSize = 12;
				Assert.Equal(C2, pens.Get(pen2).Color);
				Assert.Equal(C2, ((SolidBrush)brushes.Get(fill2)).Color);
				Assert.Equal(12, fonts.Get(font2).Size);
			}
		}

		[Fact]
		public void ViewStateRestoresRangesMarkersAndCursors()
		{
			// These two values are kept outside the first host so they outlive its disposal.
			string xml;
			double[] ranges;
			using (var h = new Host(two: true))
			{
				var g = h.Graph;
				g.ApplyXZoom(3);
				g.ApplyYZoom(2, 100, h.SineW.Axis);
				h.SineW.Graph.Markers.Add(new Marker(0.05, 0.5, "m1", AnchorXY.RightTop, 1, g.Theme));
				g.XAxis.AddMeasTool(g.Theme, "A").SetCursors(new[] { 0.06, 0.09 });
				ranges = new[] { g.XAxis.MinValue, g.XAxis.MaxValue, h.SineW.Axis.MinValue, h.SineW.Axis.MaxValue };
				// The whole view (ranges, markers and cursors) goes into one serialized string.
				xml = new GraphControlViewState(g).Serialize();
			}
			using (var h = new Host(two: true))
			{
				var g = h.Graph;
				// The second host gets its tool named "A" before Restore, and Restore then sets
				// that tool's cursors from the saved state.
				g.XAxis.AddMeasTool(g.Theme, "A");
				GraphControlViewState.DeserializeFromString(xml).Restore(g);
				var now = new[] { g.XAxis.MinValue, g.XAxis.MaxValue, h.SineW.Axis.MinValue, h.SineW.Axis.MaxValue };
				for (int i = 0; i < ranges.Length; i++)
					Assert.Equal(ranges[i], now[i], 9);
				var marker = h.SineW.Graph.Markers.Single();
				Assert.Equal("m1", marker.Caption);
				Assert.Equal(0.05, marker.X);
				Assert.Equal(new[] { 0.06, 0.09 }, g.XAxis.MeasTools[0].Cursors);
			}
		}
	}
}
