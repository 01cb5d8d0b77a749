/*
 * Builds the graph control's two built-in themes, light and dark. Each theme is a set of pens,
 * brushes and fonts keyed by slash-separated string IDs, and the file also maps small numeric
 * indices to the indexed entries among them. Both factory methods register the same IDs with
 * different colors, so code that looks elements up by ID works whichever theme is active. Indexed
 * entries (signals, x-axis labels, marker groups) get a 1-based number appended to a base ID. The
 * getter methods turn a caller's 0-based index into that suffix by wrapping or clamping and then
 * adding one. They rely on the static ID fields and counts below matching what the factories
 * registered.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Themes;
using GraphComponent.Resources;
using Libraries.Globalization;

namespace GraphComponent
{
    /// <summary>
    /// Holds the theme factories, the index-to-element getters and the shared ID strings and
    /// counts; nothing is instantiated, and all state is the static fields at the bottom.
    /// </summary>
    public static class GraphControlTheme
    {
        /// <summary>
        /// Returns a new light theme on every call, so callers can modify it without touching other
        /// instances.
        /// </summary>
        public static Theme CreateDefaultLightTheme()
        {
            var theme = new Theme();
            // Records which built-in preset the theme came from; the dark factory sets Dark here.
            theme.CreatedFrom = Theme.BuiltIn.Light;
            // Each element gets a lookup ID from the fields below, a display name from GraphRes
            // and a default value. Indexed entries append the same digit to both ID and display
            // name, so "Graphs/ForeColor" + "3" pairs with the third localized signal pen name.
            theme.AddElements(new ThemeElement[]
            {
                new ThemePen(GraphSignalForePenID + "1", GraphRes.GraphSignalForePen + "1", Color.Green),
                new ThemePen(GraphSignalForePenID + "2", GraphRes.GraphSignalForePen + "2", Color.Blue),
                new ThemePen(GraphSignalForePenID + "3", GraphRes.GraphSignalForePen + "3", Color.DarkBlue),
                new ThemePen(GraphSignalForePenID + "4", GraphRes.GraphSignalForePen + "4", Color.DarkMagenta),
                new ThemePen(GraphSignalForePenID + "5", GraphRes.GraphSignalForePen + "5", Color.Firebrick),
                new ThemePen(GraphSignalForePenID + "6", GraphRes.GraphSignalForePen + "6", Color.DarkCyan),
                new ThemePen(GraphSignalForePenID + "7", GraphRes.GraphSignalForePen + "7", Color.DarkOrange),
                new ThemePen(GraphSignalForePenID + "8", GraphRes.GraphSignalForePen + "8", Color.DarkGray),

                new ThemeBrush(GraphBackBrushID, GraphRes.GraphBackBrush, Color.White),
                new ThemeBrush(GraphGridBrushID, GraphRes.GraphGridBrush, Color.FromArgb(170, Color.DimGray)),

                new ThemePen(SelectionForePenID, GraphRes.SelectionForePen, new PenDescr(Color.Black, 1, DashStyle.Dot)),
                new ThemeBrush(SelectionBackBrushID, GraphRes.SelectionBackBrush, Color.Empty),
                
                new ThemeBrush(XAxisBackBrushID, GraphRes.XAxisBackBrush, Color.White),
                new ThemeBrush(YAxisBackBrushActiveID, GraphRes.YAxisBackBrush, Color.Black),
                new ThemeBrush(YAxisBackBrushInactiveID, GraphRes.YAxisBackBrush, Color.White),

                new ThemeFont(XAxisNameFontID, GraphRes.XAxisNameFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(YAxisNameFontID, GraphRes.YAxisNameFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(XAxisNameBrushID, GraphRes.XAxisNameBrush, Color.Black),
                new ThemeBrush(YAxisGroupBrushID, GraphRes.YAxisGroupBrush, Color.DarkGray),

                new ThemeFont(XAxisScaleMajorFontID, GraphRes.XAxisScaleMajorFont, "Tahoma", 9, FontStyle.Bold),
                new ThemeFont(XAxisScaleMinorFontID, GraphRes.XAxisScaleMinorFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(YAxisScaleFontID, GraphRes.YAxisScaleFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(XAxisScaleMajorBrushID, GraphRes.XAxisScaleMajorBrush, Color.Black),
                new ThemeBrush(XAxisScaleMinorBrushID, GraphRes.XAxisScaleMinorBrush, Color.Black),
                new ThemePen(XAxisScalePenID, GraphRes.XAxisScalePen, Color.Black),
                new ThemePen(YAxisScalePenID, GraphRes.YAxisScalePen, Color.White),

                new ThemeFont(XAxisLabelsFontID, GraphRes.XAxisLabelsFont, "Tahoma", 8, FontStyle.Regular),
                new ThemePen(XAxisLabelsForePenID + "1", GraphRes.XAxisLabelsForePen + "1", Color.Gray),
                new ThemePen(XAxisLabelsForePenID + "2", GraphRes.XAxisLabelsForePen + "2", Color.Blue),

                new ThemeBrush(AxisToolBackBrushID, GraphRes.MeasToolBackBrush, Color.White),
                new ThemePen(AxisToolForePenID, GraphRes.MeasToolForePen, Color.DarkBlue),
                new ThemeFont(AxisToolFontID, GraphRes.MeasToolTextFont, ThemeFont.DefaultFont),
                new ThemeFont(AxisToolCursorFontID, GraphRes.MeasToolCursorFont,
                    ThemeFont.DefaultFont.FontFamily,
                    ThemeFont.DefaultFont.FontSize - 1, ThemeFont.DefaultFont.FontStyle),
                
                new ThemePen(SightPointActivePenID, GraphRes.SightPointActivePen, Color.Red),

                new ThemeFont(MarkerFontID + "1", GraphRes.MarkerFont + "1", "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(MarkerFontID + "2", GraphRes.MarkerFont + "2", "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(MarkerFontID + "3", GraphRes.MarkerFont + "3", "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(MarkerBackBrushID + "1", GraphRes.MarkerBackBrush + "1", Color.White),
                new ThemeBrush(MarkerBackBrushID + "2", GraphRes.MarkerBackBrush + "2", Color.LightYellow),
                new ThemeBrush(MarkerBackBrushID + "3", GraphRes.MarkerBackBrush + "3", Color.LightYellow),
                new ThemePen(MarkerForePenID + "1", GraphRes.MarkerForePen + "1", Color.Black),
                new ThemePen(MarkerForePenID + "2", GraphRes.MarkerForePen + "2", Color.Blue),
                new ThemePen(MarkerForePenID + "3", GraphRes.MarkerForePen + "3", Color.Red),

                new ThemeBrush(HeaderBackBrushID, GraphRes.HeaderBackBrush, Color.White),
                new ThemeBrush(HeaderTextBrushID, GraphRes.HeaderTextBrush, Color.Black),
                new ThemePen(HeaderBorderPenID, GraphRes.HeaderBorderPen, Color.Gray, 1),
                new ThemePen(HeaderActiveBorderPenID, GraphRes.HeaderActiveBorderPen, Color.DarkGray, 2),
                new ThemeFont(HeaderCaptionFontID, GraphRes.HeaderCaptionFont, "Tahoma", 9, FontStyle.Regular),
                new ThemeFont(HeaderValueFontID, GraphRes.HeaderValueFont, "Tahoma", 10, FontStyle.Bold),
            }
            );

            // The populated theme is handed to the caller; this class keeps no reference to it.
            return theme;
        }

        /// <summary>
        /// Mirrors the light factory entry for entry with the same IDs, only the colors differ, so
        /// any ID the getters build resolves in either theme.
        /// </summary>
        public static Theme CreateDefaultDarkTheme()
        {
            var theme = new Theme();
            // Marks the preset as Dark; otherwise built exactly like the light theme.
            theme.CreatedFrom = Theme.BuiltIn.Dark;
            // Signal pens here are bright shades suited to the black graph background registered a
            // few entries later. Marker backgrounds use alpha 160 over black, so markers stay
            // partly see-through.
            theme.AddElements(new ThemeElement[]
            {
                new ThemePen(GraphSignalForePenID + "1", GraphRes.GraphSignalForePen + "1", Color.FromArgb(128, 255, 128)),
                new ThemePen(GraphSignalForePenID + "2", GraphRes.GraphSignalForePen + "2", Color.FromArgb(96, 96, 255)),
                new ThemePen(GraphSignalForePenID + "3", GraphRes.GraphSignalForePen + "3", Color.FromArgb(255, 255, 64)),
                new ThemePen(GraphSignalForePenID + "4", GraphRes.GraphSignalForePen + "4", Color.FromArgb(255, 64, 255)),
                new ThemePen(GraphSignalForePenID + "5", GraphRes.GraphSignalForePen + "5", Color.FromArgb(240, 64, 64)),
                new ThemePen(GraphSignalForePenID + "6", GraphRes.GraphSignalForePen + "6", Color.FromArgb(64, 255, 255)),
                new ThemePen(GraphSignalForePenID + "7", GraphRes.GraphSignalForePen + "7", Color.FromArgb(196, 196, 196)),
                new ThemePen(GraphSignalForePenID + "8", GraphRes.GraphSignalForePen + "8", Color.White),

                new ThemeBrush(GraphBackBrushID, GraphRes.GraphBackBrush, Color.Black),
                new ThemeBrush(GraphGridBrushID, GraphRes.GraphGridBrush, Color.FromArgb(170, Color.LightGray)),

                new ThemePen(SelectionForePenID, GraphRes.SelectionForePen, new PenDescr(Color.LightGray, 1, DashStyle.Dot)),
                new ThemeBrush(SelectionBackBrushID, GraphRes.SelectionBackBrush, Color.Empty),

                new ThemeBrush(XAxisBackBrushID, GraphRes.XAxisBackBrush, Color.Black),
                new ThemeBrush(YAxisBackBrushActiveID, GraphRes.YAxisBackBrush, Color.Black),
                new ThemeBrush(YAxisBackBrushInactiveID, GraphRes.YAxisBackBrush, Color.FromArgb(255, 64, 64, 64)),
                
                new ThemeFont(XAxisNameFontID, GraphRes.XAxisNameFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(YAxisNameFontID, GraphRes.YAxisNameFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(XAxisNameBrushID, GraphRes.XAxisNameBrush, Color.LightGray),
                new ThemeBrush(YAxisGroupBrushID, GraphRes.YAxisGroupBrush, Color.LightGray),

                new ThemeFont(XAxisScaleMajorFontID, GraphRes.XAxisScaleMajorFont, "Tahoma", 9, FontStyle.Bold),
                new ThemeFont(XAxisScaleMinorFontID, GraphRes.XAxisScaleMinorFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(YAxisScaleFontID, GraphRes.YAxisScaleFont, "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(XAxisScaleMajorBrushID, GraphRes.XAxisScaleMajorBrush, Color.LightGray),
                new ThemeBrush(XAxisScaleMinorBrushID, GraphRes.XAxisScaleMinorBrush, Color.LightGray),
                new ThemePen(XAxisScalePenID, GraphRes.XAxisScalePen, Color.LightGray),
                new ThemePen(YAxisScalePenID, GraphRes.YAxisScalePen, Color.LightGray),

                new ThemeFont(XAxisLabelsFontID, GraphRes.XAxisLabelsFont, "Tahoma", 8, FontStyle.Regular),
                new ThemePen(XAxisLabelsForePenID + "1", GraphRes.XAxisLabelsForePen + "1", Color.Gray),
                new ThemePen(XAxisLabelsForePenID + "2", GraphRes.XAxisLabelsForePen + "2", Color.RoyalBlue),

                new ThemeBrush(AxisToolBackBrushID, GraphRes.MeasToolBackBrush, Color.Black),
                new ThemePen(AxisToolForePenID, GraphRes.MeasToolForePen, Color.SteelBlue),
                new ThemeFont(AxisToolFontID, GraphRes.MeasToolTextFont, ThemeFont.DefaultFont),
                new ThemeFont(AxisToolCursorFontID, GraphRes.MeasToolCursorFont,
                    ThemeFont.DefaultFont.FontFamily,
                    ThemeFont.DefaultFont.FontSize - 1, ThemeFont.DefaultFont.FontStyle),

                new ThemePen(SightPointActivePenID, GraphRes.SightPointActivePen, Color.Red),

                new ThemeFont(MarkerFontID + "1", GraphRes.MarkerFont + "1", "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(MarkerFontID + "2", GraphRes.MarkerFont + "2", "Tahoma", 8, FontStyle.Regular),
                new ThemeFont(MarkerFontID + "3", GraphRes.MarkerFont + "3", "Tahoma", 8, FontStyle.Regular),
                new ThemeBrush(MarkerBackBrushID + "1", GraphRes.MarkerBackBrush + "1", Color.FromArgb(160, Color.Black)),
                new ThemeBrush(MarkerBackBrushID + "2", GraphRes.MarkerBackBrush + "2", Color.FromArgb(160, Color.Black)),
                new ThemeBrush(MarkerBackBrushID + "3", GraphRes.MarkerBackBrush + "3", Color.FromArgb(160, Color.Black)),
                new ThemePen(MarkerForePenID + "1", GraphRes.MarkerForePen + "1", Color.LightGray),
                new ThemePen(MarkerForePenID + "2", GraphRes.MarkerForePen + "2", Color.Yellow),
                new ThemePen(MarkerForePenID + "3", GraphRes.MarkerForePen + "3", Color.Red),

                new ThemeBrush(HeaderBackBrushID, GraphRes.HeaderBackBrush, Color.Black),
                new ThemeBrush(HeaderTextBrushID, GraphRes.HeaderTextBrush, Color.White),
                new ThemePen(HeaderBorderPenID, GraphRes.HeaderBorderPen, Color.Blue, 1),
                new ThemePen(HeaderActiveBorderPenID, GraphRes.HeaderActiveBorderPen, Color.Cyan, 2),
                new ThemeFont(HeaderCaptionFontID, GraphRes.HeaderCaptionFont, "Tahoma", 9, FontStyle.Regular),
                new ThemeFont(HeaderValueFontID, GraphRes.HeaderValueFont, "Tahoma", 10, FontStyle.Bold),
            }
            );

            return theme;
        }

        /// <summary>
        /// Maps a 0-based label index to one of the XAxisLabelsColorCount label pens, clamping
        /// rather than wrapping. With the count at 2, index 0 gives "XAxisLabels/ForeColor1", index
        /// 1 gives "...ForeColor2", and index 5 becomes 6, is clamped to 2, and also gives
        /// "...ForeColor2".
        /// </summary>
        public static ThemePen GetXAxisLabelColor(Theme theme, int index)
        {
            // Negative indices are rejected before the increment, so the suffix is never 0 or
            // below.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index");
            // Converts to the 1-based suffix used when the pens were registered.
            index++;
            // Every index at or beyond the count shares the last label pen instead of cycling back
            // to the first.
            if (index > XAxisLabelsColorCount)
                index = XAxisLabelsColorCount;
            return theme.FindElementByID<ThemePen>(XAxisLabelsForePenID + index.ToString());
        }

        /// <summary>
        /// Maps any non-negative series index to one of the GraphColorCount signal pens, cycling
        /// through them. With 8 pens, index 9 gives 9 % 8 = 1, then 2, so "Graphs/ForeColor2";
        /// index 7 gives "...ForeColor8".
        /// </summary>
        public static ThemePen GetGraphColor(Theme theme, int index)
        {
            // The check comes before the modulo because C# % keeps the sign of the dividend. Index
            // -1 would give -1 % 8 = -1, then 0, and "Graphs/ForeColor0" was never registered.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", index, "Non-negative value required!");
            // Wrapping lets any number of series share the fixed palette; series 0 and 8 get the
            // same pen.
            index = index % GraphColorCount;
            index++;
            return theme.FindElementByID<ThemePen>(GraphSignalForePenID + index.ToString());
        }

        /// <summary>
        /// Picks a marker group's background brush by wrapping the index over MarkerGroupCount.
        /// With 3 groups, index 4 gives 4 % 3 = 1, then 2, so "Marker/BackColor2".
        /// </summary>
        public static ThemeBrush GetMarkerBackColor(Theme theme, int index)
        {
            // Rejected for the same reason as in GetGraphColor: a negative remainder would produce
            // suffix 0 or below.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", index, "Non-negative value required!");
            index = index % MarkerGroupCount;
            index++;
            return theme.FindElementByID<ThemeBrush>(MarkerBackBrushID + index.ToString());
        }

        /// <summary>
        /// Uses the same wrap as GetMarkerBackColor and GetMarkerFont, so one index always selects
        /// the background, pen and font of the same group. Index 5 selects group 3 in all three.
        /// </summary>
        public static ThemePen GetMarkerForeColor(Theme theme, int index)
        {
            // Keeps the remainder non-negative so the suffix stays in 1..MarkerGroupCount.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", index, "Non-negative value required!");
            index = index % MarkerGroupCount;
            index++;
            return theme.FindElementByID<ThemePen>(MarkerForePenID + index.ToString());
        }

        /// <summary>
        /// Font counterpart of the two marker getters above; index 3 wraps to 0 and gives
        /// "Marker/Font1".
        /// </summary>
        public static ThemeFont GetMarkerFont(Theme theme, int index)
        {
            // Same non-negative requirement as the other wrapping getters.
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", index, "Non-negative value required!");
            index = index % MarkerGroupCount;
            index++;
            return theme.FindElementByID<ThemeFont>(MarkerFontID + index.ToString());
        }

        /// <summary>
        /// Must equal the number of signal pens the factories register (8). A larger value would
        /// let GetGraphColor build IDs with no element behind them.
        /// </summary>
        public static readonly int GraphColorCount = 8;
        /// <summary>
        /// Base ID only; the registered IDs are this string followed by 1 to 8 with no separator.
        /// </summary>
        public static string GraphSignalForePenID = "Graphs/ForeColor";
        public static string GraphBackBrushID = "Graphs/BackColor";
        /// <summary>
        /// The grid brush is registered with reduced alpha (170) in both themes, so the grid lines
        /// are drawn partly transparent.
        /// </summary>
        public static string GraphGridBrushID = "Graphs/GridColor";
        
        /// <summary>
        /// Registered with a dotted one-pixel pen in both themes, and the matching back brush uses
        /// Color.Empty.
        /// </summary>
        public static string SelectionForePenID = "Selection/ForeColor";
        public static string SelectionBackBrushID = "Selection/BackColor";
        
        public static string XAxisBackBrushID = "Axes/XAxisBackBrush";
        /// <summary>
        /// The active and inactive y-axis backgrounds have separate IDs but share the
        /// GraphRes.YAxisBackBrush display name.
        /// </summary>
        public static string YAxisBackBrushActiveID = "Axes/YAxisBackColorActive";
        /// <summary>
        /// In the light theme this differs from the active one (white vs black); in the dark theme
        /// it is dark gray vs black.
        /// </summary>
        public static string YAxisBackBrushInactiveID = "Axes/YAxisBackColorPassive";
        public static string YAxisGroupBrushID = "Axes/YAxisGroupBrush";
        public static string XAxisNameBrushID = "Axes/XAxisNameBrush";
        public static string XAxisNameFontID = "Axes/XAxisNameFont";
        public static string YAxisNameFontID = "Axes/YAxisNameFont";
        /// <summary>
        /// The major scale font is 9 pt bold and the minor one 8 pt regular in both themes; only
        /// their brushes change per theme.
        /// </summary>
        public static string XAxisScaleMajorFontID = "Axes/XAxisScaleMajorFont";
        public static string XAxisScaleMinorFontID = "Axes/XAxisScaleMinorFont";
        public static string YAxisScaleFontID = "Axes/YAxisScaleFont";
        public static string XAxisScaleMajorBrushID = "Axes/XAxisScaleMajorBrush";
        public static string XAxisScaleMinorBrushID = "Axes/XAxisScaleMinorBrush";
        public static string XAxisScalePenID = "Axes/XAxisScalePen";
        /// <summary>
        /// Light theme registers this pen as white, the dark theme as light gray.
        /// </summary>
        public static string YAxisScalePenID = "Axes/YAxisScalePen";
        
        /// <summary>
        /// Must equal the number of label pens registered (2); GetXAxisLabelColor clamps to this
        /// value, so it is the highest suffix it will request.
        /// </summary>
        public static int XAxisLabelsColorCount = 2;
        public static string XAxisLabelsFontID = "XAxisLabels/Font";
        /// <summary>
        /// Base ID; registered entries are "XAxisLabels/ForeColor1" and "XAxisLabels/ForeColor2".
        /// </summary>
        public static string XAxisLabelsForePenID = "XAxisLabels/ForeColor";
        
        /// <summary>
        /// These axis tool IDs are registered with the GraphRes.MeasTool... display names, so the
        /// two naming schemes refer to the same elements.
        /// </summary>
        public static string AxisToolBackBrushID = "Axes/MeasTools/BackColor";
        public static string AxisToolForePenID = "Axes/MeasTools/ForeColor";
        /// <summary>
        /// Registered with the default theme font's family and style at one point smaller than the
        /// default size.
        /// </summary>
        public static string AxisToolCursorFontID = "Axes/MeasTools/CursorFont";
        public static string AxisToolFontID = "Axes/MeasTools/MeasFont";
        
        /// <summary>
        /// Red in both themes; it is the only element here whose value does not change between
        /// light and dark.
        /// </summary>
        public static string SightPointActivePenID = "SightPoint/ActiveColor";

        /// <summary>
        /// Must equal the number of marker groups registered (3); each group needs a font, back
        /// brush and fore pen under suffixes 1 to 3.
        /// </summary>
        public static readonly int MarkerGroupCount = 3;
        public static string MarkerFontID = "Marker/Font";
        /// <summary>
        /// Base ID for the per-group marker background brushes; the dark theme gives all three the
        /// same translucent black.
        /// </summary>
        public static string MarkerBackBrushID = "Marker/BackColor";
        public static string MarkerForePenID = "Marker/ForeColor";

        /// <summary>
        /// Header tool elements are looked up by these exact strings, so the factories and any
        /// reader must use the same values.
        /// </summary>
        public static string HeaderBackBrushID = "HeaderTool/BackColor";
        public static string HeaderTextBrushID = "HeaderTool/TextColor";
        public static string HeaderBorderPenID = "HeaderTool/BorderColor";
        /// <summary>
        /// Registered as a two-pixel pen (DarkGray in light, Cyan in dark) against a one-pixel pen
        /// for the normal header border.
        /// </summary>
        public static string HeaderActiveBorderPenID = "HeaderTool/ActiveBackColor";
        public static string HeaderCaptionFontID = "HeaderTool/CaptionFont";
        /// <summary>
        /// The value font is 10 pt bold against a 9 pt regular caption font in both themes.
        /// </summary>
        public static string HeaderValueFontID = "HeaderTool/ValueFont";
    }
}
