/*
 * Wraps an IGenerator device. The constructor creates a Channel for each non-null device channel
 * and tries to create the trigger input and output, leaving a trigger null when the device throws
 * NotSupportedException. Settings are saved and loaded through child bundles named "Channel" plus
 * the channel number, "TriggerIn" and "TriggerOut". A missing trigger is skipped with the
 * null-conditional operator. Dispose uninitializes the device once and logs a COM failure instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Generators.Configuration;
using Generators.Properties;
using GeneratorsLib;

namespace Generators.Device
{
    public class Generator : IDisposable, IConfigurable
    {
        private readonly IGenerator _device;
        /// <summary>
        /// The capacity of 2 is only an initial size; the list grows to the device's channel count.
        /// </summary>
        private readonly List<Channel> _channels = new List<Channel>(2);
        private readonly TriggerIn _triggerIn;
        private readonly TriggerOut _triggerOut;

        public Generator(IGenerator generator)
        {
            _device = generator;
            for (uint i = 0; i < _device.GetChannelsCount(); ++i)
            {
                var channel = _device.GetChannel(i);
                if (channel != null)
                    _channels.Add(new Channel(channel, this));
            }

            // An unsupported trigger leaves its field null, so TriggerIn and TriggerOut can return
            // null.
            try { _triggerIn = new TriggerIn(_device.GetExternalSync()); }
            catch (NotSupportedException) { ApplicationLog.Warning("TriggerIn is not supported"); }
            try { _triggerOut = new TriggerOut(_device.GetTrigger()); }
            catch (NotSupportedException) { ApplicationLog.Warning("TriggerOut is not supported"); }
        }

        public void UpdateClockOutputControl()
        {
            foreach (var channel in _channels)
                channel?.UpdateClockOutputControl();
        }
        public GeneratorType Type => _device.GetGeneratorType();
        public IEnumerable<Channel> Channels => _channels;
        public string FullName => string.Format(Resources.Generator_FullName, Name, _device.GetLocation());
        /// <summary>
        /// Name is a resource looked up by "Generator_" plus the type name, followed by the serial
        /// number padded to three digits. For example, HardID 7 gives ".007". TripleChannelDds
        /// generators get no serial number.
        /// </summary>
        public string Name => Resources.ResourceManager.GetString("Generator_" + _device.GetGeneratorType())
            + (_device.GetGeneratorType() != GeneratorType.TripleChannelDds ? "." + SerialNumber.ToString("000", CultureInfo.InvariantCulture) : "");
        public int SerialNumber => _device.GetHardID();
        public bool Disposed { get; private set; }
        /// <summary>The device manager that opened the generator, if any.</summary>
        internal DeviceManager Manager { get; set; }
        /// <summary>
        /// Both support flags query the device again on each access, through Info.
        /// </summary>
        public bool TriggerOutSupport => Convert.ToBoolean(Info.isTriggerOutSupport);
        public bool TriggerInSupport => Convert.ToBoolean(Info.isTriggerInSupport);

        public GeneratorInfo Info => _device.GetGeneratorInfo();
        public TriggerIn TriggerIn => _triggerIn;
        public TriggerOut TriggerOut => _triggerOut;
        public IDirectControl DirectControl => _device.GetDirectControl();
        public IFreqCounter FreqCounter
        {
            get
            {
                // An unsupported counter gives null and logs a message on every access.
                try { return _device.GetFreqCounter(); }
                catch (NotSupportedException) { ApplicationLog.Message($"FreqCounter is not supported for this device ({this.Name})."); }
                return null;
            }
        }

        public void LoadSettings(Bundle bundle)
        {
            foreach (var channel in this.Channels)
                channel.LoadSettings(bundle.GetBundle("Channel" + channel.Number));
            this.TriggerIn?.LoadSettings(bundle.GetBundle("TriggerIn"));
            this.TriggerOut?.LoadSettings(bundle.GetBundle("TriggerOut"));
        }
        public void SaveSettings(Bundle bundle)
        {
            foreach (var channel in this.Channels)
                channel.SaveSettings(bundle.GetBundle("Channel" + channel.Number));
            this.TriggerIn?.SaveSettings(bundle.GetBundle("TriggerIn"));
            this.TriggerOut?.SaveSettings(bundle.GetBundle("TriggerOut"));
        }

        public void Dispose()
        {
            // Disposed is set before the device call, so a second Dispose returns at once even
            // when Uninitialize failed.
            if (Disposed) return;
            Disposed = true;

            try { _device.Uninitialize(); }
            catch (COMException ex) { ApplicationLog.Error("Device shutdown failed.", ex); }
        }

        public void DisableClockOut() { _device.DisableClockOutput(); }
        public void StartAll(bool calibrate)
        {
            // Calibration is requested only for enabled channels, and before the device starts all
            // channels.
            if (calibrate)
                foreach (var channel in this.Channels)
                    if (channel.Enabled)
                        channel.Calibration.AskForCalibration();
            _device.StartAll();
        }

        public void StopAll() { _device.StopAll(); }

        /// <summary>
        /// After disposal, ToString falls back to the base text instead of building FullName, which
        /// queries the device.
        /// </summary>
        public override string ToString() { return Disposed ? base.ToString() : this.FullName; }
    }
}
