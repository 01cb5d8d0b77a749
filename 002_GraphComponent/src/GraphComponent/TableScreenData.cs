/*
 * Keeps a run of table rows in _data and, for each column, the value of the nearest row just
 * outside that run on each side (_beforeLine and _afterLine). Rows arrive through AddData. When
 * RemoveFirstRow or RemoveLastRow drops an edge row, its non-NaN cell values become that side's
 * jump entries, so the value can still be read after the row is gone. InsertEmptyLine uses the
 * jump times to pick a time for a new row at either edge. Row cells, both jump lists and the
 * column lists passed in are all indexed by the same column number.
 */
using System;
using System.Collections.Generic;
namespace GraphComponent
{
    public class TableScreenData
    {
        /// <summary>
        /// The next row's lineIndex after this one is lineIndex + curLineWeight, so the weight is
        /// how many row numbers this line covers.
        /// </summary>
        public class TextLine
        {
            public long lineIndex;
            public int curLineWeight;
            public double time;
            public List<CellInfo> cells;

            /// <summary>
            /// A value of NaN marks a cell with no number: it is skipped when jump entries are
            /// recorded.
            /// </summary>
            public class CellInfo
            {
                public double value;
                public string text;
                public CellStyle style;
            }
        }
        /// <summary>
        /// Records one column's time and value from a row removed at an edge; errFlag is true when
        /// that cell had the Error style.
        /// </summary>
        public class JumpInfo
        {
            public double time;
            public double value;
            public bool errFlag;

            public JumpInfo(double time, double value, bool errFlag)
            {
                this.time = time;
                this.value = value;
                this.errFlag = errFlag;
            }
        }


        protected readonly List<TextLine> _data = new List<TextLine>();
        /// <summary>
        /// One slot per column, null where no jump entry is known.
        /// </summary>
        protected List<JumpInfo> _beforeLine;
        protected List<JumpInfo> _afterLine;
        /// <summary>
        /// Tracked apart from _data.Count; InsertEmptyLine adds one to it.
        /// </summary>
        protected long _rowsCount;
        protected int _colsCount;

        public long RowsCount
        {
            get { return _rowsCount; }
            internal set { _rowsCount = value; }
        }
        public int ColsCount { get { return _colsCount; } }
        public int CachedLinesCnt { get { return _data.Count; } }

        /// <summary>
        /// Both jump lists are filled with colCnt null slots so that column indexes into them are
        /// valid from the start.
        /// </summary>
        public TableScreenData(long rowsCount, int colCnt)
        {
            _rowsCount = rowsCount;
            _colsCount = colCnt;

            _beforeLine = new List<JumpInfo>(colCnt);
            _afterLine = new List<JumpInfo>(colCnt);
            _data.Clear();

            for (int i = 0; i < colCnt; i++)
            {
                _beforeLine.Add(null);
                _afterLine.Add(null);
            }
        }

        /// <summary>
        /// Direction 1 replaces the after list and any other value replaces the before list; the
        /// given list object itself is stored.
        /// </summary>
        public void AddJumpInfo(List<JumpInfo> jumps, int direction)
        {
            if (direction == 1)
            {
                _afterLine = jumps;
            }
            else
            {
                _beforeLine = jumps;
            }
        }

        /// <summary>
        /// Appends rows as given, without adjusting their lineIndex values.
        /// </summary>
        public void AddData(List<TextLine> data)
        {
            _data.AddRange(data);
        }

