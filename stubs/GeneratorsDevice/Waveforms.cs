// Stand-in of the generator device behind GeneratorsLib (see README): the waveform factory and the
// seven waveform forms of the virtual generator. Each form gives the signal's value, from -1 to 1,
// at a point of the period (0 <= x < 1); formulas are Lua, run by MoonSharp.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GeneratorsLib;
using MoonSharp.Interpreter;

namespace GeneratorsDevice
{
    public class VirtualWaveFormFactory : WaveFormFactory
    {
        public IWaveform Create(WaveformType type)
        {
            switch (type)
            {
                case WaveformType.Meander: return new MeandrForm();
                case WaveformType.Sinus: return new SinusForm();
                case WaveformType.Exponent: return new ExponentForm();
                case WaveformType.Trapezium: return new TrapezForm();
                case WaveformType.Formula: return new FormulaForm();
                case WaveformType.UserDefined: return new ArrayForm();
                case WaveformType.Noise: return new NoiseForm();
            }
            throw new NotSupportedException("No waveform of type " + type);
        }
    }

    public abstract class Waveform : IWaveform
    {
        private readonly WaveformType _type;
        protected double _phase;

        protected Waveform(WaveformType type) { _type = type; }

        WaveformType IWaveform.GetType() { return _type; }
        public IWaveform Copy() { return (IWaveform)MemberwiseClone(); }
        public double GetPhase() { return _phase; }
        public void SetPhase(double value) { _phase = value; }

        /// <summary>
        /// Value at the point x of the period, after the phase shift (degrees).
        /// </summary>
        public double Value(double x)
        {
            double shifted = x + _phase / 360;
            return Shape(shifted - Math.Floor(shifted));
        }

        protected abstract double Shape(double x);
    }

    public class SinusForm : Waveform, ISinusForm
    {
        public SinusForm() : base(WaveformType.Sinus) { }
        protected override double Shape(double x) { return Math.Sin(2 * Math.PI * x); }
    }

    public class MeandrForm : Waveform, IMeandrForm
    {
        private double _duty = 0.5;
        public MeandrForm() : base(WaveformType.Meander) { }
        public void SetDuty(double value) { _duty = value; }
        public double GetDuty() { return _duty; }
        protected override double Shape(double x) { return x < _duty ? 1 : -1; }
    }

    public class TrapezForm : Waveform, ITrapezForm
    {
        private bool _inverted;
        private TrapezParams _params = new TrapezParams { raise = 0.25, length = 0.25, fall = 0.25 };
        public TrapezForm() : base(WaveformType.Trapezium) { }
        public void SetInverted(bool value) { _inverted = value; }
        public bool GetInverted() { return _inverted; }
        public void SetTrapezParams(TrapezParams value) { _params = value; }
        public TrapezParams GetTrapezParams() { return _params; }

        // rises over raise, stays high over length, falls over fall, low for the rest
        protected override double Shape(double x)
        {
            double y = -1;
            if (x < _params.raise)
                y = -1 + 2 * x / _params.raise;
            else if (x < _params.raise + _params.length)
                y = 1;
            else if (x < _params.raise + _params.length + _params.fall)
                y = 1 - 2 * (x - _params.raise - _params.length) / _params.fall;
            return _inverted ? -y : y;
        }
    }

    public class ExponentForm : Waveform, IExponentForm
    {
        private bool _inverted;
        private double _time = 0.2;
        public ExponentForm() : base(WaveformType.Exponent) { }
        public void SetInverted(bool value) { _inverted = value; }
        public bool GetInverted() { return _inverted; }
        /// <summary>Time constant, as a part of the period.</summary>
        public void SetTime(double value) { _time = value; }
        public double GetTime() { return _time; }

        protected override double Shape(double x)
        {
            double y = 1 - 2 * Math.Exp(-x / _time);
            return _inverted ? -y : y;
        }
    }

    public class NoiseForm : Waveform, INoiseForm
    {
        public NoiseForm() : base(WaveformType.Noise) { }

        // a fixed pseudo-random value for each point
        protected override double Shape(double x)
        {
            double r = Math.Sin(x * 12989.8 + 78.233) * 43758.5453;
            return 2 * (r - Math.Floor(r)) - 1;
        }
    }

    /// <summary>
    /// The formula is a Lua chunk that returns the value for the global x.
    /// </summary>
    public class FormulaForm : Waveform, IFormulaForm
    {
        // one interpreter for all formulas; each evaluation gets its own environment
        private static readonly Script Lua = new Script();
        private string _formula = "return math.sin(2 * math.pi * x)";
        public FormulaForm() : base(WaveformType.Formula) { }
        public void SetFormula(string value) { _formula = value; }
        public string GetFormula() { return _formula; }

