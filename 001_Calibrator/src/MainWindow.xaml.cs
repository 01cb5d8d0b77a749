/*
 * Asks at load for a generator, closes all the others, and builds one ChannelBox per channel, all
 * sharing the generator's IDirectControl. It also shows the external sync calibration for the AC
 * and DC modes. The EEPROM, file and sync calibration buttons act through _direct and then call
 * UpdateCalibrationInfo, which refreshes the sync fields and every ChannelBox. The fields are set
 * in ShowDevice, and the handlers assume it has completed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Generators;
using Generators.Device;
using Generators.View;
using GeneratorsLib;
using Microsoft.Win32;

namespace Calibrator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Fields
        private IList<ChannelBox> _channels;
        private IDirectControl _direct;
        private Generator _generator;
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            // Deferred at Background priority so the constructor returns and the window can load
            // before the modal selection dialog opens.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                   new Action(ShowDeviceList));
        }

        private void ShowDeviceList()
        {
            // Refreshes the device list before the dialog binds to DeviceManager.Generators.
            App.CurrentApp.DeviceManager.UpdateDeviceList();
            var ddialog = new DeviceSelectDialog();
            if (ddialog.ShowDialog() == true)
            {
                _generator = ddialog.SelectedDevice();
                // Closes every generator except the chosen one; a null choice leaves none open and
                // the window then closes.
                foreach (var other in App.CurrentApp.DeviceManager.Generators.Where(g => g != _generator))
                    App.CurrentApp.DeviceManager.CloseGenerator(other);

                if (_generator != null)
                    ShowDevice();
                else
                    Close();
            }
            else
                Close();
        }

        private void ShowDevice()
        {
            try
            {
                // The DirectControl getter can throw NotSupportedException, in which case the
                // window closes without building channels.
                _direct = _generator.DirectControl;
            }
            catch (NotSupportedException)
            {
                ApplicationLog.Error("Direct control is not supported");
                Close();
                return;
            }

            _channels = new List<ChannelBox>();
            foreach (var chan in _generator.Channels)
            {
                var cb = new ChannelBox(chan, _direct);
                _channels.Add(cb);
                // Each box is kept in _channels as well as in the panel, so UpdateCalibrationInfo
                // can refresh it.
                ChannelsPanel.Children.Add(cb);
            }

            UpdateCalibrationInfo();
        }

        private void ButtonWrite_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refreshes afterwards so the fields show the state after the EEPROM transfer.
            _direct.WriteEEPROM();
            UpdateCalibrationInfo();
        }

        private void ButtonRead_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            _direct.ReadEEPROM();
            UpdateCalibrationInfo();
        }

        public void UpdateCalibrationInfo()
        {
            // Each field uses the G6 format with invariant culture, independent of the system
            // locale.
            CalibrationData cd = _direct.GetExternalSyncCalibration(SyncMode.AC);
            SyncACGainBox.Text = cd.gain.ToString("G6", CultureInfo.InvariantCulture);
            SyncACOffsetBox.Text = cd.offset.ToString("G6", CultureInfo.InvariantCulture);
            SyncACMinBox.Text = cd.minV.ToString("G6", CultureInfo.InvariantCulture);
            SyncACMaxBox.Text = cd.maxV.ToString("G6", CultureInfo.InvariantCulture);
            cd = _direct.GetExternalSyncCalibration(SyncMode.DC);
            SyncDCGainBox.Text = cd.gain.ToString("G6", CultureInfo.InvariantCulture);
            SyncDCOffsetBox.Text = cd.offset.ToString("G6", CultureInfo.InvariantCulture);
            SyncDCMinBox.Text = cd.minV.ToString("G6", CultureInfo.InvariantCulture);
            SyncDCMaxBox.Text = cd.maxV.ToString("G6", CultureInfo.InvariantCulture);

            foreach (ChannelBox cb in _channels)
                cb.UpdateCalibrationInfo();
        }

        private void ButtonSyncCalibrate_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Sync calibration requires channel number 0 to exist and be enabled.
            var ch0 = _generator.Channels.FirstOrDefault(ch => ch.Number == 0);
            if (ch0 == null || !ch0.Enabled)
            {
                System.Windows.MessageBox.Show("Необходимо cначала включить и откалибровать канал A");
                return;
            }
            IsEnabled = false;
            var progress = new ProgressDialog {Text = "Калибровка...", Owner = this, IsIndeterminate = true};
            progress.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                    {
                        try
                        {
                            // Half of each sync limit is passed, e.g. minSyncLevel -4 and
                            // maxSyncLevel 4 become -2.0 and 2.0.
                            _direct.CalibrateExternalSync(
                                _generator.Info.SyncInfo.minSyncLevel/2d,
                                _generator.Info.SyncInfo.maxSyncLevel/2d
                                );
                        }
                        finally
                        {
                            // The finally closes the dialog even when calibration throws, so
                            // ShowDialog returns; the exception itself is not caught here.
                            progress.Close();
                        }
                    }));
            progress.ShowDialog();
            IsEnabled = true;
            // Runs after the modal loop ends, showing the new sync calibration.
            UpdateCalibrationInfo();
        }

        private void ButtonSyncReset_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            _direct.ResetExternalSyncCalibration();
            UpdateCalibrationInfo();
        }

        private void ButtonFileRead_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Defaults the file name to the generator's name with an .ini extension.
            var dlg = new OpenFileDialog {
                DefaultExt = "*.ini",
                FileName = _generator.Name + ".ini",
                Filter = "INI Files (*.ini)|*.ini"};

            if (dlg.ShowDialog(this) == true)
            {
                _direct.ReadFromFile(dlg.FileName);
            }

            // Refreshes even when the dialog was cancelled.
            UpdateCalibrationInfo();
        }

        private void ButtonFileWrite_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog {
                DefaultExt = "*.ini",
                FileName = _generator.Name + ".ini",
                Filter = "INI Files (*.ini)|*.ini"};

            if (dlg.ShowDialog(this) == true)
            {
                _direct.WriteToFile(dlg.FileName);
            }

            UpdateCalibrationInfo();
        }
    }
}
