/*
 * A per-channel panel that shows the device's ADC offset and gain and the channel's calibrated
 * voltage range, and polls the measured voltage every half second. It drives the channel's output
 * level either directly through IDirectControl or through the channel's Offset. The ADC
 * calibration and reset buttons call the device and then UpdateCalibrationInfo. A
 * CalibrationChanged subscription also calls it, so the displayed values stay in step with the
 * device. UpdateCalibrationInfo ends by re-applying the voltage, so the output is re-clamped
 * whenever the range changes.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Generators;
using Generators.Device;
using Generators.Properties;
using Generators.View;
using GeneratorsLib;
using MessageBox = System.Windows.MessageBox;

namespace Calibrator
{
    /// <summary>
    /// Interaction logic for ChannelBox.xaml
    /// </summary>
    public partial class ChannelBox
    {
        private readonly Channel _channel;
        /// <summary>
        /// This is the same direct-control object that MainWindow passes to every ChannelBox of the
        /// generator.
        /// </summary>
        private readonly IDirectControl _direct;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so TimerOnTick can write to AdcBox
        /// directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();

        public ChannelBox(Channel channel, IDirectControl dc)
        {
            _channel = channel;
            _direct = dc;
            InitializeComponent();
            Header = channel.Name;
            _timer.Interval = TimeSpan.FromSeconds(0.5);
            _timer.Tick += TimerOnTick;
            _timer.Start();
            // Any calibration change refreshes the fields, including those caused by Calibrate or
            // by setting Ignored.
            _channel.Calibration.CalibrationChanged += (e, g) => UpdateCalibrationInfo();
        }

        public void UpdateCalibrationInfo()
        {
            // ADC calibration is read from the device on every refresh and is not cached here.
            CalibrationData cd = _direct.GetADCCalibration(_channel.Number);
            AdcOffsetBox.Text = cd.offset.ToString("G6", CultureInfo.InvariantCulture);
            AdcGainBox.Text = cd.gain.ToString("G6", CultureInfo.InvariantCulture);

            // cd is reused for the channel's own calibration, of which only minV and maxV are
            // shown.
            cd = _channel.Calibration.CalibrationData;
            ChanMinBox.Text = cd.minV.ToString("G6", CultureInfo.InvariantCulture);
            ChanMaxBox.Text = cd.maxV.ToString("G6", CultureInfo.InvariantCulture);

            // The voltage range is the overlap of the calibrated range and the channel's limits,
            // e.g. calibrated -4.8..5.1 with limits -5..5 gives -4.8..5.
            VoltageBox.Minimum = Math.Max(cd.minV, _channel.ChannlInfo.MinAmplitude);
            VoltageBox.Maximum = Math.Min(cd.maxV, _channel.ChannlInfo.MaxAmplitude);
            // Re-sends the current value so the output follows the new clamping range.
            VoltageBox_OnValueChanged(this, EventArgs.Empty);
        }

        // ReSharper disable InconsistentNaming
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // Measured voltage, shown with exactly six decimals in invariant culture.
            double value = _direct.GetVoltage(_channel.Number);
            AdcBox.Text = value.ToString("F6", CultureInfo.InvariantCulture);
        }

        private void EnableButton_OnChecked(object sender, RoutedEventArgs e)
        {
            _channel.Enabled = true;
            // Amplitude is zeroed on every enable, before the current VoltageBox value is applied
            // below.
            _channel.Amplitude = 0;
            CheckBoxVoltage.IsEnabled = true;
            VoltageBox.IsEnabled = true;
            ChanCalibrateButton.IsEnabled = true;
            VoltageBox_OnValueChanged(sender, e);
        }

        private void EnableButton_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _channel.Enabled = false;
            CheckBoxVoltage.IsEnabled = false;
            VoltageBox.IsEnabled = false;
            ChanCalibrateButton.IsEnabled = false;
        }

        private void VoltageBox_OnValueChanged(object sender, EventArgs e)
        {
            // While the channel is disabled, value changes are not sent; the value is applied on
            // the next enable.
            if (_channel.Enabled)
            {
                double vol = VoltageBox.Value;
                var cal = _channel.Calibration.CalibrationData;

                // Clamps to both the channel limits and the calibrated range, e.g. value 6 with
                // MaxAmplitude 5 and maxV 5.1 becomes 5, and -5 with MinAmplitude -5 and minV -4.8
                // becomes -4.8.
                if (vol > _channel.ChannlInfo.MaxAmplitude)
                    vol = _channel.ChannlInfo.MaxAmplitude;
                if (vol > cal.maxV)
                    vol = cal.maxV;
                if (vol < _channel.ChannlInfo.MinAmplitude)
                    vol = _channel.ChannlInfo.MinAmplitude;
                if (vol < cal.minV)
                    vol = cal.minV;

                // IsChecked is nullable, so only an explicit check takes the SetVoltage path;
                // unchecked or indeterminate sets Offset.
                if (CheckBoxVoltage.IsChecked == true)
                {
                    _direct.SetVoltage(_channel.Number, vol);
                }
                else
                {
                    _channel.Offset = vol;
                }
            }
        }

        private void AdcMinButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Refreshes afterwards so the new ADC offset and gain read back from the device are
            // shown.
            _direct.CalibrateADC(_channel.Number, 0);
            UpdateCalibrationInfo();
        }

        private void AdcMaxButton_OnClick(object sender, RoutedEventArgs e)
        {
            _direct.CalibrateADC(_channel.Number, 3);
            UpdateCalibrationInfo();
        }

        private void AdcResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            _direct.ResetADCCalibration(_channel.Number);
            UpdateCalibrationInfo();
        }

        private void ChanCalibrateButton_OnClick(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the box is not hosted in a window, and then nothing
            // happens.
            var window = Window.GetWindow(this);
            if (window == null) return;
            // The owning window is disabled so no other input reaches the device during
            // calibration.
            window.IsEnabled = false;
            var progress = new ProgressDialog { Text = "Калибровка...", Owner = window, IsIndeterminate = true };
            // Queued at Background priority, the action runs inside ShowDialog's modal loop, and
            // its Close ends ShowDialog so the window is re-enabled afterwards.
            progress.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    try
                    {
                        _channel.Calibration.Calibrate();
                    }
                    catch (COMException exc)
                    {
                        // Only COMException is caught and reported to the user; the dialog is
                        // closed afterwards.
                        ApplicationLog.Warning("Calibration failed", exc);
                        MessageBox.Show(Generators.Properties.Resources.Channel_CalibrationError);
                    }
                    progress.Close();
                }));
            progress.ShowDialog();
            window.IsEnabled = true;
        }

        private void ChanCalibrateResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            _channel.Calibration.Ignored = true;
            UpdateCalibrationInfo();
        }
        // ReSharper restore InconsistentNaming

        private void CheckBoxVoltage_OnChecked(object sender, RoutedEventArgs e)
        {
            // Switching mode re-sends the current value through the newly selected path.
            VoltageBox_OnValueChanged(this, e);
        }

        private void CheckBoxVoltage_OnUnchecked(object sender, RoutedEventArgs e)
        {
            VoltageBox_OnValueChanged(this, e);
        }
    }
}