        /// <summary>
        /// Adds a blank row at iPosition and picks its time from its neighbours, shifting the
        /// lineIndex of later rows by one. Returns false, without inserting, when the time would
        /// have to lie past a row or jump time of plus infinity. With no rows held, the new row
        /// gets lineIndex 0 and time 0.
        /// </summary>
        public bool InsertEmptyLine(int iPosition, List<ColumnConfig> columns)
        {
            double valueTime = 0;
            long nIndex = 0;

            if (_data.Count != 0)
            {
                if (iPosition == 0)
                {
                    nIndex = _data[0].lineIndex;
                    // Without a before-jump time the new first row is placed just below the first
                    // row: 0 if that time is positive, -1 if it is 0, and the time times 1.1 if it
                    // is negative, so -10 gives -11.
                    if (!GetJumpInfo(-1, out valueTime))
                    {
                        // Выравним левую границу, чтоб не далеко забралора
                        if (_data[0].time > 0)
                        {
                            valueTime = 0;
                        }
                        else if (_data[0].time == 0)
                        {
                            valueTime = -1;
                        }
                        else
                        {
                            valueTime = _data[0].time * 1.1;
                        }
                    }
                    else
                    {
                        // находим среднее значение
                        valueTime = (valueTime + _data[0].time) / 2;
                    }
                }
                else if (iPosition >= _data.Count)
                {
                    // Past the end the row is appended; its index follows the last row, so a last
                    // row at index 40 with weight 3 gives 43.
                    iPosition = _data.Count;
                    nIndex = _data[_data.Count - 1].lineIndex + _data[_data.Count - 1].curLineWeight;
                    if (!GetJumpInfo(1, out valueTime))
                    {
                        if (double.IsPositiveInfinity(_data[_data.Count - 1].time))
                        {
                            return false;
                        }
                        else
                        {
                            // Without an after-jump time the new last row takes the largest double
                            // as its time.
                            valueTime = Double.MaxValue;
                        }
                    }
                    else
                    {
                        if (Double.IsPositiveInfinity(valueTime))
                        {
                            return false;
                        }
                        else
                        {
                            valueTime = (valueTime + _data[_data.Count - 1].time) / 2;
                        }
                    }
                }
                else
                {
                    if (Double.IsPositiveInfinity(_data[iPosition].time))
                    {
                        return false;
                    }
                    else
                    {
                        // Each neighbour is halved before adding, so two times near
                        // Double.MaxValue cannot overflow to infinity; 4 and 6 give 5. The new row
                        // takes the lineIndex of the row it pushes down.
                        valueTime = _data[iPosition - 1].time / 2 + _data[iPosition].time / 2;
                        nIndex = _data[iPosition].lineIndex;
                    }
                }
            }

            var rowData = new TextLine();
            rowData.curLineWeight = 1;
            rowData.lineIndex = nIndex;
            rowData.time = valueTime;
            rowData.cells = new List<TextLine.CellInfo>(_colsCount);
            for (int nCol = 0; nCol < _colsCount; nCol++)
            {
                var cell = new TextLine.CellInfo();
                cell.text = "";
                // Columns with no DataSource show the row time as their value; all others get NaN.
                // columns must hold at least _colsCount entries.
                if (columns[nCol].DataSource == null)
                {
                    cell.value = valueTime;
                }
                else
                {
                    cell.value = double.NaN;
                }
                cell.style = CellStyle.Default;
                rowData.cells.Add(cell);
            }

           
            _data.Insert(iPosition, rowData);
            _rowsCount++;
            // Rows after the inserted one move down one row number.
            for (int iLine = iPosition + 1; iLine < _data.Count; iLine++)
            {

                _data[iLine].lineIndex = _data[iLine].lineIndex + 1;
            }

            return true;
        }

        /// <summary>
        /// For each column that supports jump info and has a value, the removed row becomes the
        /// before entry; other columns keep their earlier entry.
        /// </summary>
        public void RemoveFirstRow(List<ColumnConfig> columns)
        {
            if (_data.Count < 1) return;

            TextLine firstLine = _data[0];
            _data.RemoveAt(0);
            if (_beforeLine == null) return;

            for (int nCol = 0; nCol < firstLine.cells.Count; nCol++)
            {
                if (columns[nCol].SupportJumpInfo && !Double.IsNaN(firstLine.cells[nCol].value))
                {
                    _beforeLine[nCol] = new JumpInfo(firstLine.time, firstLine.cells[nCol].value,
                                                     firstLine.cells[nCol].style == CellStyle.Error);
                }
            }
        }

