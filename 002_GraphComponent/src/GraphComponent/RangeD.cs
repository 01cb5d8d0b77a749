using System;

using Libraries;

namespace GraphComponent
{
  /// <summary>
  /// A closed interval [min..max] of doubles in which min &lt;= max is kept by the constructor and
  /// both setters.
  /// </summary>
  public class RangeD
  {
    #region Fields (2)

    protected double _min;
    protected double _max;

    #endregion Fields

    #region Constructor (4)

    public RangeD()
      : this(double.NegativeInfinity, double.PositiveInfinity)
    {
    }

    public RangeD(RangeD template)
      : this(template._min, template._max)
    {
    }

    public RangeD(double min, double max)
    {
      // A NaN bound falls back to the open side, so the default range is unbounded.
      if (double.IsNaN(min))
        min = double.NegativeInfinity;
      if (double.IsNaN(max))
        max = double.PositiveInfinity;
      // Bounds given in either order are sorted, so min <= max holds from construction.
      _min = Math.Min(min, max);
      _max = Math.Max(min, max);
    }

    public RangeD Clone()
    {
      return new RangeD(this);
    }

    #endregion Constructor

    #region Operations (1)

    public void CopyFrom(RangeD range)
    {
      _min = range._min;
      _max = range._max;
    }


    #endregion Operations

    #region Properties (4)

    public double Min
    {
      get
      {
        return _min;
      }
      set
      {
        if (double.IsNaN(value))
        {
          value = double.NegativeInfinity;
        }
        else
        {
          _min = value;
          // Raising Min past Max drags Max along, so the range never inverts.
          if (_max < _min)
            _max = _min;
        }
      }
    }

    public double Max
    {
      get
      {
        return _max;
      }
      set
      {
        if (double.IsNaN(value))
        {
          value = double.PositiveInfinity;
        }
        else
        {
          _max = value;
          // Lowering Max below Min drags Min along, so the range never inverts.
          if (_min > _max)
            _min = _max;
        }
      }
    }

    public double Length
    {
      get
      {
        return _max - _min;
      }
    }

    public bool IsEmpty
    {
      get
      {
        // A single-point range counts as empty even though Contains still accepts that point.
        return _min == _max;
      }
    }

    #endregion Properties

    #region Methods (11)

    #region System.Object Members

    public override bool Equals(object obj)
    {
      if (obj == this)
        return true;

      var v = obj as RangeD;
      if (v == null)
        return false;

      // Bounds are compared exactly, with no tolerance.
      return _min == v._min && _max == v._max;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public override string ToString()
    {
      return String.Format("[{0}..{1}]", _min, _max);
    }

    #endregion

    /// <summary>
    /// Проверяет, содержится ли скалярная величина в данном диапазоне.
    /// </summary>
    /// <param name="value">Значение, которые необходимо проверить.</param>
    /// <returns>Значение <b>true</b> если указанное значение находится в диапазоне,
    /// иначе значение <b>false</b>.</returns>
    public bool Contains(double value)
    {
      if (double.IsNaN(value))
        return false;

      return (_min <= value) && (value <= _max);
    }

    /// <summary>
    /// Проверяет, содержится ли указанный диапазон в данном диапазоне.
    /// </summary>
    /// <param name="range">Диапазон, который необходимо проверить.</param>
    /// <returns>Значение <b>true</b> если указанный диапазон находится в диапазоне,
    /// иначе значение <b>false</b>.</returns>
    public bool Contains(RangeD range)
    {
      if (range == null)
        return false;

      return (_min <= range._min) && (range._max <= _max);
    }

    /// <summary>
    /// Расширяет границы текущего интервала, так чтобы интервал содержал <see paramref="range"/>.
    /// </summary>
    /// <param name="range">Диапазон, который должен содержаться в интервале.</param>
    public void Union(RangeD range)
    {
      if (range == null)
        return;

      // Each bound only moves outward, so the result covers both ranges.
      if (_min > range._min)
        _min = range._min;

      if (_max < range._max)
        _max = range._max;
    }

    public void Union(double value)
    {
      // Values rejected by Check.Valid leave the range unchanged.
      if (!Check.Valid(value))
        return;

      if (_min > value)
        _min = value;

      if (_max < value)
        _max = value;
    }

    /// <summary>
    /// Расширяет границы текущего интервала с обоих концов на заданное число.
    /// </summary>
    /// <param name="amount">Величина на которую расширяется интервал.</param>
    /// <exception cref="ArgumentException">Если величина расширения недопустима.</exception>
    public void Inflate(double amount)
    {
      // Values rejected by Check.Valid throw here, unlike Union, which ignores them.
      if (!Check.Valid(amount))
        throw new ArgumentException("Specified amount is not valid.", "amount");

      // A negative amount that would cross the bounds collapses the range to its midpoint instead.
      // Example: [0..4] with amount -3 gives [2..2], since 4 < 6.
      if ((amount < 0) && (Length < -(amount + amount)))
      {
        _min = _max = (_min + _max) / 2;
      }
      else
      {
        _min -= amount;
        _max += amount;
      }
    }

    /// <summary>
    /// Смещает границы интервала на указанную величину.
    /// </summary>
    /// <param name="value">Величина на которую смещается интервал.</param>
    public void Offset(double value)
    {
      _min += value;
      _max += value;
    }

    /// <summary>
    /// Умножает границы интервала на указанную величину.
    /// </summary>
    /// <param name="value">Величина на которую умножается интервал.</param>
    public void Multiply(double value)
    {
      _min *= value;
      _max *= value;

      // A negative factor reverses the order of the bounds, so they are swapped back to keep min
      // <= max. Example: [1..3] times -2 gives [-6..-2].
      if (value < 0)
      {
        var v = _max;
        _max = _min;
        _min = v;
      }
    }

    /// <summary>
    /// Вычисляет "зеркальное" отображение интервала.
    /// </summary>
    public void Invert()
    {
      // The negated upper bound becomes the new lower bound, keeping min <= max. Example: [1..3]
      // becomes [-3..-1].
      var v = -_max;
      _max = -_min;
      _min = v;
    }

    #endregion Methods
  }
}
