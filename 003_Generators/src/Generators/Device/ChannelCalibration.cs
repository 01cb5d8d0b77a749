using System;
using System.Windows;
using Generators.Configuration;
using GeneratorsLib;

namespace Generators.Device
{
    /// <summary>
    /// Calibration of a channel's output: the device calibrates it over the reference range
    /// Min..Max. An ignored calibration is reset on the device, and the user is not asked for one.
    /// </summary>
    public class ChannelCalibration : IConfigurable
    {
        private readonly IGeneratorChannel _device;
        private readonly ChannelConfigInfo _info;
        private bool _ignored;
        private bool _calibrated;

        public ChannelCalibration(IGeneratorChannel device, ChannelConfigInfo info)
        {
            _device = device;
            _info = info;
            Min = info.MinAmplitude;
            Max = info.MaxAmplitude;
        }

        public event EventHandler CalibrationChanged = delegate { };

        public CalibrationData CalibrationData => _device.GetCalibrationData();

        /// <summary>
        /// The reference range, at first the range of the channel's output.
        /// </summary>
        public double Min { get; set; }
        public double Max { get; set; }

        public bool Ignored
        {
            get { return _ignored; }
            set
            {
                _ignored = value;
                if (value)
                    ResetCalibration();
            }
        }

        public void Calibrate()
        {
            _device.Calibrate(Min, Max);
            _calibrated = true;
            _ignored = false;
            CalibrationChanged(this, EventArgs.Empty);
        }

        public void ResetCalibration()
        {
            _device.ResetCalibration();
            _calibrated = false;
            CalibrationChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks the user to calibrate a channel that can be calibrated and is neither calibrated
        /// nor ignored; declined, the calibration is ignored from then on.
        /// </summary>
        public void AskForCalibration()
        {
            if (!_info.IsCallibrateSupport || _calibrated || _ignored)
                return;
            string text = string.Format(Properties.Resources.Channel_AskCalibration, Channel.GetChannelName(_device.GetChannelNumber()));
            if (MessageBox.Show(text, Properties.Resources.MainWindow_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Calibrate();
            else
                Ignored = true;
        }

        public void LoadSettings(Bundle bundle)
        {
            Min = bundle.GetValue("Min", Min);
            Max = bundle.GetValue("Max", Max);
            Ignored = bundle.GetValue("Ignored", Ignored);
        }

        public void SaveSettings(Bundle bundle)
        {
            bundle.SetValue("Min", Min);
            bundle.SetValue("Max", Max);
            bundle.SetValue("Ignored", Ignored);
        }
    }
}
