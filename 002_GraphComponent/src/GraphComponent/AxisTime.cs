using System;
using System.Drawing;
using System.Globalization;

using Libraries;
using Libraries.Globalization;
using Libraries.Serialization;

namespace GraphComponent
    {

    ////////////////////////////////////////////////////////////////
    //  Class AxisTime
    //      used as a time axis
    ////////////////////////////////////////////////////////////////

    /// <summary> Linear axis for displaying time values. </summary>
    /// <remarks> In comparison with ordinary <see cref="AxisLinear"/>, <b>AxisTime</b> draws time values
    /// in 3r2t form (day, hour, minute, second, millisecond, microsecond,
    /// nanosecond and picosecond) by default, You can display axis
    /// and scale values in other formats - see corresponded properties documentation.
    /// By default, AxisTime display ruler with large grid, so ranger steps are
    /// multipliers of 24h, 12h, 6h, 4h, 3h, 2h, 1h, 30 min, 15 min,
    /// 10 min, 5 min, 2 min, 1 min, 30 s, 15 s, 10 s, 5 s, 2 s, 1 s.
    /// You can change this steps - see <see cref="Axis.MaxTicks"/> and
    /// <see cref="Axis.DefaultMaxTicks"/> properties.
    /// There are two modes of data collection tracking (in other modes <see cref="Axis.TrackMode"/>
    /// forced to <see cref="AxisTrackMode.Off"/>): <see cref="AxisTrackMode.Follow"/> and
    /// logger mode (<see cref="AxisTrackMode.Range"/>). Follow mode activates, when data region of
    /// tracking object (graph, data viewer etc.) larger than axis screen region. On logger mode
    /// ranges of displayed graphs are aligned to <see cref="AxisTimeTracker.TrackRange"/>, and this mode
    /// is activated when size of all visible data are less than current <see cref="Axis.Range"/>.
    ///   Make complex adjustments to an AxisTime are also available, used through
    /// following properties:
    /// <see cref="Axis.MaxValue"/> and <see cref="Axis.MinValue"/> - limit for <see cref="Axis.Range"/>;
    /// <see cref="Axis.Grid"/> - principal grid parameters;
    /// <see cref="Axis.PrecisionLimitDecimals"/> - maximal precision automatically used for labeling of
    /// scale;
    /// <see cref="Axis.Precision"/> - can override <b>PrecisionLimitDecimals</b>;
    /// <see cref="Axis.ScaleTickSize"/>, <see cref="Axis.ScaleSubTickSize"/> - length of tick marks;
    /// <see cref="Axis.DefaultMaxTicks"/> - maximum allowed ticks size.
    ///   Dynamic (i.e. constant after creating) properties are:
    /// <see cref="Axis.LogMode"/> - always false for <b>AxisTime</b>;
    /// <see cref="Axis.LogBase"/> - logarithm base, it is Zero for no log and it mustn't be 1 or negative.
    /// </remarks>
    public class AxisTime : Axis
        {
        #region Event processing

        /// <summary> Create a new instance of <see cref="AxisTime"/>. </summary>
        public AxisTime()
            : base(false)
            {
            // Creates the shared sentences that _UpdateResources reads with GetTranslation; they
            // must exist before that call.
            _InitializeLocalizations();
            // Each new time axis gets its own tracker; the copy constructor below sets none
            // itself.
            Tracker = new AxisTimeTracker(this);
            }

        public AxisTime(AxisTime template, bool cloneGraphs)
            : base(template, cloneGraphs)
            {
            }

        /// <summary> Coordinate axis units. </summary>
        /// <remarks> Not used by <b>AxisTime</b>. Units of this axis are hardcoded and can changed
        /// in very specific case - by overriding <see cref="_UpdateResources"/> method. </remarks>
        public override string Units { get { return ""; } set { } }

        #region clone

        /// <summary> Create copy of axis with same parameters. </summary>
        /// <param name="cloneGraphs"> Determines whether to clone graphs in copy or not. </param>
        /// <remarks> Event handlers, scale settings, tracker, precision and graphs are not cloned
        /// - you need set it manually on copy. </remarks>
        public override object Clone(bool cloneGraphs)
            {
            return new AxisTime(this, cloneGraphs);
            }
        #endregion

        /// <summary> Reset axis view. </summary>
        protected override void _ResetView()
            {
            // The default view is 0 to 10 seconds over the full length, without margins.
            SetView(0.0, 10.0, 0, Length);
            }
        #endregion

        #region Scale updating

        /// <summary> Correct step for 'good' label values. </summary>
        /// <param name="step">     Step between axis ticks. </param>
        /// <param name="subTicks"> Number of subdivisions for step. </param>
        /// <returns> Returns step corrected to the nearest 'good' number. You need also set
        /// subdivision tick count depending of number of major ticks.
        /// Number of major ticks is @step / returns /. </returns>
        protected static double CorrectStep(double step, out int subTicks)
            {
            // Steps up to 10 s use the generic decimal rule. Larger steps snap up to the next of
            // 15 s, 30 s, 1, 2, 5, 10, 15 and 30 min, and 1, 3, 6, 12 and 24 h. Each gets a
            // subdivision that lands on round times; for example, 700 s becomes 900 s in 5 parts
            // of 3 min.
            if (step < 0.0)
                step = -step;
            // Zero becomes 1 with no subdivision, so the step returned is always positive.
            if (step == 0.0)
                {
                subTicks = 1;
                return 1.0;
                }
            if (step <= 10)
                return Axis.CorrectStep(step, out subTicks);

            if (step <= 15)
                {
                subTicks = 6;
                return 15;
                }
            if (step <= 30)
                {
                subTicks = 6;
                return 30;
                }
            if (step <= 60)
                {
                subTicks = 6;
                return 60;
                }
            if (step <= 120)
                {
                subTicks = 4;
                return 120;
                }
            if (step <= 300)
                {
                subTicks = 10;
                return 300;
                }
            if (step <= 600)
                {
                subTicks = 10;
                return 600;
                }
            if (step <= 900)
                {
                subTicks = 5;
                return 900;
                }
            if (step <= 1800)
                {
                subTicks = 6;
                return 1800;
                }
            if (step <= 3600)
                {
                subTicks = 6;
                return 3600;
                }
            if (step <= 3 * 3600)
                {
                subTicks = 6;
                return 3 * 3600;
                }
            if (step <= 6 * 3600)
                {
                subTicks = 6;
                return 6 * 3600;
                }
            if (step <= 12 * 3600)
                {
                subTicks = 4;
                return 12 * 3600;
                }
            if (step <= 24 * 3600)
                {
                subTicks = 4;
                return 24 * 3600;
                }
            // Beyond one day the generic rule is applied to the step in days and scaled back to
            // seconds.
            return Axis.CorrectStep(step / 3600.0 / 24, out subTicks) * 3600.0 * 24;
            }

        /// <summary> Update scale items: <see cref="Axis._scaleTicks"/>, <see cref="Axis._gridStep"/>. </summary>
        /// <remarks> This method created and positioned ticks of scale according to axis parameters.
        /// You need invalidate associated graphs for make effects in appearance of scale. </remarks>
        public override void UpdateScale()
            {
            // Rebuilds only after _modified was set, as _UpdateResources does. Anything that
            // changes the scale must set it.
            if (!_modified) return;
            _modified = false;

            _scaleTicks.Clear();
            // Starts from the value span of 50 pixels and rounds it to a time step. For example,
            // Zoom 0.1 gives 500 s, which becomes 600 s with 10 sub ticks.
            _gridStep = Math.Abs(50.0 / Zoom); // initial grid step
            int subTicks;
            _gridStep = CorrectStep(_gridStep, out subTicks); // correct initial value of step
            // Labels are computed on values minus ScaleOffset, and positions add the offset back,
            // so the scale can show time relative to that offset.
            double minValue = MinValue - ScaleOffset;
            double maxValue = MaxValue - ScaleOffset;
            // The first tick is the step multiple at or below the minimum. The two extra steps let
            // the ticks cover partly visible ends.
            double value = Math.Floor(minValue / _gridStep) * _gridStep;
            int maxNum = (int)Math.Ceiling((maxValue - minValue) / _gridStep) + 2; // ticks number
            // ValueToString derives the number of decimals from this step.
            double prec = _gridStep; // may be used in ValueToString() as precision
            bool lastVis = false;
            for (int i = 0; i <= maxNum; i++)
                {
                ScaleTick item = new ScaleTick();
                item.Value = value;
                item.Position = ValueToScreen(value + ScaleOffset);
                item.Size = ScaleTickSize;
                FormattedValue text = ValueToString(value, prec, _gridStep, out item.IsMajor);
                item.Text = text.ScaleText;
                item.IsGrid = true;
                _scaleTicks.Add(item);
                if (subTicks > 1) // add sub ticks
                    {
                    double sVal = item.Value;
                    double sStep = _gridStep / subTicks;
                    for (int j = 1; j < subTicks; j++)
                        {
                        sVal += sStep;
                        ScaleTick subItem = new ScaleTick();
                        subItem.Value = sVal;
                        subItem.Position = ValueToScreen(sVal + ScaleOffset);
                        subItem.Size = ScaleSubTickSize;
                        // With an even subdivision, such as 6 parts at j = 3, the middle sub tick
                        // is 2 pixels longer.
                        if (j * 2 == subTicks) // mid division
                            subItem.Size += 2;
                        subItem.Text = "";
                        _scaleTicks.Add(subItem);
                        }
                    }
                // For a negative minimum, the header is taken from the second tick rather than the
                // first.
                if (i == (minValue < 0.0 ? 1 : 0)) // first visible label
                    _headerMin = text.HeaderText;
                bool vis = (item.Position >= 0) && (item.Position < Length);
                // _headerMax ends as the header of the last tick on screen. For a negative maximum
                // it comes from the first tick after the visible ones.
                if (maxValue >= 0.0 && vis || maxValue < 0.0 && !vis && lastVis)
                    _headerMax = text.HeaderText; // last visible label
                lastVis = vis;
                value += _gridStep;
                }
            // When both ends would show the same header, only one is kept: the minimum side if
            // minValue > 0, otherwise the maximum side.
            if (_headerMin == _headerMax) // in the very special case
                {
                if (minValue > 0.0) // middle
                    _headerMax = "";
                else // left border
                    _headerMin = "";
                }
            }
        #endregion

        #region Formatting

        /// <summary> Structure contain formatted for time value. </summary>
        protected class FormattedValue
            {
            public string FullText = "";
            public string HeaderText = "";
            public string ScaleText = "";
            }

        /// <summary> Format value to string using preferred and precision params. </summary>
        /// <param name="axisValue"> Current value of axis associated with this scale. </param>
        /// <param name="precision"> Required precision. </param>
        /// <param name="gridStep"> Current grid step, used to calculate most significant value unit. </param>
        /// <param name="isMajorTick"> Display major tick mark at position of axisValue. </param>
        /// <remarks> Normally, you must use UpdateHeaderText instead of this method to
        /// apply axis units. </remarks>
        /// <returns> Returns formatted value. </returns>
        protected FormattedValue ValueToString(double axisValue, double precision, double gridStep, out bool isMajorTick)
            {
            // FullText holds the whole value, ScaleText the short tick label, and HeaderText the
            // larger units that the tick label leaves out.
            FormattedValue values = new FormattedValue();
            // The sign is removed first and added back to each text, so the split into parts only
            // handles non-negative values.
            string minus = axisValue < 0.0 ? "-" : "";
            if (axisValue < 0.0)
                axisValue = -axisValue;
            if (precision < 0.0)
                precision = -precision;
            double value = axisValue;
            int prec = 0;
            // Precision 0 uses PrecisionLimitDecimals, and 1 s or more gives 0 decimals. Smaller
            // precisions use their decimal exponent clamped to 0..15, since Math.Round throws
            // above 15; PrecisionLimitDecimals must also be 0..15. For example, 0.005 gives Log10
            // -2.30103 and so 3 decimals.
            if (precision == 0.0)
                prec = PrecisionLimitDecimals;
            else if (precision < 1.0)
                {
                // Rounding Log10 to 5 places stops a value such as 0.001, whose logarithm falls
                // just below -3, from producing an extra decimal.
                prec = (int)(-Math.Floor(Math.Round(Math.Log10(precision), 5)));
                prec = Math.Min(Math.Max(prec, 0), 15);
                }
            value = Math.Round(value, prec); // round milliseconds
            // precision now equals the unit of the last kept decimal, which is where the split
            // below stops.
            precision = Math.Pow(10.0, -prec);
            // Zero is a major tick labelled "0" with no header.
            if (value == 0.0)
                {
                isMajorTick = true;
                values.HeaderText = "";
                values.ScaleText = "0";
                values.FullText = "0";
                return values;
                }
            int[] parts = new int[(int)Part.Count];
            int i;
            // Splits the value from days down to picoseconds. It stops at the first unit not
            // larger than the precision and leaves smaller parts zero. For example, 3725 s at
            // precision 1 gives 1 h, 2 min, 5 s and stops at seconds.
            for (i = 0; i < (int)Part.Count; i++)
                {
                parts[i] = (int)Math.Floor(value / _mult[i]);
                value -= _mult[i] * parts[i];
                if (_mult[i] <= precision)
                    break;
                }
            // A remainder over half of the last unit carries upward. A part that reaches its
            // maximum wraps to zero and carries into the next larger part, so 59 s plus a carry
            // becomes 0 s and one more minute.
            if (i < (int)Part.Count && value > _mult[i] / 2.0) // round for precision limit reached
                {
                for (; i >= (int)Part.Days; i--)
                    {
                    parts[i]++;
                    if (parts[i] < _unitMax[i])
                        break;
                    parts[i] = 0;
                    }
                }
            int days = parts[(int)Part.Days];
            int hours = parts[(int)Part.Hours];
            int mins = parts[(int)Part.Minutes];
            int secs = parts[(int)Part.Seconds];
            int millis = parts[(int)Part.Milli];
            int micros = parts[(int)Part.Micro];
            int nanos = parts[(int)Part.Nano];
            int picos = parts[(int)Part.Pico];
            // A tick is major when it falls on a whole unit one level above the grid unit; for
            // example, a 15 min grid has major ticks on whole hours. Grids of a day or more make
            // every tick major.
            isMajorTick =
                gridStep >= _mult[(int)Part.Days] ||
                (gridStep >= _mult[(int)Part.Hours] ? hours == 0 :
                (gridStep >= _mult[(int)Part.Minutes] ? mins == 0 :
                (gridStep >= _mult[(int)Part.Seconds] ? secs == 0 :
                (gridStep >= _mult[(int)Part.Milli] ? millis == 0 :
                (gridStep >= _mult[(int)Part.Micro] ? micros == 0 :
                (gridStep >= _mult[(int)Part.Nano] ? nanos == 0 :
                (gridStep >= _mult[(int)Part.Pico] ? picos == 0 : false)))))));
            // The day count uses invariant digits; only the unit text is localized.
            string sday = days == 0 ? "" : days.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Days] + " ";
            string suf = "";
            // FullText starts at the largest nonzero part. With days, the h:mm:ss part is added
            // only if something below a day is nonzero. Forms of seconds and below get a unit
            // suffix, longer forms do not, and picoseconds are never shown.
            if (days > 0)
                {
                values.FullText = minus + sday;
                if (hours + mins + secs + millis + micros + nanos > 0)
                    values.FullText += string.Format("{0}:{1:00}:{2:00}.{3:000}{4:000}{5:000}", hours, mins, secs,
                        millis, micros, nanos);
                }
            else if (hours > 0)
                {
                values.FullText = minus + string.Format("{0}:{1:00}:{2:00}.{3:000}{4:000}{5:000}", hours, mins, secs,
                    millis, micros, nanos);
                }
            else if (mins > 0)
                {
                values.FullText = minus + string.Format("{0}:{1:00}.{2:000}{3:000}{4:000}", mins, secs,
                    millis, micros, nanos);
                }
            else if (secs > 0)
                {
                values.FullText = minus + string.Format("{0}.{1:000}{2:000}{3:000}", secs,
                    millis, micros, nanos);
                suf = _unit[(int)Part.Seconds];
                }
            else if (millis > 0)
                {
                values.FullText = minus + string.Format("{0}.{1:000}{2:000}", millis, micros, nanos);
                suf = _unit[(int)Part.Milli];
                }
            else if (micros > 0)
                {
                values.FullText = minus + string.Format("{0}.{1:000}", micros, nanos);
                suf = _unit[(int)Part.Micro];
                }
            else if (nanos > 0)
                {
                values.FullText = minus + string.Format("{0}", nanos);
                suf = _unit[(int)Part.Nano];
                }
            else
                values.FullText = "0";
            // Trims trailing zeros and then a bare point, so 5.500000000 becomes 5.5 and
            // 5.000000000 becomes 5. The check for '.' keeps whole numbers such as 100 from losing
            // zeros.
            if (values.FullText.IndexOf('.') >= 0) // remove trailits zero digits
                {
                values.FullText = values.FullText.TrimEnd('0');
                values.FullText = values.FullText.TrimEnd('.');
                }
            // Removes the space left after the day text when nothing follows it.
            values.FullText = values.FullText.Trim();
            values.FullText += suf;
            // Without a header, each tick label carries the full value.
            if (!ScaleHeaderEnabled)
                {
                values.HeaderText = "";
                values.ScaleText = values.FullText;
                return values;
                }
            suf = "";
            values.HeaderText = "";
            // The header shows the units above the grid unit, which the tick label omits. For
            // example, with a minute grid at 1 d 3 h 15 min the header is "1d 3:00" and the tick
            // shows "3:15".
            if (gridStep < _mult[(int)Part.Days])
                {
                if (gridStep >= _mult[(int)Part.Hours])
                    {
                    if (days > 0)
                        values.HeaderText = sday;
                    }
                else if (gridStep >= _mult[(int)Part.Minutes])
                    {
                    if (days > 0)
                        values.HeaderText = sday + string.Format("{0}:00", hours);
                    else if (hours > 0)
                        values.HeaderText = string.Format("{0}:00", hours);
                    }
                else if (gridStep >= _mult[(int)Part.Seconds])
                    {
                    if (days > 0)
                        values.HeaderText = sday + string.Format("{0}:{1:00}", hours, mins);
                    else if (hours + mins > 0)
                        values.HeaderText = string.Format("{0}:{1:00}", hours, mins);
                    }
                else if (gridStep >= _mult[(int)Part.Milli])
                    {
                    if (days > 0)
                        values.HeaderText = sday + string.Format("{0}:{1:00}:{2:00}", hours, mins, secs);
                    else if (hours + mins > 0)
                        values.HeaderText = string.Format("{0}:{1:00}:{2:00}", hours, mins, secs);
                    else if (secs > 0)
                        {
                        values.HeaderText = string.Format("{0}", secs);
                        suf = _unit[(int)Part.Seconds];
                        }
                    }
                else if (gridStep >= _mult[(int)Part.Micro])
                    {
                    if (days > 0)
                        values.HeaderText = sday + string.Format("{0}:{1:00}:{2:00}.{3:000}", hours, mins, secs, millis);
                    else if (hours > 0)
                        values.HeaderText = string.Format("{0}:{1:00}:{2:00}.{3:000}", hours, mins, secs, millis);
                    else if (mins > 0)
                        values.HeaderText = string.Format("{0}:{1:00}.{2:000}", mins, secs, millis);
                    else if (secs > 0)
                        {
                        values.HeaderText = string.Format("{0}.{1:000}", secs, millis);
                        suf = _unit[(int)Part.Seconds];
                        }
                    else if (millis > 0)
                        {
                        values.HeaderText = string.Format("{0}", millis);
                        suf = _unit[(int)Part.Milli];
                        }
                    }
                else
                    {
                    if (days > 0)
                        values.HeaderText = sday + string.Format("{0}:{1:00}:{2:00}.{3:000}{4:000}", hours, mins, secs, millis, micros);
                    else if (hours > 0)
                        values.HeaderText = string.Format("{0}:{1:00}:{2:00}.{3:000}{4:000}", hours, mins, secs, millis, micros);
                    else if (mins > 0)
                        values.HeaderText = string.Format("{0}:{1:00}.{2:000}{3:000}", mins, secs, millis, micros);
                    else if (secs > 0)
                        {
                        values.HeaderText = string.Format("{0}.{1:000}{2:000}", secs, millis, micros);
                        suf = _unit[(int)Part.Seconds];
                        }
                    else if (millis > 0)
                        {
                        values.HeaderText = string.Format("{0}.{1:000}", millis, micros);
                        suf = _unit[(int)Part.Milli];
                        }
                    else if (micros > 0)
                        {
                        values.HeaderText = string.Format("{0}", micros);
                        suf = _unit[(int)Part.Micro];
                        }
                    }
                }
            // Only a non-empty header gets the sign.
            if (values.HeaderText.Length > 0)
                values.HeaderText = minus + values.HeaderText;
            if (values.HeaderText.IndexOf('.') >= 0) // remove trailits zero digits
                {
                values.HeaderText = values.HeaderText.TrimEnd('0');
                values.HeaderText = values.HeaderText.TrimEnd('.');
                }
            values.HeaderText = values.HeaderText.Trim();
            values.HeaderText += suf;
            suf = "";
            // The tick label shows the smallest nonzero part at or above the grid unit, falling
            // back to larger parts. For example, with a millisecond grid, 2 s 0 ms is labelled
            // "2s".
            if (gridStep >= _mult[(int)Part.Days])
                values.ScaleText = sday;
            else if (gridStep >= _mult[(int)Part.Hours])
                {
                if (hours > 0)
                    values.ScaleText = string.Format("{0}:00", hours);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            else if (gridStep >= _mult[(int)Part.Minutes])
                {
                if (hours + mins > 0)
                    values.ScaleText = string.Format("{0}:{1:00}", hours, mins);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            else if (gridStep >= _mult[(int)Part.Seconds])
                {
                if (secs > 0)
                    values.ScaleText = secs.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Seconds];
                else if (hours + mins > 0)
                    values.ScaleText = string.Format("{0}:{1:00}", hours, mins);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            else if (gridStep >= _mult[(int)Part.Milli])
                {
                if (millis > 0)
                    values.ScaleText = millis.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Milli];
                else if (secs > 0)
                    values.ScaleText = secs.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Seconds];
                else if (hours + mins > 0)
                    values.ScaleText = string.Format("{0}:{1:00}", hours, mins);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            else if (gridStep >= _mult[(int)Part.Micro])
                {
                if (micros > 0)
                    values.ScaleText = micros.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Micro];
                else if (millis > 0)
                    values.ScaleText = millis.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Milli];
                else if (secs > 0)
                    values.ScaleText = secs.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Seconds];
                else if (hours + mins > 0)
                    values.ScaleText = string.Format("{0}:{1:00}", hours, mins);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            else
                {
                if (nanos > 0)
                    values.ScaleText = nanos.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Nano];
                else if (micros > 0)
                    values.ScaleText = micros.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Micro];
                else if (millis > 0)
                    values.ScaleText = millis.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Milli];
                else if (secs > 0)
                    values.ScaleText = secs.ToString(CultureInfo.InvariantCulture) + _unit[(int)Part.Seconds];
                else if (hours + mins > 0)
                    values.ScaleText = string.Format("{0}:{1:00}", hours, mins);
                else if (days > 0)
                    values.ScaleText = sday;
                else
                    values.ScaleText = "0";
                }
            // "0" is never signed, so "-0" does not appear.
            if (values.ScaleText != "0")
                values.ScaleText = minus + values.ScaleText;
            return values;
            }

        /// <summary> Format value to string using precision parameter (3r2t format). </summary>
        /// <param name="axisValue"> Current value of axis associated with this scale. </param>
        /// <param name="precision"> Required precision. </param>
        /// <returns> Returns formatted string - 3r2t time representation. </returns>
        public override string FormatValue(double axisValue, double precision)
            {
            bool isMajorTick;
            // Only FullText is returned, and it depends on axisValue and precision alone.
            return ValueToString(axisValue, precision, Math.Min(1.0, _gridStep), out isMajorTick).FullText;
            }

        /// <summary> Parse time string in 3r2t format. </summary>
        /// <param name="text">  Text to parse. </param>
        /// <param name="value"> Receiving parsed value. </param>
        /// <returns> Returns true if string was correctly parsed, false otherwise. </returns>
        public override bool TryParse(string text, out double value)
            {
            // Accepts an optional "-", an optional count with the day unit, then m:s or h:m:s. The
            // last piece may have a fraction and a unit suffix. For example, "1d 2:03:04.5" gives
            // 86400 + 7200 + 180 + 4.5 = 93784.5. text must not be null.
            value = double.NaN;
            text = text.Trim(" \t".ToCharArray());
            double val = 0.0;
            bool negative = false;
            if (text.StartsWith("-", StringComparison.Ordinal))
                {
                negative = true;
                text = text.Remove(0, 1);
                }
            // The first occurrence of the day unit, in any case, splits off the day count.
            int k = text.IndexOf(_unit[(int)Part.Days], StringComparison.OrdinalIgnoreCase);
            if (k >= 0)
                {
                string s = text.Substring(0, k).Trim(" \t".ToCharArray());
                text = text.Substring(k + _unit[(int)Part.Days].Length).Trim(" \t".ToCharArray());
                int days;
                if (!int.TryParse(s, out days))
                    return false;
                val = days * _mult[(int)Part.Days];
                }
            string[] pieces = text.Trim(" \t".ToCharArray()).Split(':');
            if (k >= 0 && pieces.Length == 1 && pieces[0].Length == 0)
                {
                value = negative ? -val : val;
                return true;
                }
            for (int i = 0; i < pieces.Length - 1; i++)
                {
                // Colon pieces are aligned from the right, so the piece before the last is minutes
                // and the one before that hours. A fourth piece would fall on days and fails.
                int j = (int)Part.Seconds - (pieces.Length - 1) + i;
                if (j <= (int)Part.Days)
                    return false;
                int num;
                // Each whole piece must be below its unit maximum, for example minutes 0..59.
                if (!int.TryParse(pieces[i], out num) || num < 0 || num >= _unitMax[j])
                    return false;
                val += num * _mult[j];
                }
            string last = pieces[pieces.Length - 1];
            int mi = (int)Part.Seconds;
            // Suffixes are tried from picoseconds up to seconds, so "ms" matches before "s", which
            // it ends with. Without a suffix the last number is in seconds; for example, "250ms"
            // gives 0.25.
            for (int i = (int)Part.Pico; i >= (int)Part.Seconds; i--)
                {
                // An empty unit would match any text.
                if (_unit[i].Length == 0)
                    continue;
                if (!last.EndsWith(_unit[i], StringComparison.OrdinalIgnoreCase))
                    continue;
                mi = i;
                last = last.Substring(0, last.Length - _unit[i].Length).Trim(" \t".ToCharArray());
                break;
                }
            // A comma is accepted as the decimal point; the parse itself is culture-invariant.
            last = last.Replace(',', '.');
            double dval;
            if (!double.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out dval))
                return false;
            // The last number must be below its unit maximum, so "75s" and "1500ms" are rejected
            // rather than carried over.
            if (dval < 0 || dval >= _unitMax[mi])
                return false;
            dval *= _mult[mi];
            val += dval;
            value = negative ? -val : val;
            return true;
            }
        #endregion

        #region value parts

        /// <summary> Names of time units. </summary>
        private string[] _unit = new string[] { "d", "h", "m", "s", "ms", "us", "ns", "ps", };

        private static LocalizSentence localiz_Days;
        private static LocalizSentence localiz_Hours;
        private static LocalizSentence localiz_Minutes;

        /// <summary> Initialize localization sentences. </summary>
        private static void _InitializeLocalizations()
            {
            GraphControlLocalization.InitializeLocalizations();
            // Uses the same lock object as GraphControlLocalization, so creation of all these
            // sentences is exclusive.
            lock (LocalizationMan.Inst)
                {
                // localiz_Days is the marker for the group; the sentences are created together.
                if (localiz_Days == null)
                    {
                    if (localiz_Days == null)
                        {
                        localiz_Days = new LocalizSentence(
                            "en", "d",
                            "ru", "д",
                            "de", "d");
                        }
                    if (localiz_Hours == null)
                        {
                        localiz_Hours = new LocalizSentence(
                            "en", "h",
                            "ru", "ч",
                            "de", "h");
                        }
                    if (localiz_Minutes == null)
                        {
                        localiz_Minutes = new LocalizSentence(
                            "en", "min",
                            "ru", "мин",
                            "de", "min");
                        }
                    }
                }
            }

        /// <summary> Update localization resources. </summary>
        protected override void _UpdateResources()
            {
            // The sentences must exist before GetTranslation is called below.
            _InitializeLocalizations();
            base._UpdateResources();
            // _unit, _mult and _unitMax are all indexed by Part from days to picoseconds, and must
            // keep that order. _unit is per axis, so each axis holds its own texts.
            _unit[0] = localiz_Days.GetTranslation();
            _unit[1] = localiz_Hours.GetTranslation();
            _unit[2] = localiz_Minutes.GetTranslation();
            _unit[(int)Part.Seconds] = GraphControlLocalization.localiz_TimeAxisUnits_Seconds.GetTranslation();
            // Units below a second are built from base prefix entries 5 to 8 plus the localized
            // seconds unit, so they follow the language of "s".
            _unit[(int)Part.Milli] = _prefix[5] + _unit[(int)Part.Seconds];
            _unit[(int)Part.Micro] = _prefix[6] + _unit[(int)Part.Seconds];
            _unit[(int)Part.Nano] = _prefix[7] + _unit[(int)Part.Seconds];
            _unit[(int)Part.Pico] = _prefix[8] + _unit[(int)Part.Seconds];
            // Tick labels hold unit texts, so the scale is marked for rebuild.
            _modified = true;
            }

        /// <summary> Units of time. </summary>
        private double[] _mult = new double[] { 86400.0, 3600.0, 60.0, 1.0, 1.0e-3, 1.0e-6, 1.0e-9, 1.0e-12, };

        /// <summary> Max value for each unit. </summary>
        private int[] _unitMax = new int[] { int.MaxValue, 24, 60, 60, 1000, 1000, 1000, 1000, };

        /// <summary> 3r2t representation for value. </summary>
        private enum Part : int
            {
            /// <summary> Day portion. </summary>
            Days = 0,

            /// <summary> Hour portion. </summary>
            Hours,

            /// <summary> Minute portion. </summary>
            Minutes,

            /// <summary> Second portion. </summary>
            Seconds,

            /// <summary> Millisecond portion. </summary>
            Milli,

            /// <summary> Microsecond portion. </summary>
            Micro,

            /// <summary> Nanosecond portion. </summary>
            Nano,

            /// <summary> Picosecond portion. </summary>
            Pico,

            /// <summary> Number of value parts. </summary>
            Count, // always must be last item
            }
        #endregion

        #region Serialization

        /// <summary> Type identifier. </summary>
        private static readonly int TypeID = "GraphComponent.Graph.Axes.AxisTime".GetHashCode();
        /// <summary>
        /// The id is hashed from this fixed name string, so changing the string changes the id.
        /// </summary>
        public override int GetTypeId() { return TypeID; }

        #endregion
        }
    }
