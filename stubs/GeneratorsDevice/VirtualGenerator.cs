// Stand-in of the generator device behind GeneratorsLib (see README): a virtual generator that
// keeps what is set and gives it back. Its input (external sync and frequency counter) is the
// output of its first channel, and its ADC reads each channel's output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GeneratorsLib;

namespace GeneratorsDevice
{
    /// <summary>
    /// Factory of the virtual device: one virtual generator is connected; other types have none.
    /// </summary>
    public class VirtualGeneratorsFactory : IGeneratorsFactory
    {
        public VirtualGeneratorsFactory(VirtualGenerator device)
        {
            Device = device;
        }

        public VirtualGenerator Device { get; }

        public IGenerator CreateGenerator(GeneratorType genType)
        {
            return genType == GeneratorType.VirtualGenerator ? Device : null;
        }
    }

    public class VirtualGenerator : IGenerator
    {
        private readonly VirtualChannel[] _channels;
        private readonly bool _withPeriphery;
        private readonly VirtualExternalSync _externalSync;
        private readonly VirtualTrigger _trigger = new VirtualTrigger();
        private readonly VirtualFreqCounter _freqCounter;
        private readonly VirtualDirectControl _directControl;
        internal static readonly SyncInfo Sync = new SyncInfo { minSyncLevel = -10, maxSyncLevel = 10 };

        /// <param name="withPeriphery">false: a device without external sync, trigger, frequency
        /// counter and direct control, which throw NotSupportedException</param>
        public VirtualGenerator(int hardId = 1, uint channelsCount = 2, bool withPeriphery = true)
        {
            HardId = hardId;
            _withPeriphery = withPeriphery;
            _channels = Enumerable.Range(0, (int)channelsCount).Select(i => new VirtualChannel((uint)i)).ToArray();
            _externalSync = new VirtualExternalSync(_channels[0]);
            _freqCounter = new VirtualFreqCounter(_channels[0]);
            _directControl = new VirtualDirectControl(_channels);
        }

        public int HardId { get; }
        public bool Initialized { get; private set; }
        public IList<VirtualChannel> Channels => _channels;

        public void Initialize() { Initialized = true; }
        public void Uninitialize() { Initialized = false; }
        public int GetHardID() { return HardId; }
        public string GetLocation() { return "virtual"; }

        public void StartAll()
        {
            foreach (var channel in _channels)
                channel.Start();
        }

        public void StopAll()
        {
            foreach (var channel in _channels)
                channel.Stop();
        }

        public GeneratorType GetGeneratorType() { return GeneratorType.VirtualGenerator; }
        public uint GetChannelsCount() { return (uint)_channels.Length; }

        public GeneratorInfo GetGeneratorInfo()
        {
            return new GeneratorInfo
            {
                GeneratorType = GeneratorType.VirtualGenerator,
                channelsCount = GetChannelsCount(),
                memorySize = VirtualChannel.PointsPerPeriod,
                TriggerInfo = new TriggerInfo
                {
                    minTriggerDelay = 0, maxTriggerDelay = 1,
                    minTriggerPulseLength = 1e-7, maxTriggerPulseLength = 1,
                    minTriggerPulsePeriod = 1e-6, maxTriggerPulsePeriod = 10,
                    minTriggerPulseDelta = 1e-7,
                },
                isTriggerOutSupport = (short)(_withPeriphery ? 1 : 0),
                isTriggerInSupport = (short)(_withPeriphery ? 1 : 0),
                SyncInfo = Sync,
                FreqCounterInfo = new FreqCounterInfo { minTime = 1e-6, maxTime = 1000, maxPeriods = 1000 },
            };
        }

        public IGeneratorChannel GetChannel(uint channelNumber)
        {
            return channelNumber < _channels.Length ? _channels[channelNumber] : null;
        }

        public IExternalSync GetExternalSync() { return Periphery(_externalSync); }
        public ITrigger GetTrigger() { return Periphery(_trigger); }
        public IFreqCounter GetFreqCounter() { return Periphery(_freqCounter); }
        public IDirectControl GetDirectControl() { return Periphery(_directControl); }

        private T Periphery<T>(T part)
        {
            if (!_withPeriphery)
                throw new NotSupportedException("The device has no " + typeof(T).Name);
            return part;
        }

