/*
 * A WPF panel that shows and edits a generator's trigger-output settings. Assigning Device builds
 * a source list with external first, then one entry per channel, then the pulse generator. It also
 * subscribes to the trigger's ConfigChanged event and calls UpdateState, which copies the current
 * config and the device's min/max limits into the controls. Each control handler reads the full
 * config with GetConfig, changes one field and writes it back with SetConfig, so the other fields
 * keep their device values.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Device;
using Generators.Properties;

namespace Generators.View
{
	public partial class TrigOutFrame : UserControl
	{
		/// <summary>
		/// Combo box entry pairing a source with a channel index; the index only matters for
		/// ChannelTriggerSource and is 0 for the others.
		/// </summary>
		private class TriggerSourceItem
		{
			private readonly uint _channel;
			private readonly TriggerSource _source;

			public TriggerSourceItem(TriggerSource source, uint channel = 0)
			{
				_source = source;
				_channel = channel;
			}

			public TriggerSource Source { get { return _source; } }
			public uint Channel { get { return _channel; } }

			public override string ToString()
			{
				// Channel sources show the channel's name; others look up a resource named
				// "TriggerSource_" plus the enum name and fall back to the bare enum name when
				// none exists.
				if (_source == TriggerSource.ChannelTriggerSource)
					return global::Generators.Device.Channel.GetChannelName(_channel);
				return global::Generators.Properties.Resources.ResourceManager.GetString("TriggerSource_" + _source) ?? _source.ToString();
			}
		}

		private TriggerInfo _info;
		private ObservableCollection<TriggerSourceItem> _sourceItems;
		private TriggerOut _trigger;

		public TrigOutFrame()
		{
			InitializeComponent();
		}

		public Generator Device
		{
			set
			{
				if (_trigger != null)
				{
					// Detach from the previous trigger first so a replaced device no longer
					// refreshes this panel.
					_trigger.ConfigChanged -= TriggerOnConfigChanged;
				}

				if (value == null || value.TriggerOut == null)
				{
					MainPanel.Visibility = Visibility.Collapsed;
					_trigger = null;
					DeviceInfoControl.Text = null;
				}
				else
				{
					_trigger = value.TriggerOut;
					_info = value.Info.TriggerInfo;
					DeviceInfoControl.Text = value.Name;

					// The list is rebuilt per device; for example, a two-channel device gives four
					// items: External, channel 0, channel 1, PulseGen.
					_sourceItems = new ObservableCollection<TriggerSourceItem>();
					_sourceItems.Add(new TriggerSourceItem(TriggerSource.ExternalTriggerSource));
					for (uint i = 0; i < value.Channels.Count(); i++)
						_sourceItems.Add(new TriggerSourceItem(TriggerSource.ChannelTriggerSource, i));
					_sourceItems.Add(new TriggerSourceItem(TriggerSource.PulseGenTriggerSource));
					SourceComboBox.ItemsSource = _sourceItems;

					_trigger.ConfigChanged += TriggerOnConfigChanged;
					UpdateState();
					MainPanel.Visibility = Visibility.Visible;
				}
			}
		}

		public string Title { get { return global::Generators.Properties.Resources.TrigOutFrame_Title; } }

		/// <summary>
		/// Runs on the trigger's ConfigChanged, so device-side changes are reflected in the
		/// controls.
		/// </summary>
		private void TriggerOnConfigChanged(object sender, EventArgs eventArgs)
		{
			if (_trigger != null)
				UpdateState();
		}

		private void UpdateState()
		{

			TriggerConfig config = _trigger.GetConfig();
			// Lag and oscilloscope sources have no list entry, so the selection shows External for
			// them.
			if (config.source == TriggerSource.LagTriggerSource || config.source == TriggerSource.OscTriggerSource)
				config.source = TriggerSource.ExternalTriggerSource;
			foreach (TriggerSourceItem sourceItem in _sourceItems)
			{
				if (sourceItem.Source != config.source)
					continue;
				// Channel items must also match the channel; for example, channel 1 selects the
				// third item. If nothing matches, the previous selection stays.
				if (config.source != TriggerSource.ChannelTriggerSource || config.channel == sourceItem.Channel)
				{
					SourceComboBox.SelectedItem = sourceItem;
					break;
				}
			}
			CheckBoxEnabled.IsChecked = _trigger.Enabled;

			// Each box gets this device's limits together with its value, so ranges follow the
			// attached device.
			PeriodBox.Minimum = _info.minTriggerPulsePeriod;
			PeriodBox.Maximum = _info.maxTriggerPulsePeriod;
			PeriodBox.Value = config.period;

			SlopeSelect.Slope = config.slope;

			LogicLevelComboBox.Level = config.polarity;

			DelayBox.Minimum = _info.minTriggerDelay;
			DelayBox.Maximum = _info.maxTriggerDelay;
			DelayBox.Value = config.delay;

			LengthBox.Minimum = _info.minTriggerPulseLength;
			LengthBox.Maximum = _info.maxTriggerPulseLength;
			LengthBox.Value = config.length;
		}

		private void SourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_trigger == null)
				return;

			var sourceItem = SourceComboBox.SelectedItem as TriggerSourceItem;
			if (sourceItem == null)
				return;
			// Period is shown only for the pulse-generator source; slope is hidden for
			// pulse-generator and channel sources.
			PeriodPanel.Visibility = (sourceItem.Source == TriggerSource.PulseGenTriggerSource) ? Visibility.Visible : Visibility.Collapsed;
			SlopeSelect.Visibility = (sourceItem.Source == TriggerSource.PulseGenTriggerSource || sourceItem.Source == TriggerSource.ChannelTriggerSource) ? Visibility.Collapsed : Visibility.Visible;

			// Read-modify-write keeps the other settings; non-channel items write channel 0.
			var trigCfg = _trigger.GetConfig();
			trigCfg.source = sourceItem.Source;
			trigCfg.channel = sourceItem.Channel;
			_trigger.SetConfig(trigCfg);
		}

		/// <summary>
		/// Checked and Unchecked are separate handlers that set Enabled to true and false
		/// respectively.
		/// </summary>
		private void CheckBoxEnabled_Checked(object sender, RoutedEventArgs e)
		{
			if (_trigger == null)
				return;
			_trigger.Enabled = true;
		}

		private void CheckBoxEnabled_OnUnchecked(object sender, RoutedEventArgs e)
		{
			if (_trigger == null)
				return;
			_trigger.Enabled = false;
		}

		/// <summary>
		/// Same read-modify-write pattern as the other value handlers, changing only period.
		/// </summary>
		private void PeriodBox_OnValueChanged(object sender, EventArgs e)
		{
			if (_trigger == null)
				return;
			var trigCfg = _trigger.GetConfig();
			trigCfg.period = PeriodBox.Value;
			_trigger.SetConfig(trigCfg);
		}

		private void SlopeSelect_OnSelectionChanged(object sender, EventArgs e)
		{
			if (_trigger == null)
				return;
			var trigCfg = _trigger.GetConfig();
			trigCfg.slope = SlopeSelect.Slope;
			_trigger.SetConfig(trigCfg);
		}

		private void LogicLevelComboBox_OnSelectionChanged(object sender, EventArgs e)
		{
			if (_trigger == null)
				return;
			var trigCfg = _trigger.GetConfig();
			trigCfg.polarity = LogicLevelComboBox.Level;
			_trigger.SetConfig(trigCfg);
		}

		private void DelayBox_OnValueChanged(object sender, EventArgs e)
		{
			if (_trigger == null)
				return;
			var trigCfg = _trigger.GetConfig();
			trigCfg.delay = DelayBox.Value;
			_trigger.SetConfig(trigCfg);
		}

		/// <summary>
		/// Changes only the pulse length, leaving the rest of the config as read from the device.
		/// </summary>
		private void LengthBox_OnValueChanged(object sender, EventArgs e)
		{
			if (_trigger == null)
				return;
			var trigCfg = _trigger.GetConfig();
			trigCfg.length = LengthBox.Value;
			_trigger.SetConfig(trigCfg);
		}
	}
}
