/*
 * Binds one generator channel's amplitude, offset, frequency/period and signal shape to on-screen
 * controls. The constructor builds the shape list by reflection and then copies the channel's
 * current values into the up-down controls. Calibration and signal change events on the channel
 * run that copy again. Edits in the controls are written back to the channel, and choosing a shape
 * swaps the visible provider panel and installs its provider on the channel. LoadSettings and
 * SaveSettings keep each panel's settings in a sub-bundle named by the panel's type, plus the
 * chosen type under "SignalType".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using Generators.Configuration;
using Generators.Device;
using Generators.View.SignalProviders;

namespace Generators.View
{
	/// <summary>
	/// Interaction logic for SignalConfigPanel.xaml
	/// </summary>
	public partial class SignalConfigPanel : IConfigurable
	{
		private readonly Channel _channel;
		/// <summary>
		/// Sorted by localized display name; stays null when the channel reports no signal-type
		/// support, which LoadSettings and SaveSettings check before using it.
		/// </summary>
		private IOrderedEnumerable<KeyValuePair<string, ISignalProviderControl>> _panels;
        /// <summary>
        /// Блокировка для переключения значений
        /// </summary>
        private bool _freqUpdate;
        private double freque_temp;
        private double period_temp;   

		public SignalConfigPanel(Channel channel)
		{            
			_channel = channel;            
			InitializeComponent();
			SettingControl();
		    UpdateValues();
            // These run after UpdateValues has reattached the handlers for supported capabilities,
            // so if the controls raise ValueChanged here, the defaults of 2 peak-to-peak and 1000
            // frequency are also passed to the channel.
            ValueUpDownPeakToPeak.Value = 2;
            ValueUpDownFrequency.Value = 1000;
		    // Any calibration or signal change on the channel refreshes every range and value
		    // shown here.
		    channel.Calibration.CalibrationChanged += (sender, args) =>  { UpdateValues(); };
            channel.SignalChanged += (sender, args) => { UpdateValues(); };
		}

		/// <summary>
		/// A handler is attached only for a capability the channel reports; an unsupported control
		/// is disabled instead, and UpdateValues repeats this same rule when it reattaches
		/// handlers.
		/// </summary>
		private void SettingControl()
		{
			if (_channel.ChannlInfo.IsAmplitudeSupport)
				ValueUpDownPeakToPeak.ValueChanged += ValueUpDownPeakToPeak_OnValueChanged;
			else
				ValueUpDownPeakToPeak.IsEnabled = false;

            if (_channel.ChannlInfo.IsFrequencySupport)
            {
                ValueUpDownPeriod.ValueChanged += ValueUpDownPeriod_OnValueChanged;
                ValueUpDownFrequency.ValueChanged += ValueUpDownFrequency_OnValueChanged;
            }
            else
            {
                ValueUpDownPeriod.IsEnabled = false;
                ValueUpDownFrequency.IsEnabled = false;
            }

			if (_channel.ChannlInfo.IsOffsetSupport)
				ValueUpDownOffset.ValueChanged += ValueUpDownOffset_OnValueChanged;
			else
				ValueUpDownOffset.IsEnabled = false;

			if (_channel.ChannlInfo.IsTypeSignalSupport)
			{
				ComboBoxSignalType.SelectionChanged += ComboBoxSignalType_OnSelectionChanged;
				var panels = new List<KeyValuePair<string, ISignalProviderControl>>();
				var interfaceType = typeof(ISignalProviderControl);

				// Scans the assembly that declares ISignalProviderControl for implementing types.
				// Types without a parameterless constructor are skipped, as are panels whose
				// provider type the channel does not enable. A type that throws while being built
				// is logged and left out.
				foreach (var type in Assembly.GetAssembly(interfaceType).GetTypes())
				{
					if (interfaceType.IsAssignableFrom(type) && interfaceType != type)
					{
						try
						{
						    var ctor = type.GetConstructor(Type.EmptyTypes);
						    if (ctor == null) continue;

						    var panel = (ISignalProviderControl) ctor.Invoke(null);
						    if (!_channel.IsEnableSignal(panel.GetSignalProvider().GetType()))
						    {
						        continue;
						    }

							// The display name comes from the resource "SignalProviders_" plus the
							// type's name. Every listed panel is subscribed, not just the selected
							// one.
							panels.Add(new KeyValuePair<string, ISignalProviderControl>(Generators.Properties.Resources.ResourceManager.GetString("SignalProviders_" + type.Name), panel));
							panel.ValueChanged += SignalPanel_ValueChanged;
						}
						catch (Exception ex)
						{
							ApplicationLog.Error("Signal panel initialization failed", ex);
						}
					}
				}

				_panels = panels.OrderBy(pair => pair.Key);
				ComboBoxSignalType.DataContext = this;
				ComboBoxSignalType.ItemsSource = _panels;
				ComboBoxSignalType.SelectedValuePath = "Value";
				ComboBoxSignalType.DisplayMemberPath = "Key";
				// The selection handler is already attached, so this shows the first panel by name
				// and installs its provider on the channel.
				ComboBoxSignalType.SelectedIndex = 0;
			}
			else
				ComboBoxSignalType.IsEnabled = false;
		}

		private ISignalProviderControl SelectedPanel
		{
			get { return (ISignalProviderControl) ComboBoxSignalType.SelectedValue; }
		}

		public void LoadSettings(Bundle bundle)
		{
            if (_panels == null || !_panels.Any()) return;
		    foreach (var panel in _panels)
				panel.Value.LoadSettings(bundle.GetBundle(panel.Value.GetType().ToString()));

		    // With no stored "SignalType", the current selection's type is the default, so the
		    // selection stays as it is; an unknown type also leaves it unchanged.
		    var comboBoxSelectedPanelType = bundle.GetValue("SignalType", SelectedPanel.GetType().ToString());

			foreach (var panel in _panels)
			{
				if (panel.Value.GetType().ToString() == comboBoxSelectedPanelType)
				{
				    // Changing SelectedItem raises SelectionChanged, which swaps the displayed
				    // panel and sends its provider to the channel.
				    ComboBoxSignalType.SelectedItem = panel;
				    return;
				}
			}
		}

		public void SaveSettings(Bundle bundle)
		{
            if (_panels == null || !_panels.Any()) return;
			foreach (var panel in _panels)
			    panel.Value.SaveSettings(bundle.GetBundle(panel.Value.GetType().ToString()));

			bundle.SetValue("SignalType", SelectedPanel.GetType().ToString());
		}

		private void ValueUpDownPeakToPeak_OnValueChanged(object sender, EventArgs e)
		{
            _channel.Amplitude = ValueUpDownPeakToPeak.Value;
		}

		private void ValueUpDownOffset_OnValueChanged(object sender, EventArgs e)
		{
            _channel.Offset = ValueUpDownOffset.Value;
		}

        /// <summary>
        /// The _freqUpdate flag stops the period handler from running again when this one writes
        /// the period. For example, a frequency of 1000 sets the period to 0.001 and the channel
        /// frequency to 1000.
        /// </summary>
        private void ValueUpDownFrequency_OnValueChanged(object sender, EventArgs e)
        {
            if (!_freqUpdate)
            {
                _freqUpdate = true;
                ValueUpDownPeriod.Value = 1 / ValueUpDownFrequency.Value;
                _channel.Frequency = ValueUpDownFrequency.Value;
                _freqUpdate = false;
            }
        }
        private void ValueUpDownPeriod_OnValueChanged(object sender, EventArgs e)
        {
            if (!_freqUpdate)
            {
                _freqUpdate = true;
                // The channel is always given the frequency box's value. For example, a period of
                // 0.002 sets the frequency to 500.
                ValueUpDownFrequency.Value = 1 / ValueUpDownPeriod.Value;
                _channel.Frequency = ValueUpDownFrequency.Value;
                _freqUpdate = false;
            }
        }

        private void SignalPanel_ValueChanged(object sender, EventArgs e)
	    {
	        UpdateSignal();
	    }

        #region Other

        /// <summary>
        /// Each handler is detached while its control's range and value are copied from the
        /// channel, so a refresh is not written back. The handler is reattached only when the
        /// capability is supported. MinFreq is raised to at least 0.001 so the period maximum stays
        /// finite: a MinFreq of 0 gives a period maximum of 1000.
        /// </summary>
        private void UpdateValues()
        {
            double minFreq = _channel.ChannlInfo.MinFreq;
            if (minFreq < 0.001) minFreq = 1E-3;

            ValueUpDownFrequency.ValueChanged -= ValueUpDownFrequency_OnValueChanged;
            ValueUpDownFrequency.Minimum = minFreq;
            ValueUpDownFrequency.Maximum = _channel.ChannlInfo.MaxFreq;
            ValueUpDownFrequency.Value = _channel.Frequency;
            if (_channel.ChannlInfo.IsFrequencySupport) ValueUpDownFrequency.ValueChanged += ValueUpDownFrequency_OnValueChanged;
            ValueUpDownPeriod.ValueChanged -= ValueUpDownPeriod_OnValueChanged;      
            // The period limits are reciprocals of the frequency limits, so a maximum frequency of
            // 1e6 gives a minimum period of 1e-6.
            ValueUpDownPeriod.Minimum = 1 / ValueUpDownFrequency.Maximum;
            ValueUpDownPeriod.Maximum = 1 / ValueUpDownFrequency.Minimum;
            ValueUpDownPeriod.Value = 1 / ValueUpDownFrequency.Value;
            if (_channel.ChannlInfo.IsFrequencySupport) ValueUpDownPeriod.ValueChanged += ValueUpDownPeriod_OnValueChanged;
            
            var calData = _channel.Calibration.CalibrationData;
            ValueUpDownOffset.ValueChanged -= ValueUpDownOffset_OnValueChanged;
            // The allowed offset is the overlap of the calibration range and the channel's own
            // offset limits.
            ValueUpDownOffset.Minimum = Math.Max(calData.minV, _channel.ChannlInfo.MinOffset);
            ValueUpDownOffset.Maximum = Math.Min(calData.maxV, _channel.ChannlInfo.MaxOffset);
            ValueUpDownOffset.Value = _channel.Offset;
            if (_channel.ChannlInfo.IsOffsetSupport) ValueUpDownOffset.ValueChanged += ValueUpDownOffset_OnValueChanged;

            ValueUpDownPeakToPeak.ValueChanged -= ValueUpDownPeakToPeak_OnValueChanged;
            // The peak-to-peak limit is the gain times the amplitude span; for example, amplitudes
            // from -1 to 1 with MaxGain 5 give a maximum of 10.
            ValueUpDownPeakToPeak.Maximum = _channel.ChannlInfo.MaxGain *
                                            (_channel.ChannlInfo.MaxAmplitude - _channel.ChannlInfo.MinAmplitude);
            ValueUpDownPeakToPeak.Minimum = _channel.ChannlInfo.MinGain *
                                            (_channel.ChannlInfo.MaxAmplitude - _channel.ChannlInfo.MinAmplitude);
            ValueUpDownPeakToPeak.Value = _channel.Amplitude;
            if (_channel.ChannlInfo.IsAmplitudeSupport) ValueUpDownPeakToPeak.ValueChanged += ValueUpDownPeakToPeak_OnValueChanged;
        }

		private void UpdateMaxMin()
		{
		    ValueUpDownPeakToPeak.Maximum = _channel.ChannlInfo.MaxGain*
		                                    (_channel.ChannlInfo.MaxAmplitude - _channel.ChannlInfo.MinAmplitude);
            ValueUpDownPeakToPeak.Minimum = _channel.ChannlInfo.MinGain*
                                            (_channel.ChannlInfo.MaxAmplitude - _channel.ChannlInfo.MinAmplitude);
		}

        private void UpdateSignal()
		{
			// Called on a shape change and whenever any subscribed panel reports a change, and it
			// always uses the currently selected panel's provider.
			_channel.SetSignalProvider(SelectedPanel.GetSignalProvider());
		}

		private void ComboBoxSignalType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var panelNew = (ISignalProviderControl) ComboBoxSignalType.SelectedValue;
			// Only the selected panel's control stays in the stack panel; every other panel's
			// control is removed.
			foreach (var panel in _panels)
			{
				var isNew = panel.Value == panelNew;
				if (isNew)
					StackPanel.Children.Add(panel.Value.GetControl());
				else
					StackPanel.Children.Remove(panel.Value.GetControl());
			}

			UpdateSignal();
		}

	    #endregion
	}
}
