/*
 * Defines the string keys under which the graph control's colors and fonts are stored in a Theme,
 * and builds the two built-in light and dark themes from those keys. Each factory creates a new
 * Theme, records which built-in set it came from, and adds one array of ThemeColor and ThemeFont
 * entries, each pairing a key, a caption taken from GraphRes and a default value. Both factories
 * add the same fifty keys in the same order and differ only in the values, so a key added to one
 * factory needs a matching entry in the other. Indexed groups add a number to a base key instead
 * of declaring one field per item.
 */
using System.Drawing;

namespace GraphComponent.Helpers.Themes
{
  /// <summary>
  /// The keys are plain static strings, so code that reads a theme uses the same text the factories
  /// register. The text of the key, not the name of the field, is what is stored in the Theme,
  /// which matters where the two differ below.
  /// </summary>
  public static class GraphControlTheme
  {
    /// <summary>
    /// Graph control colors
    /// </summary>

    public static string GraphForeColorID = "Graphs/ForeColor";
    /// <summary>
    /// Back and grid colors are single entries, while the graph fore color key just above is a base
    /// key used with suffixes "1" to "8"; for example "Graphs/ForeColor" + "3" gives
    /// "Graphs/ForeColor3", which is green-blue-dark blue order item three in each theme's list of
    /// eight series colors.
    /// </summary>
    public static string GraphBackColorID = "Graphs/BackColor";
    public static string GraphGridColorID = "Graphs/GridColor";
    public static string SelectionForeColorID = "Selection/ForeColor";
    /// <summary>
    /// Both factories give this entry Color.Empty, so the only difference between themes in the
    /// selection group is the selection fore color.
    /// </summary>
    public static string SelectionBackColorID = "Selection/BackColor";

    /// <summary>
    /// Keys in the "Axes/" group share one path prefix; the X axis has one back color, while the Y
    /// axis has separate back colors for its active and inactive states.
    /// </summary>
    public static string XAxisBackColorID = "Axes/XAxisBackColor";
    public static string YAxisBackColorActiveID = "Axes/YAxisBackColorActive";
    /// <summary>
    /// The key text ends in "Passive" although the field says Inactive, so any lookup must use this
    /// field rather than build the key text from the field name. Both Y axis back color entries
    /// take their caption from the same GraphRes string, so only the key tells them apart.
    /// </summary>
    public static string YAxisBackColorInactiveID = "Axes/YAxisBackColorPassive";
    /// <summary>
    /// The group color is DarkGray in the light theme and LightGray in the dark theme.
    /// </summary>
    public static string YAxisGroupColorID = "Axes/YAxisGroupColor";

    /// <summary>
    /// Only the X axis has a name color key; the Y axis has a name font key but no separate name
    /// color.
    /// </summary>
    public static string XAxisNameColorID = "Axes/XAxisNameColor";
    public static string XAxisNameFontID = "Axes/XAxisNameFont";
    public static string YAxisNameFontID = "Axes/YAxisNameFont";

    /// <summary>
    /// In both themes the major scale font is Tahoma 9pt bold and the minor and Y scale fonts are
    /// Tahoma 8pt regular, so major ticks stand out by size and weight.
    /// </summary>
    public static string XAxisScaleMajorFontID = "Axes/XAxisScaleMajorFont";
    public static string XAxisScaleMinorFontID = "Axes/XAxisScaleMinorFont";
    public static string YAxisScaleFontID = "Axes/YAxisScaleFont";
    public static string XAxisScaleMajorColorID = "Axes/XAxisScaleMajorColor";
    public static string XAxisScaleMinorColorID = "Axes/XAxisScaleMinorColor";
    /// <summary>
    /// This key is separate from the major and minor scale color keys, so all three are registered
    /// and can be set on their own even though the light theme gives all three black.
    /// </summary>
    public static string XAxisScaleColorID = "Axes/XAxisScaleColor";
    public static string YAxisScaleColorID = "Axes/YAxisScaleColor";