        public void DisableClockOutput()
        {
            foreach (var channel in _channels)
                channel.SetClockOutEnable(false);
        }
    }

    public class VirtualExternalSync : IExternalSync
    {
        private readonly VirtualChannel _input;
        private ExtSyncConfig _config = new ExtSyncConfig { level = 0, mode = SyncMode.DC };

        internal VirtualExternalSync(VirtualChannel input) { _input = input; }

        public SyncMode GetSyncMode() { return _config.mode; }
        public void SetSyncMode(SyncMode mode) { _config.mode = mode; }
        public double GetSyncLevel() { return _config.level; }
        public void SetSyncLevel(double level) { _config.level = level; }

        /// <summary>
        /// Sets the level to the middle of the input signal's swing.
        /// </summary>
        public double FindSyncLevel()
        {
            double[] signal = _input.GetSignal(false);
            _config.level = (signal.Min() + signal.Max()) / 2;
            return _config.level;
        }

        public ExtSyncConfig GetConfig() { return _config; }
        public void SetConfig(ExtSyncConfig newConfig) { _config = newConfig; }
    }

    public class VirtualTrigger : ITrigger
    {
        private bool _enabled;
        private TriggerConfig _config = new TriggerConfig
        {
            polarity = LogicLevel.Active_HI, source = TriggerSource.ExternalTriggerSource, channel = 0,
            slope = SignalSlope.RisingSlope, delay = 0, length = 1e-6, period = 1e-3,
        };

        public bool GetEnabled() { return _enabled; }
        public void SetEnabled(bool bEnabled) { _enabled = bEnabled; }
        public TriggerConfig GetConfig() { return _config; }
        public void SetConfig(TriggerConfig newConfig) { _config = newConfig; }
    }

    /// <summary>
    /// Measures the period of its input, the output of the first channel while it runs.
    /// </summary>
    public class VirtualFreqCounter : IFreqCounter
    {
        private readonly VirtualChannel _input;
        private bool _running;

        internal VirtualFreqCounter(VirtualChannel input) { _input = input; }

        public void Start() { _running = true; }
        public void Stop() { _running = false; }
        public bool IsRunning() { return _running; }

        public void GetMeasuredPulsePeriod(out double average, out double min, out double max)
        {
            average = _running && _input.GetStatus() == ChannelStatus.StartedStatus ? 1 / _input.GetFrequency() : 0;
            min = max = average;
        }
    }

    /// <summary>
    /// Calibration access: the ADC of each channel reads its output with a fixed error that the ADC
    /// calibration corrects; flash and ini file hold all calibration data.
    /// </summary>
    public class VirtualDirectControl : IDirectControl
    {
        public const double AdcGainError = 0.98, AdcOffsetError = 0.01;
        private readonly VirtualChannel[] _channels;
        private readonly Dictionary<uint, CalibrationData> _adc = new Dictionary<uint, CalibrationData>();
        private readonly Dictionary<uint, List<KeyValuePair<double, double>>> _adcPoints = new Dictionary<uint, List<KeyValuePair<double, double>>>();
        private readonly Dictionary<SyncMode, CalibrationData> _sync = new Dictionary<SyncMode, CalibrationData>();
        private Dictionary<string, CalibrationData> _flash;

        internal VirtualDirectControl(VirtualChannel[] channels)
        {
            _channels = channels;
            foreach (var channel in channels)
                ResetADCCalibration(channel.GetChannelNumber());
            ResetExternalSyncCalibration();
        }

        // what the ADC reads before its calibration is applied
        private double Raw(uint channel)
        {
            var output = _channels[channel];
            double voltage = output.DirectVoltage ?? (output.Enabled ? output.Output : 0);
            return voltage * AdcGainError + AdcOffsetError;
        }

        public double GetVoltage(uint channel)
        {
            return Raw(channel) * _adc[channel].gain + _adc[channel].offset;
        }

        public void SetVoltage(uint channel, double voltage) { _channels[channel].DirectVoltage = voltage; }
        public CalibrationData GetADCCalibration(uint channel) { return _adc[channel]; }

