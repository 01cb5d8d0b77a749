using System.Collections.Generic;

using Libraries;
using Libraries.Signals;
using GraphComponent.Signals;
using GraphComponent.Editor.Undo;

namespace GraphComponent.Table
{
    //Representation of basic data of the editor, in format that can be read by TableViewerControl
    //Supports adding, moving or removing samples.
    //Each operation creates an undo step and stores it to UndoStack
    public class DataSourceTableEditor : DataSourceTableViewer
    {
        ColumnConfig _columnEmptyPoints;
        public readonly SignalSimpleSorted SignalForEmptyPoints = new SignalSimpleSorted();
        internal UndoStack UndoStack;

        public DataSourceTableEditor()
            : base(null, "")
        {
            SignalForEmptyPoints.OnDataChanged += _signalEmptyPoints_OnDataChanged;

            string decimalDelimiter = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString();
            ValueFormater formater = new SimpleFormater("##0.0", decimalDelimiter);

            _columnEmptyPoints = new ColumnConfig(SignalForEmptyPoints, "<internal>", "", "", formater, true, true, ColumnConfig.Interpolation.None);
        }

        //On top of normal behavior, we need to include column with the special signal, that indicates, 
        //that there is a point in a certain time even if there is no value in any other signal
        public override double GetTimeByRow(long rowIndex, List<ColumnConfig> columns, AbortFlag asyncAbort)
        {
            // Upper bound on the number of rows: every point of every column plus the empty
            // markers, with rows shared by the same time counted more than once.
            long length = SignalForEmptyPoints.PointsCnt;
            foreach (ColumnConfig config in columns)
                if (config.DataSource != null)
                    length += config.DataSource.PointsCnt;

            // Past the bound no row can exist, so double.MaxValue acts as the end marker.
            if (rowIndex >= length)
                return double.MaxValue;

            // The marker column is added only for the base call and removed right after, so the
            // caller's list comes back unchanged.
            columns.Add(_columnEmptyPoints);
            double res = base.GetTimeByRow(rowIndex, columns, asyncAbort);
            columns.RemoveAt(columns.Count - 1);
            return res;
        }

        //In this call we demand data from the next several rows.
        public override bool GetTableData(double startTime, int itemsBefore, int itemsAfter, List<ColumnConfig> columns, AbortFlag AsyncAbort, out int startTimeItemIndex, out TableScreenData data)
        {
            int originalSize = columns.Count;
            columns.Add(_columnEmptyPoints);

            bool res = base.GetTableData(startTime, itemsBefore, itemsAfter, columns, AsyncAbort, out startTimeItemIndex, out data);
            if (AsyncAbort.Aborted)
            {
                // The caller's list must be restored on the abort path too.
                columns.RemoveAt(originalSize);
                return false;
            }

            columns.RemoveAt(originalSize);
            // The marker column itself is never shown; its points only force rows to exist.
            data.RemoveColumn(originalSize);

            //last row in the grid contains jump over the graph bounds. It guarantees, that no new data will appear in case of empty row is the last one
            double val;
            if (data.GetJumpInfo(1, out val))
                data.RowsCount++;//ignore it, because the next value is over the graph bounds
            else
            {
                bool bAddEmptyRow = false;
                bool bRemoveFirstRow = false;
                // A full window whose start item lies past itemsBefore gets the empty row at the
                // end and drops the first row, so the row count stays the same.
                if (data.CachedLinesCnt == itemsBefore + itemsAfter)
                {
                    if (startTimeItemIndex > itemsBefore)
                    {
                        bAddEmptyRow = true;
                        bRemoveFirstRow = true;
                    }
                }
                else if (data.CachedLinesCnt < itemsBefore + itemsAfter)
                    bAddEmptyRow = true;

                //Data provider should never show more than one empty row at the end of the data.
                //Otherwise you can never drag your cursor outside of the ganrulated values, because empty rows overlap it
                //even if we ask to show not all the rows, GetTableData is written in a way that it shows the last row if you try to go outside of the data
                if (bAddEmptyRow && data.CachedLinesCnt == 1 && data.RowsCount == 1)//1 row to be shown, only 1 row exists in the data
                {
                    bool bEmpty = true;
                    foreach (TableScreenData.TextLine.CellInfo text in data.GetLineInfo(0).cells)
                        if (!string.IsNullOrEmpty(text.text))
                        {
                            bEmpty = false;
                            break;
                        }
                    if (bEmpty)
                        bAddEmptyRow = false;
                }
                else if (!bAddEmptyRow)
                    data.RowsCount++;//only one place to add an empty row
                if (bAddEmptyRow)
                    data.InsertEmptyLine(data.CachedLinesCnt, columns);
                if (bRemoveFirstRow)
                {
                    // After the first row is dropped, the start item moves up by one.
                    startTimeItemIndex--;
                    data.RemoveFirstRow(columns);
                }
            }
            return res;
        }