    /// <summary>
    /// The count matches the suffixes "1" and "2" that both factories add to
    /// XAxisLabelsForeColorID; the labels font key takes no suffix. Raising this count without
    /// adding entries with the new suffix to both factories would leave those keys absent from the
    /// built-in themes.
    /// </summary>
    public static int XAxisLabelsColorCount = 2;
    public static string XAxisLabelsFontID = "XAxisLabels/Font";
    public static string XAxisLabelsForeColorID = "XAxisLabels/ForeColor";

    /// <summary>
    /// The two measurement tool font entries are built from ThemeFont.DefaultFont rather than a
    /// named family, unlike the other fonts, which name Tahoma directly.
    /// </summary>
    public static string AxisToolBackColorID = "Axes/MeasTools/BackColor";
    public static string AxisToolForeColorID = "Axes/MeasTools/ForeColor";
    /// <summary>
    /// The cursor font copies the default font's family and style and takes its size minus one
    /// point; for example, a default size of 9 gives 8.
    /// </summary>
    public static string AxisToolCursorFontID = "Axes/MeasTools/CursorFont";
    public static string AxisToolFontID = "Axes/MeasTools/MeasFont";

    /// <summary>
    /// Both themes use red for the active sight point and DimGray for the inactive one, so these
    /// two values do not change between themes.
    /// </summary>
    public static string SightPointActiveColorID = "SightPoint/ActiveColor";
    public static string SightPointInactiveColorID = "SightPoint/InactiveColor";

    /// <summary>
    /// Unlike the other fields, this count is readonly. It matches the suffixes "1" to "3" that
    /// each of the three marker keys below receives, which gives nine marker entries in each theme:
    /// three fonts, three back colors and three fore colors.
    /// </summary>
    public static readonly int MarkerGroupCount = 3;
    public static string MarkerFontID = "Marker/Font";
    public static string MarkerBackColorID = "Marker/BackColor";
    public static string MarkerForeColorID = "Marker/ForeColor";

    /// <summary>
    /// Header tool keys sit under the "HeaderTool/" prefix and include four colors and two fonts.
    /// </summary>
    public static string HeaderBackColorID = "HeaderTool/BackColor";
    public static string HeaderTextColorID = "HeaderTool/TextColor";
    public static string HeaderBorderColorID = "HeaderTool/BorderColor";
    /// <summary>
    /// The key text is "ActiveBackColor" although the field name says border, and in both themes
    /// the entry is registered as a ThemeColor with a border caption from GraphRes.
    /// </summary>
    public static string HeaderActiveBorderColorID = "HeaderTool/ActiveBackColor";
    public static string HeaderCaptionFontID = "HeaderTool/CaptionFont";
    public static string HeaderValueFontID = "HeaderTool/ValueFont";


