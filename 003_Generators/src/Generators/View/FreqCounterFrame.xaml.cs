/*
 * Shows readings of the selected generator's frequency counter, refreshed once a second, with a
 * status light polled every 0.2 s. Assigning Device either stops both timers and hides the panel,
 * or binds the counter, applies the combo-box mode and starts the timers. Changing the mode stops
 * the counter, and the next refresh restarts it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Generators.Device;
using Generators.Properties;
using GeneratorsLib;

namespace Generators.View
{
	public partial class FreqCounterFrame
	{
		private IFreqCounter _freqCounter;
		private enum FreqCounterMode
		{
			Frequency,
			Period,
			Tau
		}
		private FreqCounterMode _mode;

		public FreqCounterFrame()
		{
			InitializeComponent();
			_updateTimer.Interval = TimeSpan.FromSeconds(1);
			_updateTimer.Tick += UpdateTimerOnTick;
			_statusTimer.Interval = TimeSpan.FromSeconds(0.2);
			_statusTimer.Tick += StatusTimerOnTick;
		}

		public string Title => Properties.Resources.FreqCounterFrame_Title;

		private readonly DispatcherTimer _statusTimer= new DispatcherTimer();
		private readonly DispatcherTimer _updateTimer = new DispatcherTimer();

		public Generator Device {
			set {
				// Both timers are stopped before the counter is cleared, since their handlers call
				// it without a null check.
				if (value == null || value.FreqCounter == null)
				{
					_statusTimer.Stop();
					_updateTimer.Stop();
					_freqCounter = null;
					DeviceInfoControl.Text = null;
					MainPanel.Visibility = Visibility.Hidden;
					return;
				}
				_freqCounter = value.FreqCounter;
				DeviceInfoControl.Text = value.Name;
				MainPanel.Visibility = Visibility.Visible;
				// The selection is checked again for the new device, and the readings start.
				UpdateMode();
				_statusTimer.Start();
				_updateTimer.Start();
			}
		}

		private void StatusTimerOnTick(object sender, EventArgs eventArgs)
		{
			StatusImage.IsEnabled = _freqCounter.IsRunning();
		}

		private void UpdateTimerOnTick(object sender, EventArgs eventArgs)
		{
			UpdateData();
		}

		private void UpdateMode()
		{
			if (ModeComboBox.SelectedItem == FreqItem)
				_mode = FreqCounterMode.Frequency;
			else if (ModeComboBox.SelectedItem == PeriodItem)
				_mode = FreqCounterMode.Period;
			else if (ModeComboBox.SelectedItem == TauItem)
				_mode = FreqCounterMode.Tau;
			else
			{
				// Setting the default item raises SelectionChanged, which, when a counter is
				// bound, calls this method again to apply frequency mode.
				ModeComboBox.SelectedItem = FreqItem;
				return;
			}

			if (_mode == FreqCounterMode.Frequency)
			{
				CountPanel.Visibility = Visibility.Collapsed;
				TimePanel.Visibility = Visibility.Visible;
			}
			else
			{
				TimePanel.Visibility = Visibility.Collapsed;
				CountPanel.Visibility = Visibility.Visible;
			}
		}

		private void UpdateData()
		{
			// In Tau mode no value is read or shown; only the restart check below runs.
			if (_mode != FreqCounterMode.Tau)
			{
				_freqCounter.GetMeasuredPulsePeriod(out var avg, out var deviation, out var nPulses);
				if (_mode == FreqCounterMode.Frequency)
				{
					ResultUnits.Text = Properties.Resources.FreqCounterFrame_Hz;
					// Frequency is the reciprocal of the mean period: an average of 0.002 s shows
					// as 500.000.
					ResultValue.Text = (1 / avg).ToString("F3");
				}
				else
				{
					ResultUnits.Text = Properties.Resources.FreqCounterFrame_S;
					ResultValue.Text = avg.ToString("F3");
				}
			}
			// Restarting here resumes counting after a mode change has stopped it, at most one
			// second later.
			if (!_freqCounter.IsRunning())
			{
				_freqCounter.Start();
			}
		}

		private void ModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(_freqCounter == null)
				return;
			
			_freqCounter.Stop();
			UpdateMode();
		}
	}
}
