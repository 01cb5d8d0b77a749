using Libraries;
using Libraries.Signals;

namespace GraphComponent
{
  /// <summary>
  /// A configuration for a data column.
  /// </summary>
  public class ColumnConfig
  {
    /// <summary>
    /// Represents interpolation type
    /// </summary>
    public enum Interpolation : int
    {
      /// <summary>
      /// none - use default
      /// </summary>
      None = 0,

      /// <summary>
      /// stepwise
      /// </summary>
      Stepwise = 1
    }

    /// <summary>
    /// This flag is a public field and also exposed through SupportJumpInfo, so both paths write
    /// the same value.
    /// </summary>
    public bool _supportJumpInfo;
    public object Tag;

    private IDataSourceTable _src = null;
    private IDataSourceTable _subSrc = null;
    /// <summary>
    /// Fields start empty rather than null so a config from the parameterless constructor still
    /// yields "/" from ToString.
    /// </summary>
    private string _shortName = string.Empty;
    private string _units = string.Empty;
    private string _description = string.Empty;
    private string _group = string.Empty;
    private ValueFormater _format = null;
    private bool _isPersistent = false;
    /// <summary>
    /// Defaults to None unless a constructor sets it; InterpolationType has no setter, so it is
    /// fixed after construction, as is IsPersistent.
    /// </summary>
    private Interpolation _interpolationType;

    /// <summary>
    /// Creates a new config
    /// </summary>
    public ColumnConfig()
    {
    }

    /// <summary>
    /// Creates a new config
    /// </summary>
    /// <param name="src">source</param>
    /// <param name="name">name</param>
    /// <param name="units">units or null</param>
    /// <param name="group">group or null</param>
    /// <param name="format">formater</param>
    /// <param name="isPersistent">add when completed x</param>
    /// <param name="supportJumpInfo">support jump to info inside the graph?</param>
    /// <param name="interpolType">data interpolation</param>
    public ColumnConfig(IDataSourceTable src, string name, string units, string group, ValueFormater format, bool isPersistent,
                        bool supportJumpInfo, Interpolation interpolType)
    {
      _src = src;
      _shortName = name;
      // Null units and group become empty strings so Name and ToString never print "null"; the
      // name itself is stored as given and may stay null.
      _units = units == null ? string.Empty : units;
      _group = group == null ? string.Empty : group;
      _format = format;
      _isPersistent = isPersistent;
      _supportJumpInfo = supportJumpInfo;
      _interpolationType = interpolType;
    }

    /// <summary>
    /// Create based on a template
    /// </summary>
    /// <param name="template">template</param>
    public ColumnConfig(ColumnConfig template)
    {
      // The description and sub source are copied only here; the other constructors leave them
      // empty and null.
      _src = template._src;
      _subSrc = template._subSrc;
      _shortName = template._shortName;
      _units = template._units;
      _description = template._description;
      // The formatter is cloned so the copy can change its format without touching the template's;
      // the source tables, however, are shared by reference. A template with a null format throws
      // here.
      _format = template._format.Clone();
      _group = template._group;
      _isPersistent = template._isPersistent;
      _supportJumpInfo = template._supportJumpInfo;
      _interpolationType = template._interpolationType;
    }

    /// <summary>
    /// Creates a new time column config
    /// </summary>
    /// <param name="name">name</param>
    /// <param name="units">units or null</param>
    /// <param name="format">formater</param>
    /// <returns>time column with source = null</returns>
    public static ColumnConfig CreateTimeColumn(string name, string units, ValueFormater format)
    { return new ColumnConfig(null, name, units, "", format, true, false,Interpolation.Stepwise); }

    /// <summary>
    /// Gets/sets source
    /// </summary>
    public IDataSourceTable DataSource
    {
      // Time columns are created with a null source, so callers must allow for null here.
      get { return _src; }
      set { _src = value; }
    }

    /// <summary>
    /// Gets/sets sub source
    /// </summary>
    public IDataSourceTable SubDataSource
    {
      get { return _subSrc; }
      set { _subSrc = value; }
    }

    /// <summary>
    /// Gets name (with units, if needed)
    /// </summary>
    public string Name
    {
      get
      {
        // Units are appended only when non-empty, e.g. name "Speed" with units "km/h" gives
        // "Speed, km/h", with no units just "Speed".
        if (string.IsNullOrEmpty(_units))
          return _shortName;
        else
          return _shortName + ", " + _units;
      }
    }

    /// <summary>
    /// Gets/sets short name
    /// </summary>
    public string ShortName
    {
      get { return _shortName; }
      set { _shortName = value; }
    }

    /// <summary>
    /// Gets/sets units.
    /// </summary>
    public string Units
    {
      get { return _units; }
      set { _units = value; }
    }

    /// <summary>
    /// Gets/sets description.
    /// </summary>
    public string Description
    {
      get { return _description; }
      set { _description = value; }
    }

    /// <summary>
    /// Gets/sets group name
    /// </summary>
    public string Group
    {
      get { return _group; }
      set { _group = value; }
    }

    /// <summary>
    /// Gets/sets formater
    /// </summary>
    public ValueFormater Format
    {
      get { return _format; }
      set { _format = value; }
    }

    /// <summary>
    /// Gets whether the column is persistent - i.e. allow be added after graph is already completed
    /// </summary>
    public bool IsPersistent
    { get { return _isPersistent; } }

    /// <summary>
    /// Gets interpolation type
    /// </summary>
    public Interpolation InterpolationType
    { get { return _interpolationType; } }

    /// <summary>
    /// Converts to a string
    /// </summary>
    /// <returns>"group/name"</returns>
    public override string ToString()
    { return _group + "/" + Name;  }

    /// <summary>
    /// Gets/sets support jump info?
    /// </summary>
    public bool SupportJumpInfo
    {
      get { return _supportJumpInfo; }
      set { _supportJumpInfo = value; }
    }
  }
}
