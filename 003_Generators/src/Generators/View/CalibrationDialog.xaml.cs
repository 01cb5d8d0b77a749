/*
 * Edits one channel's calibration: the reference minimum and maximum, an ignore flag and, when the
 * channel supports it, the DAC range. Calibrate copies the reference boxes into the calibration
 * and runs it on the dispatcher at background priority, with the window disabled meanwhile. The
 * displayed calibrated range is refreshed from CalibrationData at construction, after a range
 * change and whenever the calibration raises CalibrationChanged.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Generators.Configuration;
using Generators.Device;
using Generators.Properties;
using GeneratorsLib;

namespace Generators.View
{
	public partial class CalibrationDialog : Window
	{
		private readonly ChannelCalibration _channelCalibration;
		private bool _isRangeSupport = false;
		private Channel _channel;

		public CalibrationDialog(Channel channel)
		{
			_channelCalibration = channel.Calibration;
			_channel = channel;

			InitializeComponent();
			Owner = Application.Current.MainWindow;

			DeviceInfoControl.Text = channel.FullName;

			// Without range support the combo box stays hidden and empty, so the selection loop
			// below finds nothing.
			_isRangeSupport = channel.ChannlInfo.IsDacRangeSupport;
			DacRangeCoboBox.Visibility = _isRangeSupport ? Visibility.Visible : Visibility.Hidden;
			if (_isRangeSupport)
			{
				foreach (RangeParams next in channel.ChannlInfo.RangeParams)
				{
					DacRangeCoboBox.Items.Add(new DacRangeIteam(next.Range));
				}
			}

			foreach (var item in DacRangeCoboBox.Items)
			{
				DacRangeIteam range = item as DacRangeIteam;
				if ((range != null) && range.Equal(channel.ChannelRange))
				{
					DacRangeCoboBox.SelectedItem = range;
					break;
				}
			}

			// Subscribed only after the initial selection, so selecting the channel's current
			// range does not write it back to the channel.
			DacRangeCoboBox.SelectionChanged += DacRangeCoboBox_OnSelectionChanged;

			// The box limits come from the channel's amplitude range and the values from the
			// stored calibration.
			RefMinBox.Minimum = channel.ChannlInfo.MinAmplitude;
			RefMaxBox.Maximum = channel.ChannlInfo.MaxAmplitude;
			RefMinBox.Value = _channelCalibration.Min;
			RefMaxBox.Value = _channelCalibration.Max;
			_channelCalibration.CalibrationChanged += ChannelCalibrationOnCalibrationChanged;
			
			IgnoreCheckBox.IsChecked = _channelCalibration.Ignored;
			
			UpdateRange();
		}

		private void UpdateRange()
		{
			CalibrationData range = _channelCalibration.CalibrationData;
			RangeMinBox.Text = range.minV.ToString("F3", CultureInfo.InvariantCulture);
			RangeMaxBox.Text = range.maxV.ToString("F3", CultureInfo.InvariantCulture);
		}

		private void ChannelCalibrationOnCalibrationChanged(object sender, EventArgs eventArgs)
		{
			UpdateRange();
		}

		private void IgnoreBox_OnChecked(object sender, RoutedEventArgs e)
		{
			_channelCalibration.Ignored = true;
		}

		private void IgnoreBox_OnUnchecked(object sender, RoutedEventArgs e)
		{
			_channelCalibration.Ignored = false;
		}

		private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void ButtonCalibrate_OnClick(object sender, RoutedEventArgs e)
		{
			IsEnabled = false;

			App.BackgroundInvoke(() =>
			{
				try
				{
					// If the box was checked, this also fires IgnoreBox_OnUnchecked, which clears
					// Ignored before calibrating.
					IgnoreCheckBox.IsChecked = false;
					_channelCalibration.Min = RefMinBox.Value;
					_channelCalibration.Max = RefMaxBox.Value;
					_channelCalibration.Calibrate();
				}
				catch (COMException ex)
				{
					ApplicationLog.Error("Calibration failed.", ex);
					MessageBox.Show(Generators.Properties.Resources.Channel_CalibrationError,
						Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}

				IsEnabled = true;
			});
		}

		private void DacRangeCoboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DacRangeIteam item = DacRangeCoboBox.SelectedItem as DacRangeIteam;
			if (item != null)
			{
				_channel.ChannelRange = item.GetRange();
			}

			// Reread after the range change so the boxes follow the channel's values for the newly
			// selected range.
			RefMinBox.Minimum = _channel.ChannlInfo.MinAmplitude;
			RefMaxBox.Maximum = _channel.ChannlInfo.MaxAmplitude;
			RefMinBox.Value = _channelCalibration.Min;
			RefMaxBox.Value = _channelCalibration.Max;
			UpdateRange();
		}
	}
}
