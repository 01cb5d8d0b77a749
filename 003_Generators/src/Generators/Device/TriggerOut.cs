/*
 * Wraps a trigger device so callers read and change its on state and pulse configuration through
 * one object. No value is cached here; every read goes to the device. The setters write and raise
 * ConfigChanged only when the new value differs from what the device holds. LoadSettings builds a
 * config from a bundle, passing the device's current value as each key's default, and SaveSettings
 * writes the same eight keys back.
 */
using System;
using Generators.Configuration;
using GeneratorsLib;

namespace Generators.Device
{
    /// <summary>
    /// The generator's trigger output: whether it is on, and its pulses (source, polarity, slope,
    /// delay, length and period).
    /// </summary>
    public class TriggerOut : IConfigurable
    {
        private readonly ITrigger _device;

        public TriggerOut(ITrigger device)
        {
            _device = device;
        }

        /// <summary>
        /// Raised when the state or the configuration changes, and after the settings are loaded.
        /// </summary>
        public event EventHandler ConfigChanged = delegate { };

        public bool Enabled
        {
            get { return _device.GetEnabled(); }
            set
            {
                // Setting the current value does nothing, so no event is raised.
                if (value == Enabled)
                    return;
                _device.SetEnabled(value);
                ConfigChanged(this, EventArgs.Empty);
            }
        }

        public TriggerConfig GetConfig()
        {
            return _device.GetConfig();
        }

        public void SetConfig(TriggerConfig config)
        {
            // The device is written and the event raised only when Equals reports a difference
            // from a fresh read of the device.
            if (config.Equals(GetConfig()))
                return;
            _device.SetConfig(config);
            ConfigChanged(this, EventArgs.Empty);
        }

        public void LoadSettings(Bundle bundle)
        {
            var config = GetConfig();
            config.polarity = bundle.GetValue("Polarity", config.polarity);
            config.source = bundle.GetValue("Source", config.source);
            config.channel = bundle.GetValue("Channel", config.channel);
            config.slope = bundle.GetValue("Slope", config.slope);
            config.delay = bundle.GetValue("Delay", config.delay);
            config.length = bundle.GetValue("Length", config.length);
            config.period = bundle.GetValue("Period", config.period);
            // The config is applied before Enabled, so the output is switched on only after its
            // pulse settings are in place.
            SetConfig(config);
            Enabled = bundle.GetValue("Enabled", Enabled);
            // This is raised even when nothing changed, so listeners always refresh after a load;
            // when values did change, they also receive the events from the two calls above.
            ConfigChanged(this, EventArgs.Empty);
        }

        public void SaveSettings(Bundle bundle)
        {
            var config = GetConfig();
            bundle.SetValue("Enabled", Enabled);
            bundle.SetValue("Polarity", config.polarity);
            bundle.SetValue("Source", config.source);
            bundle.SetValue("Channel", config.channel);
            bundle.SetValue("Slope", config.slope);
            bundle.SetValue("Delay", config.delay);
            bundle.SetValue("Length", config.length);
            bundle.SetValue("Period", config.period);
        }
    }
}