        //operations can involve multiple signals, so we need to create one EditSet for them
        public bool SetPointTime(double cur_time, double new_time, List<ColumnConfig> columns, bool bOverwriteSameTimePoints)
        {
            //can move and remove lines in the same call
            //remove and move signals separately, because can be dublicate lines, if moving the time
            if (double.IsNaN(new_time))
            {
                RemoveLine(cur_time, columns);
                return true;
            }

            //check whether collision must appear
            long samples = 0;
            // Counts the existing values at both times across the signals; zero means the moved
            // line is only an empty marker.
            foreach (ColumnConfig config in columns)
                if (config.DataSource is SignalSimpleSorted)
                {
                    SignalSimpleSorted signal = (SignalSimpleSorted)config.DataSource;
                    float valCur, valNew;
                    bool bNeedToMove = signal.TryGetPointValue(cur_time, out valCur);
                    bool bOverwritePoints = signal.TryGetPointValue(new_time, out valNew);
                    if (bNeedToMove)
                        samples++;
                    if (bOverwritePoints)
                        samples++;

                    // Without overwrite permission the move is refused when a signal has differing
                    // values at both times. Equal values, or a value at only one of the times, are
                    // allowed.
                    if (!bOverwriteSameTimePoints && bNeedToMove && bOverwritePoints && valCur != valNew)
                        return false;
                }

            //create edit edition step
            if (UndoStack != null)
                UndoStack.StartStep();

            // The marker at the old time goes in every case; the line either moves as a marker or
            // is carried by real values.
            SignalForEmptyPoints.RemoveSample(cur_time, UndoStack);
            if (samples == 0)//new entry - no actual data exist
                SignalForEmptyPoints.InsertPoint(new DataSample(new_time, (float)(SignalForEmptyPoints.PointsCnt + 1)), UndoStack);
            else
            {
                // A marker at the target time would duplicate a row that now carries real values.
                SignalForEmptyPoints.RemoveSample(new_time, UndoStack);
                foreach (ColumnConfig config in columns)
                    if (config.DataSource is SignalSimpleSorted)
                    {
                        SignalSimpleSorted signal = (SignalSimpleSorted)config.DataSource;
                        signal.MovePoint(cur_time, new_time, UndoStack);
                    }
            }

            if (UndoStack != null)
                UndoStack.EndStep();
            return true;
        }

        public void SetPointValue(double time, List<ColumnConfig> columns, int sigIndex, float value)
        {
            // NaN or infinity entered as a value means removing the value.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                // double.MaxValue is the time of the trailing empty row, which has no data to
                // change.
                if (time != double.MaxValue)
                    RemovePointValue(time, columns, sigIndex);
                return;
            }
            if (time == double.MaxValue)
                return;

            ColumnConfig config = columns[sigIndex];
            if (config.DataSource == null)
                return;
            SignalSimpleSorted signal = config.DataSource as SignalSimpleSorted;
            if (signal == null)
                return;

            //create edit edition step
            if (UndoStack != null)
                UndoStack.StartStep();
            signal.InsertPoint(new DataSample(time, value), UndoStack);
            // Once a real value exists at this time, the empty marker is no longer needed.
            SignalForEmptyPoints.RemoveSample(time, UndoStack);
            if (UndoStack != null)
                UndoStack.EndStep();
        }

        public void RemovePointValue(double time, List<ColumnConfig> columns, int sigIndex)
        {
            ColumnConfig config = columns[sigIndex];
            if (config.DataSource == null)
                return;
            SignalSimpleSorted signal = config.DataSource as SignalSimpleSorted;
            if (signal == null)
                return;

            //create edit edition step
            if (UndoStack != null)
                UndoStack.StartStep();

            signal.RemoveSample(time, UndoStack);

            //if no other data points exist at this time - add an empty marker point
            bool bHasExistingValueInTime = false;
            foreach (ColumnConfig config2 in columns)
                if (config2.DataSource != null)
                {
                    long rawIndex = config2.DataSource.FindPointByX(time);
                    // FindPointByX may return the nearest point, so the time is compared exactly
                    // to confirm a value at this time.
                    if (rawIndex >= 0 && rawIndex < config2.DataSource.PointsCnt && config2.DataSource.GetPointTime(rawIndex, false) == time)
                    {
                        bHasExistingValueInTime = true;
                        break;
                    }
                }
            // Keeps the row visible when its last value has been removed.
            if (!bHasExistingValueInTime)
                SignalForEmptyPoints.InsertPoint(new DataSample(time, (float)(SignalForEmptyPoints.PointsCnt + 1)), UndoStack);

            //close edit edition step
            if (UndoStack != null)
                UndoStack.EndStep();
        }

        public void RemoveLine(double time, List<ColumnConfig> columns)
        {
            RemoveLines(time, time, columns);
        }

        public void RemoveLines(double min_time, double max_time, List<ColumnConfig> columns)
        {
            //create edit edition step
            if (UndoStack != null)
                UndoStack.StartStep();

            foreach (ColumnConfig config in columns)
                if (config.DataSource != null)
                    if (config.DataSource is SignalSimpleSorted)
                    {
                        SignalSimpleSorted signal = (SignalSimpleSorted)config.DataSource;
                        signal.RemoveSamples(min_time, max_time, UndoStack);
                    }

            SignalForEmptyPoints.RemoveSamples(min_time, max_time, UndoStack);

            //close edit edition step
            if (UndoStack != null)
                UndoStack.EndStep();
        }

        public event SignalAbstractEventDelegate OnDataChanged;
        /// <summary>
        /// Marker changes are passed on so that views refresh when an empty row appears or
        /// disappears.
        /// </summary>
        void _signalEmptyPoints_OnDataChanged()
        {
 	        if (OnDataChanged != null)
                OnDataChanged();
        }
    }
}