        /// <summary>
        /// Error messages take Lua's form: [string "formula"]:line: message.
        /// </summary>
        public double Evalute(double value, out string outError)
        {
            try
            {
                var environment = new Table(Lua);
                environment["x"] = value;
                environment.MetaTable = new Table(Lua);
                environment.MetaTable["__index"] = Lua.Globals;
                outError = "no errors";
                return Lua.DoString(_formula, environment).CastToNumber() ?? 0;
            }
            catch (InterpreterException ex)
            {
                var line = Regex.Match(ex.DecoratedMessage ?? "", @"\((\d+),");
                outError = string.Format("[string \"formula\"]:{0}: {1}", line.Success ? line.Groups[1].Value : "1", ex.Message);
                return 0;
            }
        }

        protected override double Shape(double x)
        {
            string error;
            return Evalute(x, out error);
        }
    }

    /// <summary>
    /// User points (x, y) over one period: x is scaled from its first to its last point.
    /// </summary>
    public class ArrayForm : Waveform, IArrayForm
    {
        private InterpolateType _interpolate = InterpolateType.Linear;
        private double[] _x = { 0, 1 };
        private double[] _y = { 0, 0 };
        public ArrayForm() : base(WaveformType.UserDefined) { }
        public void SetInterpolate(InterpolateType value) { _interpolate = value; }
        public InterpolateType GetInterpolate() { return _interpolate; }

        public void SetPoint(Array x_value, Array y_value)
        {
            var points = x_value.Cast<double>().Zip(y_value.Cast<double>(), (x, y) => new { x, y }).OrderBy(p => p.x).ToArray();
            _x = points.Select(p => p.x).ToArray();
            _y = points.Select(p => p.y).ToArray();
        }

        protected override double Shape(double x)
        {
            double t = _x[0] + x * (_x[_x.Length - 1] - _x[0]);
            int i = Array.BinarySearch(_x, t);
            if (i >= 0)
                return _y[i];
            // the last point before t
            i = ~i - 1;
            if (_x.Length < 2 || _interpolate == InterpolateType.Stepped)
                return _y[Math.Max(0, i)];
            i = Math.Max(0, Math.Min(_x.Length - 2, i));
            switch (_interpolate)
            {
                case InterpolateType.Lagranj:
                    return Lagrange(0, _x.Length, t);
                case InterpolateType.PiceQuadratic:
                    return Lagrange(Math.Max(0, Math.Min(_x.Length - 3, i)), Math.Min(3, _x.Length), t);
                case InterpolateType.CubicSplain:
                case InterpolateType.AkimSplain:
                    return Hermite(i, t, _interpolate == InterpolateType.AkimSplain);
            }
            return _y[i] + (_y[i + 1] - _y[i]) * (t - _x[i]) / (_x[i + 1] - _x[i]);
        }

        // polynomial through count points from first
        private double Lagrange(int first, int count, double t)
        {
            double sum = 0;
            for (int j = first; j < first + count; j++)
            {
                double term = _y[j];
                for (int k = first; k < first + count; k++)
                    if (k != j)
                        term *= (t - _x[k]) / (_x[j] - _x[k]);
                sum += term;
            }
            return sum;
        }

        private double Slope(int j) { return (_y[j + 1] - _y[j]) / (_x[j + 1] - _x[j]); }

        // derivative at point j: Catmull-Rom (cubic) or Akima's weighted slopes
        private double Derivative(int j, bool akima)
        {
            int n = _x.Length;
            Func<int, double> m = k => Slope(Math.Max(0, Math.Min(n - 2, k)));
            if (!akima)
                return j == 0 ? m(0) : j == n - 1 ? m(n - 2) : (_y[j + 1] - _y[j - 1]) / (_x[j + 1] - _x[j - 1]);
            double w1 = Math.Abs(m(j + 1) - m(j)), w2 = Math.Abs(m(j - 1) - m(j - 2));
            return w1 + w2 == 0 ? (m(j - 1) + m(j)) / 2 : (w1 * m(j - 1) + w2 * m(j)) / (w1 + w2);
        }

        private double Hermite(int i, double t, bool akima)
        {
            double h = _x[i + 1] - _x[i], s = (t - _x[i]) / h;
            double d0 = Derivative(i, akima) * h, d1 = Derivative(i + 1, akima) * h;
            return (2 * s * s * s - 3 * s * s + 1) * _y[i] + (s * s * s - 2 * s * s + s) * d0
                + (-2 * s * s * s + 3 * s * s) * _y[i + 1] + (s * s * s - s * s) * d1;
        }
    }
}
