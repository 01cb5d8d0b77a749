/*
 * Runs GraphControl's save-as, text-export and print paths through their private handlers by
 * reflection. It then checks the written file or the printed bitmap. Modal file dialogs block the
 * handler, so Answer fills them in from a timer that fires inside the dialog's loop. The print
 * test swaps the static DefaultPrintTheme and puts it back afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Libraries.Signals;
using Libraries.Themes;
using Xunit;

namespace GraphComponent.Tests
{
	public class ExportTests
	{
		/// <summary>
		/// The colour is matched exactly when pixels are counted, so alpha and all channels must
		/// stay as given.
		/// </summary>
		private static readonly Color Curve = Color.FromArgb(255, 0, 160, 0);
		/// <summary>
		/// These flags reach the control's private instance fields and handlers and PrintDocument's
		/// protected OnPrintPage.
		/// </summary>
		private const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// The graph holds one visible curve, and FitToWindow brings the whole signal into view
		/// before anything is drawn or exported.
		/// </summary>
		private static GraphControl Graph(SignalFixedFreq signal)
		{
			var graph = new GraphControl();
			graph.AddGraph(new SimpleGraph(new PlotterY_t(signal, new ThemePen(Curve)), "sine", "V") { Visible = true }, null);
			graph.FitToWindow();
			return graph;
		}

		// Mono's file dialog is a form of its own; a timer ticking in its modal loop answers it
		private static void Answer(Func<FileDialog> find, string file, int filterIndex, Action run)
		{
			using (var timer = new Timer { Interval = 50 })
			{
				// Ticks before the dialog's form is shown do nothing. The timer is stopped before
				// the fields are set so the click happens only once.
				timer.Tick += (s, e) =>
				{
					var dialog = find();
					var form = dialog == null ? null : (Form)Host.Field(dialog, "form");
					if (form == null || !form.Visible)
						return;
					timer.Stop();
					// filterIndex counts from 1, while the combo box counts from 0, hence the
					// minus one. A value of 0 leaves the filter unchanged.
					if (filterIndex > 0)
						((ComboBox)Host.Field(dialog, "fileTypeComboBox")).SelectedIndex = filterIndex - 1;
					((ComboBox)Host.Field(dialog, "fileNameComboBox")).Text = file;
					((Button)Host.Field(dialog, "openSaveButton")).PerformClick();
				};
				timer.Start();
				// run() returns only after the dialog is closed by the simulated click.
				run();
			}
		}

		[Theory]
		[InlineData(1, "jpg")]
		[InlineData(2, "png")]
		[InlineData(3, "gif")]
		[InlineData(4, "bmp")]
		public void SaveImageInEachFormatOfTheFilter(int filterIndex, string extension)
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension);
			using (var signal = Host.Signal(i => (float)Math.Sin(i / 20.0)))
			using (var graph = Graph(signal))
			{
				graph.ExportImageSize = new Size(320, 240);
				var dialog = (SaveFileDialog)Host.Field(graph, "_saveFileDialog");
				Answer(() => dialog, file, filterIndex,
					() => typeof(GraphControl).GetMethod("_toolStripButton_SaveAs_Click", NonPublic).Invoke(graph, new object[] { null, EventArgs.Empty }));
			}
			using (var image = Image.FromFile(file))
			{
				// The filter index picks the expected format from the array: for example, 3
				// selects Gif. The size must equal ExportImageSize.
				Assert.Equal(new[] { ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif, ImageFormat.Bmp }[filterIndex - 1].Guid, image.RawFormat.Guid);
				Assert.Equal(new Size(320, 240), image.Size);
			}
			File.Delete(file);
		}

		[Fact]
		public void ExportTextOfTheSignals()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
			using (var signal = Host.Signal(i => i))
			using (var graph = Graph(signal))
			{
				// The export dialog is not held by the graph, so the first FileDialog field found
				// on any open form is taken.
				Func<FileDialog> dialog = () => Application.OpenForms.Cast<Form>()
					.SelectMany(f => f.GetType().GetFields(NonPublic | BindingFlags.Public).Select(field => field.GetValue(f) as FileDialog))
					.FirstOrDefault(d => d != null);
				Answer(dialog, file, 0,
					() => typeof(GraphControl).GetMethod("_toolStripButtonExport_Click", NonPublic).Invoke(graph, new object[] { null, EventArgs.Empty }));
			}
			string[] lines = File.ReadAllLines(file);
			File.Delete(file);
			Assert.Equal("sine", lines[0]);
			Assert.Equal(string.Format("{0}\t{1}", 0.002, 2f), lines[3]);
		}

		[Fact]
		public void PrintedPageUsesThePrintTheme()
		{
			using (var signal = Host.Signal(i => (float)Math.Sin(i / 20.0)))
			using (var graph = Graph(signal))
			{
				// the page handler is joined when the control loads
				graph.CreateControl();
				var document = (PrintDocument)Host.Field(graph, "_printDocument");
				// The static theme is restored in the finally block so other tests see the
				// default.
				Theme saved = GraphControl.DefaultPrintTheme;
				try
				{
					GraphControl.DefaultPrintTheme = GraphControl.CreateDefaultDarkTheme();
					using (var page = new Bitmap(1100, 850))
					using (var g = Graphics.FromImage(page))
					{
						// The page is 1100×850 with a 900×650 area inside 100-pixel margins. Point
						// (600, 400) lies inside that area.
						var e = new PrintPageEventArgs(g, new Rectangle(100, 100, 900, 650), new Rectangle(0, 0, 1100, 850), new PageSettings());
						// Calling OnPrintPage directly runs the graph's page handler without a
						// printer.
						typeof(PrintDocument).GetMethod("OnPrintPage", NonPublic).Invoke(document, new object[] { e });
						Assert.False(e.HasMorePages);
						Assert.True(Host.Count(page, Curve) > 500);
						// The dark print theme must paint the background black, not the screen
						// theme's colour.
						Assert.Equal(Color.Black.ToArgb(), page.GetPixel(600, 400).ToArgb());
					}
				}
				finally
				{
					GraphControl.DefaultPrintTheme = saved;
				}
			}
		}
	}
}
