/*
 * Shows a windowed view of a possibly very large table data source in a virtual-mode grid: only
 * about one screenful of lines is held in _data, and the separate vertical scroll bar maps to
 * absolute row positions. Navigation, resizing and edits record a TrackMode through
 * SetNeedUpdateData and invalidate the grid. The next paint calls UpdateData, which snapshots the
 * request into _upd and hands OnUpdateData to a background updater. The result is published under
 * lock(this) and copied into _data by ApplyData on a later paint. Grid columns mirror
 * _visibleColumns, with an optional row-number column at index 0. Edits, column visibility, import
 * and time shifts go through editor sources and SignalSimpleSorted signals, grouped into UndoStack
 * steps when a stack is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Libraries.Themes;
using Libraries.Signals;
using Libraries.MenuBuilderLib;
using Libraries.Globalization;
using System.Drawing;
using System.Text;

using GraphComponent.Signals;
using Libraries.Serialization;
using GraphComponent.Table;
using System.Reflection;
using GraphComponent.Editor;
using GraphComponent.Editor.Undo;
using GraphComponent.Properties;
using System.Globalization;

namespace GraphComponent
{
    public partial class TableViewerControl : UserControl
    {
        /// <summary>
        /// Passed to the background updater with each load, together with OnUpdateTimeout. That
        /// callback only invalidates the grid, so the next paint either applies a finished result
        /// or keeps drawing the loading message.
        /// </summary>
        private static readonly TimeSpan _updateTimeout = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Half-transparent pen used to outline the jump triangles that _grid_Paint draws over the
        /// first and last rows of jump-capable columns.
        /// </summary>
        private static readonly PenDescr _colorPen = new PenDescr(Color.FromArgb(128, 128, 196, 255));
        /// <summary>
        /// Half-transparent fill for the same jump triangles, so the cell text under them stays
        /// readable.
        /// </summary>
        private static readonly BrushDescr _colorBrushHallow = new BrushDescr(Color.FromArgb(128, 128, 196, 255));
        /// <summary>
        /// Opaque variant of the same color, used to fill the box behind the loading and read-fault
        /// messages so the grid text does not show through.
        /// </summary>
        private static readonly BrushDescr _colorBrush = new BrushDescr(Color.FromArgb(255, 128, 196, 255));
        
        /// <summary>
        /// Raised at the end of ShowHideColumn, after the grid, the visible list and any undo step
        /// are updated. It is not raised when that method returns early, for example when the
        /// column is already in the requested state or a persistent column is asked to hide.
        /// </summary>
        public delegate void delegColumnVisibilityChange(ColumnConfig column, bool visible);
        public event delegColumnVisibilityChange OnColumnVisibilityChange;

        /// <summary>
        /// Стек отмены операций редактирования
        /// </summary>
        internal UndoStack UndoStack;

        #region Constructor
        /// <summary>
        /// The order matters. The static localization sentences must exist before ApplyResources
        /// reads them, and InitializeComponent must create _grid before BeforePaint is hooked and
        /// before InitDefaultStyles clones the grid's default cell style.
        /// </summary>
        public TableViewerControl()
        {
            // Builds the shared static sentences once per process; later instances find them
            // already built and skip this.
            InitializeLocalizations();
            InitializeComponent();
            // Hooks every grid paint to the loader, so any Invalidate call becomes a chance to
            // start or finish a data update.
            _grid.BeforePaint += OnGridBeforePaint;
            // Cell styles are cloned from _grid.DefaultCellStyle here, so later changes to the
            // grid's default style do not reach DefaultStyles.
            InitDefaultStyles();
            ApplyResources();
            // Static event subscription; Dispose removes it. Without that removal the static event
            // would keep the disposed control reachable.
            LocalizationMan.OnCultureChanged += ApplyResources;
        }
        #endregion


        #region Data Loader
        /// <summary>
        /// Способ позиционирования таблицы при очередном обновлении данных
        /// </summary>
        public enum TrackMode
        {
            /// <summary>
            /// Anchor time is negative infinity with every requested row after it, so the table
            /// shows the first rows of the source.
            /// </summary>
            SetTopRow,
            /// <summary>
            /// Anchor time is positive infinity with every requested row before it, so the table
            /// shows the last rows of the source.
            /// </summary>
            SetLastRow,
            /// <summary>
            /// Keeps the time of the current row and reloads around it. GetUpdateMode falls back to
            /// SetTopRow when there is no data to take the time from.
            /// </summary>
            PreserveTime,
            /// <summary>
            /// Loads around _manualTimeSel, which SetActiveRowByTime, jump clicks and Ctrl+Up/Down
            /// fill in.
            /// </summary>
            SetTime,
            /// <summary>
            /// Never sent to the loader as is: GetUpdateMode turns it into SetLastRow when the
            /// source's final line is selected, otherwise into PreserveTime.
            /// </summary>
            PreserveLastRow,
            /// <summary>
            /// Loads around the absolute row index in _manualRowSel. The background step first
            /// converts that index into a time.
            /// </summary>
            SetRowByIndex,
            /// <summary>
            /// Page moves use the time that the screen data reports through GetJumpInfo for the
            /// line beyond the window. When there is none, they use the first or last cached line.
            /// </summary>
            PageUp,
            PageDown,
            /// <summary>
            /// Line moves take the neighbouring cached line when there is one, and the jump time
            /// across the window edge otherwise.
            /// </summary>
            LineUp,
            LineDown
        }

        /// <summary>
        /// Starts as true so the first paint triggers a load. SetNeedUpdateData sets it, and
        /// UpdateData clears it at the moment a load is started.
        /// </summary>
        private bool _dataChanged = true; // Данные устарели
        /// <summary>
        /// Данные для отображения в таблице будут получены асинхронно из этого источника данных.
        /// </summary>
        public IDataSourceTableViewer GetTableData
        {
            // The getter returns the source the background load reads. Assigning a new source
            // always restarts from the top row.
            get { return _getTableData; }
            set 
            {
                // A null source is accepted; UpdateData then cancels pending work and shows an
                // empty table.
                _getTableData = value; 
                SetNeedUpdateData(TrackMode.SetTopRow);
            }
        }
        private IDataSourceTableViewer _getTableData;
        /// <summary>
        /// Пересчёт данных бедет асинхронно запущен в ближайшем вызове метода Paint.
        /// Информация восстанавливается относительно текущей позиции прокрутки
        /// </summary>
        public void DataChanged()
        {
            // Returns while a reload is already pending, so an edit does not stack a second
            // request. SetNeedUpdateData would keep the pending mode anyway, because its second
            // branch never stores PreserveLastRow.
            if (_dataChanged)
                return;
            SetNeedUpdateData(TrackMode.PreserveLastRow);
        }
        /// <summary>
        /// Merges a positioning request into _trackMode. With current, valid data any mode replaces
        /// the stored one. While a reload is pending or still loading, the two Preserve modes are
        /// dropped and the earlier explicit mode is kept. Example: End sets SetLastRow, then a
        /// resize sends PreserveLastRow before the next paint, and the table still goes to the last
        /// row.
        /// </summary>
        public void SetNeedUpdateData(TrackMode trackMode)
        {
            // _dataChanged, _trackMode and _upd are shared with the background load; OnUpdateData
            // and ApplyData take the same lock.
            lock (this)
            {
                if (!_dataChanged && _dataValid)
                {
                    _dataChanged = true;
                    _trackMode = trackMode;
                }
                else
                {
                    _dataChanged = true;
                    if (trackMode != TrackMode.PreserveLastRow && trackMode != TrackMode.PreserveTime)
                        _trackMode = trackMode;
                }
            }
            // Invalidate makes the grid paint, which raises BeforePaint, then OnGridBeforePaint,
            // then UpdateData. That is the only path that turns the stored request into a load.
            _grid.Invalidate(); // Запускает событие OnPaint
        }
        /// <summary>
        /// Pending positioning request. GetUpdateMode resolves it for the loader, and GetSelection
        /// reads it to predict where a pending reload will land.
        /// </summary>
        private TrackMode _trackMode;
        // Данные для асинхронного обновления
        class UpdateInfo
        {
            /// <summary>
            /// Mode after GetUpdateMode resolved it, never the raw PreserveLastRow.
            /// </summary>
            public TrackMode Mode;
            public List<ColumnConfig> Columns;
            /// <summary>
            /// Anchor time passed to the source. Infinities mean the start or end of the data, and
            /// NaN means no time was set.
            /// </summary>
            public double Time = double.NaN;
            /// <summary>
            /// Absolute row index requested by SetRowByIndex; -1 means none. OnUpdateData converts
            /// it into Time before loading.
            /// </summary>
            public long Index= -1L;
            /// <summary>
            /// Number of lines requested after the anchor; together with Before it normally adds up
            /// to RowCount.
            /// </summary>
            public int After = -1;
            /// <summary>
            /// Number of lines requested before the anchor, which is also the grid row where the
            /// anchor line should appear.
            /// </summary>
            public int Before = -1;
            /// <summary>
            /// In the request this is the grid row of the current cell. In the result it is the
            /// grid row to select, taken from the source's reported row plus the page correction.
            /// </summary>
            public int CurrentRow = -1;
            /// <summary>
            /// Fractional number of rows that fit on screen, at least 1 (see GetVisibleRowsCount).
            /// The fraction decides whether a partly visible bottom row is kept.
            /// </summary>
            public float VisibleRowCount = -1;
            /// <summary>
            /// In the request this is ceil(VisibleRowCount), for example 11 for 10.4. In the result
            /// it is the number of lines actually loaded, which becomes the grid's RowCount.
            /// </summary>
            public int RowCount = -1;
        
            /// <summary>
            /// Set only by a load that was not aborted. ApplyData consumes it and sets it back to
            /// null, so a result is applied at most once.
            /// </summary>
            public TableScreenData Data;
            /// <summary>
            /// Copied to _fileReadFault by ApplyData. A fault still publishes the data that was
            /// returned.
            /// </summary>
            public bool FileReadFault;
            /// <summary>
            /// Puts every request and result field back to its unset value before each new request.
            /// Mode is left alone because InitUpdateInfo overwrites it right after the call.
            /// </summary>
            public void Reset()
            {
                Columns = new List<ColumnConfig>();
                Time = double.NaN;
                Index = -1L;
                After = -1;
                Before = -1;
                CurrentRow = -1;
                VisibleRowCount = -1;
                RowCount = -1;
                FileReadFault = false;
                Data = null;
            }
        }

        /// <summary>
        /// Экземпляр класса накапливает информацию об обновлениях до самого обновления.
        /// Все поля этого объекта должны меняться только под блокировкой (this)
        /// </summary>
        private readonly UpdateInfo _upd = new();
        /// <summary>
        /// Текущие данные.
        /// </summary>
        private TableScreenData _data;
        /// <summary>
        /// Данные обновлены успешно. Изначально должно быть false
        /// </summary>
        private bool _dataValid = false;
        /// <summary>
        /// Fault flag of the last applied result; _grid_Paint draws the fault message over
        /// otherwise valid data while it is set.
        /// </summary>
        private bool _fileReadFault = false;
        /// <summary>
        /// Обновить _data и строки в таблице.
        /// </summary>
        public void UpdateData()
        {
            // With no pending change, a paint only calls ApplyData, which installs a background
            // result if one has finished. Repeated paints therefore act as the poll for the
            // asynchronous load.
            if (!_dataChanged)
            {
                ApplyData();
                return;
            }
            // Cleared before the load starts, so a request that arrives during the load sets it
            // again and causes one more load afterwards.
            _dataChanged = false;

            // Without a source, pending loads for this control are cancelled and the table counts
            // as valid with no data: no rows are drawn and no loading message appears.
            if (GetTableData == null)
            {
                FileMapperCache.Inst._SeparateUpdater.AbortOperationsFor(this);
                _dataValid = true;
                _data = null;
                return;
            }
            // Reads grid state such as the current row and the visible height on the UI thread,
            // before the work goes to the background.
            InitUpdateInfo();
            // When AddOperation returns true, the code treats the result as ready and applies it
            // in this same paint. When it returns false, the table is marked as loading.
            if (FileMapperCache.Inst._SeparateUpdater.AddOperation(
                this, OnUpdateData, _updateTimeout, OnUpdateTimeout))
            {
                ApplyData();
                return;
            }
         
            // While this is false, _grid_Paint draws the loading message, and editing, deleting,
            // inserting and the cell menu all refuse to act.
            _dataValid = false;
            // Greys the text of the old lines while the new ones load. Only Default cells change;
            // Error and Grayed cells keep their style. Both loops are bounded by the smaller of
            // the cached and grid counts because those counts can differ.
            if (_data != null)
            {
                // Изменить цвет фонта для всех ячеек. Таблица не перерисовывается, если данные изменились.
                for (int sy = 0; sy < Math.Min(_data.CachedLinesCnt, _grid.RowCount); sy++)
                {
                    TableScreenData.TextLine line = _data.GetLineInfo(sy);
                    for (int sx = 0; sx < Math.Min(line.cells.Count, _grid.ColumnCount); sx++)
                    {
                        if (line.cells[sx].style == TableScreenData.CellStyle.Default)
                            _grid[sx, sy].Style = DefaultStyles[(int)TableScreenData.CellStyle.Grayed].overrideStyle;
                    }
                }
            }

        }
        /// <summary>
        /// Runs on the background updater. It reads the request from _upd, loads the lines and
        /// publishes them under lock(this). Each long call is followed by an abort check, and the
        /// last check happens inside the lock just before publishing, so an aborted load never
        /// writes its result.
        /// </summary>
        private void OnUpdateData(AbortFlag abortflag)
        {
            // SetRowByIndex resolves the absolute row into a time first, then loads like a time
            // request.
            if (_upd.Index != -1L)
            {
                // The column copies made by InitUpdateInfo are passed to the source along with the
                // abort flag.
                _upd.Time = _getTableData.GetTimeByRow(_upd.Index, _upd.Columns, abortflag);
                if (abortflag.Aborted)
                    return;
            }
            TableScreenData data;
            // A false return is recorded as a read fault. The returned data is still used. The out
            // row is the position of the anchor line within the loaded data.
            bool isErrorLoadFile = !_getTableData.GetTableData(
                _upd.Time, _upd.Before, _upd.After, _upd.Columns, abortflag, out int row, out data);
            if (abortflag.Aborted)
                return;
            if ((_upd.RowCount > (int) _upd.VisibleRowCount) && (data.CachedLinesCnt == _upd.RowCount) && (row > 0))
            {
                // Ищем информацию для последней строки:
                TableScreenData.TextLine lLast = data.GetLineInfo(_upd.RowCount - 1);
                // Если она самая последняя в кадре, эту строку нужно удалить:
                if (lLast.lineIndex + lLast.curLineWeight == data.RowsCount)
                {
                    // И её нужно удалить. Передвинуть текущую строку.
                    data.RemoveFirstRow(_upd.Columns);
                    // The selection follows its line up by one row after the first line is
                    // removed.
                    if (row > 0)
                        row--;
                }
            }

            // Смещение ног строки
            row += GetCurrentRowCorrection(_upd);

            // Если последняя строка не видима, удалить её из счётчика:
            
            float rowPart = _upd.VisibleRowCount - (int)_upd.VisibleRowCount;
            // A bottom row showing less than half its height is dropped when more than one row is
            // requested and all requested lines arrived. Example: 10.3 visible rows load 11 lines,
            // so the fraction 0.3 drops the last line, leaving 10. At 10.7 all 11 lines stay.
            if ((rowPart > 0) && (rowPart < 0.5) && (_upd.RowCount > 1) &&
                (data.CachedLinesCnt >= _upd.RowCount))
            {
                // И её нужно удалить. Передвинуть текущую строку.
                data.RemoveLastRow(_upd.Columns);
            }

            // Изменить количество строк в таблице
            int cnt = data.CachedLinesCnt;
            
            // Publishes under the same lock that ApplyData uses, so the UI thread never sees Data
            // without its matching CurrentRow, RowCount and fault flag.
            lock (this)
            {
                if (abortflag.Aborted)
                    return;
                _upd.Data = data;
                _upd.CurrentRow = row;
                _upd.RowCount = cnt;
                _upd.FileReadFault = isErrorLoadFile;
            }
        }
        

        /// <summary>
        /// Invoked when the updater's timeout elapses. It only invalidates the grid; the resulting
        /// paint runs UpdateData, which applies the result if it is ready. A disposed control is
        /// not touched.
        /// </summary>
        private void OnUpdateTimeout()
        {
            if (!Disposing && !IsDisposed)
                _grid.Invalidate();
        }

        /// <summary>
        /// UI-thread half of the loader. Under the lock it moves a published result into _data,
        /// resizes the grid, restores the selection, updates the scroll bar and restyles cells.
        /// _upd.Data is cleared whether or not there was a result.
        /// </summary>
        private void ApplyData()
        {
            lock (this)
            {
                if (_upd.Data != null)
                {
                    _data = _upd.Data;
                    _dataValid = true;
                    _fileReadFault = _upd.FileReadFault;
                    // RowCount is set before SetCurrentRow because that method clamps the
                    // requested row to the grid's row count.
                    _grid.RowCount = _upd.RowCount;
                    // The row index comes from the background step, for example the anchor index
                    // plus the PageUp/PageDown correction.
                    SetCurrentRow(_upd.CurrentRow);
                    // Called after the current cell is placed, because the scroll bar position is
                    // read from the current row's absolute line index.
                    _SetupVertScrollBar();
                    // Virtual mode supplies text through CellValueNeeded, but the colors must be
                    // written to each cell. This undoes the greying that UpdateData applied while
                    // loading.
                    for (int y = 0; y < _data.CachedLinesCnt; y++)
                    {
                        TableScreenData.TextLine line = _data.GetLineInfo(y);
                        DataGridViewCellCollection cells = _grid.Rows[y].Cells;
                        for (int x = 0; x < Math.Min(line.cells.Count, cells.Count); x++)
                            cells[x].Style = DefaultStyles[(int)line.cells[x].style].overrideStyle;
                    }
                    // Изменить цвет фонта для всех ячеек. Таблица не перерисовывается, если данные изменились.

                }
                _upd.Data = null;
            }
        }

        /// <summary>
        /// Builds the request for OnUpdateData from the resolved mode, copies of the visible column
        /// configs, the current grid row and the visible height. Example with 10.4 visible rows
        /// (RowCount 11): SetTopRow asks for 0 lines before and 11 after negative infinity. SetTime
        /// with current row 3 asks for 3 before and 8 after. A current row of 12 is first moved to
        /// 10 / 2 = 5.
        /// </summary>
        private void InitUpdateInfo()
        {
            // Заполнить _upd.
            _upd.Reset();

            _upd.Mode = GetUpdateMode();
            foreach (ColumnConfig conf in _visibleColumns)
                _upd.Columns.Add(new ColumnConfig(conf));
            _upd.CurrentRow = GetCurrentRow();
            _upd.VisibleRowCount = GetVisibleRowsCount();
            _upd.RowCount = (int)Math.Ceiling(_upd.VisibleRowCount);
            switch (_upd.Mode)
            {
                case TrackMode.SetTopRow:
                    // Negative infinity as the anchor with Before 0 asks the source for the first
                    // lines.
                    _upd.Time = double.NegativeInfinity;
                    _upd.Before = 0;
                    _upd.After = _upd.RowCount;
                    break;
                case TrackMode.SetLastRow:
                    // Positive infinity as the anchor with After 0 asks for the last lines.
                    _upd.Time = double.PositiveInfinity;
                    _upd.After = 0;
                    _upd.Before = _upd.RowCount;
                    break;
                case TrackMode.SetTime:
                    // Показать строки вокруг указанного времени
                    // Высчитать от начального времени для _upd.Time = _manualTimeSel
                    _upd.Time = double.IsNaN(_manualTimeSel) ? double.MinValue : _manualTimeSel;
                    // Определить количество отображаемых строк над текущей
                    if (_upd.CurrentRow >= (int)_upd.VisibleRowCount)
                        _upd.CurrentRow = (int) _upd.VisibleRowCount / 2;
                    _upd.Before = _upd.CurrentRow;
                    _upd.After = _upd.RowCount - _upd.Before;
                    break;
                case TrackMode.SetRowByIndex:
                    // The index is turned into a time by OnUpdateData before loading.
                    _upd.Index = _manualRowSel;
                    // Определить количество отображаемых строк над текущей
                    if (_upd.CurrentRow >= (int)_upd.VisibleRowCount)
                        _upd.CurrentRow = (int)_upd.VisibleRowCount / 2;
                    _upd.Before = _upd.CurrentRow;
                    _upd.After = _upd.RowCount - _upd.Before;
                    break;
                case TrackMode.PreserveTime:
                    // Выделить указанную строку в середине таблицы или найти ближайшую строку в центре таблицы.
                    _upd.Time = _data.GetLineInfo(_upd.CurrentRow).time;
                    // Определить количество отображаемых строк над текущей
                    if (_upd.CurrentRow >= (int)_upd.VisibleRowCount)
                        _upd.CurrentRow = (int)_upd.VisibleRowCount / 2;
                    _upd.Before = _upd.CurrentRow;
                    _upd.After = _upd.RowCount - _upd.Before;
                    break;
                // Example with RowCount 11: the current row 4 asks for row 3's time with Before 3
                // and After 8. If the current row is 0, it uses the time beyond the top edge
                // reported by GetJumpInfo(-1), or row 0's own time, as the new top line.
                case TrackMode.LineUp:
                    if (_upd.CurrentRow != 0)
                    {
                        // Если текущая строка не первая, выделить её в 1/2 от высоты таблицы
                        _upd.Time = _data.GetLineInfo(_upd.CurrentRow - 1).time;
                        // Не известно количество видимых строк. Найти моменты времени для предыдущей строки
                        if (_upd.CurrentRow >= (int)_upd.VisibleRowCount)
                            _upd.CurrentRow = (int)_upd.VisibleRowCount / 2;
                        _upd.Before = _upd.CurrentRow - 1;
                        _upd.After = _upd.RowCount - _upd.Before;
                    }
                    else
                    {
                        // Если текущая строка нулевая выделить строку вверху таблицы.
                        if (!_data.GetJumpInfo(-1, out _upd.Time))
                            _upd.Time = _data.GetLineInfo(0).time;
                        _upd.Before = 0;
                        _upd.After = _upd.RowCount;
                    }
                    break;
                // Example with 10.4 visible rows and 11 cached lines. Current row 4 loads row 5's
                // time at Before 5. Current row 9 loads row 10's time at Before 9, which scrolls
                // by one. Current row 10 loads the jump time below the window, or row 10's time,
                // at the last full row.
                case TrackMode.LineDown:
                    if (_upd.CurrentRow + 1 < Math.Min((int) _upd.VisibleRowCount, _data.CachedLinesCnt))
                    {
                        _upd.Time = _data.GetLineInfo(_upd.CurrentRow + 1).time;
                        // Выделить следующую строку в 1/2 от высоты таблицы
                        _upd.Before = _upd.CurrentRow + 1;
                        _upd.After = _upd.RowCount - _upd.Before;
                    }
                    else if (_upd.CurrentRow + 1 < _data.CachedLinesCnt)
                    {
                        // Выделить следующую строку в 1/2 от высоты таблицы
                        _upd.Time = _data.GetLineInfo(_upd.CurrentRow + 1).time;
                        // Выделить следующую строку в 1/2 от высоты таблицы
                        _upd.Before = _upd.CurrentRow;
                        _upd.After = _upd.RowCount - _upd.Before;
                    }
                    else
                    {
                        // Если у текущей строки нет следующей строки. Найти строку ниже
                        if (!_data.GetJumpInfo(1, out _upd.Time))
                            _upd.Time = _data.GetLineInfo(_upd.CurrentRow).time;
                        _upd.Before = (int) _upd.VisibleRowCount - 1;
                        _upd.After = _upd.RowCount - _upd.Before;
                    }
                    break;
                // Example with RowCount 11 and 10 full rows: After = 1 + 11 - 10 = 2 and Before =
                // 9, so the time beyond the top edge lands in the last full row. Without a jump
                // time, the first cached line is reloaded at the top.
                case TrackMode.PageUp:
                    if (_data.GetJumpInfo(-1, out _upd.Time))
                    {
                        // Переместиться выше на _upd.RowCount строк. Момент времени _upd.RowCount-1 строк выше.
                        _upd.After = 1 + _upd.RowCount - (int)_upd.VisibleRowCount;
                        _upd.Before = _upd.RowCount - _upd.After;
                    }
                    else
                    {
                        // Не переходить на _upd.RowCount строк. Найти строку вверху таблицы.
                        _upd.Time = _data.GetLineInfo(0).time;
                        _upd.Before = 0;
                        _upd.After = _upd.RowCount;
                    }
                    break;
                // The time beyond the bottom edge becomes the new top line. Without one, the last
                // cached line is placed in the last full row with one line after it.
                case TrackMode.PageDown:
                    if (_data.GetJumpInfo(1, out _upd.Time))
                    {
                        // Если удалось переместиться вниз на строку через RowCount-1 строк, обновить таблицу
                        _upd.Before = 0;
                        _upd.After = _upd.RowCount;
                    }
                    else
                    {
                        // Не получилось перейти вниз на это количество строк.
                        _upd.Time = _data.GetLineInfo(_data.CachedLinesCnt - 1).time;
                        _upd.Before = (int) _upd.VisibleRowCount - 1;
                        _upd.After = 1;
                    }
                    break;
                default:
                    // PreserveLastRow is the only mode not listed here, and GetUpdateMode always
                    // converts it, so only a value outside the enum reaches this throw.
                    throw new NotSupportedException("Unsupported TrackMode");
            }
        }
        /// <summary>
        /// Преобразовать _trackMode в метод обновления таблицы
        /// </summary>
        /// <returns></returns>
        private TrackMode GetUpdateMode()
        {
            // Without a current row, row 0 stands in as the reference.
            int cur = _grid.CurrentRow != null ? _grid.CurrentRow.Index : 0;
            // With no data yet, or a selection past the cached lines, the relative modes have
            // nothing to measure from and fall back to the top or the end. SetTopRow, SetLastRow,
            // SetTime and SetRowByIndex have no case here and pass through unchanged.
            if (_data == null || cur >= _data.CachedLinesCnt)
            {
                switch(_trackMode)
                {
                    case TrackMode.PreserveTime:
                    case TrackMode.PageUp:
                    case TrackMode.PageDown:
                    case TrackMode.LineUp:
                    case TrackMode.LineDown:
                        // Если таблица ещё не обновлялась, или при обновлении вышла за пределы допустимых значений, выделить верхнюю строку.
                        return TrackMode.SetTopRow;
                    case TrackMode.PreserveLastRow:
                        // Если нужно только сохранить последнюю строку, установить таблицу на последнюю строку.
                        return TrackMode.SetLastRow;
                }
            }
            else if (_trackMode == TrackMode.PreserveLastRow)
            {
                // У последней строки есть индекс
                if (cur == _data.CachedLinesCnt - 1)
                {
                    // Если последняя строка в таблице, третий столбец - последний элемент выборки
                    TableScreenData.TextLine line = _data.GetLineInfo(_data.CachedLinesCnt - 1);
                    // The selected last row is the final line of the source, so the table keeps
                    // following the end. For example, appended data stays in view after
                    // DataChanged.
                    if (line.curLineWeight + line.lineIndex == _data.RowsCount)
                    {
                        // В таблице сохранится видимость последней строки.
                        return TrackMode.SetLastRow;
                    }
                }
                // Иначе сохранить относительную позицию видимых строк в таблице
                return TrackMode.PreserveTime;
            }
            // Explicit modes and the relative modes with valid data are returned unchanged.
            return _trackMode;
        }

        /// <summary>
        /// Коррекция номера строки, которая отображается вверху таблицы
        /// </summary>
        /// <param name="upd"></param>
        /// <returns></returns>
        private int GetCurrentRowCorrection(UpdateInfo upd)
        {
            // Called by OnUpdateData to keep the selected row's screen position through a page
            // move. PageUp places the anchor at row floor(visible) - 1. Example: visible 10.4 and
            // current row 3 give a correction of 3 - 10 + 1 = -6, so row 9 - 6 = 3 stays selected.
            // PageDown anchors at row 0 and adds CurrentRow. The jump check is repeated, and the
            // correction is 0 when no jump exists.
            if (upd.Mode == TrackMode.PageUp) 
            {
                if (_data.GetJumpInfo(-1, out upd.Time))
                    return upd.CurrentRow - (int)Math.Floor(upd.VisibleRowCount) + 1;
            }
            else if (upd.Mode == TrackMode.PageDown)
            {
                if (_data.GetJumpInfo(1, out upd.Time))
                    return upd.CurrentRow;
            }
            return 0;
        }
        #endregion
        #region Columns
        /// <summary>
        /// Kept in the same order and at the same indexes as _sortKeys; GetColumnSortIndex returns
        /// the slot for both.
        /// </summary>
        private readonly List<ColumnConfig> _columns = new(); // Список колонок с данными
        /// <summary>
        /// Конфигурация для всех колонок таблицы (включая невидимые)
        /// </summary>
        public List<ColumnConfig> Columns => _columns; // Колонки, получаемые после вызова Load

        /// <summary>
        /// Subset of _columns in the same relative order. Grid column i maps to entry i, or i - 1
        /// when the row-number column is shown. GetVisibleSortIndex depends on this order.
        /// </summary>
        private readonly List<ColumnConfig> _visibleColumns = new(); // Список видимых колонок с конфигурацией
        /// <summary>
        /// Список **видимых** в текущий момент времени колонок с данными.
        /// Невидимые колонки доступны через свойство <see cref="Columns"/>
        /// </summary>
        public IList<ColumnConfig> VisibleColumns =>
            _visibleColumns.AsReadOnly(); // Только визуальные колонки (отсортированные для экспорта)

        /// <summary>
        /// Non-null exactly when ShowRowNumbers is true. Its Tag holds no ColumnConfig, so
        /// GetColumnConfig returns null for it.
        /// </summary>
        private DataGridViewColumn _rowNumberColumn = null;
        /// <summary>
        /// Grid column that was created for _timeColumnConfig when that config was shown. Editing,
        /// inserting and the cell menu look up the time cell through it.
        /// </summary>
        private DataGridViewColumn _timeColumn = null;
        /// <summary>
        /// First config passed to AddTimeColumn since the last ClearColumns. The mouse tooltip uses
        /// its format for jump times.
        /// </summary>
        private ColumnConfig _timeColumnConfig;
        /// <summary>
        /// Список колонок, в порядке их объявления в файле
        /// </summary>
        private readonly List<string> _sortKeys = new();

        /// <summary>
        /// Очистить колонки таблицы. Видимые и невидимые. Будет происходить каждый раз, когда обновляется схема данных сигналов.
        /// Новые колонки далее должны добавляться через метод <see cref="TableViewerControl.AddColumn"/>
        /// </summary>
        public void ClearColumns()
        {
            // Can be called from any thread; the work is re-run on the control's thread through
            // Invoke.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(ClearColumns));
                return;
            }
            _sortKeys.Clear();
            _columns.Clear();
            _visibleColumns.Clear();
            _timeColumnConfig = null;
            // The setter disposes the old row-number column on hide and creates a new one on show,
            // so after the clear only a fresh row-number column remains.
            if (ShowRowNumbers)
            {
                ShowRowNumbers = false;
                _grid.Columns.Clear();
                ShowRowNumbers = true;
            }
            else
                _grid.Columns.Clear();
            // The column set changed, so the table reloads from the top. The scroll range is reset
            // until that load reports a new row count.
            SetNeedUpdateData(TrackMode.SetTopRow);
            _vertScrollBar.Minimum = 0;
            _vertScrollBar.Maximum = 0;
            _AlignVertScrollBar();
        }
        

        /// <summary>
        /// Добавить колонку со временем. Время должно добавляться до всех других колонок с data-source.
        /// </summary>
        /// <param name="columnConfig"></param>
        /// <param name="sortKey"></param>
        /// <param name="visible"></param>
        /// <param name="redraw"></param>
        public void AddTimeColumn(ColumnConfig columnConfig, string sortKey, bool visible, bool redraw)
        {
            // Only the first call after ClearColumns records the time config; later calls add
            // ordinary columns.
            if (_timeColumnConfig == null)
            {
                _timeColumnConfig = columnConfig;
            }
            AddColumn(columnConfig, sortKey, visible, redraw);
        }
        /// <summary>
        /// Добавить колонку с данными
        /// </summary>
        /// <param name="columnConfig">Конфигурация, показывающая как именно нужно обработать данные или узнать адрес источника сигнала.</param>
        /// <param name="sortKey">Ключ, по которому нужно сортировать колонки при публикации таблиц и при назначении Undo</param>
        /// <param name="visible">Должа ли эта колонка появиться на экране</param>
        /// <param name="redraw">Перерисовать таблицу</param>
        public void AddColumn(ColumnConfig columnConfig, string sortKey, bool visible, bool redraw)
        {
            // Calls that arrive during or after disposal are ignored. Calls from other threads are
            // re-run on the UI thread.
            if (IsDisposed || Disposing)
                return;
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => AddColumn(columnConfig, sortKey, visible, redraw)));
                return;
            }
          
            // Inserts the key into _sortKeys and returns its slot, so _columns gets the config at
            // the same index.
            int index = GetColumnSortIndex(sortKey);
            _columns.Insert(index, columnConfig);
            if (visible)
            {
                // True only when the stack has both undo and redo entries; it decides whether
                // showing this column is recorded as an undo step.
                bool hasUndoSteps =
                    UndoStack != null && UndoStack.UndoCount != 0 && UndoStack.RedoCount != 0;
                ShowHideColumn(columnConfig, true, hasUndoSteps);
            }
            // Once at least one column exists and there are no rows, one row is added.
            // GetVisibleRowsCount then measures Rows[0] instead of the row template.
            if (_grid.ColumnCount != 0 && _grid.RowCount == 0)
                _grid.Rows.Add(1);

            // Loads only when asked, so callers can add many columns and reload once.
            if (redraw)
                SetNeedUpdateData(TrackMode.PreserveLastRow);
        }
        /// <summary>
        /// Creates a right-aligned text column, named and titled after the config. The config goes
        /// into the column's Tag, which is the only link back from a grid column to its data.
        /// </summary>
        private DataGridViewColumn CreateColumn(ColumnConfig columnConfig)
        {
            DataGridViewColumn column = new()
            { 
                Name = columnConfig.Name,
                HeaderText = columnConfig.Name,
                MinimumWidth = 5,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
                CellTemplate = new DataGridViewTextBoxCell()
            };
            SetColumnConfig(column, columnConfig);
            return column;
        }

        /// <summary>
        /// Binary search with ordinal comparison over the key list, whose index matches _columns.
        /// Returns null when the key is absent. With duplicate keys, List.BinarySearch may return
        /// any one of the matches.
        /// </summary>
        public ColumnConfig FindColumn(string sortKey)
        {
            int index = _sortKeys.BinarySearch(sortKey, StringComparer.Ordinal);
            if (index < 0)
                return null;
            return _columns[index];
        }
        #endregion

        #region Interface methods. Styles in TableViewerControl
        /// <summary>
        /// Passes straight through to the grid. Editing, delete, insert, import and undo also check
        /// it themselves.
        /// </summary>
        public bool ReadOnly
        {
            get => _grid.ReadOnly;
            set => _grid.ReadOnly = value;
        }

        /// <summary>
        /// True while the grid's current cell has an open editor.
        /// </summary>
        public bool IsCurrentCellInEditMode
        {
            get => _grid.IsCurrentCellInEditMode;
        }
        #endregion
        #region Editing
        /// <summary>
        /// Guards the start of an edit. It refuses column indexes outside the grid, read-only mode
        /// and tables that are still loading. A column whose config has no data source, or any
        /// column while no time column exists, is allowed through without further checks.
        /// </summary>
        private void _grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (e.ColumnIndex < 0 || e.ColumnIndex >= _grid.ColumnCount)
            {
                e.Cancel = true;
                return;
            }
            if (ReadOnly || !_dataValid)
            {
                e.Cancel = true;
                return;
            }
            DataGridViewColumn column = _grid.Columns[e.ColumnIndex];
            IDataSourceTable table = GetColumnDataSource(column);
            if (table == null)
                return;
            if (_timeColumn == null)
                return;
            TableScreenData.TextLine line = _data.GetLineInfo(e.RowIndex);
            // A row with no time (a freshly inserted one) accepts only the time cell first; focus
            // moves there and other cells are refused.
            // The cells of a line leave out the row number column.
            if (string.IsNullOrEmpty(line.cells[ShowRowNumbers ? _timeColumn.Index - 1 : _timeColumn.Index].text))
            {
                // Первый шаг - ввод времени. Редактирование остальных данных невозможно, т.к. запрещено создавать сигналы.
                _grid.CurrentCell = _grid[_timeColumn.Index, e.RowIndex];
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Reloads whether or not the value was accepted, so the cell shows the source's value
        /// again rather than the typed text.
        /// </summary>
        private void _grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataChanged(); // Обновление требуется в любом случае
        }
        /// <summary>
        /// Virtual-mode write-back. The typed text is trimmed and parsed by the column's format;
        /// empty text means NaN. A read-only table or a source other than DataSourceTableEditor
        /// only reloads, which reverts the cell. Text that fails to parse keeps the current cell
        /// and reloads. Every change to the source happens inside one undo step.
        /// </summary>
        void _grid_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            if (ReadOnly)
            {
                DataChanged();
                return;
            }
            var dt = GetTableData as DataSourceTableEditor;
            if (dt == null)
            {
                DataChanged();
                return;
            }
            DataGridViewColumn col = _grid.Columns[e.ColumnIndex];
            ColumnConfig config = GetColumnConfig(col);
            if (config == null)
                return;
            string input = "";
            if (e.Value != null)
                input = e.Value.ToString().Trim();
            double value;
            if (input.Length == 0) // Пустая строка -> NaN
                value = double.NaN;
            else if (!config.Format.StringToValue(input, out value))
            {
                // Вернуть прежнюю ячейку и её содержимое
                _grid.CurrentCell = _grid[e.ColumnIndex, e.RowIndex];
                DataChanged();
                return;
            }
            if (UndoStack != null)
                UndoStack.StartStep();
            // The edited line's time identifies the points to change in every column.
            double time = _data.GetLineInfo(e.RowIndex).time;
            if (col == _timeColumn)
            {
                // Clearing the time cell removes the whole line from the visible columns.
                if (double.IsNaN(value)) // Неопределённое время -> удалить строку
                    dt.RemoveLine(time, _visibleColumns);
                else 
                {
                    // Первый вызов. Определить нужно ли перезаписать сигнал.
                    if (!dt.SetPointTime(time, value, _visibleColumns, false))
                    {
                        DialogResult r = MessageBox.Show(this,
                            localiz_PointOverwrite_Text.GetTranslation(),
                            localiz_PointOverwrite_Caption.GetTranslation(), MessageBoxButtons.YesNo);
                        if (r == DialogResult.No)
                        {
                            // Перейти на другое время, чтобы таблица обновилась.
                            SetActiveRowByTime(time);
                            // The step opened above is closed; with no operation in it, it is
                            // dropped.
                            if (UndoStack != null)
                                UndoStack.EndStep();
                            return;
                        }

                        // Выполнить преобразование точек
                        dt.SetPointTime(time, value, _visibleColumns, true);
                    }

                    // Если новое время попадает между пернвым и вторым прыжками - установить новое время в качестве контрольного
                    double prevJumpTime;
                    // The table follows the edited line. Example: rows at 1.0, 2.0 and 3.0.
                    // Editing 2.0 to 2.5 stays between the neighbours, so the table moves to 3.0.
                    // Editing it to 5.0 moves the table to 5.0. At the window edges the jump
                    // times, or MinValue/MaxValue, stand in for the missing neighbour.
                    if (e.RowIndex > 0)
                        prevJumpTime = _data.GetLineInfo(e.RowIndex - 1).time;
                    else if (!_data.GetJumpInfo(-1, out prevJumpTime))
                        prevJumpTime = double.MinValue;
                    double nextJumpTime;
                    if (e.RowIndex + 1 < _data.CachedLinesCnt)
                        nextJumpTime = _data.GetLineInfo(e.RowIndex + 1).time;
                    else if (!_data.GetJumpInfo(1, out nextJumpTime))
                        nextJumpTime = double.MaxValue;

                    if (value > prevJumpTime && value < nextJumpTime)
                        SetActiveRowByTime(nextJumpTime);
                    else
                        SetActiveRowByTime(value);
                }
            }
            else
            {
                // Value columns are addressed by their index among the visible columns, so the
                // row-number column is skipped.
                int c = e.ColumnIndex;
                if (ShowRowNumbers)
                    c--;
                // Empty text (NaN) and infinities remove the point's value. Other values are
                // stored as float.
                if (double.IsNaN(value) || double.IsInfinity(value))
                    dt.RemovePointValue(time, _visibleColumns, c);
                else
                    dt.SetPointValue(time, _visibleColumns, c, (float)value);
            }

            if (UndoStack != null)
                UndoStack.EndStep();
        }
        #endregion
        #region Action methods
        /// <summary>
        /// Clears the whole signal behind a column. Only SignalSimpleSorted sources are edited, and
        /// the column must belong to this grid. With an undo stack, the clear becomes a single
        /// step.
        /// </summary>
        private void ClearSignal(DataGridViewColumn column)
        {
            if (ReadOnly || !_dataValid || column.DataGridView != _grid)
                return;
            SignalSimpleSorted t = GetColumnSignalForEdit(column);
            if (t == null)
                return;
            if (UndoStack == null)
                t.Clear(true, UndoStack);
            else
            {
                UndoStack.StartStep();
                t.Clear(true, UndoStack);
                UndoStack.EndStep();
            }
        }
        /// <summary>
        /// Deletes one grid row through the range method.
        /// </summary>
        public void DeleteRow(int rowInTable)
        {
            DeleteRows(rowInTable, rowInTable);
        }
        /// <summary>
        /// Turns a range of grid rows into the time range of their lines and removes every line
        /// between those times from the visible columns. Example: rows 2 to 4 with times 1.5 and
        /// 3.0 at the ends call RemoveLines(1.5, 3.0). Rows outside the cached lines are ignored.
        /// </summary>
        public void DeleteRows(int minRowInTable, int maxRowInTable)
        {
            if (ReadOnly || !_dataValid)
                return;
            var ds = GetTableData as DataSourceTableEditor;
            if (ds == null)
                return;
            if (minRowInTable < 0 || maxRowInTable >= _data.CachedLinesCnt)
                return;
            double tMin = _data.GetLineInfo(minRowInTable).time;
            double tMax = _data.GetLineInfo(maxRowInTable).time;
            ds.RemoveLines(tMin, tMax, _visibleColumns);
        }

        /// <summary>
        /// Removes one value at the cell's line time. The column position is its index in
        /// _visibleColumns, found through the config in the column's Tag.
        /// </summary>
        public void DeleteValue(DataGridViewCell cell)
        {
            if (ReadOnly || !_dataValid) 
                return;
            var ds = GetTableData as DataSourceTableEditor;
            if (ds == null)
                return;
            if (cell.RowIndex < 0 || cell.RowIndex >= _data.CachedLinesCnt)
                return;
            double t = _data.GetLineInfo(cell.RowIndex).time;
            int x = _visibleColumns.IndexOf(GetColumnConfig(cell.OwningColumn));
            ds.RemovePointValue(t, _visibleColumns, x);
        }
        /// <summary>
        /// Вставить в таблицу новую строку в качестве указанной
        /// </summary>
        /// <param name="rowIndex"></param>
        public void InsertRow(int rowIndex)
        {
            // Inserts an empty line into the cached screen data only; nothing reaches the source
            // until the user types a time. Edit mode on the time cell then routes the value
            // through CellValuePushed and SetPointTime.
            if (ReadOnly || !_dataValid)
                return;
            lock (this)
            {
                // While a load is pending or a result is waiting, the cached lines are about to be
                // replaced. The grid is only repainted so the result gets applied, and the insert
                // has to be repeated.
                if ((_upd.Data != null) || _dataChanged)
                {
                    _grid.Invalidate();
                    return;
                }
                if (_timeColumn == null)
                    return;
                if (_data.InsertEmptyLine(rowIndex, _visibleColumns))
                {
                    // Example: 10.4 visible rows allow 11 lines. When the insert makes 12 cached
                    // lines, the bottom one is dropped and the grid's row count stays the same.
                    int visibleRowCount = (int)Math.Ceiling(GetVisibleRowsCount());
                    // Если в памяти больше строк, чем требуется, удалить лишнюю строку.
                    if (_data.CachedLinesCnt > visibleRowCount)
                    {
                        // При необходимости удалить последнюю строку
                        _data.RemoveLastRow(_visibleColumns);
                    }
                    else
                    {
                        // Строка вставлена, надо обновить размер таблицы.
                        _grid.RowCount = _data.CachedLinesCnt;
                    }
                }
                _grid.Invalidate();
                // The current cell moves to the time cell of the new line, which is the only cell
                // _grid_CellBeginEdit lets the user edit on a line without time.
                _grid.CurrentCell = _grid[_timeColumn.Index, rowIndex];
                // Сделать вставленную строку выделенной.
            }
            // Ввести время.
            // Ввод значений - это ответственность пользователя. Он может потом "вставить" значение времени
            // равное времени соседней строки.
            _grid.BeginEdit(true);
        }
        #endregion

        #region Navigation and SelfReference (SetActiveRow)
        /// <summary>
        /// Требуемый момент времени
        /// </summary>
        private double _manualTimeSel = double.NaN;
        /// <summary>
        /// Требуемый индекс строки
        /// </summary>
        private long _manualRowSel = 0;

        /// <summary>
        /// Position that can be read with GetSelection and restored with SetSelection. Time takes
        /// priority over Row. Column is a grid column index. Everything at its default means no
        /// position was recorded.
        /// </summary>
        public class Selection
        {
            public double Time = double.NaN;
            public long Row = -1;
            public int Column = -1;
            public bool IsInitialized => !double.IsNaN(Time) || Row != -1 || Column != -1;
        }

        /// <summary>
        /// Задать момент времени, к котором будет находиться таблица.
        /// Используется также в обратной связи с графиком.
        /// </summary>
        /// <param name="time"></param>
        public void SetActiveRowByTime(double time)
        {
            // Loads around the given time. A NaN becomes double.MinValue when the request is
            // built, which shows the first lines.
            _manualTimeSel = time;
            SetNeedUpdateData(TrackMode.SetTime);
        }

        /// <summary>
        /// Выделить указанную строку таблицы
        /// </summary>
        /// <param name="rowIndex"></param>
        private void SetActiveRow(long rowIndex)
        {
            // Absolute row index; the background step turns it into a time.
            _manualRowSel = rowIndex;
            SetNeedUpdateData(TrackMode.SetRowByIndex);
        }

        /// <summary>
        /// Назначить Selection, с которой будет объединена будущая выделенная строка.
        /// </summary>
        /// <param name="selection"></param>
        public void SetSelection(Selection selection)
        {
            // The column is applied at once on the current row. The row is restored through a
            // reload, by time when Time is set and by index otherwise.
            if (!selection.IsInitialized)
                return;
            if (selection.Column >= 0 && selection.Column < _grid.ColumnCount)
                _grid.CurrentCell = _grid[selection.Column, GetCurrentRow()];
            if (!double.IsNaN(selection.Time))
            {
                SetActiveRowByTime(selection.Time);
            }
            else if (selection.Row >= 0)
            {
                SetActiveRow(selection.Row);
            }
        }

        /// <summary>
        /// Вернуть Selection. Можно использовать вместе с функцией SetSelection
        /// </summary>
        /// <returns></returns>
        public Selection GetSelection()
        {
            // Returns where the table is, or where it is about to be. With current valid data this
            // is the current row's time, or MinValue when no cached line is selected. While a
            // reload is pending, it predicts the target the same way GetUpdateMode and
            // InitUpdateInfo do, using infinities for the start and end. A Selection taken during
            // a pending move therefore points at the destination.
            Selection sel = new();
            if (_grid.CurrentCell != null)
                sel.Column = _grid.CurrentCell.ColumnIndex;
            int cur = GetCurrentRow();
            // Data is current, so the selected line's own time is exact.
            if (!_dataChanged && _dataValid)
            {
                if (cur >= 0 && cur < _data.CachedLinesCnt)
                    sel.Time = _data.GetLineInfo(cur).time;
                else
                    sel.Time = double.MinValue;
                return sel;
            }
            

            // Same fallback as GetUpdateMode: with nothing to measure from, relative moves count
            // as the top and tail-following counts as the end.
            if (_data == null || cur >= _data.CachedLinesCnt)
            {
                switch (_trackMode)
                {
                    case TrackMode.PreserveTime:
                    case TrackMode.PageUp:
                    case TrackMode.PageDown:
                    case TrackMode.LineUp:
                    case TrackMode.LineDown:
                        // Если таблица ещё не обновлялась, или при обновлении вышла за пределы допустимых значений, выделить верхнюю строку.
                        sel.Time = double.NegativeInfinity;
                        break;
                    case TrackMode.PreserveLastRow:
                        // Если нужно только сохранить последнюю строку, установить таблицу на последнюю строку.
                        sel.Time = double.PositiveInfinity;
                        break;
                }

                return sel;
            }

            // The selection follows the end only when the last cached line is selected and it is
            // the final line of the source.
            if (_trackMode == TrackMode.PreserveLastRow)
            {
                // У последней строки есть индекс
                if (cur == _data.CachedLinesCnt - 1)
                {
                    // Если последняя строка в таблице, третий столбец - последний элемент выборки
                    TableScreenData.TextLine line = _data.GetLineInfo(_data.CachedLinesCnt - 1);
                    if (line.lineIndex + line.curLineWeight == _data.RowsCount)
                    {
                        sel.Time = double.PositiveInfinity;
                        return sel;
                    }
                }

                sel.Time = _data.GetLineInfo(cur).time;
                return sel;
            }

            // The remaining cases copy the anchor times that InitUpdateInfo would choose for each
            // mode.
            switch (_trackMode)
            {
                case TrackMode.SetTopRow:
                    sel.Time = double.NegativeInfinity;
                    break;
                case TrackMode.SetLastRow:
                    sel.Time = double.PositiveInfinity;
                    break;
                case TrackMode.SetTime:
                    sel.Time = double.IsNaN(_manualTimeSel) ? double.MinValue : _manualTimeSel;
                    break;
                case TrackMode.SetRowByIndex:
                    sel.Row = _manualRowSel;
                    break;
                case TrackMode.PreserveTime:
                    // Выделить указанную строку в середине таблицы или найти ближайшую строку в центре таблицы.
                    sel.Time = _data.GetLineInfo(cur).time;
                    break;
                case TrackMode.LineUp:
                    if (cur != 0)
                    {
                        // Если текущая строка не первая, выделить её в 1/2 от высоты таблицы
                        sel.Time = _data.GetLineInfo(cur - 1).time;
                        // Не известно количество видимых строк. Найти моменты времени для предыдущей строки
                    }
                    else
                    {
                        // Если текущая строка нулевая выделить строку вверху таблицы.
                        if (!_data.GetJumpInfo(-1, out sel.Time))
                            sel.Time = _data.GetLineInfo(0).time;
                    }

                    break;
                case TrackMode.LineDown:
                    // Unlike InitUpdateInfo, both in-window branches here give the next line's
                    // time; the difference between them there affects only Before and After.
                    int visibleLineCount = (int)Math.Floor(GetVisibleRowsCount());
                    if (cur + 1 < Math.Min(visibleLineCount, _data.CachedLinesCnt))
                    {
                        // Выделить следующую строку в 1/2 от высоты таблицы
                        sel.Time = _data.GetLineInfo(cur + 1).time;
                    }
                    else if (cur + 1 < _data.CachedLinesCnt)
                    {
                        // Выделить следующую строку в 1/2 от высоты таблицы
                        sel.Time = _data.GetLineInfo(cur + 1).time;
                    }
                    else
                    {
                        // Если у текущей строки нет следующей строки. Найти строку ниже
                        if (!_data.GetJumpInfo(1, out sel.Time))
                            sel.Time = _data.GetLineInfo(cur).time;
                    }

                    break;
                case TrackMode.PageUp:
                    if (_data.GetJumpInfo(-1, out sel.Time))
                    {
                        // Переместиться выше на _upd.RowCount строк. Момент времени _upd.RowCount-1 строк выше.
                    }
                    else
                    {
                        // Не переходить на _upd.RowCount строк. Найти строку вверху таблицы.
                        sel.Time = _data.GetLineInfo(0).time;
                    }

                    break;
                case TrackMode.PageDown:
                    if (_data.GetJumpInfo(1, out sel.Time))
                    {
                        // Если удалось переместиться вниз на строку через RowCount-1 строк, обновить таблицу
                    }
                    else
                    {
                        // Не получилось перейти вниз на это количество строк.
                        sel.Time = _data.GetLineInfo(_data.CachedLinesCnt - 1).time;
                    }

                    break;
                default:
                    // Every enum value is listed above, so this is reached only by a value outside
                    // the enum.
                    sel.Time = double.MinValue;
                    break;
            }

            return sel;
        }
        #endregion
        #region Vertical Bar
        /// <summary>
        /// The grid draws only a horizontal bar. It is shown when the row header plus all column
        /// widths exceed the client width. Example: 30 + 200 + 300 = 530 against 490 gives true.
        /// </summary>
        private bool _IsHScrollBarVisible()
        {
            int w = _grid.RowHeadersWidth;
            for (int i = 0; i < _grid.ColumnCount; i++) w += _grid.Columns[i].Width;
            return _grid.ClientSize.Width < w;
        }
        /// <summary>
        /// The vertical bar is a separate control beside the grid. When the grid shows a horizontal
        /// bar, the vertical bar is shortened by its own width, which is used as that bar's height,
        /// so the two do not overlap.
        /// </summary>
        private void _AlignVertScrollBar()
        {
            _vertScrollBar.Height = _grid.Height - (_IsHScrollBarVisible() ? _vertScrollBar.Width : 0);
        }
        /// <summary>
        /// Maps the current line's absolute index onto the bar, from 0 to RowsCount - 1. Values
        /// beyond int range are scaled down. Example: a length of 4,000,000,000 with the current
        /// line at 2,000,000,000 gives about 1,073,741,823, the midpoint of int.MaxValue.
        /// LargeChange is 1 in the designer, so Maximum itself can be reached.
        /// </summary>
        private void _SetupVertScrollBar()
        {
            long cur = 0;
            long len = 0;
            if (_data != null && _data.CachedLinesCnt > 0)
            {
                // Определить индекс текущей строки
                int row = 0;
                if (_grid.CurrentCell != null)
                    row = Math.Min(_grid.CurrentCell.RowIndex, _data.CachedLinesCnt - 1);
                cur = _data.GetLineInfo(row).lineIndex;
                len = Math.Max(0, _data.RowsCount - 1);
                // Вывести их в прокрутку
            }

            // No data or a single line disables the bar and resets it to zero.
            if (len <= 0)
            {
                if (_vertScrollBar.Enabled)
                {
                    _vertScrollBar.Enabled = false;
                }

                _vertScrollBar.Maximum = 0;
                _vertScrollBar.Value = 0;
            }
            else
            {
                if (!_vertScrollBar.Enabled)
                {
                    _vertScrollBar.Enabled = true;
                }

                if (len >= int.MaxValue)
                {
                    // Масштабирование локации 
                    cur = (long) ((cur * (double) int.MaxValue) / len);
                    len = int.MaxValue;
                }

                // Maximum is set before Value so the new value is checked against the new range.
                _vertScrollBar.Maximum = (int) len;
                _vertScrollBar.Value = (int) cur;
            }
        }

        /// <summary>
        /// Сдвинуть выделенную строку
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _ScrollVertScrollBar(object sender, ScrollEventArgs e)
        {
            // The bar never scrolls the grid itself. Arrow and page clicks become line and page
            // requests, and Home and End positions become top and end. A thumb drag requests the
            // absolute row under the thumb through SetRowByIndex.
            switch (e.Type)
            {
                case ScrollEventType.LargeDecrement:
                    SetNeedUpdateData(TrackMode.PageUp);
                    return;
                case ScrollEventType.LargeIncrement:
                    SetNeedUpdateData(TrackMode.PageDown);
                    return;
                case ScrollEventType.SmallIncrement:
                    SetNeedUpdateData(TrackMode.LineDown);
                    return;
                case ScrollEventType.SmallDecrement:
                    SetNeedUpdateData(TrackMode.LineUp);
                    return;
                case ScrollEventType.ThumbPosition:
                case ScrollEventType.ThumbTrack:
                    long cur;
                    long len = 0;

                    if (_data != null && _data.CachedLinesCnt > 0)
                    {
                        cur = _data.GetLineInfo(0).lineIndex;
                        TableScreenData.TextLine last = _data.GetLineInfo(_data.CachedLinesCnt - 1);
                        // The range of possible top lines is the total row count minus the span of
                        // the lines on screen. Example: 1000 rows with a window covering 11 give
                        // 989. If the result is not positive, the drag is ignored.
                        len = _data.RowsCount - (last.lineIndex + last.curLineWeight - cur);
                    }
                    if (len > 0)
                    {
                        // The bar's value is treated as an absolute row index. It is scaled back
                        // up when the range exceeds int.MaxValue.
                        cur = e.NewValue;
                        if (len >= int.MaxValue)
                            cur = (long) ((cur * (double) len) / int.MaxValue);
                        _manualRowSel = cur;
                        SetNeedUpdateData(TrackMode.SetRowByIndex);
                    }
                    return;
                case ScrollEventType.First:
                    SetNeedUpdateData(TrackMode.SetTopRow);
                    return;
                case ScrollEventType.Last:
                    SetNeedUpdateData(TrackMode.SetLastRow);
                    return;
            }
        }
        #endregion
        #region InternalEvents

        /// <summary>
        /// Every grid paint is the point where requests are loaded and finished results applied.
        /// </summary>
        private void OnGridBeforePaint(object sender, EventArgs e)
        {
            // A paint inside the grid's own column insert or removal (under Mono, showing or hiding
            // a scroll bar paints at once) waits until the grid's columns match _visibleColumns:
            // new rows then would take the row from under the grid's current cell move.
            if (_grid.ColumnCount == _visibleColumns.Count + (ShowRowNumbers ? 1 : 0))
                UpdateData();
        }

        #region Grid

        /// <summary>
        /// Найти количество строк, видимых в таблице, учитывая видимость 
        /// </summary>
        /// <returns></returns>
        private float GetVisibleRowsCount()
        {
            // Rows that fit under the column headers and above any horizontal bar. Example: height
            // 523, no horizontal bar, headers 23 and rows 22 give 500 / 22 ≈ 22.7. The result is
            // never below 1, so every request asks for at least one line.
            double rowHeight = _grid.RowCount == 0 ? _grid.RowTemplate.Height : _grid.Rows[0].Height;
            float visibleRowCnt =  (float)((_grid.Height - (_IsHScrollBarVisible() ? _vertScrollBar.Width : 0) - _grid.ColumnHeadersHeight) / rowHeight);
            return visibleRowCnt <= 1 ? 1 : visibleRowCnt;
        }
       
        /// <summary>
        /// Clamps the row into the grid, keeps the current column, and pins the first displayed row
        /// to 0. Vertical movement happens by reloading the window of lines, not by scrolling the
        /// grid.
        /// </summary>
        private void SetCurrentRow(int rowIndex) 
        {
            if (_grid.RowCount == 0)
                return;
            int row = Math.Min(Math.Max(rowIndex, 0),_grid.RowCount - 1);
            int col = _grid.CurrentCell != null ? _grid.CurrentCell.ColumnIndex : 0;
            _grid.CurrentCell = _grid[col, row];
            _grid.FirstDisplayedScrollingRowIndex = 0;
        }
        /// <summary>
        /// Получить индекс активной строки или выделенной строки
        /// </summary>
        /// <returns></returns>
        private int GetCurrentRow() 
        {
            // Returns 0 when no cell is current, matching GetUpdateMode.
            if (_grid.CurrentCell != null)
                return _grid.CurrentCell.RowIndex;
            return 0;
        }
        #endregion
        /// <summary>
        /// Height of the visible band of column 0, used to place the lower jump arrows and to
        /// notice height changes after a column width change. -1 means not measured.
        /// </summary>
        private int _prevTableHeight = -1;
        /// <summary>
        /// Last tooltip text set. MouseMove calls SetToolTip only when the text changes.
        /// </summary>
        private string _toolTipText = "";

        /// <summary>
        /// Virtual-mode read. With row numbers shown, column 0 displays the line's absolute index
        /// plus one, and the other columns shift left by one into the screen data. A non-empty
        /// overrideText of the cell's style replaces the value. The three built-in styles start
        /// with empty text, so they change nothing.
        /// </summary>
        private void _grid_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (_data == null) 
                return;
            TableScreenData.CellStyle cellStyle = TableScreenData.CellStyle.Default;
            if (!ShowRowNumbers)
                e.Value = _data.GetCellText(e.ColumnIndex, e.RowIndex, out cellStyle);
            else if (e.ColumnIndex == 0)
                e.Value = (_data.GetLineInfo(e.RowIndex).lineIndex + 1).ToString("0");
            else
                e.Value = _data.GetCellText(e.ColumnIndex - 1, e.RowIndex, out cellStyle);
            string styleText = DefaultStyles[(int)cellStyle].overrideText;
            if (!string.IsNullOrEmpty(styleText))
                e.Value = styleText;
        }

        /// <summary>
        /// Same column mapping as CellValueNeeded. The row-number column has no tooltip, and only a
        /// non-empty overrideTooltip is shown.
        /// </summary>
        private void _grid_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (_data == null)
                return;
            TableScreenData.CellStyle cellStyle;
            if (!ShowRowNumbers)
                _data.GetCellText(e.ColumnIndex, e.RowIndex, out cellStyle);
            else if (e.ColumnIndex == 0)
                return;
            else
                _data.GetCellText(e.ColumnIndex - 1, e.RowIndex, out cellStyle);
            string tooltip = DefaultStyles[(int)cellStyle].overrideTooltip;
            if (!string.IsNullOrEmpty(tooltip))
                e.ToolTipText = tooltip;
        }
        
       
        /// <summary>
        /// Marks the key handled up front; the default case clears that, so unlisted keys keep the
        /// grid's own handling. Up and Down move inside the screen and request a one-line reload at
        /// its edges. Ctrl+Up/Down find the previous or next non-empty value in the current column,
        /// within the cached lines first and then through the screen data's jump info.
        /// </summary>
        private void _grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (_grid.CurrentRow == null)
                return;
            e.Handled = true;
            switch (e.KeyCode)
            {
                case Keys.PageUp: 
                    SetNeedUpdateData(TrackMode.PageUp);
                    return;
                case Keys.PageDown:
                    SetNeedUpdateData(TrackMode.PageDown);
                    return;
                case Keys.Home:
                    SetNeedUpdateData(TrackMode.SetTopRow);
                    return;
                case Keys.End:
                    SetNeedUpdateData(TrackMode.SetLastRow);
                    return;
                case Keys.Up: 
                    if (e.Modifiers == Keys.Control)
                    {
                        if (_grid.CurrentCell != null)
                        {
                            ColumnConfig c = GetColumnConfig(_grid.CurrentCell.OwningColumn);
                            // Only columns whose config supports jump info take part in Ctrl+arrow
                            // moves.
                            if (c is { SupportJumpInfo: true })
                            {
                                int row = _grid.CurrentCell.RowIndex;
                                int cc = _grid.CurrentCell.ColumnIndex;
                                if (ShowRowNumbers)
                                    cc--;
                                row--;
                                for (; row >= 0; row--)
                                    if (!double.IsNaN(_data.GetLineInfo(row).cells[cc].value))
                                        break;
                                if (row >= 0)
                                {
                                    SetCurrentRow(row);
                                    return;
                                }

                                // Writes the jump time straight into _manualTimeSel; when there is
                                // no jump, nothing happens and the key stays handled.
                                if (_data.GetJumpInfo(cc, -1, out _manualTimeSel, out _))
                                {
                                    SetNeedUpdateData(TrackMode.SetTime);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_grid.CurrentRow.Index > 0)
                        {
                            SetCurrentRow(_grid.CurrentRow.Index - 1);
                        }
                        else
                        {
                            SetNeedUpdateData(TrackMode.LineUp);
                        }
                        return;
                    }
                    break;
                case Keys.Down:
                    if (e.Modifiers == Keys.Control)
                    {
                        if (_grid.CurrentCell != null)
                        {
                            ColumnConfig c = GetColumnConfig(_grid.CurrentCell.OwningColumn);
                            if (c is { SupportJumpInfo: true })
                            {
                                int row = _grid.CurrentCell.RowIndex;
                                int cc = _grid.CurrentCell.ColumnIndex;
                                if (ShowRowNumbers)
                                    cc--;
                                row++;
                                for (; row < _data.CachedLinesCnt; row++)
                                    if (!double.IsNaN(_data.GetLineInfo(row).cells[cc].value))
                                        break;
                                if (row < _data.CachedLinesCnt)
                                {
                                    // То переходим
                                    SetCurrentRow(row);
                                    return;
                                }

                                if (_data.GetJumpInfo(cc, 1, out _manualTimeSel, out _))
                                {
                                    SetNeedUpdateData(TrackMode.SetTime);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Moves inside the screen only while the next row is both fully visible
                        // and present. Example: 10.4 visible rows, so rows 0 to 9 count. From row
                        // 8 the selection moves to 9; from row 9 a LineDown reload is requested.
                        if (_grid.CurrentRow.Index < Math.Floor(GetVisibleRowsCount())-1 && _grid.CurrentRow.Index < _grid.RowCount-1)
                        {
                            SetCurrentRow(_grid.CurrentRow.Index + 1);
                        }
                        else
                        {
                            SetNeedUpdateData(TrackMode.LineDown);
                        }
                        return;
                    }
                    break;
                // Selected rows delete every line between the top and bottom selected row.
                // Otherwise, a cell in a column without a data source deletes the whole row, and
                // any other cell deletes only its value.
                case Keys.Delete:
                    if (!ReadOnly)
                    {
                        if (_grid.SelectedRows.Count > 0)
                        {
                            int rMin = int.MaxValue;
                            int rMax = int.MinValue;
                            foreach (DataGridViewRow row in _grid.SelectedRows)
                            {
                                rMin = Math.Min(rMin, row.Index);
                                rMax = Math.Max(rMax, row.Index);
                            }

                            DeleteRows(rMin, rMax);
                        }
                        else if (_grid.CurrentCell != null)
                        {
                            DataGridViewColumn c = _grid.CurrentCell.OwningColumn;
                            IDataSourceTable t = GetColumnDataSource(c);
                            if (t == null)
                                DeleteRow(_grid.CurrentCell.RowIndex);
                            else
                                DeleteValue(_grid.CurrentCell);
                        }
                    }
                    
                    return;
                // Inserts at the topmost selected row, or at the current row when no row is
                // selected.
                case Keys.Insert: // Вставить строку
                    if (!ReadOnly && _grid.CurrentCell != null)
                    {
                        int r = _grid.CurrentCell.RowIndex;
                        if (_grid.SelectedRows.Count > 0)
                        {
                            foreach (DataGridViewRow row in _grid.SelectedRows)
                                r = Math.Min(r, row.Index);
                        }
                        InsertRow(r);
                    }
                    return;
                // Ctrl+Z undoes and Ctrl+Shift+Z redoes, only when the table is editable and an
                // undo stack is set.
                case Keys.Z: // Ctrl-Z
                    if ((e.Modifiers & Keys.Control) != 0 && !ReadOnly && UndoStack != null)
                    {
                        if ((e.Modifiers & Keys.Shift) == 0)
                            UndoStack.Undo();
                        else
                            UndoStack.Redo();
                    }
                    return;
                // Lets the grid handle the key itself.
                default: 
                    e.Handled = false;
                    break;
            }
        }
       
        /// <summary>
        /// A right click on a header or empty area opens the column-visibility menu. On a cell of
        /// an editable, loaded table it opens the cell menu. A left click inside a column's upper
        /// or lower jump arrows loads around the jump time, which GetJumpInfo writes into
        /// _manualTimeSel.
        /// </summary>
        private void _grid_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.ColumnHeader || hit.Type == DataGridViewHitTestType.None)
                {
                    ShowHeaderMenu(e);
                    return;
                }
                if (hit.Type == DataGridViewHitTestType.Cell && !ReadOnly && _dataValid)
                {
                    ShowCellMenu(e);
                    return;
                }
            }
            else if (e.Button == MouseButtons.Left)
            {
                DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.Cell)
                {
                    GetJumpInfoRect(hit.ColumnIndex, out var upJumpRegion, out var downJumpRegion);
                    ColumnConfig c = GetColumnConfig(_grid.Columns[hit.ColumnIndex]);
                    if (c is { SupportJumpInfo: true })
                    {
                        int c2 = ShowRowNumbers ? hit.ColumnIndex - 1 : hit.ColumnIndex;
                        double ja;
                        if ((upJumpRegion.Contains(e.Location) && _data.GetJumpInfo(c2, -1, out _manualTimeSel, out ja)) ||
                            (downJumpRegion.Contains(e.Location) && _data.GetJumpInfo(c2, 1, out _manualTimeSel, out ja)))
                        {
                            SetNeedUpdateData(TrackMode.SetTime);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One line per wheel event in the direction of Delta, whatever its size.
        /// </summary>
        private void _grid_MouseWheel(object sender, MouseEventArgs e)
        {
            SetNeedUpdateData(e.Delta > 0 ? TrackMode.LineUp : TrackMode.LineDown);
        }
        /// <summary>
        /// While the pointer is over a jump arrow, the tooltip shows the jump target's time,
        /// formatted by the time column, and its value, formatted by the hovered column. The hover
        /// regions are 2 pixels larger on every side than the click regions. Anywhere else the text
        /// becomes empty, which clears the tooltip.
        /// </summary>
        private void _grid_MouseMove(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = _grid.HitTest(e.Location.X, e.Location.Y);
            StringBuilder sb = new StringBuilder();
            if (hit.Type == DataGridViewHitTestType.Cell && _data != null)
            {
                ColumnConfig c = GetColumnConfig(_grid.Columns[hit.ColumnIndex]);
                if (c is { SupportJumpInfo: true })
                {
                    GetJumpInfoRect(hit.ColumnIndex, out var upJumpRegion, out var downJumpRegion);
                    upJumpRegion.Inflate(2, 2); 
                    downJumpRegion.Inflate(2, 2);

                    int c2 = ShowRowNumbers ? hit.ColumnIndex - 1 : hit.ColumnIndex;
                    double ta, va;
                    if ((upJumpRegion.Contains(e.Location) && _data.GetJumpInfo(c2, -1, out ta, out va)) ||
                        (downJumpRegion.Contains(e.Location) && _data.GetJumpInfo(c2, 1, out ta, out va)))
                    {
                        if (_timeColumnConfig != null)
                        {
                            sb.Append(_timeColumnConfig.ShortName).Append(": ");
                            sb.Append(_timeColumnConfig.Format.ValueToString(ta));
                            sb.AppendLine();
                        }
                        sb.Append(c.ShortName).Append(": ");
                        sb.Append(c.Format.ValueToString(va));
                    }
                }
            }
            string newtt = sb.ToString();
            if (_toolTipText != newtt) {
                _toolTipText = newtt;
                _toolTip.SetToolTip(_grid, newtt);
            }
        }
        /// <summary>
        /// The scroll bar follows the selected line's absolute index.
        /// </summary>
        private void _grid_SelectionChanged(object sender, EventArgs e)
        {
            _SetupVertScrollBar();
        }

        /// <summary>
        /// With auto-sized headers, a width change can wrap header text and change the height left
        /// for rows. Only a changed band height triggers a reload keeping the last row. The new
        /// height is stored only while columns exist.
        /// </summary>
        private void _grid_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            int lineHeight = _grid.GetColumnDisplayRectangle(0, true).Height;
            if (_prevTableHeight != lineHeight)
            {
                SetNeedUpdateData(TrackMode.PreserveLastRow);
                if (_grid.ColumnCount != 0)
                    _prevTableHeight = lineHeight;
            }
            _AlignVertScrollBar();
        }
        /// <summary>
        /// Row header width counts toward the horizontal-bar test, so the vertical bar is
        /// realigned.
        /// </summary>
        private void _grid_RowHeadersWidthChanged(object sender, EventArgs e)
        {
            _AlignVertScrollBar();
        }
        /// <summary>
        /// Any resize may change how many rows fit, so the window reloads keeping its last row. An
        /// empty band stores -1 so it is measured again later.
        /// </summary>
        private void _grid_Resize(object sender, EventArgs e)
        {
            SetNeedUpdateData(TrackMode.PreserveLastRow);
            if (_grid.ColumnCount != 0)
            {
                _prevTableHeight = _grid.GetColumnDisplayRectangle(0, true).Height;
                if (_prevTableHeight <= 0)
                    _prevTableHeight = -1;
            }
        }

        /// <summary>
        /// Computes the click and paint areas for a column's jump arrows. The upper one starts 2
        /// pixels into the first row and is one sixth of the row's height. The lower one sits just
        /// above the bottom of the band. Example: a 22-pixel row at y = 23 gives the upper area y =
        /// 25, height 3; a 500-pixel band gives the lower area y = 495.
        /// </summary>
        private void GetJumpInfoRect(int columnIndex, out Rectangle upJumpRegion, out Rectangle downJumpRegion)
        {
            if (_grid.Rows.Count == 0)
            {
                upJumpRegion = Rectangle.Empty;
                downJumpRegion = Rectangle.Empty;
                return;
            }
            upJumpRegion = _grid.GetCellDisplayRectangle(columnIndex, 0, false);
            downJumpRegion = upJumpRegion;
            upJumpRegion.Y += 2;
            int cellHeight = upJumpRegion.Height / 6;
            upJumpRegion.Height = cellHeight;
            int tableHeight = _prevTableHeight;
            // Measures the band lazily when nothing is stored. With no columns, the grid height
            // stands in.
            if (_prevTableHeight == -1)
            {
                if (_grid.ColumnCount == 0)
                    tableHeight = _grid.Height;
                else
                {
                    tableHeight = _prevTableHeight = _grid.GetColumnDisplayRectangle(0, true).Height;
                    if (_prevTableHeight <= 0)
                        _prevTableHeight = -1;
                }
            }

            downJumpRegion.Y = Math.Min(tableHeight, Height) - 2 - cellHeight;
            // Если таблица имеет нужный размер, кнопки пролистывания снизу соответствуют размеру строки таблицы,
            // В ином случае смещаются к верхней строке таблицы 
            downJumpRegion.Height = cellHeight;
        }
        /// <summary>
        /// Runs after the grid has drawn its cells. For each jump-capable column, three triangles
        /// point up where an earlier value exists beyond the window and down where a later one
        /// exists. When the table is loading, or the last load failed, a centered message box is
        /// drawn on top.
        /// </summary>
        private void _grid_Paint(object sender, PaintEventArgs e)
        {
            if (_data != null)
            {
                Pen linePen = PenCache.Global.Get(_colorPen);
                Brush delimiterBrush = BrushCache.Global.Get(_colorBrushHallow);
                for (int c = 0; c < _grid.ColumnCount; c++)
                {
                    ColumnConfig conf = GetColumnConfig(_grid.Columns[c]);
                    if (conf is {SupportJumpInfo: true})
                    {
                        int ec = ShowRowNumbers ? c - 1 : c;
                        GetJumpInfoRect(c, out var upJumpRegion, out var downJumpRegion);
                        if (upJumpRegion.Width > 0 && _data.GetJumpInfo(ec, -1, out _, out _))
                        {
                            // Triangles are four times as wide as the area is tall, with equal
                            // gaps. Example: width 100 and height 3 give triangles 12 wide with
                            // gaps of (100 - 36) / 4 = 16, starting at offsets 16, 44 and 72.
                            int delW = upJumpRegion.Height * 4;
                            int dist = (upJumpRegion.Width - 3 * delW) / 4;
                            for (int i = 0; i < 3; i++)
                            {
                                int x = upJumpRegion.Left + dist * (i + 1) + delW * i;
                                var pts = new[]
                                {
                                    new Point(delW / 2 + x, upJumpRegion.Top),
                                    new Point(x, upJumpRegion.Bottom),
                                    new Point(x + delW, upJumpRegion.Bottom),
                                    new Point()
                                };
                                // Repeats the first point to close the outline.
                                pts[3] = pts[0];
                                e.Graphics.FillPolygon(delimiterBrush, pts);
                                e.Graphics.DrawPolygon(linePen, pts);
                            }
                        }

                        if (downJumpRegion.Width > 0 && _data.GetJumpInfo(ec, 1, out _, out _))
                        {
                            int delW = downJumpRegion.Height * 4;
                            int dist = (downJumpRegion.Width - 3 * delW) / 4;
                            for (int i = 0; i < 3; i++)
                            {
                                int x = downJumpRegion.Left + dist * (i + 1) + delW * i;
                                var pts = new[]
                                {
                                    new Point(delW / 2 + x, downJumpRegion.Bottom),
                                    new Point(x, downJumpRegion.Top),
                                    new Point(x + delW, downJumpRegion.Top),
                                    new Point()
                                };
                                pts[3] = pts[0];
                                e.Graphics.FillPolygon(delimiterBrush, pts);
                                e.Graphics.DrawPolygon(linePen, pts);
                            }
                        }
                    }
                }
            }
            // Нарисовать информацию о загрузке данных в таблице
            if (!_dataValid)
            {
                // Нарисовать информацию загрузка файла
                string txt = GraphControlLocalization.localiz_LoadingData.GetTranslation();
                // The text is measured with the grid's font and centered in the client area, and
                // the box grows by 2 pixels on each side.
                SizeF dataSize = e.Graphics.MeasureString(txt, _grid.DefaultCellStyle.Font);
                RectangleF dataPos = new RectangleF(
                    _grid.ClientRectangle.Left + (_grid.ClientRectangle.Width - dataSize.Width) / 2,
                    _grid.ClientRectangle.Top + (_grid.ClientRectangle.Height - dataSize.Height) / 2,
                    dataSize.Width, dataSize.Height);
                dataPos.Inflate(2, 2);
                Brush bgBrush = BrushCache.Global.Get(_colorBrush);
                using (Brush fBrush = new SolidBrush(_grid.DefaultCellStyle.ForeColor))
                {
                    using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        e.Graphics.FillRectangle(bgBrush,
                            dataPos);
                        e.Graphics.DrawString(txt, _grid.DefaultCellStyle.Font, fBrush,
                            dataPos, sf);
                    }
                }
                // The loading message takes the place of the fault message; both are never drawn
                // together.
                return;
            }
            // Shown over valid data when the last applied load reported a read fault.
            if (_fileReadFault)
            {
                // Нарисовать информацию загрузка файла
                string txt = GraphControlLocalization.localiz_LoadFileFault.GetTranslation();
                SizeF dataSize = e.Graphics.MeasureString(txt, _grid.DefaultCellStyle.Font);
                RectangleF dataPos = new RectangleF(
                    _grid.ClientRectangle.Left + (_grid.ClientRectangle.Width - dataSize.Width) / 2,
                    _grid.ClientRectangle.Top + (_grid.ClientRectangle.Height - dataSize.Height) / 2,
                    dataSize.Width, dataSize.Height);
                dataPos.Inflate(2, 2);
                Brush bgBrush = BrushCache.Global.Get(_colorBrush);
                using (Brush fBrush = new SolidBrush(_grid.DefaultCellStyle.ForeColor))
                {
                    using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap))
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        e.Graphics.FillRectangle(bgBrush,
                            dataPos);
                        e.Graphics.DrawString(txt, _grid.DefaultCellStyle.Font, fBrush,
                            dataPos, sf);
                    }
                }
            }
        }

        #endregion
        #region Column info
        /// <summary>
        /// The column's Tag is the only link from a grid column to its config.
        /// </summary>
        void SetColumnConfig(DataGridViewColumn column, ColumnConfig columnConfig)
        {
            column.Tag = columnConfig;
        }
        /// <summary>
        /// Получить объект, который отвечает за обработку вывода или потоков данных для указанной колонки
        /// </summary>
        /// <param name="column"></param>
        private ColumnConfig GetColumnConfig(DataGridViewColumn column)
        {
            // Returns null for any column without a config in its Tag, such as the row-number
            // column.
            return column.Tag as ColumnConfig;
        }

        /// <summary>
        /// Получить ссылку на источник данных, соответствующий определённой колонке
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        private IDataSourceTable GetColumnDataSource(DataGridViewColumn column)
        {
            // Null when the column has no config or the config has no source.
            ColumnConfig conf = GetColumnConfig(column);
            return conf?.DataSource;
        }
        /// <summary>
        /// Получить ссылку на сигнал, соответствующий определённой колонке (поддерживается только SignalSimpleSorted)
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        private SignalSimpleSorted GetColumnSignalForEdit(DataGridViewColumn column)
        {
            // Clear, import, export and time shift act only on SignalSimpleSorted sources. Other
            // source types give null here and those actions do nothing.
            return GetColumnDataSource(column) as SignalSimpleSorted;
        }

        #endregion
        /// <summary>
        /// Rebuilds the menu on every open, with one checkable item per column in _columns order,
        /// grouped and with its description as tooltip. Persistent columns appear disabled. The old
        /// items are destroyed first so entries do not pile up, and the handler is attached to the
        /// new builder.
        /// </summary>
        private void ShowHeaderMenu(MouseEventArgs e)
        {
            List<MenuBuilder.ItemInfo> itemsList = new List<MenuBuilder.ItemInfo>(_columns.Count);
            foreach (ColumnConfig t in _columns)
            {
                bool isChecked = _visibleColumns.Contains(t);
                MenuBuilder.ItemInfo itemInfo = new MenuBuilder.ItemInfo(t, t.Name, t.Group, isChecked);
                if (t.IsPersistent)
                    itemInfo.Enabled = false;
                itemInfo.ToolTipText = t.Description;
                itemsList.Add(itemInfo);
            }
            MenuBuilder.DestroyMenu(_menuColumns, false);
            MenuBuilder mb = new(itemsList, false);
            MenuBuilder.CreateCloseMenuItem(_menuColumns);
            mb.AppendMenuItemsTo(_menuColumns);
            mb.OnItemStateChanged += _MenuBuilder_ItemStateChanged;
            _menuColumns.Show(this, e.X, e.Y);
        }

        /// <summary>
        /// Toggles visibility with undo recording. Persistent columns are checked again here as
        /// well as being disabled in the menu.
        /// </summary>
        private void _MenuBuilder_ItemStateChanged(MenuBuilder.ItemInfo itemInfo)
        {
            // Найти колонку, изменился ли её статус на "видимый"
            ColumnConfig cfg = itemInfo.Tag as ColumnConfig;
            if (cfg == null)
                return;
            if (cfg.IsPersistent)
                return;
            ShowHideColumn(cfg, itemInfo.Checked);
        }


        #region Default styles
        /// <summary>
        /// Indexed by (int)TableScreenData.CellStyle: Default, Grayed and Error. StyleOverride is a
        /// struct, so changes must be made through DefaultStyles[i].field; a copy held in a local
        /// variable would not affect the array.
        /// </summary>
        public readonly StyleOverride[] DefaultStyles = new StyleOverride[3];
        public struct StyleOverride
        {
            /// <summary>
            /// Clones the template, so each style can be changed without touching the grid's
            /// default style.
            /// </summary>
            public StyleOverride(DataGridViewCellStyle styleTemplate)
            {
                overrideText = "";
                overrideTooltip = "";
                overrideStyle = styleTemplate.Clone();
            }
            public string overrideText;
            public string overrideTooltip;
            public DataGridViewCellStyle overrideStyle;

        }

        /// <summary>
        /// Default uses the system text color. Grayed uses gray text, with black on light gray when
        /// selected. Error uses white on red, with white on dark red when selected.
        /// </summary>
        private void InitDefaultStyles()
        {
            DefaultStyles[(int)TableScreenData.CellStyle.Default] = new StyleOverride(_grid.DefaultCellStyle);
            DefaultStyles[(int)TableScreenData.CellStyle.Default].overrideStyle.ForeColor = SystemColors.ControlText;
            DefaultStyles[(int)TableScreenData.CellStyle.Grayed] = new StyleOverride(_grid.DefaultCellStyle);
            DefaultStyles[(int)TableScreenData.CellStyle.Grayed].overrideStyle.ForeColor = SystemColors.GrayText;
            DefaultStyles[(int)TableScreenData.CellStyle.Grayed].overrideStyle.SelectionForeColor = Color.Black;
            DefaultStyles[(int)TableScreenData.CellStyle.Grayed].overrideStyle.SelectionBackColor = Color.LightGray;
            DefaultStyles[(int)TableScreenData.CellStyle.Error] = new StyleOverride(_grid.DefaultCellStyle);
            DefaultStyles[(int)TableScreenData.CellStyle.Error].overrideStyle.BackColor = Color.Red;
            DefaultStyles[(int)TableScreenData.CellStyle.Error].overrideStyle.ForeColor = Color.White;
            DefaultStyles[(int)TableScreenData.CellStyle.Error].overrideStyle.SelectionForeColor = Color.White;
            DefaultStyles[(int)TableScreenData.CellStyle.Error].overrideStyle.SelectionBackColor = Color.DarkRed;

        }
        #endregion
        #region ShowColumns
        /// <summary>
        /// Изменить видимость колонки. После внесения всех изменений в сигналы таблица будет перерисована.
        /// </summary>
        /// <param name="columnConfig"></param>
        /// <param name="visible"></param>
        public bool ShowHideColumn(ColumnConfig columnConfig, bool visible)
        {
            // Records an undo step when a stack is set.
            return ShowHideColumn(columnConfig, visible, true);
        }

        /// <summary>
        /// Returns true when nothing has to change and false when hiding a persistent column. It
        /// throws for a config this control does not hold. Showing inserts the config into
        /// _visibleColumns and a new grid column at the matching position, shifted by one for the
        /// row-number column. Hiding removes both after checking that they match. Afterwards the
        /// band height is stored, the window reloads around the current time, and
        /// OnColumnVisibilityChange fires.
        /// </summary>
        public bool ShowHideColumn(ColumnConfig columnConfig, bool visible, bool useUndo)
        {
            if (visible == _visibleColumns.Contains(columnConfig))
                return true;
            if (!_columns.Contains(columnConfig))
                throw new ArgumentException("Control doesn't contain this column.");
            if (columnConfig.IsPersistent && !visible)
                return false;

            useUndo = useUndo && UndoStack != null;

            if (useUndo)
                UndoStack.StartStep();

            if (visible)
            {
                // Найти позицию этой колонки в колекции видимых колонок
                int insertIndex = GetVisibleSortIndex(columnConfig);
                // Both lists are updated at the same index so grid columns keep mirroring
                // _visibleColumns.
                _visibleColumns.Insert(insertIndex, columnConfig);
                if (ShowRowNumbers)
                    insertIndex++;
                DataGridViewColumn gridColumn = CreateColumn(columnConfig);
                // Showing the time config again refreshes _timeColumn to the new grid column.
                if (columnConfig == _timeColumnConfig)
                    _timeColumn = gridColumn;
                _grid.Columns.Insert(insertIndex, gridColumn);
                if (useUndo)
                    UndoStack.Add(new UndoOperation_VisibilityChange(this, columnConfig, true));
            }
            else
            {
                // The undo entry is recorded before the column is removed.
                if (useUndo)
                    UndoStack.Add(new UndoOperation_VisibilityChange(this, columnConfig, false));
                int colIndex = _visibleColumns.IndexOf(columnConfig);
                _visibleColumns.RemoveAt(colIndex);
                if (ShowRowNumbers)
                    colIndex++;
                // Any mismatch means the grid and _visibleColumns have drifted apart, so the
                // method throws instead of removing the wrong column.
                if (columnConfig != GetColumnConfig(_grid.Columns[colIndex]))
                    throw new InvalidOperationException(
                        "Internal error: grid column doesn't represent specified column config.");
                _grid.Columns.RemoveAt(colIndex);
                // The removed column may have been the reason for a taller header, so header
                // height is recomputed.
                _grid.AutoResizeColumnHeadersHeight();
            }

            if (_grid.ColumnCount != 0)
                _prevTableHeight = _grid.GetColumnDisplayRectangle(0, true).Height;
            SetNeedUpdateData(TrackMode.PreserveTime);
            if (useUndo)
                UndoStack.EndStep();
            OnColumnVisibilityChange?.Invoke(columnConfig, visible);
            return true;
        }

        /// <summary>
        /// Получить индекс, по которому можно добавить конфигурацию в список видимых колонок, сохраняя порядок,
        /// в котором колонки добавляются в файле.
        /// </summary>
        private int GetColumnSortIndex(string sortKey)
        {
            // Inserts the key after any equal keys, so columns that share a key keep their adding
            // order. Example: keys [a, c, c, d] plus c finds one of the c entries, walks on to
            // index 3 and gives [a, c, c, c, d]. An absent key b gives ~pos = 1.
            int pos = _sortKeys.BinarySearch(sortKey, StringComparer.Ordinal);
            if (pos < 0)
            {
                // Рассчитать индекс дополнительного элемента:
                pos = ~pos;
            }
            else
            {
                // Пролистать последующие элементы с такой же строкой
                while ((pos < _sortKeys.Count) && (_sortKeys[pos] == sortKey))
                    pos++;
            }
            _sortKeys.Insert(pos , sortKey);
            return pos;
        }
        /// <summary>
        /// Counts how many visible columns come before the target in _columns order. Example:
        /// _columns [A, B, C, D] with visible [A, D], showing C: A matches visible[0] and raises
        /// the count to 1, B is hidden, C stops the walk, so C goes to index 1, between A and D.
        /// </summary>
        private int GetVisibleSortIndex(ColumnConfig columnConfig)
        {
            if (columnConfig == null)
                throw new ArgumentNullException();
            if (!_columns.Contains(columnConfig))
                throw new ArgumentException("Control doesn't contain this column.");
            if (_visibleColumns.Contains(columnConfig))
                throw new ArgumentException("This column is already shown.");
            if (_visibleColumns.Count == 0)
                return 0;
            int pos = 0;
            foreach (ColumnConfig column in _columns)
            {
                if (ReferenceEquals(column, columnConfig))
                    break;
                if (pos == _visibleColumns.Count)
                    break;
                if (ReferenceEquals(column, _visibleColumns[pos]))
                    pos++;
            }
            return pos;
        }

        /// <summary>
        /// Получить текущую ширину таблицы по разметке колонок.
        /// </summary>
        /// <returns></returns>
        public int GetBestWidth()
        {
            // Row header, vertical bar and 8 pixels of margin plus all column widths; the
            // row-number column counts too.
            int pos = _grid.RowHeadersWidth + _vertScrollBar.Width + 8;
            foreach (DataGridViewColumn column in _grid.Columns)
                pos += column.Width;
            return pos;
        }
        /// <summary>
        /// Установить ширину колонок во всей таблице
        /// </summary>
        /// <param name="newWidth"></param>
        public void SetColumnsWidth(int newWidth)
        {
            // Sets every grid column to the same width, including the row-number column when
            // shown.
            foreach (DataGridViewColumn column in _grid.Columns)
                column.Width = newWidth;
        }
        /// <summary>
        /// Указать ширину колонок в соответствии с шириной указанного текста
        /// </summary>
        /// <param name="maxLengthCellText"></param>
        public void SetColumnsWidth(string maxLengthCellText)
        {
            // The text is measured with the grid's font, and its width is rounded up.
            using (Graphics g = _grid.CreateGraphics())
            {
                SizeF size = g.MeasureString(maxLengthCellText, _grid.DefaultCellStyle.Font);
                SetColumnsWidth((int)Math.Ceiling(size.Width));
            }
        }

        /// <summary>
        /// Every column is given the preferred width of the first grid column under the given mode,
        /// so all columns end up equal.
        /// </summary>
        public void ApplyAutoSizeColumnWidth(DataGridViewAutoSizeColumnMode mode)
        {
            foreach (DataGridViewColumn column in _grid.Columns)
            {
                column.Width = _grid.Columns[0].GetPreferredWidth(mode, true);
               
            }
        }
        #endregion
        #region ShowRowNumbers
        /// <summary>
        /// При необходимости добавить колонку или удалить колонку с номерами строк.
        /// </summary>
        public bool ShowRowNumbers
        {
            // Toggling shifts all grid column indexes by one. Every mapping elsewhere to screen
            // data and _visibleColumns depends on this flag.
            get => _rowNumberColumn != null;
            set
            {
                if (ShowRowNumbers == value)
                    return;
                if (value)
                {
                    // Добавить колонку с номерами строк
                    _rowNumberColumn = new DataGridViewColumn
                    {
                        Name = localiz_ColumnNumber_Text.GetTranslation(),
                        HeaderText = localiz_ColumnNumber_Text.GetTranslation(),
                        ReadOnly = true,
                        AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
                        CellTemplate = new DataGridViewTextBoxCell()
                    };
                    // Inserted at index 0, with a read-only template and automatic width. Its Tag
                    // is left empty.
                    _grid.Columns.Insert(0, _rowNumberColumn);
                }
                else
                {
                    _grid.Columns.Remove(_rowNumberColumn);
                    // A hidden row-number column is disposed, and showing it again builds a new
                    // one.
                    _rowNumberColumn.Dispose();
                    _rowNumberColumn = null;
                }
            }
        }
        #endregion

        #region ContextMenus
        /// <summary>
        /// Makes the clicked cell current before deciding what is enabled. The time column, the
        /// row-number column, or the lack of a time column disable clear, insert, delete, import
        /// and export. In other columns, clear and export need points in the source, delete needs
        /// text in the cell, and insert needs a line time below MaxValue. Undo and Redo are shown
        /// only when a stack exists.
        /// </summary>
        private void ShowCellMenu(MouseEventArgs e)
        {
            // Битая ячейка может быть редактируемой. SignalSimple и ScreenTimeColumn не редактируются
            var h = _grid.HitTest(e.X, e.Y);
            _grid.CurrentCell = _grid[h.ColumnIndex, h.RowIndex];
            DataGridViewColumn column = _grid.CurrentCell.OwningColumn;
            if (_timeColumn == null || ReferenceEquals(_timeColumn, column) || ReferenceEquals(_rowNumberColumn, column))
            {
                _tsmiClear.Enabled = false;
                _tsmiInsert.Enabled = false;
                _tsmiDelete.Enabled = false;
                _tsmiImport.Enabled = false;
                _tsmiExport.Enabled = false;
            }
            else
            {
                TableScreenData.TextLine line = _data.GetLineInfo(h.RowIndex);
                int colIndex = ShowRowNumbers ? h.ColumnIndex - 1 : h.ColumnIndex;
                var points = GetColumnDataSource(column).PointsCnt;
                _tsmiClear.Enabled = points != 0;
                _tsmiDelete.Enabled = !string.IsNullOrEmpty(line.cells[colIndex].text);
                _tsmiInsert.Enabled = line.time < double.MaxValue;
                _tsmiImport.Enabled = true;
                _tsmiExport.Enabled = points != 0;
            }
            _tsmiTimeShift.Enabled = !ReferenceEquals(_rowNumberColumn, column);
            _tsmiUndo.Visible = UndoStack != null;
            _tsmiRedo.Visible = UndoStack != null;
            _tsmiUndo.Enabled = (UndoStack != null) && (UndoStack.UndoCount > 0);
            _tsmiRedo.Enabled = (UndoStack != null) && (UndoStack.RedoCount > 0);
            _menu.Show(this, e.X, e.Y);
        }
        /// <summary>
        /// Same insert rule as the Insert key: the topmost selected row, otherwise the current row.
        /// </summary>
        private void _tsmiInsert_Click(object sender, EventArgs e)
        {
            if (_grid.CurrentCell == null)
                return;
            int r = _grid.CurrentCell.RowIndex;
            if (_grid.SelectedRows.Count > 0)
            {
                foreach (DataGridViewRow row in _grid.SelectedRows)
                    r = Math.Min(r, row.Index);
            }
            InsertRow(r);
        }

        /// <summary>
        /// Unlike the Delete key, this always deletes whole lines, even when only one cell is
        /// selected.
        /// </summary>
        private void _tsmiDelete_Click(object sender, EventArgs e)
        {
            if (ReadOnly || !_dataValid)
                return;
            if (_grid.SelectedRows.Count > 0)
            {
                int rMin = int.MaxValue;
                int rMax = int.MinValue;
                foreach (DataGridViewRow row in _grid.SelectedRows)
                {
                    rMin = Math.Min(rMin, row.Index);
                    rMax = Math.Max(rMax, row.Index);
                }

                DeleteRows(rMin, rMax);
            }
            else if (_grid.CurrentCell != null)
            {
                DeleteRow(_grid.CurrentCell.RowIndex);
            }
        }

        /// <summary>
        /// Clears the signal of the current cell's column; ClearSignal checks editability.
        /// </summary>
        private void _tsmiClear_Click(object sender, EventArgs e)
        {
            if (_grid.CurrentCell != null)
                ClearSignal(_grid.CurrentCell.OwningColumn);
        }

        /// <summary>
        /// Replaces a signal with points read from a text file. Lines split on CR or LF, with empty
        /// lines skipped. Each line splits on spaces, tabs and semicolons into time and value. Only
        /// the first line may be malformed, which lets a header pass. Points are sorted by time,
        /// equal times are reduced to one, and then the signal is cleared and refilled inside one
        /// undo step.
        /// </summary>
        private void _tsmiImport_Click(object sender, EventArgs e)
        {
            if (ReadOnly || !_dataValid)
                return;
            if (_grid.CurrentCell == null)
                return;
            var signal = GetColumnSignalForEdit(_grid.CurrentCell.OwningColumn);
            if (signal == null)
                return;
            // Any open edit is dropped before the dialog appears.
            _grid.CancelEdit();
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = localiz_OpenDlg_FileFormatFilters.GetTranslation();
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            List<DataSample> points = new List<DataSample>(128000);
            try
            {
                string txt = File.ReadAllText(dlg.FileName);
                // ToCharArray makes CR and LF separate split characters, so Windows and Unix line
                // endings both work.
                string[] lines = txt.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length == 0)
                    throw new Exception(localiz_OpenDlgErr_InvalidFileFormat.GetTranslation());
                for (int l = 0; l < lines.Length; l++)
                {
                    if (!string.IsNullOrEmpty(lines[l]))
                    {
                        var items = lines[l].Split(" \t;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length != 2)
                        {
                            // Only the first line may have a wrong item count or a non-numeric
                            // item; it is skipped silently. Any later line stops the import with
                            // an error message.
                            if (l != 0)
                                throw new Exception($"Error in line {l + 1}");
                        }
                        else
                        {
                            // A comma is read as a decimal point, so a line such as 1,5;2,0 gives
                            // time 1.5 and value 2.0.
                            double t = ParseDouble(items[0]);
                            double v = ParseDouble(items[1]);
                            if (double.IsNaN(t) || double.IsInfinity(t))
                            {
                                if (l != 0)
                                    throw new Exception(
                                        string.Format(localiz_OpenDlgErr_InvalidPoint.GetTranslation(), items[0],
                                            l + 1));
                            }
                            else if (double.IsNaN(v) || double.IsInfinity(v))
                            {
                                if (l != 0)
                                    throw new Exception(
                                        string.Format(localiz_OpenDlgErr_InvalidPoint.GetTranslation(), items[1],
                                            l + 1));
                            }
                            else
                            {
                                points.Add(new DataSample(t, (float) v));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, localiz_OpenDlgFailed_Text.GetTranslation());
                return;
            }
            // Отсортировать данные по времени:
            points.Sort(DataSample.TimeCompare);
            // Удалить повторяющиеся точки
            for (int i = 1; i < points.Count; i++)
            {
                // After sorting, each point whose time equals the previous one is removed, and i
                // steps back so the next neighbour is compared too.
                if (points[i - 1].Time == points[i].Time)
                {
                    points.RemoveAt(i);
                    i--;
                }
            }

            // Если данных не осталось, то прервать операцию
            if (points.Count == 0)
            {
                MessageBox.Show(this, localiz_OpenDlgErr_NoData.GetTranslation(), localiz_OpenDlgFailed_Text.GetTranslation());
                return;
            }
            // Очистить сигнал, чтобы удалить все выбранные значения
                if (UndoStack != null)
                    UndoStack.StartStep();
                // The clear and the insert share the undo step, so one undo restores the old
                // signal.
                signal.Clear(false, UndoStack);
                // Записать в сигнал полученные данные
                signal.InsertSamples(points, UndoStack);

                if (UndoStack != null)
                    UndoStack.EndStep();
                // После этого сигнал на экране будет обновлён
           
        }

        /// <summary>
        /// Writes a header of t, the separator and the column name, followed by one time-value line
        /// per point in invariant culture, so the decimal point is always a dot. The separator
        /// follows the chosen filter: the first gives a tab, the second a semicolon, and other
        /// indexes are clamped to that range. A failed read of the points is shown as an error
        /// message.
        /// </summary>
        private void _tsmiExport_Click(object sender, EventArgs e)
        {
            if (!_dataValid)
                return;
            if (_grid.CurrentCell == null)
                return;
            var column = _grid.CurrentCell.OwningColumn;
            var signal = GetColumnSignalForEdit(column);
            if (signal == null)
                return;
            _grid.CancelEdit();

            // Собрать строку для экспорта
            if (signal.PointsCnt == 0)
            {
                MessageBox.Show(this, localiz_SaveDlgErr_NoData.GetTranslation(), localiz_SaveDlgFailed_Text.GetTranslation());
                return;
            }

            StringBuilder sb = new StringBuilder(128000);
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = localiz_SaveDlg_FileFormatFilters.GetTranslation();
            dlg.DefaultExt = "txt";
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                DataSample[] points = null;
                // Reads every point of the signal, from index 0 up to PointsCnt, into the array.
                if (!signal.GetTableData(0, (int)signal.PointsCnt, ref points))
                    throw new FileLoadException();
                char[] separatorSymbol = {'\t', ';'};
                char sep = separatorSymbol[Math.Min(Math.Max(dlg.FilterIndex - 1, 0), separatorSymbol.Length - 1)];
                sb.Append("t").Append(sep).AppendLine(column.Name);
                foreach (DataSample ds in points)
                    sb.AppendLine(String.Format(NumberFormatInfo.InvariantInfo, "{0}{1}{2}", ds.Time, sep, ds.Value));

                if (sb.Length == 0)
                    throw new Exception(localiz_SaveDlgErr_EmptyTable.GetTranslation());

                // Сохранить в текстовый файл
                File.WriteAllText(dlg.FileName, sb.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, localiz_SaveDlgFailed_Text.GetTranslation());
            }
        }

        /// <summary>
        /// Same conditions as Ctrl+Z.
        /// </summary>
        private void _tsmiUndo_Click(object sender, EventArgs e)
        {
            if (!ReadOnly && UndoStack != null)
                UndoStack.Undo();
        }

        private void _tsmiRedo_Click(object sender, EventArgs e)
        {
            if (!ReadOnly && UndoStack != null)
                UndoStack.Redo();
        }

        /// <summary>
        /// Moves points from the current line's time onward by the shift chosen in the dialog. On
        /// the time column, every other data column moves, which works as a change of origin. On
        /// any other column, only that column moves. All moves share one undo step. Example: row
        /// time 10 and shift 2.5 move points from 10 onward by 2.5.
        /// </summary>
        private void _tsmiTimeShift_Click(object sender, EventArgs e)
        {
            if (_grid.CurrentCell == null)
                return;
            if (_data == null)
                return;
            int rowIndex = _grid.CurrentCell.RowIndex;
            TableScreenData.TextLine line = _data.GetLineInfo(rowIndex);
            if (line == null)
                return;
            int columnIndex = _grid.CurrentCell.ColumnIndex;
            if (columnIndex < 0 || columnIndex >= _grid.ColumnCount)
                return;
            DataGridViewColumn column = _grid.Columns[columnIndex];
            ColumnConfig conf = GetColumnConfig(column);
            if (conf == null)
                return;
            double shift;
            using (TimeShiftDialog dlg = new TimeShiftDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                shift = dlg.TimeShift;
            }

            if (UndoStack != null)
                UndoStack.StartStep();

            if (conf == _timeColumnConfig)
            {
                // Это фактически смена начала координат
                foreach (DataGridViewColumn c in _grid.Columns)
                {
                    if (!ReferenceEquals(c, _rowNumberColumn) && !ReferenceEquals(c, _timeColumn))
                        ApplyTimeShift(c, line.time, shift);
                }

            }
            else
            {
                ApplyTimeShift(column, line.time, shift);
            }

            if (UndoStack != null)
                UndoStack.EndStep();
        }

        /// <summary>
        /// MovePoints covers the range from the given time to positive infinity. Columns without an
        /// editable signal are skipped.
        /// </summary>
        private void ApplyTimeShift(DataGridViewColumn column, double time, double shift)
        {
            var signal = GetColumnSignalForEdit(column);
            if (signal != null)
                signal.MovePoints(time, double.PositiveInfinity, shift, UndoStack);
        }

        #endregion

        #region Localizations
        /// <summary>
        /// Shared by all instances and built once by InitializeLocalizations; each sentence holds
        /// English, Russian and German text.
        /// </summary>
        private static LocalizSentence localiz_ColumnNumber_Text = null;
        private static LocalizSentence localiz_MnuClearSignal_Text = null;
        private static LocalizSentence localiz_MnuDeletePoint_Text = null;
        private static LocalizSentence localiz_MnuExportSignal_Text = null;
        private static LocalizSentence localiz_MnuImportSignal_Text = null;
        private static LocalizSentence localiz_MnuInsertPoint_Text = null;
        private static LocalizSentence localiz_PointOverwrite_Caption = null;
        private static LocalizSentence localiz_PointOverwrite_Text = null;
        internal static LocalizSentence localiz_MnuRedo_Text = null;
        internal static LocalizSentence localiz_MnuUndo_Text = null;
        internal static LocalizSentence localiz_OpenDlg_FileFormatFilters = null;
        internal static LocalizSentence localiz_OpenDlgErr_InvalidFileFormat = null;
        internal static LocalizSentence localiz_OpenDlgErr_InvalidPoint = null;
        internal static LocalizSentence localiz_OpenDlgErr_NoData = null;
        internal static LocalizSentence localiz_OpenDlgErr_NoTimeColumn = null;
        internal static LocalizSentence localiz_OpenDlgFailed_Text = null;
        internal static LocalizSentence localiz_SaveDlg_FileFormatFilters = null;
        internal static LocalizSentence localiz_SaveDlgErr_EmptyTable = null;
        internal static LocalizSentence localiz_SaveDlgErr_NoData = null;
        internal static LocalizSentence localiz_SaveDlgErr_SignalInvalidStartTime = null;
        internal static LocalizSentence localiz_SaveDlgFailed_Text = null;
        
        /// <summary>
        /// The first field serves as the marker that everything is built. The lock on the
        /// localization manager keeps two controls created at once from building the sentences
        /// twice.
        /// </summary>
        internal static void InitializeLocalizations()
        {
            GraphControlLocalization.InitializeLocalizations();
            lock(LocalizationMan.Inst)
            {
                if (localiz_ColumnNumber_Text != null)
                    return;
                localiz_ColumnNumber_Text = new LocalizSentence("en",  "#",
                    "ru", "№", "de", "#");
                
                localiz_MnuClearSignal_Text = new LocalizSentence("en",  "Clear signal",
                    "ru", "Очистить сигнал", "de", "Signal leeren");
                localiz_MnuDeletePoint_Text = new LocalizSentence("en", "Delete point",
                    "ru", "Удалить точку", "de", "Punkt löschen");
                localiz_MnuExportSignal_Text = new LocalizSentence("en", "Export signal",
                    "ru", "Сохранить сигнал", "de", "Exportieren");
                localiz_MnuImportSignal_Text = new LocalizSentence("en", "Import signal",
                    "ru", "Загрузить сигнал", "de", "Importieren");
                localiz_MnuInsertPoint_Text = new LocalizSentence("en", "Insert point",
                    "ru", "Добавить точку", "de", "Punkt einfügen");
                localiz_PointOverwrite_Caption = new LocalizSentence("en", "Point already exists",
                    "ru", "Точка уже существует", "de", "Punkt bereits vorhanden");
                localiz_PointOverwrite_Text = new LocalizSentence("en", 
                    "Signal contains point with same timestamp.\nOverwrite?",
                    "ru", "Сигнал содержит точку с таким же значением времени.\nПерезаписать?",
                    "de", "Signal enthält Punkt mit dem gleichen Zeitstempel.\nÜberschreiben?");
                localiz_MnuRedo_Text = new LocalizSentence("en",  "Redo",
                    "ru", "Повторить", "de", "Nochmals machen");
                localiz_MnuUndo_Text = new LocalizSentence("en", "Undo",
                    "ru", "Отменить", "de", "Rückgängig machen");
                localiz_OpenDlg_FileFormatFilters = new LocalizSentence("en", 
                    "Table files (*.csv, *.txt)|*.csv;*.txt|All files (*.*)|*.*",
                    "ru", "Текстовые таблицы (*.csv, *.txt)|*.csv;*.txt|Все файлы (*.*)|*.*",
                    "de", "Tabellendatei (*.csv, *.txt)|*.csv;*.txt|All files (*.*)|*.*");
                localiz_OpenDlgErr_InvalidFileFormat = new LocalizSentence("en",
                    "Invalid file format",
                    "ru", "Неподдерживаемый формат файла",
                    "de", "Ungültiges Dateiformat");
                localiz_OpenDlgErr_InvalidPoint = new LocalizSentence("en",
                    "Invalid value ({0}) in line {1}",
                    "ru", "Недопустимое значение ({0}) в строке № {1}",
                    "de", "Ungültiger Wert ({0}) in Zeile {1}");
                localiz_OpenDlgErr_NoData = new LocalizSentence("en", "File containts no points",
                    "ru", "Файл не содержит данных",
                    "de", "Datei enthält keine Punkte");
                localiz_OpenDlgErr_NoTimeColumn = new LocalizSentence("en", "Selected file doesn't contain a time column ('t')",
                    "ru","Выбранный файл не содержит столбца времени ('t')",
                    "de", "Ausgewählte Datei enthält keine Zeit-Spalte ('t')");
                localiz_OpenDlgFailed_Text = new LocalizSentence("en", "Open file failed",
                    "ru", "Не удалось проимпортировать файл",
                    "de", "Öffnen der Datei fehlgeschlagen");
                localiz_SaveDlg_FileFormatFilters = new LocalizSentence("en",  
                    "Tab-separated values (*.txt)|*.txt|Comma-separated values (*.csv)|*.csv",
                    "ru","Разделённые табуляцией значения (*.txt)|*.txt|Разделённые ';' значения (*.csv)|*.csv", 
                    "de", "Tab-getrennte Werte (*.txt)|*.txt|Comma-separated values (*.csv)|*.csv");
                localiz_SaveDlgErr_EmptyTable = new LocalizSentence("en", "Table contain no data (empty values are ignored)",
                    "ru", "Сохраняемая таблица пуста (ячейки без значений не сохраняются)",
                    "de", "Tabelle enthält keine Daten (Leere Messwerte werden ignoriert)");
                localiz_SaveDlgErr_NoData = new LocalizSentence("en", "Table is empty. Nothing to save",
                    "ru", "Таблица пуста. Нечего сохранять",
                    "de", "Tabelle ist leer. Speichern nicht notwendig");
                localiz_SaveDlgErr_SignalInvalidStartTime = new LocalizSentence("en",
                    "Signal '{0}' has no data for time=0. Can't combine columns for export.",
                    "ru", "В сигнале '{0}' не указана точка для момента времени t=0. Не могу объединить колонки для экспорта.",
                    "de", "Signal {0} hat keine Daten für die Zeit=0 ist. Kann nicht verbinden Spalten für den Export.");
                localiz_SaveDlgFailed_Text = new LocalizSentence("en", "Save file failed",
                    "ru", "Не удалось сохранить файл",
                    "de", "Speicherung der Datei fehlgeschlagen");
            }
        }
        /// <summary>
        /// Runs on construction and on every culture change, renaming the row-number header and the
        /// menu items.
        /// </summary>
        private void ApplyResources()
        {
            if (_rowNumberColumn != null)
                _rowNumberColumn.HeaderText = _rowNumberColumn.Name = localiz_ColumnNumber_Text.GetTranslation();
            _tsmiInsert.Text = localiz_MnuInsertPoint_Text.GetTranslation();
            _tsmiDelete.Text = localiz_MnuDeletePoint_Text.GetTranslation();
            _tsmiUndo.Text = localiz_MnuUndo_Text.GetTranslation();
            _tsmiRedo.Text = localiz_MnuRedo_Text.GetTranslation();
            _tsmiClear.Text = localiz_MnuClearSignal_Text.GetTranslation();
            _tsmiImport.Text = localiz_MnuImportSignal_Text.GetTranslation();
            _tsmiExport.Text = localiz_MnuExportSignal_Text.GetTranslation();
        }

        /// <summary>
        /// Empty input gives 0. Commas become dots and spaces are removed before invariant parsing,
        /// so 1 000,5 gives 1000.5. Text that still fails gives NaN, which the importer reports.
        /// </summary>
        private double ParseDouble(string value)
        {
            if (string.IsNullOrEmpty(value))
                return 0;
            value = value.Replace(',', '.').Replace(" ", "");
            double ret;
            if (!double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out ret))
                return double.NaN;
            return ret;
        }
        #endregion

        /// <summary>
        /// Unhooks the paint and culture events, cancels background loads for this control so none
        /// can finish into a disposed one, and destroys the column menu before the designer
        /// components are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _grid.BeforePaint -= OnGridBeforePaint;
                LocalizationMan.OnCultureChanged -= ApplyResources;
                FileMapperCache.Inst._SeparateUpdater.AbortOperationsFor(this);
                MenuBuilder.DestroyMenu(_menuColumns, true);

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Класс, позволяющий перерисовывать ячейки при отрисовке таблицы.
        /// </summary>
        class DataGridViewModified : DataGridView
        {

            #region Constructors
            /// <summary>
            /// Double buffering keeps the overlay triangles and messages drawn after the cells from
            /// flickering.
            /// </summary>
            public DataGridViewModified()
            {
                DoubleBuffered = true;
            }
            #endregion
            /// <summary>
            /// Raised before each paint, so the owner can resize rows and restyle cells before
            /// anything is drawn.
            /// </summary>
            public event EventHandler BeforePaint;

            /// <summary>
            /// The event fires first and base drawing follows, so changes made by UpdateData and
            /// ApplyData appear in this same paint.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (BeforePaint != null)
                    BeforePaint(this, EventArgs.Empty);
                base.OnPaint(e);
            }
        }
    }
}
