// Stand-in of the generator device behind GeneratorsLib (see README): one channel of the virtual
// generator. It keeps every setting and computes one period of its output from the set waveform.
using System;
using System.Linq;
using GeneratorsLib;

namespace GeneratorsDevice
{
    public class VirtualChannel : IGeneratorChannel
    {
        public const uint PointsPerPeriod = 500;
        // the DAC's fixed error, which the channel calibration corrects
        public const double DacGainError = 1.01, DacOffsetError = 0.02;

        private static readonly RangeParams[] Ranges =
        {
            new RangeParams { Range = DacRange.Minus2Plus2, MinAmplitude = -2, MaxAmplitude = 2, MinOffset = -2, MaxOffset = 2 },
            new RangeParams { Range = DacRange.Minus3Plus3, MinAmplitude = -3, MaxAmplitude = 3, MinOffset = -3, MaxOffset = 3 },
            new RangeParams { Range = DacRange.Minus10Plus10, MinAmplitude = -10, MaxAmplitude = 10, MinOffset = -10, MaxOffset = 10 },
        };

        private readonly uint _number;
        private readonly VirtualDigitalFilter _digitalFilter = new VirtualDigitalFilter();
        private ChannelStatus _status = ChannelStatus.StoppedStatus;
        private double _startDelay;
        private StartSource _source = StartSource.InternalStart;
        private SignalSlope _slope = SignalSlope.RisingSlope;
        private uint _periods;
        private LowPassFilter _filter = LowPassFilter.LPFilterOff;
        private double _gain = 0.1, _offset, _frequency = 1000;
        private IWaveform _waveform = new SinusForm();
        private bool _clockOutEnable;
        private double _clockOutLength = 1e-6;
        private DacRange _range = DacRange.Minus10Plus10;

        internal VirtualChannel(uint number)
        {
            _number = number;
            ResetCalibration();
        }

        public bool Enabled { get; private set; }
        internal CalibrationData Calibration { get; set; }

        // a voltage set through the direct control; setting the offset ends it
        internal double? DirectVoltage { get; set; }

        // the voltage at the output: the offset through the channel's calibration, then the DAC's error
        internal double Output => (_offset * Calibration.gain + Calibration.offset) * DacGainError + DacOffsetError;

        public uint GetChannelNumber() { return _number; }
        public ChannelStatus GetStatus() { return _status; }

        /// <summary>
        /// A disabled channel stays stopped; with another start source than the internal one the
        /// channel waits for its start event.
        /// </summary>
        public void Start()
        {
            if (Enabled)
                _status = _source == StartSource.InternalStart ? ChannelStatus.StartedStatus : ChannelStatus.WaitStatus;
        }

        public void Stop() { _status = ChannelStatus.StoppedStatus; }

        public void Pause()
        {
            if (_status == ChannelStatus.StartedStatus)
                _status = ChannelStatus.PausedStatus;
        }

        /// <summary>
        /// Measures the output at min and max and corrects the DAC's error over that range.
        /// </summary>
        public void Calibrate(double min, double max)
        {
            Calibration = new CalibrationData { gain = 1 / DacGainError, offset = -DacOffsetError / DacGainError, minV = min, maxV = max };
        }

        public void ResetCalibration()
        {
            Calibration = new CalibrationData { gain = 1, offset = 0, minV = CurrentRange.MinAmplitude, maxV = CurrentRange.MaxAmplitude };
        }

        public CalibrationData GetCalibrationData() { return Calibration; }

        public void SetEnabled(bool bEnabled)
        {
            Enabled = bEnabled;
            if (!bEnabled)
                _status = ChannelStatus.StoppedStatus;
        }

        public void SetStartDelay(double delay) { _startDelay = delay; }
        public double GetStartDelay() { return _startDelay; }

        public void SetStartSource(StartSource source, SignalSlope slope)
        {
            _source = source;
            _slope = slope;
        }

        public void GetStartSource(out StartSource source, out SignalSlope slope)
        {
            source = _source;
            slope = _slope;
        }

        public void SetNumberOfPeriods(uint periods) { _periods = periods; }
        public uint GetNumberOfPeriods() { return _periods; }
        public LowPassFilter GetLowPassFilter() { return _filter; }
        public void SetLowPassFilter(LowPassFilter filter) { _filter = filter; }