        /// <summary>
        /// Mirror of RemoveFirstRow: the removed last row feeds the after entries.
        /// </summary>
        public void RemoveLastRow(List<ColumnConfig> columns)
        {
            if (_data.Count < 1) return;

            TextLine lastLine = _data[_data.Count - 1];
            _data.RemoveAt(_data.Count - 1);
            if (_afterLine == null) return;

            for (int nCol = 0; nCol < lastLine.cells.Count; nCol++)
            {
                if (columns[nCol].SupportJumpInfo && !Double.IsNaN(lastLine.cells[nCol].value))
                {
                    _afterLine[nCol] = new JumpInfo(lastLine.time, lastLine.cells[nCol].value,
                                                    lastLine.cells[nCol].style == CellStyle.Error);
                }
            }
        }

        /// <summary>
        /// Drops the column from every row and from both jump lists so their indexes stay aligned;
        /// an index out of range is ignored.
        /// </summary>
        public void RemoveColumn(int colIndex)
        {
            if (colIndex < 0 || colIndex >= _colsCount) return;
            foreach (var line in _data)
            {
                line.cells.RemoveAt(colIndex);
            }
            _beforeLine.RemoveAt(colIndex);
            _afterLine.RemoveAt(colIndex);
            _colsCount--;
        }

        /// <summary>
        /// A positive direction reads the after list, any other reads the before list. On false
        /// both outputs are NaN.
        /// </summary>
        public bool GetJumpInfo(int columnIndex, int direction, out double time, out double value)
        {
            time = Double.NaN;
            value = Double.NaN;

            JumpInfo line;
            if (direction > 0)
            {
                if (_afterLine == null) return false;
                if (columnIndex < 0 || columnIndex >= _afterLine.Count) return false;
                line = _afterLine[columnIndex];
            }
            else
            {
                if (_beforeLine == null) return false;
                if (columnIndex < 0 || columnIndex >= _beforeLine.Count) return false;
                line = _beforeLine[columnIndex];
            }
            if (line == null) return false;
            time = line.time;
            value = line.value;
            return true;
        }

        /// <summary>
        /// Direction -1 returns the latest time among before entries; any other value returns the
        /// earliest among after entries. Returns false when no entry exists, since the starting
        /// infinity is then left unchanged.
        /// </summary>
        public bool GetJumpInfo(int direction, out double time)
        {
            if (direction == -1) // before
            {
                time = double.NegativeInfinity;
                foreach (var line in _beforeLine)
                {
                    if (line != null && line.time > time) time = line.time;
                }
            }
            else // after
            {
                time = double.PositiveInfinity;
                foreach (var line in _afterLine)
                {
                    if (line != null && line.time < time) time = line.time;
                }
            }
            if (double.IsInfinity(time)) return false;

            return true;
        }

        /// <summary>
        /// Clears the column's slots instead of removing them, so the list lengths still match the
        /// column count.
        /// </summary>
        public void RemoveJumpInfo(int colIndex)
        {
            if (colIndex >= 0 && colIndex < _beforeLine.Count)
            {
                _beforeLine[colIndex] = null;
            }
            if (colIndex >= 0 && colIndex < _afterLine.Count)
            {
                _afterLine[colIndex] = null;
            }
        }

        /// <summary>
        /// Rows or columns past the end give empty text and the Default style.
        /// </summary>
        public string GetCellText(int columnIndex, int rowIndex, out CellStyle style)
        {
            style = CellStyle.Default;
            if (_data.Count <= rowIndex) return "";
            if (_data[rowIndex].cells.Count <= columnIndex) return "";
            style = _data[rowIndex].cells[columnIndex].style;
            return _data[rowIndex].cells[columnIndex].text;
        }

        public TextLine GetLineInfo(int rowIndex)
        {
            // Returns null for a row index past the cached rows.
            if (_data.Count <= rowIndex) return null;
            return _data[rowIndex];
        }

        public enum CellStyle
        {
            Default,
            Grayed,
            /// <summary>
            /// RemoveFirstRow and RemoveLastRow turn this style into JumpInfo.errFlag.
            /// </summary>
            Error,

            MaxIndex
        }
    }
}
