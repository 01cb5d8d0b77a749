/*
 * Pairs an editable table and a graph over one shared set of sorted signals, with a toolbar for
 * new, import, export, undo and redo and a drop-down for showing and hiding signals. SetData
 * builds one signal, one plotted graph and one table column for each input descriptor, and gives
 * all of them the same array index. Events from either view can therefore be mapped back to that
 * descriptor through a Tag or a menu item. Edits from New, Import and the signals menu are each
 * grouped into a single step on the table's undo stack. That stack's Changed event keeps the undo
 * and redo buttons current, and GetData writes the signal contents back into the caller's
 * descriptors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text;

using Libraries;
using Libraries.Signals;
using Libraries.Themes;
using Libraries.Globalization;
using Libraries.MenuBuilderLib;

using GraphComponent.Editor.Undo;
using GraphComponent.Table;
using GraphComponent.Signals;

using Font = System.Drawing.Font;
using SignalSimpleSorted = GraphComponent.Signals.SignalSimpleSorted;

namespace GraphComponent
{
	public class GraphEditorControl : UserControl
	{
		public GraphControl GraphControl { get => _GraphControl; }

		#region Fields

		/// <summary>
		/// Descriptors handed to SetData, after SetData sorts them; index i here lines up with
		/// _signals[i], _graphSignals[i] and _tableColumns[i]. The arrays start empty, so handlers
		/// and unsubscribe loops do nothing before SetData.
		/// </summary>
		private SimpleEditableGraph[]          _graphs = new SimpleEditableGraph[0];
		/// <summary>
		/// Data holders; each one is shared by a graph plotter and a table column, so an edit in
		/// either view shows up in both.
		/// </summary>
		private GraphComponent.Signals.SignalSimpleSorted[] _signals = new GraphComponent.Signals.SignalSimpleSorted[0];

		private SimpleGraph[]                  _graphSignals = new SimpleGraph[0];
		private ColumnConfig[]                 _tableColumns = new ColumnConfig[0];

		/// <summary>
		/// Preferred graph height; the preferred width below is this times the golden ratio: 300 *
		/// (√5 + 1) / 2 ≈ 485.4, rounded to 485.
		/// </summary>
		private static int _bestGraphHeight = 300;
		private static int _bestGraphWidth = (int)Math.Round(_bestGraphHeight * (Math.Sqrt(5) + 1) / 2);

		#endregion
		#region Localisation

		/// <summary>
		/// Static texts shared by every instance, created once by InitializeLocalizations and read
		/// by _ApplyResources and the dialogs.
		/// </summary>
		private static LocalizSentence localiz_MnuExport_Text;
		private static LocalizSentence localiz_MnuExport_Tooltip;
		private static LocalizSentence localiz_MnuImport_Text;
		private static LocalizSentence localiz_MnuImport_Tooltip;
		private static LocalizSentence localiz_MnuNew_Text;
		private static LocalizSentence localiz_MnuNew_Tooltip;
		private static LocalizSentence localiz_MnuSignals_Text;

		private static LocalizSentence localiz_ClearHiddenGraphs_Text;
		private static LocalizSentence localiz_ClearHiddenGraphs_Caption;

		#endregion

		/// <summary>
		/// Builder for the Signals drop-down that is currently open; set on opening and read on
		/// closing; null means there are no menu changes to apply.
		/// </summary>
		private MenuBuilder _lastShownSignalsMenuBuilder = null;
		/// <summary>
		/// Created lazily on the first menu opening and disposed in Dispose.
		/// </summary>
		private Font _defaultBoldFont = null;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SplitContainer _SplitContainer;
		private TableViewerControl _TableEditorControl;
		private GraphControl _GraphControl;
		private System.Windows.Forms.ToolStrip _mainMenu;
		private System.Windows.Forms.ToolStripDropDownButton _menuSignals;
		private System.Windows.Forms.ToolStripContainer _toolContainer;
		private System.Windows.Forms.ToolStripButton _tsbUndo;
		private System.Windows.Forms.ToolStripButton _tsbRedo;
		private System.Windows.Forms.ToolStripButton _tsbNew;
		private System.Windows.Forms.ToolStripButton _tsbImport;
		private System.Windows.Forms.ToolStripButton _tsbExport;

		/// <summary>
		/// Order matters: the localized texts must exist before _ApplyResources reads them. The
		/// table data source and its undo stack must be installed before _SubscribeDelegates casts
		/// GetTableData and reads its UndoStack.
		/// </summary>
		public GraphEditorControl()
		{
			InitializeLocalizations();
			InitializeComponent();

			_GraphControl.TrackX = true;
			_GraphControl.TrackY = true;
			_GraphControl.XRangeToTrack = Double.PositiveInfinity;
			_GraphControl.ShowXLabels = false;
			_GraphControl.ShowMarkers = false;
			_GraphControl.InsertToolStripItem(new ToolStripSeparator(), 0);

			DataSourceTableEditor tableData = new DataSourceTableEditor();
			tableData.UndoStack = new UndoStack(_TableEditorControl);
			_TableEditorControl.GetTableData = tableData;

			// The designer creates the table as read-only; this makes it editable, and the call
			// below sets the initial enabled state of undo and redo.
			_GraphControl.ShowToolStrip = false;
			_TableEditorControl.ReadOnly = false;
			_UpdateUndoRedoState(null, EventArgs.Empty);
			_ApplyResources();
			_SubscribeDelegates();
		}

		/// <summary>
		/// The data source's change event refreshes the table, and the undo stack's Changed event
		/// refreshes the toolbar buttons. Culture changes re-apply the localized texts.
		/// </summary>
		private void _SubscribeDelegates()
		{
			DataSourceTableEditor utedit = _TableEditorControl.GetTableData as DataSourceTableEditor;
			utedit.OnDataChanged += new SignalAbstractEventDelegate(_TableEditorControl.DataChanged);
			utedit.UndoStack.Changed += new EventHandler(_UpdateUndoRedoState);
			_TableEditorControl.OnColumnVisibilityChange += _tableEditor_OnColumnVisibilityChange;
			_GraphControl.CursorMoved += _GraphControl_CursorMoved;
			LocalizationMan.OnCultureChanged += _ApplyResources;
		}

		/// <summary>
		/// Removing a fresh delegate instance works because delegates compare equal when their
		/// target and method match. Per-signal handlers are dropped as well, and the array is
		/// emptied.
		/// </summary>
		private void _UnsubscribeDelegates()
		{
			DataSourceTableEditor utedit = _TableEditorControl.GetTableData as DataSourceTableEditor;
			utedit.OnDataChanged -= new SignalAbstractEventDelegate(_TableEditorControl.DataChanged);
			utedit.UndoStack.Changed -= new EventHandler(_UpdateUndoRedoState);
			_TableEditorControl.OnColumnVisibilityChange -= _tableEditor_OnColumnVisibilityChange;
			_GraphControl.CursorMoved -= _GraphControl_CursorMoved;
			LocalizationMan.OnCultureChanged -= _ApplyResources;
			foreach (SignalSimpleSorted signal in _signals)
				_UnsubscribeSignalDelegates(signal);
			_signals = new SignalSimpleSorted[0];
		}

		/// <summary>
		/// Every signal notifies both views, so a change made through one view redraws the other.
		/// </summary>
		private void _SubscribeSignalDelegates(SignalSimpleSorted signal)
		{
			signal.OnDataChanged += new SignalAbstractEventDelegate(_GraphControl.DataChanged);
			signal.OnDataChanged += new SignalAbstractEventDelegate(_TableEditorControl.DataChanged);
		}

		private void _UnsubscribeSignalDelegates(SignalSimpleSorted signal)
		{
			signal.OnDataChanged -= new SignalAbstractEventDelegate(_GraphControl.DataChanged);
			signal.OnDataChanged -= new SignalAbstractEventDelegate(_TableEditorControl.DataChanged);
		}

		/// <summary>
		/// Static and run on every construction, but the null check under the lock creates the
		/// sentences only once per process. TableViewerControl's texts are initialized first
		/// because _ApplyResources and the file dialogs here read its undo, redo and error strings.
		/// </summary>
		private static void InitializeLocalizations()
		{
			TableViewerControl.InitializeLocalizations();

			lock (LocalizationMan.Inst)
			{
				if(localiz_MnuExport_Text != null)
					return;

				localiz_MnuExport_Text    = new LocalizSentence("en", "&Export",                                                                                       "ru", "&Сохранить",                                                                  "de", "&Exportieren");
				localiz_MnuExport_Tooltip = new LocalizSentence("en", "Export to file",                                                                                        "ru", "Сохранить данные в файл",                                                     "de", "Zu Datei exportieren");

				localiz_MnuImport_Text    = new LocalizSentence("en", "&Import",                                                                                       "ru", "&Загрузить",                                                                  "de", "&Importieren");
				localiz_MnuImport_Tooltip = new LocalizSentence("en", "Import from file",                                                                                      "ru", "Загрузить данные из файла",                                                   "de", "Von Datei importieren");

				localiz_MnuNew_Text       = new LocalizSentence("en", "&New",                                                                                          "ru", "&Очистить",                                                                   "de", "&Neu");
				localiz_MnuNew_Tooltip    = new LocalizSentence("en", "New table",                                                                                             "ru", "Создать новую таблицу",                                                       "de", "Neue Tabelle");

				localiz_MnuSignals_Text   = new LocalizSentence("en", "Signals",                                                                                       "ru", "Сигналы",                                                                     "de", "Signale");

				localiz_ClearHiddenGraphs_Text    = new LocalizSentence("en", "Some hidden signals contain data points:\n{0}\nWould you like to clear them?", "ru", "Некоторые из скрываемых сигналов содержат данные:\n{0}\nУдалить их?",          "de", "Einige versteckte Signale enthalten Datenpunkte:\n{0}\nWollen Sie sie löschen?");
				localiz_ClearHiddenGraphs_Caption = new LocalizSentence("en", "Removing signals",                                                                      "ru", "Удаление сигналов",                                                           "de", "Löschen von Signalen");
			}
		}

		/// <summary>
		/// Runs at construction and again on each culture change, so labels follow the current
		/// language.
		/// </summary>
		private void _ApplyResources()
		{
			_tsbExport.Text = localiz_MnuExport_Text.GetTranslation();
			_tsbExport.ToolTipText = localiz_MnuExport_Tooltip.GetTranslation();

			_tsbImport.Text = localiz_MnuImport_Text.GetTranslation();
			_tsbImport.ToolTipText = localiz_MnuImport_Tooltip.GetTranslation();

			_tsbNew.Text = localiz_MnuNew_Text.GetTranslation();
			_tsbNew.ToolTipText = localiz_MnuNew_Tooltip.GetTranslation();

			_tsbUndo.Text = TableViewerControl.localiz_MnuUndo_Text.GetTranslation();
			_tsbUndo.ToolTipText = _tsbUndo.Text;

			_tsbRedo.Text = TableViewerControl.localiz_MnuRedo_Text.GetTranslation();
			_tsbRedo.ToolTipText = _tsbRedo.Text;

			_menuSignals.Text = localiz_MnuSignals_Text.GetTranslation();
		}

		/// <summary>
		/// Moving the graph cursor selects the table row at the cursor's X, which is treated as a
		/// time.
		/// </summary>
		private void _GraphControl_CursorMoved(MarkerPosInfo e)
		{
			_TableEditorControl.SetActiveRowByTime(e.Position.X);
		}

		/// <summary>
		/// Array.Sort works in place on the caller's array, so the caller sees the sorted order.
		/// This reference is kept, and GetData later writes into these same objects. Old signals
		/// are unsubscribed before the arrays are replaced, so they no longer drive the views.
		/// </summary>
		public void SetData(string xName, string xUnits, SimpleEditableGraph[] graphs)
		{
			Array.Sort(graphs);
			_graphs = graphs;

			foreach (SignalSimpleSorted signal in _signals)
				_UnsubscribeSignalDelegates(signal);
			_signals = new SignalSimpleSorted[graphs.Length];
			_graphSignals = new SimpleGraph[graphs.Length];
			_tableColumns = new ColumnConfig[graphs.Length];

			_GraphControl.ClearAll();
			_TableEditorControl.ClearColumns();

			_GraphControl.XAxis.Name  = xName;
			_GraphControl.XAxis.Units = xUnits;
			if (graphs.Length == 1)
				graphs[0].Enabled = true; // единственный сигнал показывать всегда

			// первым вернуть столбец времени
			ValueFormater timeFormatter = new TimeFormater(false);

			// The time column is added before any signal column, so it stays first in the table.
			_TableEditorControl.AddTimeColumn(ColumnConfig.CreateTimeColumn(xName, xUnits, timeFormatter), null, true, false);

			// добавить сигналы
			for (int signalIndex = 0; signalIndex < _graphs.Length; signalIndex++)
			{
				// signalIndex is the position in the sorted array and becomes the Tag of the graph
				// and the column, and the Tag of the menu item.
				SimpleEditableGraph graph = _graphs[signalIndex];
				// создать сигнал
				SignalSimpleSorted signal = new SignalSimpleSorted();
				_signals[signalIndex] = signal;

				// заполнить его данными
				if (graph.Points != null && graph.Points.Length != 0)
				{
					// Each PointD becomes a DataSample, and Y is narrowed from double to float.
					DataSample[] data = new DataSample[graph.Points.Length];
					for (int i = 0; i < graph.Points.Length; i++)
					{
						data[i].Time = graph.Points[i].X;
						data[i].Value = (float)graph.Points[i].Y;
					}
					signal.AddSamples(new List<DataSample>(data));
				}

				// подписаться на события
				_SubscribeSignalDelegates(signal);

				// создать график
				SimpleGraph simpleGraph = new SimpleGraph(graph.Name, graph.Units);
				// The plotter reads straight from the signal, so the graph and the table column
				// built below show the same data.
				simpleGraph.Plotter = new PlotterY_t(signal, new ThemePen(graph.GraphColor), graph.LineStyle);
				simpleGraph.Tag = signalIndex;
				simpleGraph.Group = graph.Group;
				simpleGraph.Visible = graph.Enabled;
				_graphSignals[signalIndex] = simpleGraph;
				_GraphControl.AddGraph(simpleGraph);
				// Set on every pass of the loop; the 100 here replaces the designer's 500 for
				// DeferDataUpdateInterval.
				_GraphControl.DeferDataUpdate = true;
				_GraphControl.DeferDataUpdateInterval = 100;

				// создать столбец таблицы
				string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
				ValueFormater formater;
				// A °C signal with a negative precision gets a fixed one-decimal format, "##0.0",
				// instead of its own ValueFormat.
				if (graph.PrecisionDecimals < 0 && graph.Units == "°C")
				    formater = new SimpleFormater("##0.0", sep); // конкретно нам надо показывать с одним знаком после запятой в любом случае
				else
				    formater = new SimpleFormater(graph.ValueFormat, sep);
				ColumnConfig column = new ColumnConfig(signal, graph.Name, graph.Units, graph.Group, formater, false, true, ColumnConfig.Interpolation.None);
				// Lets _tableEditor_OnColumnVisibilityChange find the matching graph by index.
				column.Tag = signalIndex;

				string sortKey = "";
				if (!string.IsNullOrEmpty(graph.SortKey))
					sortKey = graph.SortKey;
				_tableColumns[signalIndex] = column;
				_TableEditorControl.AddColumn(column, sortKey, graph.Enabled, false);
			}

			// Both views are refreshed once, after every signal has been added.
			_GraphControl.DataChanged();
			_TableEditorControl.DataChanged();
		}

		/// <summary>
		/// excessW is the width not taken by the two panels, such as the splitter and borders.
		/// Example: Width 629 with panels of 209 and 416 gives 4. With a table best width of 200,
		/// the wanted width is 200 + 485 + 4 = 689, then capped at limitMaxWidth.
		/// </summary>
		public int GetBestWidth(int limitMaxWidth)
		{
			int excessW = Width - _SplitContainer.Panel1.Width - _SplitContainer.Panel2.Width;
			int wantW = _TableEditorControl.GetBestWidth() + _bestGraphWidth + excessW;
			return Math.Min(wantW, limitMaxWidth);
		}

		/// <summary>
		/// If the table's best width plus the graph's preferred 485 fit, the table gets its best
		/// width. Otherwise the graph keeps 485 and the table gets the rest. Example: Width 629,
		/// excess 4, table wanting 200: 689 &gt; 629, so the splitter goes to 629 - 4 - 485 = 140.
		/// If the rest is zero or less, the splitter is left where it is.
		/// </summary>
		public void ApplyBestSplitterPos()
		{
			int excessW = Width - _SplitContainer.Panel1.Width - _SplitContainer.Panel2.Width;
			int wantWTab = _TableEditorControl.GetBestWidth();
			if (wantWTab + _bestGraphWidth + excessW <= Width)
			{
				_SplitContainer.SplitterDistance = wantWTab;
			}
			else
			{
				int IntenWTab = Width - excessW - _bestGraphWidth;
				if (IntenWTab > 0)
					_SplitContainer.SplitterDistance = IntenWTab;
			}
			_GraphControl.FitToWindowY(null, -1);
		}

		/// <summary>
		/// Writes each signal's samples back into the descriptors from SetData and returns that
		/// same array. Enabled is overwritten to mean "has points", so visibility chosen in the
		/// menu is not kept. Each value is widened from float back to double.
		/// </summary>
		public SimpleEditableGraph[] GetData()
		{
			DataSample[] data = null;
			for (int g = 0; g < _signals.Length; g++)
			{
				SignalSimpleSorted sg = _signals[g];
				PointD[] points;
				if (sg.PointsCnt == 0)
				{
					_graphs[g].Enabled = false;
					points = new PointD[0];
				}
				else
				{
					_graphs[g].Enabled = true;
					sg.GetTableData(0, (int)sg.PointsCnt, ref data);
					points = new PointD[sg.PointsCnt];
					int i = 0;
					foreach (DataSample sample in data)
						points[i++] = new PointD(sample.Time, (double)sample.Value);
				}
					
				_graphs[g].Points = points;
			}
			
			return _graphs;
		}

		public bool ShowMarkers
		{
			get
			{
				return _GraphControl.ShowMarkers;
			}
			set
			{
				_GraphControl.ShowMarkers = value;
			}
		}

		/// <summary>
		/// Besides the table, read-only mode disables New and Import; Export stays available.
		/// </summary>
		public bool ReadOnly
		{
			get
			{
				return _TableEditorControl.ReadOnly;
			}
			set
			{
				_TableEditorControl.ReadOnly = value;
				_tsbNew.Enabled = !ReadOnly;
				_tsbImport.Enabled = !ReadOnly;
			}
		}

		public bool IsCurrentCellInEditMode { get => _TableEditorControl.IsCurrentCellInEditMode; }

		#region Events

		/// <summary>
		/// Keeps the graph in step with the table's column visibility. Columns without an index Tag
		/// are ignored, and so are out-of-range indexes. Nothing is done when the descriptor
		/// already has the requested state.
		/// </summary>
		private void _tableEditor_OnColumnVisibilityChange(ColumnConfig column, bool visible)
		{
			if (column.Tag == null)
				return;
			int index = (int)column.Tag;
			if (index < 0 || index >= _graphs.Length)
				return;
			if (_graphs[index].Enabled == visible)
				return;

			_graphs[index].Enabled = visible;

			SimpleGraph simpleGraph = _graphSignals[index];
			if (simpleGraph != null)
				_GraphControl.ShowHideGraph(simpleGraph, visible);
		}

		/// <summary>
		/// Every signal, and the data source's signal for empty points, is cleared inside one undo
		/// step, so a single Undo restores the whole table.
		/// </summary>
		private void _tsbNew_Click(object sender, EventArgs e)
		{
			if (_TableEditorControl.UndoStack != null)
				_TableEditorControl.UndoStack.StartStep();
			foreach (var signal in _signals)
				signal.Clear(false, _TableEditorControl.UndoStack);
			var dsTable = _TableEditorControl.GetTableData as DataSourceTableEditor;
			if (dsTable != null)
				dsTable.SignalForEmptyPoints.Clear(false, _TableEditorControl.UndoStack);
			if (_TableEditorControl.UndoStack != null)
				_TableEditorControl.UndoStack.EndStep();
			_GraphControl.DataChanged();
			_TableEditorControl.DataChanged();
		}

		/// <summary>
		/// Only enabled signals that hold points are exported; with none, an error is shown and no
		/// dialog opens.
		/// </summary>
		private void _tsbExport_Click(object sender, EventArgs e)
		{
			int activeGraphSignals = 0;
			for (int i = 0; i < _graphs.Length; i++)
				if (_graphs[i].Enabled && _signals[i].PointsCnt != 0)
					activeGraphSignals++;
			if (activeGraphSignals == 0)
			{
				MessageBox.Show(this, TableViewerControl.localiz_SaveDlgErr_NoData.GetTranslation(), TableViewerControl.localiz_SaveDlgFailed_Text.GetTranslation());
				return;
			}
			var activeSignals = new GraphComponent.Signals.SignalSimpleSorted[activeGraphSignals];
			var activeNames = new string[activeGraphSignals];
			int idx = 0;
			for (int i = 0; i < _graphs.Length; i++)
				if (_graphs[i].Enabled && _signals[i].PointsCnt != 0)
				{
					activeSignals[idx] = _signals[i];
					activeNames[idx] = _graphs[i].Name;
					idx++;
				}

			StringBuilder sb = new StringBuilder(128000);
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = TableViewerControl.localiz_SaveDlg_FileFormatFilters.GetTranslation();
			string[] separators = new string[] { "\t", ";" };


			sfd.DefaultExt = "txt";
			if (sfd.ShowDialog() != DialogResult.OK)
				return;

			try
			{
				// Filter index 1 selects tab and 2 selects semicolon; values outside that range
				// are clamped to 1 or 2.
				int stype = Math.Min(Math.Max(sfd.FilterIndex, 1), 2) - 1;

				// The header row is "t" followed by the signal names, joined by the chosen
				// separator.
				sb.Append("t" + separators[stype]);
				for (int i = 0; i < activeSignals.Length; i++)
				{
					sb.Append(activeNames[i]);
					if (i != activeSignals.Length - 1)
						sb.Append(separators[stype]);
				}
				sb.AppendLine("");

				var pt = new DataSample[activeSignals.Length][];
				for (int i = 0; i < activeSignals.Length; i++)
				{
					

					activeSignals[i].GetTableData(0, (int)activeSignals[i].PointsCnt, ref pt[i]);
					// Every exported signal must start at time 0, because the merge below starts
					// all cursors at time 0.
					if (pt[i][0].Time != 0.0)
						throw new Exception(string.Format(TableViewerControl.localiz_SaveDlgErr_SignalInvalidStartTime.GetTranslation(), activeNames[i]));
				}

				// Per signal: curValue is the last value written, curIndex is the next sample, and
				// curTime is that sample's time, or +∞ once the signal is used up.
				double[] curValue = new double[activeSignals.Length];
				int[] curIndex = new int[activeSignals.Length];
				double[] curTime = new double[activeSignals.Length];
				for (int i = 0; i < activeSignals.Length; i++)
				{
					curValue[i] = Double.NaN;
					curIndex[i] = 0;
					curTime[i] = 0;
				}

				// Merges the signals by time: each row holds the smallest pending time, signals
				// with a sample at that time advance, and the rest repeat their last value.
				// Example: A at times 0 and 2, B at times 0 and 1 give rows 0 (A0, B0), 1 (A0, B1)
				// and 2 (A2, B1). The loop ends when every cursor reaches +∞.
				while (true)
				{
					// find min time
					double minCurTime = Double.PositiveInfinity;
					for (int i = 0; i < curTime.Length; i++)
						if (minCurTime > curTime[i])
							minCurTime = curTime[i];
					if (Double.IsPositiveInfinity(minCurTime))
						break;

					// new row
					sb.Append(minCurTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + separators[stype]);
					
					// advance row to min time
					for (int i = 0; i < curTime.Length; i++)
					{
						if (minCurTime == curTime[i])
						{
							curValue[i] = pt[i][curIndex[i]].Value;
							curIndex[i]++;
							if (curIndex[i] >= pt[i].Length)
								curTime[i] = Double.PositiveInfinity;
							else
								curTime[i] = pt[i][curIndex[i]].Time;
						}
						sb.Append(curValue[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
						if (i < curTime.Length - 1)
							sb.Append(separators[stype]);
						else
							sb.AppendLine("");
					}
				}
				if (sb.Length == 0)
					throw new Exception(TableViewerControl.localiz_SaveDlgErr_EmptyTable.GetTranslation());
				File.WriteAllText(sfd.FileName, sb.ToString());
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, TableViewerControl.localiz_SaveDlgFailed_Text.GetTranslation());
			}
		}
		
		/// <summary>
		/// Also guarded here, because ReadOnly disables the button but a click handler can still be
		/// reached.
		/// </summary>
		private void _tsbImport_Click(object sender, EventArgs e)
		{
			if (ReadOnly)
				return;

			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = TableViewerControl.localiz_OpenDlg_FileFormatFilters.GetTranslation();
			if (ofd.ShowDialog() != DialogResult.OK)
				return;

			try
			{
				// Прочитать все данные
				string[] lines = File.ReadAllText(ofd.FileName).Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				if (lines.Length == 0)
					throw new Exception(TableViewerControl.localiz_OpenDlgErr_InvalidFileFormat.GetTranslation());

				List<string> graphNames = new List<string>();
				string[] firstLine = lines[0].Split(" \t;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				if (firstLine.Length < 2)
					throw new Exception(TableViewerControl.localiz_OpenDlgErr_InvalidFileFormat.GetTranslation());

				int timeColIdx = -1;
				int linesDataStart;
				bool firstLineMayBeData = false;


				// определить - есть ли в файле заголовок с именами сигналов или там только данные в двух столбцах
				if (firstLine.Length != 2 || _tableColumns.Length != 1)
					firstLineMayBeData = true;
				else
				{
					for (int i=0; i<firstLine.Length; i++)
					{
						double value;
						// Commas become dots, so either decimal separator is accepted; NaN and
						// infinities are rejected.
						if (!double.TryParse(firstLine[i].Replace(',', '.'), 
								System.Globalization.NumberStyles.Float,
								System.Globalization.NumberFormatInfo.InvariantInfo, 
								out value) ||
							double.IsNaN(value) ||
							double.IsInfinity(value))
						{
							firstLineMayBeData = true;
							firstLine[1] = _tableColumns[0].ShortName; // дадим имя
							break;
						}
					}
				}
				
				// When the flag is true, the first line is read as a header and must contain a
				// column named exactly "t" (case-sensitive), which holds the time.
				if (firstLineMayBeData)
				{
					// первая строка - заголовок
					linesDataStart = 1;
					graphNames.AddRange(firstLine);

					// найдем время
					for (int i = 0; i < graphNames.Count; i++)
					{
						if (graphNames[i] == "t")
						{
							timeColIdx = i;
							break;
						}
					}
					if (timeColIdx == -1)
						throw new Exception(TableViewerControl.localiz_OpenDlgErr_NoTimeColumn.GetTranslation());
				}
				else
				{
					linesDataStart = 0;
					timeColIdx = 0;
					graphNames.Add("t");
					graphNames.Add(_tableColumns[0].Name);
				}

				// Парсим данные из файла
				double[,] data = new double[lines.Length - linesDataStart, graphNames.Count];
				for (int ln = linesDataStart; ln < lines.Length; ln++)
				{
					string[] values = lines[ln].Split(" \t;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					// Every data line must have as many fields as the header; the reported line
					// number is 1-based.
					if (values.Length != graphNames.Count)
						throw new Exception(string.Format("Error in line {0}", ln + 1));
					for (int v = 0; v < graphNames.Count; v++)
					{
						double pointVal;
						if (!double.TryParse(values[v].Replace(',', '.'),
								System.Globalization.NumberStyles.Float,
								System.Globalization.NumberFormatInfo.InvariantInfo,
								out pointVal) ||
							double.IsNaN(pointVal) ||
							double.IsInfinity(pointVal))
						{
							throw new Exception(
									string.Format(TableViewerControl.localiz_OpenDlgErr_InvalidPoint.GetTranslation(), 
										values[v], ln + 1));
						}
						data[ln - linesDataStart, v] = pointVal;
					}
				}

				// Подготовить и провалидировать данные
				var graphs = new SortedList<string, List<DataSample>>(graphNames.Count - 1, StringComparer.Ordinal);
				for (int col = 0; col < graphNames.Count; col++)
				{
					if (col != timeColIdx)
					{
						var points = new List<DataSample>(lines.Length);
						for (int ln = 0; ln < data.GetLength(0); ln++)
							points.Add(new DataSample(data[ln, timeColIdx], (float)data[ln, col]));

						// After sorting by time, later samples with the same time as the one
						// before are removed, so each time appears once per signal.
						points.Sort(DataSample.TimeCompare);
						for (int i = 1; i < points.Count; i++)
						{
							if (points[i-1].Time == points[i].Time)
							{
								points.RemoveAt(i);
								i--;
							}
						}


						if (points.Count > 0)
							graphs.Add(graphNames[col].ToLowerInvariant(), points);
					}
				}
				// This is reached when the file has a header but no data lines.
				if (graphs.Count == 0)
					throw new Exception(TableViewerControl.localiz_OpenDlgErr_NoData.GetTranslation());

				// Every change from here on is one undo step. All columns are hidden first, then
				// only the signals found in the file are refilled and shown again. Signals missing
				// from the file are left empty and hidden.
				if (_TableEditorControl.UndoStack != null)
					_TableEditorControl.UndoStack.StartStep();

				// Скрыть существующие графики
				for (int i = _graphs.Length - 1; i >= 0; i--)
					_TableEditorControl.ShowHideColumn(_tableColumns[i], false);

				var dsTable = _TableEditorControl.GetTableData as DataSourceTableEditor;
				if (dsTable != null)
					dsTable.SignalForEmptyPoints.Clear(false, _TableEditorControl.UndoStack);

				// Заполнить данными, которые есть в файле
				for (int i = 0; i < _graphs.Length; i++)
				{
					_signals[i].Clear(false, _TableEditorControl.UndoStack);
					List<DataSample> pts;
					if (graphs.TryGetValue(_graphs[i].Name.ToLowerInvariant(), out pts))
					{
						
						// Inserted through the undo stack, so the import can be undone together
						// with the clears above.
						_signals[i].InsertSamples(pts, _TableEditorControl.UndoStack);
						_TableEditorControl.ShowHideColumn(_tableColumns[i], true);
					}
				}

				_TableEditorControl.SetNeedUpdateData(TableViewerControl.TrackMode.SetTopRow);
				if (_TableEditorControl.UndoStack != null)
					_TableEditorControl.UndoStack.EndStep();
				_GraphControl.FitToWindow();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, TableViewerControl.localiz_OpenDlgFailed_Text.GetTranslation());
			}
		}

		private void _tsbUndo_Click(object sender, EventArgs e)
		{
			if (_TableEditorControl.UndoStack != null)
				_TableEditorControl.UndoStack.Undo();
		}

		private void _tsbRedo_Click(object sender, EventArgs e)
		{
			if (_TableEditorControl.UndoStack != null)
				_TableEditorControl.UndoStack.Redo();
		}

		/// <summary>
		/// Both buttons stay disabled without an undo stack; otherwise each is enabled only while
		/// its count is above zero.
		/// </summary>
		private void _UpdateUndoRedoState(object sender, EventArgs e)
		{
			if (_TableEditorControl.UndoStack == null)
			{
				_tsbUndo.Enabled = false;
				_tsbRedo.Enabled = false;
				return;
			}
			_tsbUndo.Enabled = _TableEditorControl.UndoStack.UndoCount > 0;
			_tsbRedo.Enabled = _TableEditorControl.UndoStack.RedoCount > 0;
		}

		/// <summary>
		/// The menu is rebuilt on every opening from the current state. Each item's Tag is the
		/// signal index, its check state is Enabled and its check color is the graph color. Signals
		/// that hold points are shown in bold.
		/// </summary>
		private void _menuSignals_DropDownOpening(object sender, EventArgs e)
		{
			const bool groupGraphsInMenu = false;

			List<MenuBuilder.ItemInfo> items = new List<MenuBuilder.ItemInfo>(_graphs.Length);
			if (_defaultBoldFont == null)
				_defaultBoldFont = new Font(DefaultFont, System.Drawing.FontStyle.Bold);

			for (int i = 0; i < _graphs.Length; i++)
			{
				SimpleEditableGraph graph = _graphs[i];
				MenuBuilder.ItemInfo item = new MenuBuilder.ItemInfo(i, graph.Name, graph.Group, graph.Enabled);
				item.CheckColor = graph.GraphColor;
				if (_signals[i].PointsCnt > 0)
					item.Font = _defaultBoldFont;
				items.Add(item);
			}

			// Old items are destroyed first, and a close item is placed above the signal items.
			MenuBuilder.DestroyMenu(_menuSignals.DropDown, false);
			_lastShownSignalsMenuBuilder = new MenuBuilder(items, groupGraphsInMenu);
			MenuBuilder.CreateCloseMenuItem(_menuSignals.DropDown);
			_lastShownSignalsMenuBuilder.AppendMenuItemsTo(_menuSignals.DropDown);
		}

		/// <summary>
		/// Compares each item's check state with the descriptor's Enabled to collect the signals to
		/// show and the signals to hide.
		/// </summary>
		private void _menuSignals_DropDownClosed(object sender, EventArgs e)
		{
			if (_lastShownSignalsMenuBuilder == null)
				return;

			// Собрать список изменений о видимости столбцов
			var graphsToSet = new List<int>(_graphs.Length);
			var graphsToReset = new List<int>(_graphs.Length);
			foreach (MenuBuilder.ItemInfo mi in _lastShownSignalsMenuBuilder.Items)
			{
				if (!mi.IsGroup && mi.Tag != null)
				{
					int gc = (int)mi.Tag;
					if (gc >= 0 && gc < _graphs.Length)
					{
						SimpleEditableGraph g = _graphs[gc];
						if (g != null && g.Enabled != mi.Checked)
						{
							if (mi.Checked)
								graphsToSet.Add(gc);
							else
								graphsToReset.Add(gc);
						}
					}
				}
			}

			// Спросить подтверждения на скрытие графиков
			int notEmptyGraphsToReset = 0;
			string notEmptyGraphsNames = "";
			foreach (int signalIdx in graphsToReset)
			{
				if (_signals[signalIdx].PointsCnt != 0)
				{
					notEmptyGraphsToReset++;
					if (notEmptyGraphsNames.Length > 0)
						notEmptyGraphsNames += ", ";
					notEmptyGraphsNames += _graphs[signalIdx].Name;
				}
			}
			bool resetHiddenGraphs = false;
			// Hiding signals that hold data asks Yes/No/Cancel, but only when editable. Cancel
			// drops every menu change, Yes also clears the hidden signals' data, and No or any
			// other result only hides them.
			if (notEmptyGraphsToReset > 0 && !ReadOnly)
			{
				string str = localiz_ClearHiddenGraphs_Text.GetTranslation();
				string cap = localiz_ClearHiddenGraphs_Caption.GetTranslation();
				switch (MessageBox.Show(this, string.Format(str, notEmptyGraphsNames), cap, MessageBoxButtons.YesNoCancel))
				{
					case DialogResult.Cancel: 
						return;
					default:
					case DialogResult.No:
						resetHiddenGraphs = false;
						break;
					case DialogResult.Yes:
						resetHiddenGraphs = true;
						break;
				}
			}

			// Собственно обновить данные
			UndoStack undo = _TableEditorControl.UndoStack;
			if (undo != null)
			{
				_TableEditorControl.UndoStack.StartStep();
			}
			foreach (int signalIdx in graphsToReset)
			{
				_TableEditorControl.ShowHideColumn(_tableColumns[signalIdx], false);
				if (resetHiddenGraphs)
				{
					_signals[signalIdx].Clear(false, undo);
				}
			}
			foreach (int signalIdx in graphsToSet)
			{
				_TableEditorControl.ShowHideColumn(_tableColumns[signalIdx], true);
			}

			if (undo != null)
			{
				undo.EndStep();
			}
			_lastShownSignalsMenuBuilder = null;
			_GraphControl.DataChanged();
			_TableEditorControl.DataChanged();
		}

		#endregion
		#region Controls events binding


		/// <summary>
		/// Unsubscribing matters because LocalizationMan.OnCultureChanged is static and would
		/// otherwise keep calling _ApplyResources on this disposed control. The menu items and the
		/// bold font are released here too.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_UnsubscribeDelegates();
				MenuBuilder.DestroyMenu(_menuSignals.DropDown, true);
				if (_defaultBoldFont != null)
					_defaultBoldFont.Dispose();
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout: the toolbar sits in the top panel of a ToolStripContainer whose content is the
		/// split container, with the table in Panel1 and the graph in Panel2. The table's ReadOnly
		/// and GetTableData, and the English button texts, are replaced later by the constructor
		/// and _ApplyResources.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GraphEditorControl));
			this._SplitContainer = new System.Windows.Forms.SplitContainer();
			this._TableEditorControl = new GraphComponent.TableViewerControl();
			this._GraphControl = new GraphComponent.GraphControl();
			this._mainMenu = new System.Windows.Forms.ToolStrip();
			this._tsbNew = new System.Windows.Forms.ToolStripButton();
			this._tsbImport = new System.Windows.Forms.ToolStripButton();
			this._tsbExport = new System.Windows.Forms.ToolStripButton();
			this._tsbUndo = new System.Windows.Forms.ToolStripButton();
			this._tsbRedo = new System.Windows.Forms.ToolStripButton();
			this._menuSignals = new System.Windows.Forms.ToolStripDropDownButton();
			this._toolContainer = new System.Windows.Forms.ToolStripContainer();
			((System.ComponentModel.ISupportInitialize)(this._SplitContainer)).BeginInit();
			this._SplitContainer.Panel1.SuspendLayout();
			this._SplitContainer.Panel2.SuspendLayout();
			this._SplitContainer.SuspendLayout();
			this._mainMenu.SuspendLayout();
			this._toolContainer.ContentPanel.SuspendLayout();
			this._toolContainer.TopToolStripPanel.SuspendLayout();
			this._toolContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// _SplitContainer
			// 
			this._SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this._SplitContainer.Location = new System.Drawing.Point(0, 0);
			this._SplitContainer.Name = "_SplitContainer";
			// 
			// _SplitContainer.Panel1
			// 
			this._SplitContainer.Panel1.Controls.Add(this._TableEditorControl);
			// 
			// _SplitContainer.Panel2
			// 
			this._SplitContainer.Panel2.Controls.Add(this._GraphControl);
			this._SplitContainer.Size = new System.Drawing.Size(629, 301);
			this._SplitContainer.SplitterDistance = 209;
			this._SplitContainer.TabIndex = 0;
			// 
			// _TableEditorControl
			// 
			this._TableEditorControl.AllowDrop = true;
			this._TableEditorControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this._TableEditorControl.GetTableData = null;
			this._TableEditorControl.Location = new System.Drawing.Point(0, 0);
			this._TableEditorControl.Margin = new System.Windows.Forms.Padding(0);
			this._TableEditorControl.Name = "_TableEditorControl";
			this._TableEditorControl.ReadOnly = true;
			this._TableEditorControl.ShowRowNumbers = false;
			this._TableEditorControl.Size = new System.Drawing.Size(209, 301);
			this._TableEditorControl.TabIndex = 0;
			// 
			// _GraphControl
			// 
			this._GraphControl.AllowDrop = true;
			this._GraphControl.DeferDataUpdateInterval = 500;
			this._GraphControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this._GraphControl.ExportFileName = "unnamed";
			this._GraphControl.ExportImageSize = new System.Drawing.Size(0, 0);
			this._GraphControl.Location = new System.Drawing.Point(0, 0);
			this._GraphControl.Margin = new System.Windows.Forms.Padding(0);
			this._GraphControl.MarkersMode = GraphComponent.GraphControl.MarkersModeEnum.AllowManipulate_HideMarkers;
			this._GraphControl.Name = "_GraphControl";
			this._GraphControl.ShowMarkers = false;
			this._GraphControl.Size = new System.Drawing.Size(416, 301);
			this._GraphControl.TabIndex = 0;
			// 
			// _mainMenu
			// 
			this._mainMenu.Dock = System.Windows.Forms.DockStyle.None;
			this._mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._tsbNew,
            this._tsbImport,
            this._tsbExport,
            this._tsbUndo,
            this._tsbRedo,
            this._menuSignals});
			this._mainMenu.Location = new System.Drawing.Point(0, 0);
			this._mainMenu.Name = "_mainMenu";
			this._mainMenu.Size = new System.Drawing.Size(629, 25);
			this._mainMenu.Stretch = true;
			this._mainMenu.TabIndex = 2;
			// 
			// _tsbNew
			// 
			this._tsbNew.Image = ((System.Drawing.Image)(resources.GetObject("_tsbNew.Image")));
			this._tsbNew.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._tsbNew.Name = "_tsbNew";
			this._tsbNew.Size = new System.Drawing.Size(51, 22);
			this._tsbNew.Text = "&New";
			this._tsbNew.ToolTipText = "New table";
			this._tsbNew.Click += new System.EventHandler(this._tsbNew_Click);
			// 
			// _tsbImport
			// 
			this._tsbImport.Image = global::GraphComponent.Properties.Resources.import;
			this._tsbImport.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._tsbImport.Name = "_tsbImport";
			this._tsbImport.Size = new System.Drawing.Size(63, 22);
			this._tsbImport.Text = "&Import";
			this._tsbImport.ToolTipText = "Import from file";
			this._tsbImport.Click += new System.EventHandler(this._tsbImport_Click);
			// 
			// _tsbExport
			// 
			this._tsbExport.Image = global::GraphComponent.Properties.Resources.export;
			this._tsbExport.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._tsbExport.Name = "_tsbExport";
			this._tsbExport.Size = new System.Drawing.Size(60, 22);
			this._tsbExport.Text = "&Export";
			this._tsbExport.ToolTipText = "Export to file";
			this._tsbExport.Click += new System.EventHandler(this._tsbExport_Click);
			// 
			// _tsbUndo
			// 
			this._tsbUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._tsbUndo.Image = global::GraphComponent.Properties.Resources.undo;
			this._tsbUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._tsbUndo.Name = "_tsbUndo";
			this._tsbUndo.Size = new System.Drawing.Size(23, 22);
			this._tsbUndo.Text = "Undo";
			this._tsbUndo.Click += new System.EventHandler(this._tsbUndo_Click);
			// 
			// _tsbRedo
			// 
			this._tsbRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._tsbRedo.Image = global::GraphComponent.Properties.Resources.redo;
			this._tsbRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._tsbRedo.Name = "_tsbRedo";
			this._tsbRedo.Size = new System.Drawing.Size(23, 22);
			this._tsbRedo.Text = "Redo";
			this._tsbRedo.Click += new System.EventHandler(this._tsbRedo_Click);
			// 
			// _menuSignals
			// 
			this._menuSignals.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._menuSignals.Image = ((System.Drawing.Image)(resources.GetObject("_menuSignals.Image")));
			this._menuSignals.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._menuSignals.Name = "_menuSignals";
			this._menuSignals.Size = new System.Drawing.Size(57, 22);
			this._menuSignals.Text = "Signals";
			this._menuSignals.DropDownClosed += new System.EventHandler(this._menuSignals_DropDownClosed);
			this._menuSignals.DropDownOpening += new System.EventHandler(this._menuSignals_DropDownOpening);
			// 
			// _toolContainer
			// 
			this._toolContainer.BottomToolStripPanelVisible = false;
			// 
			// _toolContainer.ContentPanel
			// 
			this._toolContainer.ContentPanel.Controls.Add(this._SplitContainer);
			this._toolContainer.ContentPanel.Size = new System.Drawing.Size(629, 301);
			this._toolContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this._toolContainer.LeftToolStripPanelVisible = false;
			this._toolContainer.Location = new System.Drawing.Point(0, 0);
			this._toolContainer.Name = "_toolContainer";
			this._toolContainer.RightToolStripPanelVisible = false;
			this._toolContainer.Size = new System.Drawing.Size(629, 326);
			this._toolContainer.TabIndex = 3;
			// 
			// _toolContainer.TopToolStripPanel
			// 
			this._toolContainer.TopToolStripPanel.Controls.Add(this._mainMenu);
			// 
			// GraphEditorControl
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this._toolContainer);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "GraphEditorControl";
			this.Size = new System.Drawing.Size(629, 326);
			this._SplitContainer.Panel1.ResumeLayout(false);
			this._SplitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this._SplitContainer)).EndInit();
			this._SplitContainer.ResumeLayout(false);
			this._mainMenu.ResumeLayout(false);
			this._mainMenu.PerformLayout();
			this._toolContainer.ContentPanel.ResumeLayout(false);
			this._toolContainer.TopToolStripPanel.ResumeLayout(false);
			this._toolContainer.TopToolStripPanel.PerformLayout();
			this._toolContainer.ResumeLayout(false);
			this._toolContainer.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
