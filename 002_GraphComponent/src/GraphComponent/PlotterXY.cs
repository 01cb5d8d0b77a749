/*
 * Plots a table data source as X-Y points, joining consecutive table rows with lines and splitting
 * the data into segments at discontinuity samples. The DataSource setter subscribes to the
 * source's change event. That event and UpdateData only raise a dirty flag; DrawGraph does the
 * actual reload, copying the whole table into a cache and building a copy sorted by time and
 * value. DrawGraph walks the cache in table order to draw lines and segment-end markers.
 * FindNearestPoint binary-searches the sorted copy, so hit testing sees the data as of the last
 * successful reload in DrawGraph.
 */
using System;
using System.Drawing;
using Libraries.Drawing;
using Libraries.Themes;

namespace GraphComponent
    {
    public class PlotterXY : Plotter
        {
        //{ Constructors
        public PlotterXY (Libraries.Signals.IDataSourceTable dataSource, PaintSegmentsEnds paintSegmentsEnd, ThemePen themePen, GraphComponent.LineStyle lineStyle)
            : base (themePen)
            {
            // Assigning through the DataSource setter rather than the field subscribes to the
            // source's OnDataChanged event and marks the cache dirty.
            DataSource = dataSource;
            _lineStyle = lineStyle;
            _paintSegmentsEnd = paintSegmentsEnd;
            }

        public PlotterXY (Libraries.Signals.IDataSourceTable dataSource, PaintSegmentsEnds paintSegmentsEnd, Color color, GraphComponent.LineStyle lineStyle)
            : base (new ThemePen (color))
            {
            DataSource = dataSource;
            _lineStyle = lineStyle;
            _paintSegmentsEnd = paintSegmentsEnd;
            }

        public PlotterXY (Libraries.Signals.IDataSourceTable dataSource, PaintSegmentsEnds paintSegmentsEnd, ThemePen themePen)
            : this (dataSource, paintSegmentsEnd, themePen, GraphComponent.LineStyle.Linear)
            {
            }

        public PlotterXY (Libraries.Signals.IDataSourceTable dataSource, PaintSegmentsEnds paintSegmentsEnd, Color color)
            : this (dataSource, paintSegmentsEnd, color, GraphComponent.LineStyle.Linear)
            {
            }

        public PlotterXY (PlotterXY template)
            : base (template)
            {
            // Going through the DataSource setter subscribes the clone to the same source, so each
            // clone receives its own change notifications.
            DataSource = template._dataSource;
            _paintSegmentsEnd = template._paintSegmentsEnd;
            }

        public override IPlotter Clone ()
            {
            return new PlotterXY (this);
            }

        //}
        //{ Data source

        public Libraries.Signals.IDataSourceTable DataSource
            {
            get
                {
                return _dataSource;
                }
            set
                {
                // Re-assigning the current source returns early, so the handler is never added
                // twice to the same source.
                if (value == _dataSource)
                    return;

                // The old source is unsubscribed first, so it stops raising this plotter's dirty
                // flag once it has been replaced.
                if (_dataSource != null)
                    _dataSource.OnDataChanged -= _dataSource_OnDataChanged;

                // A null source is accepted: PointsCnt then gives 0, GetDataRange gives null
                // ranges, and the next DrawGraph empties the cache.
                if (value != null)
                    value.OnDataChanged += _dataSource_OnDataChanged;

                _dataSource = value;
                // Makes the next DrawGraph reload the table from the new source.
                _needUpdate = true;

                }
            }

        /// <summary>
        /// Only marks the cache stale; the table is read later, in DrawGraph, not inside the event.
        /// </summary>
        void _dataSource_OnDataChanged ()
            {
            _needUpdate = true;
            }
        
        Libraries.Signals.IDataSourceTable _dataSource;

        #region PaintSegmentsEnd

        /// <summary>
        /// Flags choosing where a 7-pixel dot marks segment ends: Begin for a segment starting at
        /// row 0, End for a segment ending at the last row, BeginInternal for a segment start after
        /// a discontinuity, and EndInternal for the last point before a discontinuity. They combine
        /// bitwise; for example, Begin | End = 3 marks only the two outer ends.
        /// </summary>
        [Flags]
        public enum PaintSegmentsEnds
            {
            None = 0,
            Begin = 1,
            End = 2,
            BeginInternal = 4,
            EndInternal = 8,
            }

        public PaintSegmentsEnds PaintSegmentsEnd
            {
            get
                {
                return _paintSegmentsEnd;
                }
            set
                {
                _paintSegmentsEnd = value;
                }
            }

        PaintSegmentsEnds _paintSegmentsEnd;

        #endregion

        public override void GetDataRange (out Libraries.Signals.RectD full_data_range, out Libraries.Signals.RectD full_sensor_range)
            {
            // Without a source both ranges are null, and the sub-plotter is not consulted.
            if (_dataSource == null)
                {
                full_data_range = null;
                full_sensor_range = null;
                return;
                }

            _dataSource.GetDataRange (out full_data_range, out full_sensor_range);

            // The sub-plotter's ranges are merged only when it has points. A null range on either
            // side is replaced by the other, and two non-null ranges are combined by calling Union
            // on the range from this plotter's source.
            if (SubPlotterAdaptor != null && SubPlotterAdaptor.Plotter.PointsCnt > 0)
                {
                Libraries.Signals.RectD full_data_range2, full_sensor_range2;
                SubPlotterAdaptor.Plotter.GetDataRange (out full_data_range2, out full_sensor_range2);
                if (full_data_range == null)
                    {
                    full_data_range = full_data_range2;
                    }
                else
                    {
                    if (full_data_range2 != null)
                        full_data_range.Union (full_data_range2);
                    }
                if (full_sensor_range == null)
                    {
                    full_sensor_range = full_sensor_range2;
                    }
                else
                    {
                    if (full_sensor_range2 != null)
                        full_sensor_range.Union (full_sensor_range2);
                    }

                }
            }

        public override long PointsCnt
            {
            get
                {
                if (_dataSource != null)
                    return _dataSource.PointsCnt;
                return 0;
                }
            }

        #region Cache data
        
        Libraries.Signals.DataSample[] _cacheData = new Libraries.Signals.DataSample[0]; // this array is overwritten every time it updates

        /// <summary>
        /// Pairs a cached sample with its row position in _cacheData. After sorting, a found sample
        /// can still be mapped back to its table row for GetPointAdditionalInfo and the marker.
        /// </summary>
        struct DataSampleInd : IComparable<DataSampleInd>
            {
            /// <summary>
            /// Row position in _cacheData; CompareTo ignores it.
            /// </summary>
            public readonly long Index;
            public Libraries.Signals.DataSample Sample;

            public DataSampleInd (long index, Libraries.Signals.DataSample templ)
                {
                Index = index;
                Sample = templ;
                }

            /// <summary>
            /// Builds a search key for Array.BinarySearch; the index is irrelevant there because
            /// comparison looks only at the sample.
            /// </summary>
            public DataSampleInd (long index, double time, float val)
                {
                Index = index;
                Sample = new Libraries.Signals.DataSample (time, val); ;
                }

            /// <summary>
            /// Orders by time, then by value, then puts a discontinuity before a regular sample
            /// with the same time and value; for example, (2.0, 5) sorts before (2.0, 7), which
            /// sorts before (3.0, 1). Samples equal in all three compare as 0, so their relative
            /// order after Array.Sort is unspecified.
            /// </summary>
            public int CompareTo (DataSampleInd other)
                {
                if (Sample.Time > other.Sample.Time)
                    return +1;
                if (Sample.Time < other.Sample.Time)
                    return -1;

                if (Sample.Value > other.Sample.Value)
                    return +1;
                if (Sample.Value < other.Sample.Value)
                    return -1;

                if (Sample.IsDiscontinuity)
                    {
                    if (other.Sample.IsDiscontinuity)
                        return 0;
                    return -1;
                    }
                else
                    {
                    if (other.Sample.IsDiscontinuity)
                        return +1;
                    return 0;
                    }
                }
            }

        DataSampleInd[] _indexData = new DataSampleInd[0]; // this array is overwritten every time it updates

        /// <summary>
        /// Rebuilds the sorted lookup from _cacheData. It must run after every successful reload,
        /// otherwise FindNearestPoint would search stale samples and report their old row numbers.
        /// </summary>
        void ReindexData ()
            {
            // Every slot up to the new length is overwritten by the loop below, so no entry from
            // an earlier load survives.
            Array.Resize (ref _indexData, _cacheData.Length);
            for (int i = 0; i < _cacheData.Length; i++)
                _indexData[i] = new DataSampleInd (i, _cacheData[i]);
            Array.Sort (_indexData);
            }

        /// <summary>
        /// Set when the last reload attempt failed; DrawGraph then keeps _needUpdate raised so the
        /// reload is retried on the next draw.
        /// </summary>
        bool _dataUnavailable;
        bool _needUpdate = true;

        public override void ClearCachePoints ()
            {
            // Only schedules a reload: the cached arrays stay in place, and FindNearestPoint keeps
            // using them until the next DrawGraph.
            _needUpdate = true;
            }

        public override void UpdateData (Axis xAxis, bool bForceUpdate, Helpers.DelayedFinalizer fin, Libraries.Signals.AbortFlag asyncAbort)
            {
            // Loading is left to DrawGraph; a forced update here only raises the dirty flag, so
            // the next draw rereads the table.
            _needUpdate |= bForceUpdate;
            base.UpdateData (xAxis, bForceUpdate, fin, asyncAbort);
            }
        #endregion

        public override bool DrawGraph (DrawBuffer gg, Axis xAxis, Axis yAxis, Rectangle rtWindow)
            {
            // The pen and brush are read once, before the loop, and reused for every primitive.
            PenDescr pnCached = ThemePen.Info;
            BrushDescr brCached = ThemePenToBrush;

            if (_needUpdate)
                {
                // The flag is cleared before loading and set again below on failure, so a failed
                // load is retried on every later draw.
                _needUpdate = false;
                if (_dataSource == null)
                    {
                    // Without a source, the cache is emptied and counts as available, so no points
                    // are drawn but the base drawing still runs.
                    Array.Resize (ref _cacheData, 0);
                    _dataUnavailable = false;
                    }
                else
                    _dataUnavailable = !_dataSource.GetTableData (0, (int)_dataSource.PointsCnt, ref _cacheData);

                // On failure nothing is drawn and false is returned; ReindexData is skipped, so
                // FindNearestPoint keeps its previous sorted lookup.
                if (_dataUnavailable)
                    {
                    _needUpdate = true;
                    return false;
                    }

                ReindexData ();
                }

            // The clip area reaches 5 pixels past each window edge, so a marker centred slightly
            // outside the window still shows its visible part.
            Libraries.Signals.RectD rt2 = new Libraries.Signals.RectD (-5, rtWindow.Width + 5, -5, rtWindow.Height + 5);

            // sample0 holds the previous row and sample1 the current one; starting both as
            // discontinuities makes row 0 count as a segment start.
            Libraries.Signals.DataSample sample0 = Libraries.Signals.DataSample.Discontinuity;
            Libraries.Signals.DataSample sample1 = Libraries.Signals.DataSample.Discontinuity;
            // prevwasdiscont is true when the current row starts a segment. prevprevwasdiscont,
            // copied at the top of the loop, then tells whether the previous row did, that is,
            // whether a segment that just ended had a single point.
            bool prevwasdiscont = false;

            // Floored screen position of the last regular row. It is updated only for regular
            // rows, so at a discontinuity it still points at the end of the finished segment.
            double prevy = double.NaN, prevx = double.NaN;
            for (int i = 0; i < _cacheData.Length; i++)
                {
                bool prevprevwasdiscont = prevwasdiscont;
                prevwasdiscont = false;
                // Saved before this row can overwrite prevx and prevy, so the end-of-segment
                // marker below uses the previous row's position.
                double prevprevx = prevx, prevprevy = prevy;
                sample0 = sample1;
                sample1 = _cacheData[i];

                if (sample1.IsDiscontinuity)
                    {
                    // Only the first discontinuity after a regular row closes a segment; further
                    // consecutive discontinuities draw nothing.
                    if (!sample0.IsDiscontinuity)
                        {
                        if ((_paintSegmentsEnd & PaintSegmentsEnds.EndInternal) != 0)
                            {
                            if (GetClipCode (rt2, prevprevx, prevprevy) == 0)
                                gg.FillEllipse (brCached, (int)prevprevx - 3, (int)prevprevy - 3, 7, 7);
                            }
                        else if (prevprevwasdiscont && _lineStyle == GraphComponent.LineStyle.Linear)
                            {
                            // Without an end marker, a one-point segment in Linear style would
                            // have no line and no dot, so a single pixel is set to keep it
                            // visible. The point styles already drew a 3×3 square for it when it
                            // started.
                            if (GetClipCode (rt2, prevprevx, prevprevy) == 0)
                                gg.FillRectangle (brCached, (float)prevprevx, (float)prevprevy, 1, 1);
                            }
                        }
                    }
                else
                    {
                    // Flooring puts both coordinates on whole pixels, so the same-pixel check
                    // against the previous row below compares exact values.
                    prevy = Math.Floor (yAxis.ValueToScreenSaturated (sample1.Value));
                    prevx = Math.Floor (xAxis.ValueToScreenSaturated (sample1.Time));

                    if (sample0.IsDiscontinuity)
                        {
                        prevwasdiscont = true;
                        bool bPaintSegmentsEnd;
                        // Row 0 is governed by Begin, and any later segment start by
                        // BeginInternal.
                        if (i == 0)
                            {
                            bPaintSegmentsEnd = (_paintSegmentsEnd & PaintSegmentsEnds.Begin) != 0;
                            }
                        else
                            {
                            bPaintSegmentsEnd = (_paintSegmentsEnd & PaintSegmentsEnds.BeginInternal) != 0;
                            }
                        if (bPaintSegmentsEnd)
                            {
                            // The 7×7 box starts 3 pixels left of and above the point, which
                            // centres the dot on it.
                            if (GetClipCode (rt2, prevx, prevy) == 0)
                                gg.FillEllipse (brCached, (int)prevx - 3, (int)prevy - 3, 7, 7);
                            }
                        else
                            {
                            // Without a start marker, the point styles draw their usual 3×3 square
                            // here; Linear draws nothing until the line to the next row.
                            if ((_lineStyle == GraphComponent.LineStyle.Stepwise ||
                                _lineStyle == GraphComponent.LineStyle.LinearDotted ||
                                _lineStyle == GraphComponent.LineStyle.LinearAutoDotted ||
                                _lineStyle == GraphComponent.LineStyle.None) && GetClipCode (rt2, prevx, prevy) == 0)
                                gg.FillRectangle (brCached, (int)prevx - 1, (int)prevy - 1, 3, 3);
                            }
                        }
                    else
                        {
                        if ((_lineStyle == GraphComponent.LineStyle.Stepwise ||
                            _lineStyle == GraphComponent.LineStyle.LinearDotted ||
                            _lineStyle == GraphComponent.LineStyle.LinearAutoDotted ||
                            _lineStyle == GraphComponent.LineStyle.None) && GetClipCode (rt2, prevx, prevy) == 0)
                            {
                            gg.FillRectangle (brCached, (int)prevx - 1, (int)prevy - 1, 3, 3);
                            }
                        if (_lineStyle != GraphComponent.LineStyle.None)
                            {
                            // The previous row's position is recomputed from sample0 instead of
                            // reusing prevprevx and prevprevy.
                            double y2 = Math.Floor (yAxis.ValueToScreenSaturated (sample0.Value));
                            double x2 = Math.Floor (xAxis.ValueToScreenSaturated (sample0.Time));

                            // When both rows land on the same pixel, a single pixel is set instead
                            // of drawing a zero-length line.
                            if (prevy == y2 && prevx == x2)
                                {
                                gg.FillRectangle (brCached, (float)prevx, (float)prevy, 1, 1);
                                }
                            else
                                {
                                // The line is drawn only when ClipLine reports that part of it
                                // lies in rt2; ClipLine takes the end points by reference.
                                if (ClipLine (rt2, ref x2, ref y2, ref prevx, ref prevy))
                                    gg.DrawLine (pnCached, (float)x2, (float)y2, (float)prevx, (float)prevy);
                                }
                            }
                        }
                    }
                }

            // Closes the last segment when the data does not end on a discontinuity. The End flag
            // gives a dot; otherwise a one-point final segment in Linear style gets a single
            // pixel, as in the case above.
            if (_cacheData.Length > 0 && !sample1.IsDiscontinuity)
                {
                if ((_paintSegmentsEnd & PaintSegmentsEnds.End) != 0)
                    {
                    if (GetClipCode (rt2, prevx, prevy) == 0)
                        gg.FillEllipse (brCached, (int)prevx - 3, (int)prevy - 3, 7, 7);
                    }
                else if (_lineStyle == GraphComponent.LineStyle.Linear & prevwasdiscont)
                    {
                    if (GetClipCode (rt2, prevx, prevy) == 0)
                        gg.FillRectangle (brCached, (float)prevx, (float)prevy, 1, 1);
                    }
                }

            // The non-short-circuit & always evaluates base.DrawGraph, so the base drawing runs
            // whatever the left operand is.
            return !_dataUnavailable & base.DrawGraph (gg, xAxis, yAxis, rtWindow);
            }

        public override bool FindNearestPoint (Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, string yAxisNameOverride, out MarkerPosInfo pos, out int dist2)
            {
            // Negative search radii are taken as their absolute values.
            if (spyX < 0)
                spyX = -spyX;
            if (spyY < 0)
                spyY = -spyY;

            dist2 = int.MaxValue;

            // Converts the pixel box around the cursor into data coordinates; the right X edge
            // uses spyX + 1 so that the rightmost pixel column is covered.
            double vx1 = xAxis.ScreenToValue (ptCur.X - spyX);
            double vx2 = xAxis.ScreenToValue (ptCur.X + spyX + 1);
            // vy1 comes from the upper screen edge and vy2 from the lower one; the value filter
            // below treats vy2 as the lower bound and vy1 as the upper bound.
            float vy1 = (float)connectedGraph.Axis.ScreenToValue (ptCur.Y - spyY);
            float vy2 = (float)connectedGraph.Axis.ScreenToValue (ptCur.Y + spyY);

            // Keys (vx1, vy2) and (vx2, vy1) bracket the sorted rows. A missing key returns the
            // complement of its insertion point, so index becomes the first row at or after the
            // lower key and indexEnd the last row before the upper key. For example, with
            // insertion points 4 and 9, rows 4 to 8 are examined.
            int index = Array.BinarySearch (_indexData, new DataSampleInd (0, vx1, vy2));
            int indexEnd = Array.BinarySearch (_indexData, new DataSampleInd (0, vx2, vy1));
            if (index < 0)
                index = ~index;

            if (indexEnd < 0)
                indexEnd = ~indexEnd - 1;

            if (indexEnd < index)
                {
                pos = null;
                return false;
                }

            int nearest = -1; // found nearest sample

            // Sorting is by time first, so rows in this span can still have values outside the
            // box; each row is filtered by value and then by pixel distance.
            for (int i = index; i <= indexEnd; i++)
                {
                Libraries.Signals.DataSample sampleCur = _indexData[i].Sample;
                if (sampleCur.IsDiscontinuity)
                    continue;

                if (sampleCur.Value < vy2)
                    continue;
                if (sampleCur.Value > vy1)
                    continue;

                // Offsets are measured in whole pixels, using the same flooring as DrawGraph, so a
                // hit matches where the point was painted.
                int tx = (int)Math.Floor (xAxis.ValueToScreenSaturated (sampleCur.Time)) - ptCur.X;
                int ty = (int)Math.Floor (connectedGraph.Axis.ValueToScreenSaturated (sampleCur.Value)) - ptCur.Y;

                // Rejects rows outside the rectangular box; for example, with spyX = 3, a row 4
                // pixels left of the cursor is skipped even if its value matches.
                if (Math.Abs (tx) > spyX || Math.Abs (ty) > spyY)
                    continue;

                // Here tx and ty are at most spyX and spyY, so the squares stay small. The strict
                // < keeps the first of several equally distant rows.
                int d2 = tx * tx + ty * ty;
                if (d2 < dist2)
                    {
                    dist2 = d2;
                    nearest = i;
                    }
                }

            if (nearest == -1)
                {
                pos = null;
                return false;
                }

            Libraries.Signals.DataSample sample = _indexData[nearest].Sample;
            Libraries.PointD valPoint = new Libraries.PointD (sample.Time, sample.Value);
            // The stored row index, not the position in the sorted array, identifies the point to
            // the source and the marker.
            long iPoint = _indexData[nearest].Index;
            string addInfo = _dataSource == null ? "" : _dataSource.GetPointAdditionalInfo (iPoint);

            pos = new MarkerPosInfo (valPoint, connectedGraph, iPoint);
            pos.MarkerBrushOverride = ThemePenToBrush;

            FillMarkerText (pos, xAxis, yAxisNameOverride, addInfo);

            return true;
            }

        public override void Dispose ()
            {
            base.Dispose ();
            // Unsubscribing removes the source's reference to this plotter through the event.
            // Clearing the field makes PointsCnt return 0 and GetDataRange return null ranges.
            if (_dataSource != null)
                _dataSource.OnDataChanged -= _dataSource_OnDataChanged;

            _dataSource = null;
            }
        }
    }
