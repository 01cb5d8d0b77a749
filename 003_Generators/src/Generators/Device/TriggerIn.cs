using System;
using Generators.Configuration;
using GeneratorsLib;

namespace Generators.Device
{
    /// <summary>
    /// The generator's trigger input (external sync): its mode and level.
    /// </summary>
    public class TriggerIn : IConfigurable
    {
        private readonly IExternalSync _device;

        public TriggerIn(IExternalSync device)
        {
            _device = device;
        }

        /// <summary>
        /// Raised when the mode or the level changes, and after the settings are loaded.
        /// </summary>
        public event EventHandler ConfigChanged = delegate { };

        public SyncMode SyncMode
        {
            get { return _device.GetSyncMode(); }
            set
            {
                if (value == SyncMode)
                    return;
                _device.SetSyncMode(value);
                ConfigChanged(this, EventArgs.Empty);
            }
        }

        public double SyncLevel
        {
            get { return _device.GetSyncLevel(); }
            set
            {
                if (value == SyncLevel)
                    return;
                _device.SetSyncLevel(value);
                ConfigChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The device sets the level by its input signal; the level found is returned.
        /// </summary>
        public double FindSyncLevel()
        {
            double level = _device.FindSyncLevel();
            ConfigChanged(this, EventArgs.Empty);
            return level;
        }

        public void LoadSettings(Bundle bundle)
        {
            SyncMode = bundle.GetValue("SyncMode", SyncMode);
            SyncLevel = bundle.GetValue("SyncLevel", SyncLevel);
            ConfigChanged(this, EventArgs.Empty);
        }

        public void SaveSettings(Bundle bundle)
        {
            bundle.SetValue("SyncMode", SyncMode);
            bundle.SetValue("SyncLevel", SyncLevel);
        }
    }
}
