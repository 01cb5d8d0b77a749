/*
 * Plots a signal source whose data arrives already reduced to screen columns: each GraphSample
 * gives a ScreenPosX and a min/max value span, or marks a discontinuity. UpdateData fetches a new
 * sample array from the source, possibly in an abortable pass, and hands it to a DelayedFinalizer
 * whose callbacks swap it into _Data under lock (this). DrawGraph and FindNearestPoint hold the
 * same lock while reading _Data, so a swap cannot land mid-draw or mid-search. Drawing joins each
 * column's span to the previous one with a vertical stroke, a straight or stepped line, or a
 * filled band, depending on the line style and the gap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Drawing;
using Libraries.Themes;

namespace GraphComponent
    {
    public class PlotterY_t : Plotter
        {
        //{ Constructors
        public PlotterY_t (Libraries.Signals.IDataSource dataSource, ThemePen themePen, LineStyle lineStyle)
            : base (themePen)
            {
            // Assigning through the setter subscribes to the source and marks the data as needing
            // a fetch.
            DataSource = dataSource;
            _lineStyle = lineStyle;
            }

        public PlotterY_t (Libraries.Signals.IDataSource dataSource, Color color, LineStyle lineStyle)
            : base (new ThemePen (color))
            {
            DataSource = dataSource;
            _lineStyle = lineStyle;
            }

        public PlotterY_t (Libraries.Signals.IDataSource dataSource, ThemePen themePen)
            : this (dataSource, themePen, LineStyle.Linear)
            {
            }

        public PlotterY_t (Libraries.Signals.IDataSource dataSource, Color color)
            : this (dataSource, color, LineStyle.Linear)
            {
            }

        public PlotterY_t (PlotterY_t template)
            : base (template)
            {
            // Going through DataSource subscribes the clone to the same source.
            DataSource = template._dataSource;
            }

        public override IPlotter Clone ()
            {
            return new PlotterY_t (this);
            }

        //}
        //{ DataSource

        public Libraries.Signals.IDataSource DataSource
            {
            get
                {
                return _dataSource;
                }
            set
                {
                // Null becomes an empty source, so GetDataRange, UpdateData and PointsCnt can call
                // _dataSource without a null check.
                if (value == null)
                    value = new Libraries.Signals.DataSourceEmpty ();
                // Re-assigning the current source does nothing, so the handler is not added twice.
                if (value == _dataSource)
                    return;

                // The previous source is unsubscribed, so it no longer raises this plotter's dirty
                // flag.
                if (_dataSource != null)
                    _dataSource.OnDataChanged -= _dataSource_OnDataChanged;

                value.OnDataChanged += _dataSource_OnDataChanged;
                _dataSource = value;
                // Makes the next UpdateData fetch from the new source even when the update is not
                // forced.
                _needUpdate = true;
                }
            }

        /// <summary>
        /// Only marks the data stale; the fetch happens in the next UpdateData.
        /// </summary>
        void _dataSource_OnDataChanged ()
            {
            _needUpdate = true;
            }

        Libraries.Signals.IDataSource _dataSource;

        //}

        public override bool FindNearestPoint (Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, string yAxisNameOverride, out MarkerPosInfo pos, out int dist2)
            {
            if (spyX < 0)
                spyX = -spyX;
            if (spyY < 0)
                spyY = -spyY;

            // bestPoint, anchor and dist2 carry the best hit out of the locked block; dist2 left
            // at int.MaxValue means nothing was found.
            Libraries.PointD bestPoint = new Libraries.PointD (double.NaN, double.NaN);
            dist2 = int.MaxValue;
            AnchorXY anchor = AnchorXY.LeftBottom;

            string addInfo;
            long iPoint;

            // _Data can be replaced by the finalizer callbacks registered in UpdateData, which
            // take the same lock.
            lock (this)
                {
                if (_Data == null || _Data.Length == 0)
                    {
                    pos = null;
                    return false;
                    }

                // The key sets only ScreenPosX, at the left edge of the search box; both the
                // search and the early break below rely on _Data being ordered by ScreenPosX.
                Libraries.Signals.GraphSample key = new Libraries.Signals.GraphSample () { ScreenPosX = ptCur.X - spyX };
                int index = Array.BinarySearch (_Data, key, new Libraries.Signals.GraphSampleComparer ());
                // A missing key returns the complement of its insertion point, which is the first
                // column at or to the right of the left edge.
                if (index < 0)
                    index = ~index;

                for (int i = index; i < _Data.Length; i++)
                    {
                    if (_Data[i].IsDiscontinuity)
                        continue;

                    int tx, ty1, ty2, ty;

                    // Columns still left of the box are skipped, and the first column right of it
                    // ends the scan. For example, with the cursor at X 200 and spyX 4, only
                    // columns 196 to 204 are examined.
                    tx = _Data[i].ScreenPosX - ptCur.X;
                    if (tx < -spyX)
                        continue;

                    if (tx > spyX)
                        break;

                    // A column covers a range of values, so the vertical distance is taken to
                    // whichever of its min and max points is closer to the cursor.
                    ty1 = Math.Abs ((int)Math.Floor (connectedGraph.Axis.ValueToScreenSaturated (_Data[i].MinPoint.Y)) - ptCur.Y);
                    ty2 = Math.Abs ((int)Math.Floor (connectedGraph.Axis.ValueToScreenSaturated (_Data[i].MaxPoint.Y)) - ptCur.Y);
                    ty = Math.Min (ty2, ty1);

                    if (ty > spyY)
                        continue;

                    int d2 = tx * tx + ty * ty;
                    // The strict comparison keeps the leftmost of several equally distant columns.
                    if (dist2 > d2)
                        {
                        dist2 = d2;

                        // The nearer end of the span is reported: the min point anchors the marker
                        // at LeftBottom, the max point at LeftTop. On a tie the max point is
                        // chosen.
                        if (ty1 < ty2)
                            {
                            bestPoint = _Data[i].MinPoint;
                            anchor = AnchorXY.LeftBottom;
                            }
                        else
                            {
                            bestPoint = _Data[i].MaxPoint;
                            anchor = AnchorXY.LeftTop;
                            }
                        }
                    }
                }

            // Any accepted distance is bounded by spyX and spyY, so int.MaxValue remains only when
            // no column passed the filters.
            if (dist2 == int.MaxValue)
                {
                pos = null;
                return false;
                }

            addInfo = "";

            // For a source that does not implement IDataSourceTable there is no table index; the
            // point is found again by its X value, since screen samples keep no table index.
            Libraries.Signals.IDataSourceTable table = _dataSource as Libraries.Signals.IDataSourceTable;
            // iPoint stays -1 and addInfo stays empty when the source has no table.
            iPoint = -1;
            if (table != null)
                {
                iPoint = table.FindPointByX (bestPoint.X);
                addInfo = table.GetPointAdditionalInfo (iPoint);
                }

            pos = new MarkerPosInfo (bestPoint, connectedGraph, iPoint);
            pos.MarkerBrushOverride = ThemePenToBrush;
            pos.Anchor = anchor;

            FillMarkerText (pos, xAxis, yAxisNameOverride, addInfo);

            return true;
            }

        //{ GetDataRange

        public override void GetDataRange (out Libraries.Signals.RectD full_data_range, out Libraries.Signals.RectD full_sensor_range)
            {
            // Merges the sub-plotter's ranges when it has points. A null range on either side is
            // replaced by the other, and two non-null ranges are combined by calling Union on this
            // source's range.
            _dataSource.GetDataRange (out full_data_range, out full_sensor_range);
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

        //}
        //{ Cache array

        Libraries.Signals.GraphSample[] _Data = new Libraries.Signals.GraphSample[0];
        /// <summary>
        /// Records whether the source reported failure for the array now held in _Data; the two
        /// fields are written together under the lock.
        /// </summary>
        bool _dataUnavailable;
        /// <summary>
        /// Starts true, so the first UpdateData fetches data even when the update is not forced.
        /// </summary>
        bool _needUpdate = true;

        public override void ClearCachePoints ()
            {
            // Emptying _Data under the lock makes DrawGraph draw nothing and FindNearestPoint find
            // nothing until UpdateData fetches again.
            lock (this)
                {
                _needUpdate = true;
                Array.Resize (ref _Data, 0);
                }
            }

        public override void UpdateData (Axis xAxis, bool bForceUpdate, Helpers.DelayedFinalizer fin, Libraries.Signals.AbortFlag asyncAbort)
            {
            // A pending change from the source turns this call into a forced update, and the
            // upgraded flag is also passed on to the base.
            bForceUpdate |= _needUpdate;
            if (bForceUpdate)
                {
                // Cleared before fetching, so a change event that arrives during the fetch raises
                // it again and the next call fetches anew.
                _needUpdate = false;

                Libraries.Signals.GraphSample[] newData = null;
                // The fetch runs outside the lock; only publishing the result is locked, so
                // drawing is not blocked for the length of the fetch.
                bool res = _dataSource.GetGraphData (xAxis, ref newData, asyncAbort);

                // The new array is published only when the finalizer fires, not here, so _Data
                // keeps the old data until then.
                fin.OnFinalize += delegate
                    {
                    lock (this)
                        {
                        _Data = newData;
                        _dataUnavailable = !res;
                        }
                    };

                // When the pass was not aborted, the result is also published if the finalizer
                // aborts. This is skipped when another update has been requested since, because
                // _needUpdate is then true and a newer fetch will follow.
                if (!asyncAbort.Aborted)
                    {
                    fin.OnAbort += delegate
                        {
                        lock (this)
                            {
                        // no harm in action if data sound - it will take only a little time to update again
                        if (!_needUpdate)
                                {
                                _Data = newData;
                                _dataUnavailable = !res;
                                }
                        }
                        };
                    }
                else
                    {
                    // An aborted fetch may be incomplete, so the flag is raised again to fetch on
                    // the next call.
                    _needUpdate = true;
                    }
                }

            // The base receives bForceUpdate after it has absorbed _needUpdate.
            base.UpdateData (xAxis, bForceUpdate, fin, asyncAbort);
            }

        //}
        //{ Drawing

        public override bool DrawGraph (DrawBuffer gg, Axis xAxis, Axis yAxis, Rectangle rtWindow)
            {
            // The clip area reaches 5 pixels beyond each window edge.
            Libraries.Signals.RectD clientRect = new Libraries.Signals.RectD (-5, rtWindow.Width + 5, -5, rtWindow.Height + 5);
            PointF prevPointMin = new PointF ();
            PointF prevPointMax = new PointF ();
            PointF curPointMin = new PointF ();
            PointF curPointMax = new PointF ();
            // prev starts as a discontinuity, so the first column is treated as a segment start.
            Libraries.Signals.GraphSample prev = Libraries.Signals.GraphSample.Discontinuity (0);

            bool bGood = true;

            // Held for the whole draw, including base.DrawGraph.
            lock (this)
                { // to prevent losing data to which _Data points, one should wait 
                // After a failed fetch, nothing is drawn from _Data, but base.DrawGraph still runs
                // and the result is false.
                if (_dataUnavailable)
                    {
                    bGood = false;
                    }
                else
                    {
                        // Point squares are drawn for Stepwise, LinearDotted and None.
                        bool fDotLines = _lineStyle == GraphComponent.LineStyle.Stepwise ||
                        _lineStyle == GraphComponent.LineStyle.LinearDotted ||
                        _lineStyle == GraphComponent.LineStyle.None;

                        // LinearAutoDotted turns point squares on once two adjacent plain points
                        // (neither a range nor a discontinuity) lie 10 or more pixels apart, for
                        // example columns at X 100 and 112. A range or a discontinuity breaks a
                        // run.
                        if (_lineStyle == GraphComponent.LineStyle.LinearAutoDotted)
                        {
                            for (int i = 0; i < (_Data?.Length ?? 0); i++)
                            {
                                if (_Data[i].IsRange || _Data[i].IsDiscontinuity)
                                    continue;

                                // The inner loop advances the shared counter through a run of
                                // plain points; setting it to _Data.Length after the first wide
                                // gap also ends the outer loop.
                                for (i++; i < _Data.Length; i++)
                                {
                                    if (_Data[i].IsRange || _Data[i].IsDiscontinuity)
                                        break;

                                    if (Math.Abs(_Data[i].ScreenPosX - _Data[i - 1].ScreenPosX) >= 10.0f)
                                    {
                                        fDotLines = true;
                                        i = _Data.Length;
                                        break;
                                    }
                                }
                            }
                        }

                    PenDescr pnCached = ThemePen.Info;
                    BrushDescr brCached = ThemePenToBrush;

                    for (int i = 0; i < (_Data?.Length ?? 0); i++)
                        {
                        // Each pass shifts the samples: next takes the column from the previous
                        // pass and prev takes the current column, despite the names.
                        Libraries.Signals.GraphSample next = prev;
                        prev = _Data[i];

                        if (prev.IsDiscontinuity)
                            continue;

                        // y2 is the upper (smaller) pixel row of the column's span and y1 the
                        // lower one, whichever of MinPoint and MaxPoint maps higher.
                        double y_min_y = Math.Floor (yAxis.ValueToScreen (prev.MinPoint.Y));
                        double y_max_y = Math.Floor (yAxis.ValueToScreen (prev.MaxPoint.Y));
                        double y2 = Math.Min (y_min_y, y_max_y);
                        double y1 = Math.Max (y_min_y, y_max_y);
                        int prevx = next.ScreenPosX;
                        int x = prev.ScreenPosX;
                        double x2 = prevx;
                        double x1 = x;

                        if (fDotLines)
                            {
                            x1 = x;
                            if (GetClipCode (clientRect, x1, y2) == 0)
                                gg.FillRectangle (brCached, x - 1, (int)y2 - 1, 3, 3);
                            // The second square is skipped when the span is one pixel, so only one
                            // square is drawn.
                            if (GetClipCode (clientRect, x1, y1) == 0 && y2 != y1)
                                gg.FillRectangle (brCached, x - 1, (int)y1 - 1, 3, 3);
                            }
                        if (_lineStyle != GraphComponent.LineStyle.None)
                            {
                            // A column after a discontinuity starts a segment and is drawn on its
                            // own as a vertical stroke over its span.
                            if (next.IsDiscontinuity)
                                {
                                x1 = x;
                                // ClipLine receives x1 for both ends, so the stroke stays
                                // vertical.
                                if (ClipLine (clientRect, ref x1, ref y2, ref x1, ref y1))
                                    {
                                    // If this column is also the last one, or is followed by a
                                    // column whose MinPoint.Y fails Libraries.Check.Valid, it
                                    // stands alone. A span under 2 pixels (abs(y2 − y1) + 1 < 3)
                                    // is then drawn as a 3×3 square so it remains visible.
                                    if (i == _Data.Length - 1 || !Libraries.Check.Valid (_Data[i + 1].MinPoint.Y))
                                        {
                                        if (Math.Abs (y2 - y1) + 1 < 3)
                                            {
                                            gg.FillRectangle (brCached, (float)x1 - 1, (float)y1 - 1, 3, 3);
                                            continue;
                                            }
                                        }
                                    // A zero-height span sets one pixel instead of drawing a
                                    // zero-length line.
                                    if (y2 == y1)
                                        gg.FillRectangle (brCached, (float)x1, (float)y2, 1, 1);
                                    else
                                        gg.DrawLine (pnCached, (float)x1, (float)y1, (float)x1, (float)y2);
                                    }
                                }
                            else
                                {
                                // y2_prev and y1_prev are the previous column's upper and lower
                                // pixel rows, derived the same way.
                                y_min_y = Math.Floor (yAxis.ValueToScreen (next.MinPoint.Y));
                                y_max_y = Math.Floor (yAxis.ValueToScreen (next.MaxPoint.Y));
                                double y2_prev = Math.Min (y_min_y, y_max_y);
                                double y1_prev = Math.Max (y_min_y, y_max_y);

                                // Adjacent or overlapping columns (prevx at least x − 1) are
                                // joined by stretching the current vertical stroke to reach the
                                // previous span. For example, a previous span of 50–60 and a
                                // current span of 70–80 give y2 = min(70, 60) = 60 and y1 =
                                // max(80, 50) = 80: one stroke from 60 to 80.
                                if (prevx >= x - 1)
                                    {
                                    y2 = Math.Min (y2, y1_prev);
                                    y1 = Math.Max (y1, y2_prev);
                                    if (ClipLine (clientRect, ref x1, ref y2, ref x1, ref y1))
                                        {
                                        if (y2 == y1)
                                            gg.FillRectangle (brCached, (float)x1, (float)y2, 1, 1);
                                        else
                                            gg.DrawLine (pnCached, (float)x1, (float)y2, (float)x1, (float)y1);
                                        }
                                    }
                                else if (y2_prev == y1_prev && y2 == y1)
                                    {
                                    // Across a gap between two single-pixel points, Stepwise draws
                                    // a horizontal line at the previous height and then a vertical
                                    // line at the current column; the other styles draw one
                                    // straight line.
                                    if (_lineStyle == GraphComponent.LineStyle.Stepwise && x != prevx)
                                        {
                                        if (ClipLine (clientRect, ref x2, ref y2_prev, ref x1, ref y2_prev))
                                            gg.DrawLine (pnCached, (float)x2, (float)y2_prev, (float)x1, (float)y2_prev);
                                        if (ClipLine (clientRect, ref x1, ref y2_prev, ref x1, ref y2))
                                            gg.DrawLine (pnCached, (float)x1, (float)y2_prev, (float)x1, (float)y2);
                                        }
                                    else
                                        {
                                        if (ClipLine (clientRect, ref x2, ref y2_prev, ref x1, ref y2))
                                            {
                                            if (x2 == x1 && y2_prev == y2)
                                                gg.FillRectangle (brCached, (float)x1, (float)y2, 1, 1);
                                            else
                                                {
                                                // Values that truncate to the same row are floored,
                                                // so the line is exactly horizontal.
                                                if ((int)y2_prev == (int)y2)
                                                    { y2_prev = Math.Floor (y2_prev); y2 = Math.Floor (y2); }
                                                gg.DrawLine (pnCached, (float)x1, (float)y2, (float)x2, (float)y2_prev);
                                                }
                                            }
                                        }
                                    }
                                else
                                    {
                                    // Otherwise at least one column is a range across a gap, and
                                    // the band between the two spans is outlined and filled as a
                                    // quadrilateral.
                                    prevPointMax.X = prevPointMin.X = prevx;
                                    curPointMax.X = curPointMin.X = x;
                                    // A single-pixel span is widened by one pixel each way so the
                                    // band has height; for example, a point at row 40 becomes rows
                                    // 39 to 41.
                                    prevPointMax.Y = (float)(y2_prev == y1_prev ? y1_prev + 1 : y1_prev);
                                    prevPointMin.Y = (float)(y2_prev == y1_prev ? y2_prev - 1 : y2_prev);
                                    curPointMax.Y = (float)(y2 == y1 ? y1 + 1 : y1);
                                    curPointMin.Y = (float)(y2 == y1 ? y2 - 1 : y2);
                                    if (
                                        (prevPointMax.Y >= clientRect.Bottom && prevPointMin.Y <= clientRect.Top) ||
                                        (curPointMax.Y >= clientRect.Bottom && curPointMin.Y <= clientRect.Top)
                                        )
                                        {
                                        // The max edge runs from the previous column to the
                                        // current one and the min edge runs back the other way;
                                        // together they outline the band.
                                        double X = prevPointMax.X, Y = prevPointMax.Y, X1 = curPointMax.X, Y1 = curPointMax.Y;
                                        if (ClipLine (clientRect, ref X, ref Y, ref X1, ref Y1))
                                            gg.DrawLine (pnCached, (float)X, (float)Y, (float)X1, (float)Y1);
                                        X = curPointMin.X;
                                        Y = curPointMin.Y;
                                        X1 = prevPointMin.X;
                                        Y1 = prevPointMin.Y;
                                        if (ClipLine (clientRect, ref X, ref Y, ref X1, ref Y1))
                                            gg.DrawLine (pnCached, (float)X, (float)Y, (float)X1, (float)Y1);
                                        // The current end moves one pixel right, so the filled
                                        // polygon also covers the current column.
                                        curPointMax.X = curPointMin.X = x + 1;
                                        X = prevPointMax.X;
                                        Y = prevPointMax.Y;
                                        X1 = curPointMax.X;
                                        Y1 = curPointMax.Y;
                                        // If an edge lies wholly outside the clip area, both its
                                        // ends are clamped before filling: to clientRect.Top for
                                        // the max edge, to clientRect.Bottom for the min edge.
                                        if (!ClipLine (clientRect, ref X, ref Y, ref X1, ref Y1))
                                            if (prevPointMax.Y > clientRect.Top)
                                                prevPointMax.Y = curPointMax.Y = (float)clientRect.Top;
                                        X = curPointMin.X;
                                        Y = curPointMin.Y;
                                        X1 = prevPointMin.X;
                                        Y1 = prevPointMin.Y;
                                        if (!ClipLine (clientRect, ref X, ref Y, ref X1, ref Y1))
                                            if (curPointMin.Y < clientRect.Bottom)
                                                curPointMin.Y = prevPointMin.Y = (float)clientRect.Bottom;
                                        // The corners go around the band: along the max edge, down
                                        // the current column, then back along the min edge.
                                        PointF[] pp = new PointF[] { prevPointMax, curPointMax, curPointMin, prevPointMin };
                                        gg.FillPolygon (brCached, pp, FillMode.Alternate);
                                        }
                                    }
                                }
                            }
                        }
                    }
                // base.DrawGraph runs inside the lock and its result is combined with bGood, so a
                // failure on either side makes the draw report false.
                bGood &= base.DrawGraph (gg, xAxis, yAxis, rtWindow);
                }
            return bGood;
            }

        public override long PointsCnt
            {
            get
                {
                // There is no null check here; it relies on the setter replacing null with an
                // empty source.
                return _dataSource.PointsCnt;
                }
            }

        #region IDisposable Members

        public override void Dispose ()
            {
            base.Dispose ();
            // Unsubscribing removes the source's reference to this plotter. After Dispose,
            // _dataSource is null, so PointsCnt, GetDataRange and UpdateData, which use it without
            // a check, must not be called.
            if (_dataSource != null)
                _dataSource.OnDataChanged -= _dataSource_OnDataChanged;

            _dataSource = null;
            }
        #endregion
        }

    //}
    }
