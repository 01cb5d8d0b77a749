/*
 * Drives the table viewer and the graph editor through a real DataGridView on shown forms: reading
 * cells, editing them, undo and redo, import and export through file dialogs, and the editor's New
 * command. Every step is followed by Pump, which repaints and processes messages until a condition
 * holds or the time runs out. Editor builds a shown editor holding two graphs and gives access to
 * its table, grid, undo stack and signals. State prints both signals as time:value pairs so that
 * edits can be compared before and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GraphComponent.Editor.Undo;
using GraphComponent.Signals;
using GraphComponent.Table;
using Libraries;
using Libraries.Signals;
using Xunit;

namespace GraphComponent.Tests
{
	public class TableTests
	{
		/// <summary>
		/// At most three decimals in the invariant culture, so 7.5 shows as "7.5" and 2 as "2".
		/// </summary>
		private static readonly ValueFormater Format = new SimpleFormater("0.###", NumberFormatInfo.InvariantInfo);

		/// <summary>
		/// Depth-first: each child is checked, then its descendants, before the next sibling;
		/// returns null when no control of type T exists.
		/// </summary>
		private static T Find<T>(Control root) where T : Control
		{
			foreach (Control c in root.Controls)
			{
				var found = c as T ?? Find<T>(c);
				if (found != null)
					return found;
			}
			return null;
		}

		// the table loads its rows while it paints
		private static bool Pump(DataGridView grid, Func<bool> done, double seconds = 4)
		{
			// The deadline is wall-clock time, and done is checked once more after it passes.
			var end = DateTime.Now.AddSeconds(seconds);
			do
			{
				grid.Invalidate();
				grid.Update();
				Application.DoEvents();
				if (done())
					return true;
				System.Threading.Thread.Sleep(10);
			} while (DateTime.Now < end);
			return done();
		}

		private static string Cell(DataGridView grid, int c, int r)
		{
			// Rows past RowCount give null instead of throwing.
			return r < grid.RowCount ? Convert.ToString(grid[c, r].Value) : null;
		}

		/// <summary>
		/// Selects the cell, enters edit mode, types the text and marks the cell dirty so that
		/// EndEdit commits it; returns false if the cell cannot enter edit mode or EndEdit rejects
		/// the value.
		/// </summary>
		private static bool Edit(DataGridView grid, int c, int r, string text)
		{
			grid.CurrentCell = grid[c, r];
			if (!grid.BeginEdit(true))
				return false;
			grid.EditingControl.Text = text;
			grid.NotifyCurrentCellDirty(true);
			return grid.EndEdit();
		}

		// answers the file dialog that open shows with the file's name
		private static void AnswerFileDialog(Form owner, string file, string button, Action open)
		{
			using (var answer = new Timer { Interval = 100 })
			{
				// The ticks run while open blocks in the modal dialog; any form except the owner
				// that has an empty combo box is treated as the file dialog, and every other form
				// is closed.
				answer.Tick += (s, a) =>
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != owner).ToList())
					{
						var name = f.Controls.OfType<ComboBox>().FirstOrDefault(c => c.Text == "");
						if (name == null)
						{
							f.Close();
							continue;
						}
						name.Text = file;
						f.Controls.OfType<Button>().First(c => c.Text == button).PerformClick();
					}
				};
				answer.Start();
				open();
			}
		}

		private static string Samples(SignalSimpleSorted s)
		{
			DataSample[] d = null;
			// Fills d with all PointsCnt samples, starting at index 0.
			s.GetTableData(0, (int)s.PointsCnt, ref d);
			return string.Join(" ", d.Select(p => p.Time.ToString(CultureInfo.InvariantCulture) + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// The time column has key "0", and each source becomes column A, B and so on under keys
		/// "1", "2" and so on, with no interpolation, so times a source lacks show empty cells.
		/// </summary>
		private static TableViewerControl Table(Form form, IDataSourceTableViewer data, params IDataSourceTable[] sources)
		{
			var table = new TableViewerControl { Dock = DockStyle.Fill };
			form.Controls.Add(table);
			table.AddTimeColumn(ColumnConfig.CreateTimeColumn("t", "s", Format), "0", true, false);
			for (int i = 0; i < sources.Length; i++)
				table.AddColumn(new ColumnConfig(sources[i], ((char)('A' + i)).ToString(), "V", "", Format, false, true, ColumnConfig.Interpolation.None), (i + 1).ToString(), true, false);
			table.GetTableData = data;
			return table;
		}

		[Fact]
		public void ViewerShowsTheSamplesOfItsColumns()
		{
			var b = new SignalSimpleSorted();
			b.AddSamples(new List<DataSample> { new DataSample(0.5, 20), new DataSample(1.5, 21) });
			using (var a = Host.Signal(i => 10 + i, 120, 1))
			using (var form = new Form { Width = 600, Height = 400 })
			{
				var table = Table(form, new DataSourceTableViewer(null, ""), a, b);
				var grid = Find<DataGridView>(table);
				form.Show();
				// The rows merge both columns by time, 0, 0.5, 1, 1.5 and 2, so the fifth row
				// holds time 2.
				Assert.True(Pump(grid, () => Cell(grid, 0, 4) == "2"));
				// a last row less than half visible is dropped from the grid with its data
				var visibleRows = typeof(TableViewerControl).GetMethod("GetVisibleRowsCount", BindingFlags.Instance | BindingFlags.NonPublic);
				float visible = (float)visibleRows.Invoke(table, null);
				// Sets the last row's visible part to a quarter: for example, 7.6 visible rows
				// becomes 7.25, so the grid keeps 7 rows.
				form.Height += (int)Math.Round((0.25f - (visible - (int)visible)) * grid.Rows[0].Height);
				visible = (float)visibleRows.Invoke(table, null);
				Assert.True(Pump(grid, () => grid.RowCount == (int)visible));
				Assert.NotEqual("", Cell(grid, 0, grid.RowCount - 1));
				Assert.Equal(new[] { "t, s", "A, V", "B, V" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
				Assert.Equal(new[] { "0|10|", "0.5||20", "1|11|", "1.5||21", "2|12|" },
					Enumerable.Range(0, 5).Select(r => string.Join("|", Enumerable.Range(0, 3).Select(c => Cell(grid, c, r)))));
				// End shows the last page, the fixed-frequency column with it
				typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new KeyEventArgs(Keys.End) });
				Assert.True(Pump(grid, () => Cell(grid, 0, grid.RowCount - 1) == "119"));
				// On the last row, time 119, the first column reads 10 + 119.
				Assert.Equal("129", Cell(grid, 1, grid.RowCount - 1));
				// a second column under a sort key already used leaves the later keys to their columns
				var columnB = table.FindColumn("2");
				table.AddColumn(new ColumnConfig(a, "C", "V", "", Format, false, true, ColumnConfig.Interpolation.None), "1", false, false);
				Assert.Same(columnB, table.FindColumn("2"));
			}
		}

		private sealed class Editor : IDisposable
		{
			public readonly Form Form = new Form { Width = 900, Height = 500 };
			public readonly GraphEditorControl Control = new GraphEditorControl { Dock = DockStyle.Fill };
			public readonly TableViewerControl Table;
			public readonly DataGridView Grid;
			public readonly UndoStack Undo;
			public readonly SignalSimpleSorted[] Signals;

			public Editor()
			{
				Form.Controls.Add(Control);
				// A has four points at times 0 to 3, and B has two, at 0 and 2.
				Control.SetData("t", "s", new[]
				{
					new SimpleEditableGraph { Name = "A", SortKey = "1", Enabled = true, Precision = 0.01, Points = new[] { new PointD(0, 1), new PointD(1, 2), new PointD(2, 3), new PointD(3, 4) } },
					new SimpleEditableGraph { Name = "B", SortKey = "2", Enabled = true, Precision = 0.01, Points = new[] { new PointD(0, 10), new PointD(2, 30) } },
				});
				Form.Show();
				Table = Find<TableViewerControl>(Control);
				Grid = Find<DataGridView>(Table);
				Undo = (UndoStack)Host.Field(Table, "UndoStack");
				Signals = (SignalSimpleSorted[])Host.Field(Control, "_signals");
				// The fourth row, time 3, shows in the editor's own time format.
				Assert.True(Pump(Grid, () => Cell(Grid, 0, 3) == "03.00000"));
			}

			public string State => Samples(Signals[0]) + " | " + Samples(Signals[1]);
			/// <summary>
			/// Repaints for a quarter of a second with no stop condition.
			/// </summary>
			public void Refresh() { Pump(Grid, () => false, 0.25); }
			public void Dispose() { Form.Dispose(); }
		}

		[Fact]
		public void EditorEditsAndUndoesAndRedoes()
		{
			using (var e = new Editor())
			{
				string before = e.State;
				// A at time 1 becomes 7.5; then time 3 is moved to 5, and deleting row 0 drops
				// time 0 from both signals.
				Assert.True(Edit(e.Grid, 1, 1, "7.5"));
				e.Refresh();
				Assert.True(Edit(e.Grid, 0, 3, "5"));
				e.Refresh();
				e.Table.DeleteRow(0);
				e.Refresh();
				string after = e.State;
				Assert.Equal("1:7.5 2:3 5:4 | 2:30", after);
				// Undo runs until it has nothing left, which must give back the starting data;
				// Redo replays everything.
				while (e.Undo.Undo())
					e.Refresh();
				Assert.Equal(before, e.State);
				while (e.Undo.Redo())
					e.Refresh();
				Assert.Equal(after, e.State);

				// Import with a cell of B current, which Import hides first; one Undo takes it back
				string file = Path.GetTempFileName();
				// A space-separated file with a header row and two rows of data.
				File.WriteAllText(file, "t A B\r\n0 5 50\r\n1 6 60\r\n");
				e.Grid.CurrentCell = e.Grid[2, 1];
				AnswerFileDialog(e.Form, file, "Open", ((ToolStripButton)Host.Field(e.Control, "_tsbImport")).PerformClick);
				File.Delete(file);
				e.Refresh();
				Assert.Equal("0:5 1:6 | 0:50 1:60", e.State);
				Assert.Equal(3, e.Grid.ColumnCount);
				Assert.True(e.Undo.Undo());
				Assert.Equal(after, e.State);
				// Export of A with the first filter, tab-separated values
				e.Refresh();
				file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
				e.Grid.CurrentCell = e.Grid[1, 1];
				AnswerFileDialog(e.Form, file, "Save", ((ToolStripMenuItem)Host.Field(e.Table, "_tsmiExport")).PerformClick);
				// Only A is exported: a header, then its points 1, 2 and 5.
				Assert.Equal("t\tA|1\t7.5|2\t3|5\t4", string.Join("|", File.ReadAllLines(file)));
				File.Delete(file);
				// the Signals menu, opened, holds the editor's bold font until the editor is disposed
				((ToolStripDropDownButton)Host.Field(e.Control, "_menuSignals")).ShowDropDown();
				e.Refresh();
			}
		}

		[Fact]
		public void DeclinedOverwriteKeepsTheUndoRecording()
		{
			using (var e = new Editor())
			using (var answer = new Timer { Interval = 50 })
			{
				answer.Tick += (s, a) =>
				{
					// Every message box that appears is answered No.
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
					{
						f.DialogResult = DialogResult.No;
						f.Close();
					}
				};
				answer.Start();
				// moving time 0 onto time 2, where A has another value, asks first
				Edit(e.Grid, 0, 0, "2");
				answer.Stop();
				e.Refresh();
				Assert.True(Edit(e.Grid, 1, 1, "7.5"));
				// After the declined change, the next edit must be recorded as the only undo step.
				Assert.Equal(1, e.Undo.UndoCount);
			}
		}

		[Fact]
		public void RedoOfAClearTellsTheViews()
		{
			using (var e = new Editor())
			{
				// "New" clears the signals in one undo step
				((ToolStripButton)Host.Field(e.Control, "_tsbNew")).PerformClick();
				int changes = 0;
				// Subscribed after New, so only the undo and the redo are counted, one change
				// each.
				e.Signals[0].OnDataChanged += () => changes++;
				Assert.True(e.Undo.Undo());
				Assert.True(e.Undo.Redo());
				Assert.Equal(2, changes);
			}
		}

		[Fact]
		public void CellsCanBeEditedWithRowNumbersShown()
		{
			var a = new SignalSimpleSorted();
			var b = new SignalSimpleSorted();
			a.AddSamples(new List<DataSample> { new DataSample(0, 1), new DataSample(2, 3) });
			b.AddSamples(new List<DataSample> { new DataSample(1, 20), new DataSample(2, 30) });
			using (var form = new Form { Width = 600, Height = 400 })
			{
				var table = Table(form, new DataSourceTableEditor(), a, b);
				// With row numbers shown, the grid gains a leading column, which puts B at index
				// 3.
				table.ShowRowNumbers = true;
				table.ReadOnly = false;
				var grid = Find<DataGridView>(table);
				form.Show();
				Assert.True(Pump(grid, () => Cell(grid, 3, 1) == "20"));
				// the row at time 1 has no value of A
				Assert.True(Edit(grid, 3, 1, "25"));
				Assert.Equal("1:25 2:30", Samples(b));
			}
		}
	}
}