        /// <summary>
        /// One point fixes the offset; a second point at another voltage fixes gain and offset.
        /// </summary>
        public void CalibrateADC(uint channel, double referenceVoltage)
        {
            var points = _adcPoints[channel];
            points.RemoveAll(p => p.Value == referenceVoltage);
            points.Add(new KeyValuePair<double, double>(Raw(channel), referenceVoltage));
            CalibrationData cd = _adc[channel];
            if (points.Count > 1)
            {
                var a = points[points.Count - 2];
                var b = points[points.Count - 1];
                cd.gain = (b.Value - a.Value) / (b.Key - a.Key);
            }
            cd.offset = referenceVoltage - cd.gain * points[points.Count - 1].Key;
            _adc[channel] = cd;
        }

        public void ResetADCCalibration(uint channel)
        {
            _adc[channel] = new CalibrationData { gain = 1, offset = 0, minV = -10, maxV = 10 };
            _adcPoints[channel] = new List<KeyValuePair<double, double>>();
        }

        public CalibrationData GetExternalSyncCalibration(SyncMode mode) { return _sync[mode]; }

        public void CalibrateExternalSync(double min, double max)
        {
            foreach (SyncMode mode in Enum.GetValues(typeof(SyncMode)))
                _sync[mode] = new CalibrationData { gain = 1 / AdcGainError, offset = -AdcOffsetError / AdcGainError, minV = min, maxV = max };
        }

        public void ResetExternalSyncCalibration()
        {
            foreach (SyncMode mode in Enum.GetValues(typeof(SyncMode)))
                _sync[mode] = new CalibrationData { gain = 1, offset = 0, minV = VirtualGenerator.Sync.minSyncLevel, maxV = VirtualGenerator.Sync.maxSyncLevel };
        }

        // all calibration data under the section names of the ini file
        private Dictionary<string, CalibrationData> Store()
        {
            var store = new Dictionary<string, CalibrationData>();
            foreach (var channel in _channels)
            {
                store["Channel" + channel.GetChannelNumber()] = channel.GetCalibrationData();
                store["ADC" + channel.GetChannelNumber()] = _adc[channel.GetChannelNumber()];
            }
            foreach (var sync in _sync)
                store["Sync" + sync.Key] = sync.Value;
            return store;
        }

        private void Restore(Dictionary<string, CalibrationData> store)
        {
            foreach (var channel in _channels)
            {
                CalibrationData cd;
                if (store.TryGetValue("Channel" + channel.GetChannelNumber(), out cd))
                    channel.Calibration = cd;
                if (store.TryGetValue("ADC" + channel.GetChannelNumber(), out cd))
                    _adc[channel.GetChannelNumber()] = cd;
            }
            foreach (SyncMode mode in Enum.GetValues(typeof(SyncMode)))
            {
                CalibrationData cd;
                if (store.TryGetValue("Sync" + mode, out cd))
                    _sync[mode] = cd;
            }
        }

        public void WriteEEPROM() { _flash = Store(); }

        public void ReadEEPROM()
        {
            if (_flash != null)
                Restore(_flash);
        }

        public void WriteToFile(string fileName)
        {
            var lines = new List<string>();
            foreach (var section in Store())
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("gain=" + section.Value.gain.ToString("R", CultureInfo.InvariantCulture));
                lines.Add("offset=" + section.Value.offset.ToString("R", CultureInfo.InvariantCulture));
                lines.Add("minV=" + section.Value.minV.ToString("R", CultureInfo.InvariantCulture));
                lines.Add("maxV=" + section.Value.maxV.ToString("R", CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(fileName, lines);
        }

        public void ReadFromFile(string fileName)
        {
            var store = new Dictionary<string, CalibrationData>();
            string section = null;
            foreach (string line in File.ReadAllLines(fileName).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    store[section] = new CalibrationData();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq < 0)
                    continue;
                CalibrationData cd = store[section];
                double value = double.Parse(line.Substring(eq + 1), CultureInfo.InvariantCulture);
                switch (line.Substring(0, eq).Trim())
                {
                    case "gain": cd.gain = value; break;
                    case "offset": cd.offset = value; break;
                    case "minV": cd.minV = value; break;
                    case "maxV": cd.maxV = value; break;
                }
                store[section] = cd;
            }
            Restore(store);
        }
    }
}