        public ChannelConfig GetConfig()
        {
            return new ChannelConfig
            {
                startDelay = _startDelay, numberOfPeriods = _periods, source = _source, slope = _slope, filter = _filter,
                signal = GetSignal(true), memorySize = PointsPerPeriod, SampleRate = (uint)(_frequency * PointsPerPeriod),
                clockLength = _clockOutLength, isClockOutputEnable = (short)(_clockOutEnable ? 1 : 0), rangeChannel = _range,
                periodDataSignal = PointsPerPeriod,
            };
        }

        public Array GetResultSignal(bool clip) { return GetSignal(clip); }

        /// <summary>
        /// One period of the output in volts: the waveform scaled to the amplitude (gain times the
        /// span of the range) around the offset, clipped to the range when asked.
        /// </summary>
        internal double[] GetSignal(bool clip)
        {
            var range = CurrentRange;
            double halfAmplitude = _gain * (range.MaxAmplitude - range.MinAmplitude) / 2;
            var form = (Waveform)_waveform;
            return Enumerable.Range(0, (int)PointsPerPeriod).Select(i =>
            {
                double v = form.Value((double)i / PointsPerPeriod) * halfAmplitude + _offset;
                return clip ? Math.Max(range.MinAmplitude, Math.Min(range.MaxAmplitude, v)) : v;
            }).ToArray();
        }

        public void SetGain(double gainValue) { _gain = gainValue; }
        public void SetOffset(double zeroLevelValue)
        {
            _offset = zeroLevelValue;
            DirectVoltage = null;
        }

        public void SetFrequency(double frequencyValue) { _frequency = frequencyValue; }
        public double GetGain() { return _gain; }
        public double GetOffset() { return _offset; }
        public double GetFrequency() { return _frequency; }

        public void SetSignal(IWaveform waveform)
        {
            var form = waveform as Waveform;
            if (form == null)
                throw new ArgumentException("Not a waveform of this device", "waveform");
            _waveform = form.Copy();
        }

        public IDigitalFilter GetDigitalFilter() { return _digitalFilter; }

        public ChannelInfo GetChannelInfo()
        {
            const short yes = 1;
            return new ChannelInfo
            {
                changeTools = new SupportingChangeTools
                {
                    isAmplitudeSupport = yes, isFrequencySupport = yes, isFilterSupport = yes, isOffsetSupport = yes,
                    isTypeSignalSypport = yes, isPauseSupport = yes, isStatusSupport = yes, isColibrateSupport = yes,
                    isDelayChannelSupport = yes, isNumberPeriodSupport = yes, isOnePeriodSupport = yes,
                    isSourceStartSupport = yes, isPhaseSupport = yes, isClockOutputSupport = yes,
                    isClockOutputLengthSupport = yes, isDacOutRangeSupport = yes,
                },
                RangeConfig = (RangeParams[])Ranges.Clone(),
                SupportedWaveform = new[] { WaveformType.Meander, WaveformType.Sinus, WaveformType.Exponent, WaveformType.Trapezium,
                    WaveformType.Formula, WaveformType.UserDefined, WaveformType.Noise },
                SupportedStartSource = new[] { StartSource.InternalStart, StartSource.ExternalStart, StartSource.AnotherChanStart, StartSource.TriggerStart },
                minFrequency = 0.001, maxFrequency = 1e6, minGain = 0, maxGain = 1, maxStartDelay = 10, maxPeriodNumber = 65535,
                minClockOutputLength = 1e-7, maxClockOutputLength = 1e-3,
            };
        }

        public bool GetClockOutEnable() { return _clockOutEnable; }
        public void SetClockOutEnable(bool isEnable) { _clockOutEnable = isEnable; }
        public void SetClokOutLength(double length) { _clockOutLength = length; }
        public double GetClockOutLength() { return _clockOutLength; }
        public void SetDacRange(DacRange range) { _range = range; }
        public DacRange GetDacRange() { return _range; }

        private RangeParams CurrentRange => Ranges.First(r => r.Range == _range);
    }

    public class VirtualDigitalFilter : IDigitalFilter
    {
        public DigitalFilterType TypeFilter { get; set; } = DigitalFilterType.None;
        public uint OrderFilter { get; set; } = 5;
    }
}