    /// <summary>
    /// Create default light theme
    /// </summary>
    /// <returns></returns>
    public static Theme CreateDefaultLightTheme ()
    {
      // Each call builds a new Theme, so changing the returned instance does not affect themes
      // returned by earlier or later calls.
      Theme theme = new Theme ();
      // CreatedFrom records that this instance was built from the light built-in set, keeping it
      // apart from the dark one made by CreateDefaultDarkTheme.
      theme.CreatedFrom = Theme.BuiltIn.Light;
      // Each ThemeColor takes a key, a caption and a color; each ThemeFont takes a key, a caption
      // and either a family name, size in points and style, or an existing Font. Suffixed keys and
      // captions are built the same way, e.g. MarkerFontID + "2" with MarkerFont + "2", so a key
      // and its caption stay paired.
      theme.AddElements (new ThemeElement []
      {
                // graphs
                new ThemeColor (GraphControlTheme.GraphForeColorID+"1", GraphComponent.Resources.GraphRes.GraphForeColor+"1", Color.Green),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"2", GraphComponent.Resources.GraphRes.GraphForeColor+"2", Color.Blue),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"3", GraphComponent.Resources.GraphRes.GraphForeColor+"3", Color.DarkBlue),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"4", GraphComponent.Resources.GraphRes.GraphForeColor+"4", Color.DarkMagenta),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"5", GraphComponent.Resources.GraphRes.GraphForeColor+"5", Color.Firebrick),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"6", GraphComponent.Resources.GraphRes.GraphForeColor+"6", Color.DarkCyan),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"7", GraphComponent.Resources.GraphRes.GraphForeColor+"7", Color.DarkOrange),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"8", GraphComponent.Resources.GraphRes.GraphForeColor+"8", Color.DarkGray),
        new ThemeColor (GraphControlTheme.GraphBackColorID, GraphComponent.Resources.GraphRes.GraphBackColor, Color.White),
        new ThemeColor (GraphControlTheme.GraphGridColorID, GraphComponent.Resources.GraphRes.GraphGridColor, Color.DimGray),
        new ThemeColor (GraphControlTheme.SelectionForeColorID, GraphComponent.Resources.GraphRes.SelectionForeColor, Color.Black),
        new ThemeColor (GraphControlTheme.SelectionBackColorID, GraphComponent.Resources.GraphRes.SelectionBackColor, Color.Empty),

        // axes
        new ThemeColor (GraphControlTheme.XAxisBackColorID, GraphComponent.Resources.GraphRes.XAxisBackColor, Color.White),
        new ThemeColor (GraphControlTheme.YAxisBackColorActiveID, GraphComponent.Resources.GraphRes.YAxisBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.YAxisBackColorInactiveID, GraphComponent.Resources.GraphRes.YAxisBackColor, Color.White),

        // axes names
        new ThemeFont  (GraphControlTheme.XAxisNameFontID, GraphComponent.Resources.GraphRes.XAxisNameFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.YAxisNameFontID, GraphComponent.Resources.GraphRes.YAxisNameFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisNameColorID, GraphComponent.Resources.GraphRes.XAxisNameColor, Color.Black),
        new ThemeColor (GraphControlTheme.YAxisGroupColorID, GraphComponent.Resources.GraphRes.YAxisGroupColor, Color.DarkGray),

        // axes scale
        new ThemeFont  (GraphControlTheme.XAxisScaleMajorFontID, GraphComponent.Resources.GraphRes.XAxisScaleMajorFont, "Tahoma", 9f, FontStyle.Bold),
        new ThemeFont  (GraphControlTheme.XAxisScaleMinorFontID, GraphComponent.Resources.GraphRes.XAxisScaleMinorFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.YAxisScaleFontID, GraphComponent.Resources.GraphRes.YAxisScaleFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisScaleMajorColorID, GraphComponent.Resources.GraphRes.XAxisScaleMajorColor, Color.Black),
        new ThemeColor (GraphControlTheme.XAxisScaleMinorColorID, GraphComponent.Resources.GraphRes.XAxisScaleMinorColor, Color.Black),
        new ThemeColor (GraphControlTheme.XAxisScaleColorID, GraphComponent.Resources.GraphRes.XAxisScaleColor, Color.Black),
        new ThemeColor (GraphControlTheme.YAxisScaleColorID, GraphComponent.Resources.GraphRes.YAxisScaleColor, Color.White),

        // axes labels
        new ThemeFont  (GraphControlTheme.XAxisLabelsFontID, GraphComponent.Resources.GraphRes.XAxisLabelsFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisLabelsForeColorID+"1", GraphComponent.Resources.GraphRes.XAxisLabelsForeColor+"1", Color.Gray),
        new ThemeColor (GraphControlTheme.XAxisLabelsForeColorID+"2",  GraphComponent.Resources.GraphRes.XAxisLabelsForeColor+"2", Color.Blue),

        // measurement tools
        new ThemeColor (GraphControlTheme.AxisToolBackColorID, GraphComponent.Resources.GraphRes.MeasToolBackColor, Color.White),
        new ThemeColor (GraphControlTheme.AxisToolForeColorID, GraphComponent.Resources.GraphRes.MeasToolForeColor, Color.DarkBlue),
        new ThemeFont  (GraphControlTheme.AxisToolFontID, GraphComponent.Resources.GraphRes.MeasToolTextFont, ThemeFont.DefaultFont),

        new ThemeFont (GraphControlTheme.AxisToolCursorFontID, GraphComponent.Resources.GraphRes.MeasToolCursorFont,
                                                           ThemeFont.DefaultFont.FontFamily.Name,
                                                           ThemeFont.DefaultFont.Size - 1,
                                                           ThemeFont.DefaultFont.Style),

        // sight point
        new ThemeColor (GraphControlTheme.SightPointActiveColorID, GraphComponent.Resources.GraphRes.SightPointActiveColor, Color.Red),
        new ThemeColor (GraphControlTheme.SightPointInactiveColorID, GraphComponent.Resources.GraphRes.SightPointInactiveColor, Color.DimGray),

        // Markers
        new ThemeFont (GraphControlTheme.MarkerFontID+"1", GraphComponent.Resources.GraphRes.MarkerFont+"1",  "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont (GraphControlTheme.MarkerFontID+"2", GraphComponent.Resources.GraphRes.MarkerFont+"2",  "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont (GraphControlTheme.MarkerFontID+"3", GraphComponent.Resources.GraphRes.MarkerFont+"3",  "Tahoma", 8f, FontStyle.Regular),

        new ThemeColor (GraphControlTheme.MarkerBackColorID+"1", GraphComponent.Resources.GraphRes.MarkerBackColor+"1", Color.White),
        new ThemeColor (GraphControlTheme.MarkerBackColorID+"2", GraphComponent.Resources.GraphRes.MarkerBackColor+"2", Color.LightYellow),
        new ThemeColor (GraphControlTheme.MarkerBackColorID+"3", GraphComponent.Resources.GraphRes.MarkerBackColor+"3", Color.LightYellow),

        new ThemeColor (GraphControlTheme.MarkerForeColorID+"1", GraphComponent.Resources.GraphRes.MarkerForeColor+"1", Color.Black),
        new ThemeColor (GraphControlTheme.MarkerForeColorID+"2", GraphComponent.Resources.GraphRes.MarkerForeColor+"2", Color.Blue),
        new ThemeColor (GraphControlTheme.MarkerForeColorID+"3", GraphComponent.Resources.GraphRes.MarkerForeColor+"3", Color.Red),

        // header tool
        new ThemeColor (GraphControlTheme.HeaderBackColorID, GraphComponent.Resources.GraphRes.HeaderBackColor, Color.White),
        new ThemeColor (GraphControlTheme.HeaderTextColorID, GraphComponent.Resources.GraphRes.HeaderTextColor, Color.Black),
        new ThemeColor (GraphControlTheme.HeaderBorderColorID, GraphComponent.Resources.GraphRes.HeaderBorderColor, Color.Gray),
        new ThemeColor (GraphControlTheme.HeaderActiveBorderColorID, GraphComponent.Resources.GraphRes.HeaderActiveBorderColor, Color.DarkGray),

        new ThemeFont  (GraphControlTheme.HeaderCaptionFontID, GraphComponent.Resources.GraphRes.HeaderCaptionFont, "Tahoma", 9f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.HeaderValueFontID, GraphComponent.Resources.GraphRes.HeaderValueFont, "Tahoma", 10f, FontStyle.Bold)
      });
      // The returned theme holds all fifty entries added in the single AddElements call above.
      return theme;
    }


    /// <summary>
    /// Create default dark theme
    /// </summary>
    /// <returns></returns>
    public static Theme CreateDefaultDarkTheme ()
    {
      // The dark factory follows the same steps as the light one, with another new Theme per call.
      Theme theme = new Theme ();
      // CreatedFrom marks this instance as built from the dark built-in set.
      theme.CreatedFrom = Theme.BuiltIn.Dark;
      // Three-argument FromArgb calls give fully opaque colors; FromArgb(255, 64, 64, 64) gives an
      // opaque dark gray with alpha stated explicitly; FromArgb(160, Color.Black) gives black with
      // alpha 160 of 255, about 63 percent opaque, used for all three marker back colors so the
      // graph shows through under markers.
      theme.AddElements (new ThemeElement []
      {
                // graphs
                new ThemeColor (GraphControlTheme.GraphForeColorID+"1", GraphComponent.Resources.GraphRes.GraphForeColor+"1", Color.FromArgb(128,255, 128)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"2", GraphComponent.Resources.GraphRes.GraphForeColor+"2", Color.FromArgb(96, 96,  255)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"3", GraphComponent.Resources.GraphRes.GraphForeColor+"3", Color.FromArgb(255, 255,  64)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"4", GraphComponent.Resources.GraphRes.GraphForeColor+"4", Color.FromArgb(255,  64, 255)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"5", GraphComponent.Resources.GraphRes.GraphForeColor+"5", Color.FromArgb(240,  64,  64)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"6", GraphComponent.Resources.GraphRes.GraphForeColor+"6", Color.FromArgb( 64, 255, 255)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"7", GraphComponent.Resources.GraphRes.GraphForeColor+"7", Color.FromArgb(196, 196, 196)),
        new ThemeColor (GraphControlTheme.GraphForeColorID+"8", GraphComponent.Resources.GraphRes.GraphForeColor+"8", Color.White),
        new ThemeColor (GraphControlTheme.GraphBackColorID, GraphComponent.Resources.GraphRes.GraphBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.GraphGridColorID, GraphComponent.Resources.GraphRes.GraphGridColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.SelectionForeColorID, GraphComponent.Resources.GraphRes.SelectionForeColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.SelectionBackColorID, GraphComponent.Resources.GraphRes.SelectionBackColor, Color.Empty),

        // axes
        new ThemeColor (GraphControlTheme.XAxisBackColorID, GraphComponent.Resources.GraphRes.XAxisBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.YAxisBackColorActiveID, GraphComponent.Resources.GraphRes.YAxisBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.YAxisBackColorInactiveID, GraphComponent.Resources.GraphRes.YAxisBackColor, Color.FromArgb(255, 64, 64, 64)),

        // axes names
        new ThemeFont  (GraphControlTheme.XAxisNameFontID, GraphComponent.Resources.GraphRes.XAxisNameFont,  "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.YAxisNameFontID, GraphComponent.Resources.GraphRes.YAxisNameFont,  "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisNameColorID, GraphComponent.Resources.GraphRes.XAxisNameColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.YAxisGroupColorID, GraphComponent.Resources.GraphRes.YAxisGroupColor, Color.LightGray),

        // axes scale
        new ThemeFont  (GraphControlTheme.XAxisScaleMajorFontID, GraphComponent.Resources.GraphRes.XAxisScaleMajorFont, "Tahoma", 9f, FontStyle.Bold),
        new ThemeFont  (GraphControlTheme.XAxisScaleMinorFontID, GraphComponent.Resources.GraphRes.XAxisScaleMinorFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.YAxisScaleFontID, GraphComponent.Resources.GraphRes.YAxisScaleFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisScaleMajorColorID, GraphComponent.Resources.GraphRes.XAxisScaleMajorColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.XAxisScaleMinorColorID, GraphComponent.Resources.GraphRes.XAxisScaleMinorColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.XAxisScaleColorID, GraphComponent.Resources.GraphRes.XAxisScaleColor, Color.LightGray),
        new ThemeColor (GraphControlTheme.YAxisScaleColorID, GraphComponent.Resources.GraphRes.YAxisScaleColor, Color.LightGray),

        // axes labels
        new ThemeFont  (GraphControlTheme.XAxisLabelsFontID, GraphComponent.Resources.GraphRes.XAxisLabelsFont, "Tahoma", 8f, FontStyle.Regular),
        new ThemeColor (GraphControlTheme.XAxisLabelsForeColorID+"1", GraphComponent.Resources.GraphRes.XAxisLabelsForeColor+"1", Color.Gray),
        new ThemeColor (GraphControlTheme.XAxisLabelsForeColorID+"2",  GraphComponent.Resources.GraphRes.XAxisLabelsForeColor+"2", Color.RoyalBlue),

        // measurement tools
        new ThemeColor (GraphControlTheme.AxisToolBackColorID,  GraphComponent.Resources.GraphRes.MeasToolBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.AxisToolForeColorID,  GraphComponent.Resources.GraphRes.MeasToolForeColor, Color.SteelBlue),
        new ThemeFont  (GraphControlTheme.AxisToolFontID, GraphComponent.Resources.GraphRes.MeasToolTextFont, ThemeFont.DefaultFont),
        new ThemeFont  (GraphControlTheme.AxisToolCursorFontID, GraphComponent.Resources.GraphRes.MeasToolCursorFont,
                                                           ThemeFont.DefaultFont.FontFamily.Name,
                                                           ThemeFont.DefaultFont.Size - 1,
                                                           ThemeFont.DefaultFont.Style),

        // sight point
        new ThemeColor (GraphControlTheme.SightPointActiveColorID, GraphComponent.Resources.GraphRes.SightPointActiveColor, Color.Red),
        new ThemeColor (GraphControlTheme.SightPointInactiveColorID, GraphComponent.Resources.GraphRes.SightPointInactiveColor, Color.DimGray),

        // Markers
        new ThemeFont (GraphControlTheme.MarkerFontID+"1", GraphComponent.Resources.GraphRes.MarkerFont+"1",  "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont (GraphControlTheme.MarkerFontID+"2", GraphComponent.Resources.GraphRes.MarkerFont+"2",  "Tahoma", 8f, FontStyle.Regular),
        new ThemeFont (GraphControlTheme.MarkerFontID+"3", GraphComponent.Resources.GraphRes.MarkerFont+"3",  "Tahoma", 8f, FontStyle.Regular),

        new ThemeColor (GraphControlTheme.MarkerBackColorID+"1", GraphComponent.Resources.GraphRes.MarkerBackColor+"1", Color.FromArgb(160, Color.Black)),
        new ThemeColor (GraphControlTheme.MarkerBackColorID+"2", GraphComponent.Resources.GraphRes.MarkerBackColor+"2", Color.FromArgb(160, Color.Black)),
        new ThemeColor (GraphControlTheme.MarkerBackColorID+"3", GraphComponent.Resources.GraphRes.MarkerBackColor+"3", Color.FromArgb(160, Color.Black)),

        new ThemeColor (GraphControlTheme.MarkerForeColorID+"1", GraphComponent.Resources.GraphRes.MarkerForeColor+"1", Color.LightGray),
        new ThemeColor (GraphControlTheme.MarkerForeColorID+"2", GraphComponent.Resources.GraphRes.MarkerForeColor+"2", Color.Yellow),
        new ThemeColor (GraphControlTheme.MarkerForeColorID+"3", GraphComponent.Resources.GraphRes.MarkerForeColor+"3", Color.Red),

        // header tool
        new ThemeColor (GraphControlTheme.HeaderBackColorID, GraphComponent.Resources.GraphRes.HeaderBackColor, Color.Black),
        new ThemeColor (GraphControlTheme.HeaderTextColorID, GraphComponent.Resources.GraphRes.HeaderTextColor, Color.White),
        new ThemeColor (GraphControlTheme.HeaderBorderColorID, GraphComponent.Resources.GraphRes.HeaderBorderColor, Color.Blue),
        new ThemeColor (GraphControlTheme.HeaderActiveBorderColorID, GraphComponent.Resources.GraphRes.HeaderActiveBorderColor, Color.Cyan),

        new ThemeFont  (GraphControlTheme.HeaderCaptionFontID, GraphComponent.Resources.GraphRes.HeaderCaptionFont, "Tahoma", 9f, FontStyle.Regular),
        new ThemeFont  (GraphControlTheme.HeaderValueFontID, GraphComponent.Resources.GraphRes.HeaderValueFont, "Tahoma", 10f, FontStyle.Bold)
      });
      // The dark theme returned here holds the same fifty keys as the light theme, in the same
      // order, with dark values.
      return theme;
    }


  }


}
