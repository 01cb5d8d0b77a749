/*
 * Draws one series as a translucent band between each sample's minimum and maximum, plus a line or
 * dot markers through the sample averages, and finds the sample nearest the cursor for markers.
 * UpdateData asks the data source for samples that already carry their screen X, and swaps them
 * into _Data only from the finalizer callbacks, under lock(this). DrawGraph and FindNearestPoint
 * read _Data under the same lock. Source change events and ClearCachePoints only raise
 * _needUpdate, so fresh data appears after the next UpdateData and then DrawGraph. In DrawGraph,
 * each run of valid samples is gathered into three pixel lists, clipped by VerifyPolygon and drawn
 * at every gap.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

using Libraries;
using Libraries.Drawing;
using Libraries.Signals;
using Libraries.Themes;
using GraphComponent.Helpers;

#endregion

namespace GraphComponent
{
    /// <summary>
    /// Класс, рисующий график зависимости вероятности Y от времени t
    /// </summary>
    public class PlotterProb_Y_t : Plotter
    {
        #region Поля/Свойства/Локальные константы

        // Источник данных
        private IDataSourceWithProb _dataSource;

        //Все данные по графику
        protected GraphSampleProb[] _Data = new GraphSampleProb[0];
        /// <summary>
        /// Raised by a source swap, by the source's change event and by ClearCachePoints, and when
        /// a fetch is aborted. UpdateData clears it and refetches. The abort handler applies its
        /// result only while it is still false.
        /// </summary>
        private bool _needUpdate = true;

        /// <summary>
        /// Set to the negation of GetGraphData's result when data is installed. While true,
        /// DrawGraph draws no series and returns false.
        /// </summary>
        private bool _dataUnavailable;

        /// <summary>
        /// Created on first use in GetDrawingPensAndBrushes. It derives the band outline pen from
        /// ThemePen.Info.
        /// </summary>
        private PenDescrModif _penHallow50Modif;
        /// <summary>
        /// Created on first use in GetDrawingPensAndBrushes. It derives the band fill brush from
        /// ThemePen.Info.
        /// </summary>
        private BrushDescrModif _brushHallow25Modif;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="dataSource">источник данных</param>
        /// <param name="themePen">описание пера, которым рисуется график</param>
        /// <param name="lineStyle">стиль линии графика</param>
        public PlotterProb_Y_t(IDataSourceWithProb dataSource, ThemePen themePen, LineStyle lineStyle)
            : base(themePen)
        {
            // Assigning through the property subscribes to the source's change event, and turns a
            // null source into a DataSourceEmpty.
            DataSource = dataSource;
            _lineStyle = lineStyle;
        }
        /// <summary>
        /// Same as the ThemePen overload, with the colour wrapped in a new ThemePen.
        /// </summary>
        public PlotterProb_Y_t(IDataSourceWithProb dataSource, Color color, LineStyle lineStyle)
            : base(new ThemePen(color))
        {
            DataSource = dataSource;
            _lineStyle = lineStyle;
        }
        /// <summary>
        /// Defaults to LineStyle.Linear.
        /// </summary>
        public PlotterProb_Y_t(IDataSourceWithProb dataSource, ThemePen themePen)
            : this(dataSource, themePen, LineStyle.Linear)
        {
        }
        public PlotterProb_Y_t(IDataSourceWithProb dataSource, Color color)
            : this(dataSource, color, LineStyle.Linear)
        {
        }

        /// <summary>
        /// Конструктор копированиия
        /// </summary>
        /// <param name="template">образец</param>
        public PlotterProb_Y_t(PlotterProb_Y_t template)
            : base(template)
        {
            // The copy shares the template's source instance and adds its own change handler. Its
            // _Data starts empty and _needUpdate starts true, so the first UpdateData refetches
            // instead of reusing the template's samples.
            DataSource = template._dataSource;
        }

        /// <summary>
        /// Функция клонирования
        /// </summary>
        /// <returns></returns>
        public override IPlotter Clone()
        {
            return new PlotterProb_Y_t(this);
        }

        /// <summary>
        /// Источник данных
        /// </summary>
        public IDataSourceWithProb DataSource
        {
            get
            {
                return _dataSource;
            }
            set
            {
                // A null source becomes a DataSourceEmpty, so later calls on _dataSource need no
                // null check until Dispose.
                if (value == null)
                    value = new DataSourceEmpty();
                // Reassigning the current source returns early. This avoids a second subscription
                // and a needless refetch.
                if (value == _dataSource)
                    return;

                // The old source is unsubscribed first, so its later changes no longer mark this
                // plotter dirty.
                if (_dataSource != null)
                    _dataSource.OnDataChanged -= _dataSource_OnDataChanged;
                value.OnDataChanged += _dataSource_OnDataChanged;

                _dataSource = value;

                _needUpdate = true;
            }
        }

        #endregion

        #region Обработчики событий

        /// <summary>
        /// Обработчик сигнала об изменении источника данных
        /// </summary>
        private void _dataSource_OnDataChanged()
        {
            // Only flags the change; the data is reloaded on the next UpdateData call.
            _needUpdate = true;
        }

        #endregion

        #region Рисование/обработка данных

        /// <summary>
        /// Searches the samples within spyX pixels of the cursor horizontally and spyY vertically.
        /// For each sample it compares the screen Y of its minimum, maximum and average, and keeps
        /// the smallest squared pixel distance. It returns false, with pos null, when nothing
        /// qualifies.
        /// </summary>
        public override bool FindNearestPoint(Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, string yAxisNameOverride, out MarkerPosInfo pos, out int dist2)
        {
            // Negative search radii are used by magnitude.
            if (spyX < 0)
                spyX = -spyX;
            if (spyY < 0)
                spyY = -spyY;

            PointD bestPoint = new PointD(double.NaN, double.NaN);
            dist2 = int.MaxValue;
            long bestPointNum = -1;
            bool bestIsMulti = false;
            AnchorXY bestAnchor = AnchorXY.CenterBottom;
            string bestPointInfo;

            // Locks because the finalizer callbacks in UpdateData may replace _Data at any time.
            lock (this)
            {
                if (_Data == null || _Data.Length == 0)
                {
                    pos = null;
                    return false;
                }

                // The key sets only ScreenPosX, at the window's left edge. When that X is not
                // found, the complement of the negative result gives the insertion index, so the
                // scan starts at the first sample at or after the edge. Example: cursor X 100 and
                // spyX 5 start near X 95, and the loop breaks at the first sample past X 105.
                GraphSampleProb SearchKey = default(GraphSampleProb);
                SearchKey.ScreenPosX = ptCur.X - spyX;

                int iar1 = Array.BinarySearch(_Data, SearchKey, new GraphSampleProbComparer());
                if (iar1 < 0)
                    iar1 = ~iar1;

                for (int i = iar1; i < _Data.Length; i++)
                {
                    if (_Data[i].IsDiscontinuity)
                        continue;

                    int xdist = _Data[i].ScreenPosX - ptCur.X;

                    if (xdist < -spyX)
                        continue;

                    if (xdist > spyX)
                        break;

                    // The three Y values are converted with connectedGraph.Axis, floored to whole
                    // pixels and measured against the cursor row.
                    int dyMin = Math.Abs((int)Math.Floor(connectedGraph.Axis.ValueToScreenSaturated(_Data[i].MinPoint.Y)) - (int)ptCur.Y);
                    int dyMax = Math.Abs((int)Math.Floor(connectedGraph.Axis.ValueToScreenSaturated(_Data[i].MaxPoint.Y)) - (int)ptCur.Y);
                    int dyAvg = Math.Abs((int)Math.Floor(connectedGraph.Axis.ValueToScreenSaturated(_Data[i].Average)) - (int)ptCur.Y);

                    int dyBest = Math.Min(dyMax, dyMin);
                    // The average wins only when it is at least 3 pixels closer than the nearer
                    // extreme. Example: dyMin 10, dyMax 20 gives dyBest 10; dyAvg 8 is rejected (8
                    // >= 8) and the minimum is kept; dyAvg 7 wins and dyBest becomes 7. A rejected
                    // average is set to int.MaxValue so the branches below pick an extreme.
                    if (dyAvg >= dyBest - 2)    // даём погрешность в 2 пикселя в пользу MultiPoint
                        dyAvg = int.MaxValue;
                    else
                        dyBest = dyAvg;

                    if (dyBest > spyY)
                        continue;

                    // Squared Euclidean pixel distance. The strict comparison keeps the earlier
                    // sample on ties.
                    int newDist2 = xdist * xdist + dyBest * dyBest;
                    if (dist2 > newDist2)
                    {
                        dist2 = newDist2;

                        bestIsMulti = false;

                        if (dyMin <= dyMax)
                        {
                            // dyAvg >= dyMin holds exactly when the average was rejected above.
                            if (dyAvg >= dyMin)
                            {
                                bestPoint = _Data[i].MinPoint;
                                bestAnchor = AnchorXY.CenterBottom;
                            }
                            else
                            {
                                // The average marker's X is taken from the centre of the sample's
                                // pixel column (+0.5), converted back to a value by xAxis.
                                bestPoint = new PointD(xAxis.ScreenToValue(_Data[i].ScreenPosX + 0.5), _Data[i].Average);
                                bestIsMulti = _Data[i].MultiPoint;
                            }
                        }
                        else if (dyAvg >= dyMax)
                        {
                            bestPoint = _Data[i].MaxPoint;
                            bestAnchor = AnchorXY.CenterTop;
                        }
                        else
                        {
                            bestPoint = new PointD(xAxis.ScreenToValue(_Data[i].ScreenPosX + 0.5), _Data[i].Average);
                            bestIsMulti = _Data[i].MultiPoint;
                        }
                    }
                }//for(по всем точкам)
            }//lock

            // Still int.MaxValue means no sample passed both the horizontal and the vertical test.
            if (dist2 == int.MaxValue)
            {
                pos = null;
                return false;
            }

            bestPointInfo = "";

            // Only a non-multi point is looked up in the source by X, for an index and extra text.
            // A multi point keeps index -1 and empty info, and static markers are forbidden for it
            // below.
            if (!bestIsMulti)
            {
                bestPointNum = _dataSource.FindPointByX(bestPoint.X);
                bestPointInfo = _dataSource.GetPointAdditionalInfo(bestPointNum);
            }


            pos = new MarkerPosInfo(bestPoint, connectedGraph, bestPointNum);
            pos.ForbidStaticMarkerCreation = bestIsMulti;
            pos.MarkerBrushOverride = ThemePenToBrush;
            pos.Anchor = bestAnchor;

            FillMarkerText(pos, xAxis, yAxisNameOverride, bestPointInfo);

            return true;
        }
        /// <summary>
        /// Starts from the source's data and sensor ranges, then merges in the subplotter's ranges
        /// with Union when it reports points. When either side of a pair is null, the other side is
        /// used as is.
        /// </summary>
        public override void GetDataRange(out RectD full_data_range, out RectD full_sensor_range)
        {
            _dataSource.GetDataRange(out full_data_range, out full_sensor_range);
            
            if (SubPlotterAdaptor!=null && SubPlotterAdaptor.Plotter.PointsCnt>0)
            {
                RectD subPlotterAdaptor_data_range, subPlotterAdaptor_sensor_range;
                SubPlotterAdaptor.Plotter.GetDataRange(out subPlotterAdaptor_data_range, out subPlotterAdaptor_sensor_range);
                
                if (full_data_range==null)
                    full_data_range = subPlotterAdaptor_data_range;
                else if (subPlotterAdaptor_data_range!=null)
                    full_data_range.Union(subPlotterAdaptor_data_range);
                
                if (full_sensor_range==null)
                    full_sensor_range = subPlotterAdaptor_sensor_range;
                else if (subPlotterAdaptor_sensor_range != null)
                    full_sensor_range.Union(subPlotterAdaptor_sensor_range);
            }
        }


        /// <summary>
        /// Очистить кэш
        /// </summary>
        public override void ClearCachePoints()
        {
            // Replaces the cache with an empty array under the lock and flags a refetch. Until the
            // next UpdateData, drawing shows nothing and marker searches return false.
            lock(this)
            {
                _needUpdate = true;
                Array.Resize(ref _Data, 0);
            }
        }
        
        /// <summary>
        /// Обновить данные графика
        /// </summary>
        public override void UpdateData(Axis xAxis, bool bForceUpdate, DelayedFinalizer fin, AbortFlag asyncAbort)
        {
            // A pending change turns any update into a forced one, and the forced flag is also
            // passed to the base.
            bForceUpdate |= _needUpdate;

            if (bForceUpdate)
            {
                // Cleared before fetching, so a change event that arrives during GetGraphData
                // raises it again and causes another fetch next time.
                _needUpdate = false;
                GraphSampleProb[] _data = null;
                // Fills a local array, so drawing keeps using the old _Data until a finalizer
                // callback swaps it in.
                var res = _dataSource.GetGraphData(xAxis, ref _data, asyncAbort);

                fin.OnFinalize += () => 
                {
                    lock (this)
                    {
                        _Data = _data;
                        _dataUnavailable = !res;
                    }
                };
                
                if (!asyncAbort.Aborted)
                {
                    // An interrupted result is installed only if nothing has invalidated the data
                    // since this fetch began.
                    fin.OnAbort += () =>
                    {
                        lock (this)
                        {
                            // прерванный результат применяется только, если гарантированно(!) нет автоматического обновления
                            if (!_needUpdate)
                            {
                                _Data = _data;
                                _dataUnavailable = !res;
                            }
                        }
                    };
                }
                else
                    _needUpdate = true;
            }

            base.UpdateData(xAxis, bForceUpdate, fin, asyncAbort);
        }

        /// <summary>
        /// The modifiers are built once. Each call asks them for a pen and brush from the current
        /// ThemePen.Info.
        /// </summary>
        private void GetDrawingPensAndBrushes(out PenDescr penHallow50, out BrushDescr brushHallow25)
        {
            if (_penHallow50Modif == null)
                _penHallow50Modif = new PenDescrModif((parent) => 
                {
                    PenDescr pen = parent.Clone();
                    pen.Width = 1;
                    // Halves the alpha, but never below 1. Example: alpha 255 becomes 127; alpha 1
                    // becomes 0 and is raised to 1.
                    pen.Color = Color.FromArgb(Math.Max(1, parent.Color.A / 2), parent.Color);
                    return pen;
                });
            
            penHallow50 = _penHallow50Modif.GetPen(ThemePen.Info);

            if (_brushHallow25Modif == null)
                _brushHallow25Modif = new BrushDescrModif((parent) =>
                {
                    BrushDescr brush = parent.ToBrush();
                    // Quarter alpha with a minimum of 1. Example: alpha 255 becomes 63.
                    brush.Color = Color.FromArgb(Math.Max(1, parent.Color.A / 4), parent.Color);
                    return brush;
                });
            
            brushHallow25 = _brushHallow25Modif.GetBrush(ThemePen.Info);
        }

        /// <summary>
        /// Функция, вызываемая для рисования графика
        /// </summary>
        /// <param name="gg">класс для рисования</param>
        /// <param name="xAxis">ось X, задающая соответствие координат</param>
        /// <param name="yAxis">ось Y, задающая соответствие координат</param>
        /// <param name="rtWindow">размеры окна</param>
        public override bool DrawGraph(DrawBuffer gg, Axis xAxis, Axis yAxis, Rectangle rtWindow)
        {
            // Clip area in window pixels, extended 5 pixels past every edge. Clipped lines then
            // end off-screen and not on the border.
            RectD rtAll = new RectD(-5, rtWindow.Width + 5, -5, rtWindow.Height + 5);

            // lPoints collects the average line, upPoints the maximum edge and downPoints the
            // minimum edge of the current run of samples.
            List<Point> lPoints = new List<Point>(1024);
            List<Point> upPoints = new List<Point>(1024);
            List<Point> downPoints = new List<Point>(1024);

            bool bRes = true;

            lock (this)
            {
                // Unavailable data skips the series but still lets base.DrawGraph run below.
                if (_dataUnavailable)
                    bRes = false;
                else
                {
                    PenDescr penGraph = ThemePen.Info;
                    PenDescr penHallow50;
                    BrushDescr brushHallow25;

                    GetDrawingPensAndBrushes(out penHallow50, out brushHallow25);

                    bool drawPoints = (_lineStyle == LineStyle.Stepwise) 
                                       || (_lineStyle == LineStyle.LinearDotted)
                                       || (_lineStyle == LineStyle.None);

                    // Turns on dot markers for the whole series when any two neighbouring plain
                    // samples (neither range nor gap) lie more than 10 pixels apart. Example: X 0,
                    // 5, 20 gives a 15-pixel step, so dots are drawn.
                    if (_lineStyle == LineStyle.LinearAutoDotted)
                    {
                        for (int n = 0; n < _Data.Length; n++)
                        {
                            if (!_Data[n].IsRange && !_Data[n].IsDiscontinuity)
                            {
                                for (++n; n < _Data.Length; n++)
                                {
                                    if (_Data[n].IsRange || _Data[n].IsDiscontinuity)
                                        break;

                                    if (Math.Abs(_Data[n].ScreenPosX - _Data[n - 1].ScreenPosX) > 10)
                                    {
                                        drawPoints = true;
                                        n = _Data.Length;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The loop runs one step past the end, so the last run is flushed by the same
                    // code as a gap.
                    for (int n = 0; n <= _Data.Length; n++)
                    {
                        GraphSampleProb dataPoint;
                        
                        // A sample whose MinPoint.Y fails Check.Valid counts as a gap and ends the
                        // current run.
                        if (n == _Data.Length || !Check.Valid(_Data[n].MinPoint.Y))
                        {
                            #region draw accumulated line/plane, clear accumulators

                            VerifyPolygon(upPoints, rtAll);
                            VerifyPolygon(downPoints, rtAll);
                            VerifyPolygon(lPoints, rtAll);

                            // Trims the end where the upper and lower edges meet. Each meeting
                            // pair is removed from upPoints, and all but one from downPoints, so
                            // the outline turns back at a single vertex. Example: up [A,B,C,D] and
                            // down [A',B',C,D] give up [A,B] and down [A',B',C], drawn as
                            // A,B,C,B',A'.
                            if (upPoints.Count + downPoints.Count != 0)
                            {
                                int countNoSense = 0;
                                while ((upPoints.Count - countNoSense > 1) && (downPoints.Count - countNoSense > 1) && upPoints[upPoints.Count - 1 - countNoSense] == downPoints[downPoints.Count - 1 - countNoSense])
                                    countNoSense++;

                                if (countNoSense > 0)
                                {
                                    upPoints.RemoveRange(upPoints.Count - countNoSense, countNoSense);
                                    if (countNoSense > 1)
                                        downPoints.RemoveRange(downPoints.Count - countNoSense + 1, countNoSense - 1);
                                }

                                // The same trim at the start, where the last shared point stays in
                                // downPoints to close the outline.
                                countNoSense = 0;
                                while (countNoSense < Math.Min(upPoints.Count - 1, downPoints.Count - 1) && upPoints[countNoSense] == downPoints[countNoSense])
                                    countNoSense++;
                                if (countNoSense > 0)
                                {
                                    upPoints.RemoveRange(0, countNoSense);
                                    if (countNoSense > 1)
                                        downPoints.RemoveRange(0, countNoSense - 1);
                                }

                                // With one point left on each side, the band is a single column,
                                // drawn as a vertical segment unless both points coincide.
                                if (upPoints.Count + downPoints.Count == 2)
                                {
                                    if (upPoints[0] != downPoints[0])
                                    {
                                        Point[] points = new Point[] { upPoints[0], downPoints[0] };
                                        gg.DrawLines(penHallow50, points);
                                    }
                                }
                                else
                                {
                                    if (_lineStyle != LineStyle.Stepwise)
                                    {
                                        if (upPoints.Capacity < upPoints.Count + downPoints.Count)
                                            upPoints.Capacity = upPoints.Count + downPoints.Count;

                                        // Appends the lower edge in reverse, so the outline runs
                                        // left to right along the maxima and back along the
                                        // minima.
                                        for (int i = downPoints.Count - 1; i >= 0; i--)
                                            upPoints.Add(downPoints[i]);

                                        Point[] points = upPoints.ToArray();
                                        gg.DrawAndFillPolygon(brushHallow25, penHallow50, points, FillMode.Alternate);
                                    }
                                    else
                                    {
                                        // Both edges become staircases. Each step adds a point at
                                        // the next X at the current Y, so an edge of u points
                                        // needs 2u-1 vertices, and 2u+2d-2 in total. Example: up
                                        // (0,10),(5,12) becomes (0,10),(5,10),(5,12); down
                                        // (0,20),(5,22) becomes (5,22),(5,20),(0,20).
                                        Point[] points = new Point[(upPoints.Count + downPoints.Count) * 2 - 2];
                                        int k = 0;
                                        int i;
                                        for (i = 0; i < upPoints.Count - 1; i++)
                                        {
                                            points[k].X = upPoints[i].X;
                                            points[k++].Y = upPoints[i].Y;
                                            points[k].Y = upPoints[i].Y;
                                            points[k++].X = upPoints[i + 1].X;
                                        }
                                        points[k].Y = upPoints[i].Y;
                                        points[k++].X = upPoints[i].X;

                                        i = downPoints.Count - 1;
                                        points[k].Y = downPoints[i].Y;
                                        points[k++].X = downPoints[i].X;
                                        --i;
                                        for (; i >= 0; --i)
                                        {
                                            points[k].X = downPoints[i + 1].X;
                                            points[k++].Y = downPoints[i].Y;
                                            points[k].Y = downPoints[i].Y;
                                            points[k++].X = downPoints[i].X;
                                        }
                                        gg.DrawAndFillPolygon(brushHallow25, penHallow50, points, FillMode.Alternate);
                                    }
                                }

                                upPoints.Clear();
                                downPoints.Clear();
                            }

                            if (lPoints.Count != 0)
                            {
                                // A run that collapses to one pixel, or to two points at most 1
                                // pixel apart on both axes, is drawn as a single marker: a 1×1
                                // rectangle for Linear and a 3-pixel circle for the dotted and
                                // stepwise styles.
                                if (lPoints.Count == 1 || ((lPoints.Count == 2) && 
                                    Math.Max(Math.Abs(lPoints[0].X - lPoints[1].X), Math.Abs(lPoints[0].Y - lPoints[1].Y)) <= 1))
                                {
                                    if (_lineStyle == LineStyle.Linear)
                                        gg.DrawRectangle(penGraph, lPoints[0].X, lPoints[0].Y, 1, 1);
                                    else if (_lineStyle == LineStyle.Stepwise
                                               || _lineStyle == LineStyle.LinearDotted
                                                || _lineStyle == LineStyle.LinearAutoDotted
                                               )
                                        gg.DrawEllipse(penGraph, lPoints[0].X - 1.5f, lPoints[0].Y - 1.5f, 3, 3);

                                    lPoints.Clear();
                                }
                                else
                                {
                                    if (drawPoints)
                                    {
                                        for (int j = 0; j < lPoints.Count; j++)
                                        {
                                            // A dot is drawn only where both neighbours are more
                                            // than 1 pixel away in X, so dense stretches are not
                                            // covered in circles. Example: X 10, 11, 20 puts a dot
                                            // only at 20.
                                            if (j == 0 || lPoints[j].X - lPoints[j - 1].X > 1)
                                                if (j == lPoints.Count - 1 || lPoints[j + 1].X - lPoints[j].X > 1)
                                                    gg.DrawEllipse(penGraph, lPoints[j].X - 1.5f, lPoints[j].Y - 1.5f, 3, 3);
                                        }
                                    }

                                    if ((_lineStyle == LineStyle.Linear)
                                         || (_lineStyle == LineStyle.LinearDotted)
                                          || (_lineStyle == LineStyle.LinearAutoDotted)
                                         )
                                        gg.DrawLines(penGraph, lPoints.ToArray());
                                    else if (_lineStyle == LineStyle.Stepwise)
                                    {
                                        // Each step is a horizontal segment at the current Y to
                                        // the next X, then a vertical one to the next Y.
                                        for (int j = 0; j < lPoints.Count - 1; j++)
                                        {
                                            gg.DrawLine(penGraph, lPoints[j].X, lPoints[j].Y, lPoints[j + 1].X, lPoints[j].Y);
                                            gg.DrawLine(penGraph, lPoints[j + 1].X, lPoints[j].Y, lPoints[j + 1].X, lPoints[j + 1].Y);
                                        }
                                    }

                                    lPoints.Clear();
                                }
                            }

                            #endregion
                        }//if(разрыв)
                        else
                        {
                            dataPoint = _Data[n];

                            #region Add point

                            // LineStyle.None collects no points, so only the base drawing remains.
                            if (_lineStyle != LineStyle.None)
                            {
                                // Y is rounded to the nearest pixel by Floor(v + .5). X is the
                                // sample's precomputed ScreenPosX.
                                AddPoint(lPoints, dataPoint.ScreenPosX, (int)Math.Floor(yAxis.ValueToScreenSaturated(dataPoint.Average) + .5), rtAll);
                                AddPoint(upPoints, dataPoint.ScreenPosX, (int)Math.Floor(yAxis.ValueToScreenSaturated(dataPoint.MaxPoint.Y) + .5), rtAll);
                                AddPoint(downPoints, dataPoint.ScreenPosX, (int)Math.Floor(yAxis.ValueToScreenSaturated(dataPoint.MinPoint.Y) + .5), rtAll);
                            }

                            #endregion
                        }
                    }//for(по всем точкам в Data)
                }//if(!Data)

                

                // The base drawing always runs inside the same lock, and its result is combined
                // with the series result.
                bRes &= base.DrawGraph(gg, xAxis, yAxis, rtWindow);
            }
            
            return bRes;
        }


        public override long PointsCnt
        {
            get
            {
                // Reports the source's count, not the number of cached samples.
                return _dataSource.PointsCnt;
            }
        }

        /// <summary>
        /// Функция верификации точек
        /// </summary>
        /// <param name="points">список точек для верификации</param>
        /// <param name="clipRect">область присутствия</param>
        private static void VerifyPolygon(List<Point> points, RectD clipRect)
        {
            // Clips a polyline to X from 0 to clipRect.Right, keeping one lead-in and one lead-out
            // point moved onto X = -1 and X = Right + 1. It then clamps Y into [Bottom - 1, Top +
            // 1], inserting crossing points where a segment leaves or enters that band. Products
            // are computed in long before dividing, and integer division truncates.
            if (points.Count == 0)
                return;

            // Only lists whose X never decreases are clipped. Any other list is left as it is.
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i - 1].X > points[i].X)
                    return;
            }

            int istart;

            for (istart = 0; istart < points.Count; istart++)
            {
                if (points[istart].X >= 0)
                    break;
            }
            
            // All points left of 0: nothing is visible, so the list is emptied.
            if (istart == points.Count)
            {
                points.Clear();
                return;
            }
            
            if (istart > 0)
            {
                if (points[istart - 1].X < -1)
                {
                    if (points[istart].X > 0)
                    {
                        // Slides the lead-in point along its segment to X = -1. Example: (-11,0)
                        // to (9,20) gives Y = 0 + 20 × 10 / 20 = 10, so the point becomes (-1,10).
                        points[istart - 1] = new Point(-1, points[istart - 1].Y
                            + (int)(((long)(points[istart].Y - points[istart - 1].Y)) * (-points[istart - 1].X - 1) / (points[istart].X - points[istart - 1].X)));
                    }
                }
                
                // Drops every earlier point except the single lead-in point.
                if (istart > 1)
                    points.RemoveRange(0, istart - 1);
            }


            int iend;

            for (iend = points.Count - 1; iend >= 0; iend--)
            {
                if (points[iend].X < clipRect.Right)
                    break;
            }

            if (iend == -1)
            {
                points.Clear();
                return;
            }
            
            if (iend < points.Count - 1)
            {
                if (points[iend + 1].X > clipRect.Right + 1)
                {
                    if (points[iend].X < clipRect.Right)
                    {
                        // Slides the lead-out point back along its segment to X = Right + 1, in
                        // the same way as the lead-in point.
                        points[iend + 1] = new Point((int)clipRect.Right + 1, points[iend + 1].Y
                            - (int)(((long)(points[iend + 1].Y - points[iend].Y)) * (points[iend + 1].X - clipRect.Right - 1) / (points[iend + 1].X - points[iend].X)));
                    }
                }
                
                // Keeps only one point beyond the right edge.
                if (iend < points.Count - 2)
                    points.RemoveRange(iend + 2, points.Count - (iend + 2));
            }

            if (points.Count == 1)
            {
                // A lone point just has its Y clamped into the band.
                if (points[0].Y > clipRect.Top + 1)
                    points[0] = new Point(points[0].X, (int)clipRect.Top + 1);
                else if (points[0].Y < clipRect.Bottom - 1)
                    points[0] = new Point(points[0].X, (int)clipRect.Bottom - 1);
            }
            else // if (points.Count > 1)
            {
                // Each point can contribute up to two points, hence twice the capacity. A point
                // inside the band is copied. A point outside is replaced by the crossings with the
                // band edge, taken from the segments to its neighbours, or by its clamped copy at
                // either end of the list. A run of outside points therefore becomes a straight
                // stretch along the edge.
                List<Point> newPoints = new List<Point>(points.Count * 2);
                for (int i = 0; i < points.Count; i++)
                {
                    if (points[i].Y < clipRect.Bottom - 1)
                    {
                        if (i == 0)
                            newPoints.Add(new Point(points[i].X, (int)clipRect.Bottom - 1));
                        else
                            if (points[i - 1].Y >= clipRect.Bottom - 1)
                            {
                                // Where the previous segment enters the region below Bottom - 1.
                                // Example: Bottom - 1 = -6, from (0,0) to (10,-20), newx = (-6) ×
                                // 10 / (-20) = 3, giving (3,-6).
                                int newx = points[i - 1].X
                                    + (int)(((long)clipRect.Bottom - 1 - points[i - 1].Y) * (points[i].X - points[i - 1].X) / (points[i].Y - points[i - 1].Y));
                                newPoints.Add(new Point(newx, (int)clipRect.Bottom - 1));
                            }

                        if (i == points.Count - 1)
                            newPoints.Add(new Point(points[i].X, (int)clipRect.Bottom - 1));
                        else
                            if (points[i + 1].Y >= clipRect.Bottom - 1)
                            {
                                int newx = points[i].X
                                    + (int)((points[i].Y - ((long)clipRect.Bottom - 1)) * (points[i + 1].X - points[i].X) / (points[i].Y - points[i + 1].Y));
                                newPoints.Add(new Point(newx, (int)clipRect.Bottom - 1));
                            }
                    }
                    else if (points[i].Y > clipRect.Top + 1)
                    {
                        if (i == 0)
                            newPoints.Add(new Point(points[i].X, (int)clipRect.Top + 1));
                        else
                            if (points[i - 1].Y <= clipRect.Top + 1)
                            {
                                int newx = points[i - 1].X + (int)(((long)clipRect.Top + 1 - points[i - 1].Y) * (points[i].X - points[i - 1].X) / (points[i].Y - points[i - 1].Y));
                                newPoints.Add(new Point(newx, (int)clipRect.Top + 1));
                            }

                        if (i == points.Count - 1)
                            newPoints.Add(new Point(points[i].X, (int)clipRect.Top + 1));
                        else
                            if (points[i + 1].Y <= clipRect.Top + 1)
                            {
                                int newx = points[i].X + (int)((points[i].Y - ((long)clipRect.Top + 1)) * (points[i + 1].X - points[i].X) / (points[i].Y - points[i + 1].Y));
                                newPoints.Add(new Point(newx, (int)clipRect.Top + 1));
                            }
                    }
                    else
                        newPoints.Add(points[i]);
                }

                points.Clear();
                points.AddRange(newPoints);
            }
        }

        /// <summary>
        /// Функция добавления новой точки в график 
        /// </summary>
        /// <param name="Points">ссылка на массив точек</param>
        /// <param name="x">новая координата X добавляемой точки</param>
        /// <param name="y">новая координата Y добавляемой точки</param>
        private static void AddPoint(List<Point> Points, int x, int y, RectD clipRect)
        {
            // Skips a point identical to the last one, so samples that round to the same pixel do
            // not add repeated vertices.
            if (Points.Count > 0)
                if (Points[Points.Count - 1].X == x)
                    if (Points[Points.Count - 1].Y == y)
                        return;
            
            Points.Add(new Point(x, y));
        }

        #endregion

        public override void Dispose()
        {
            base.Dispose();

            // Unsubscribes, so the source no longer holds a handler that refers to this plotter.
            if (_dataSource != null)
                _dataSource.OnDataChanged -= _dataSource_OnDataChanged;
            _dataSource = null;
        }
    }

}
