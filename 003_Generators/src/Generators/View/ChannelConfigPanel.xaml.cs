/*
 * Keeps a Channel's start, filter, period, delay and DAC-range settings in step with the controls
 * of a WPF panel, in both directions. The constructor first adapts the controls to what ChannlInfo
 * reports as supported and hooks their change handlers, then copies the channel's current values
 * into them. Each control handler writes one value back to the channel. The channel's
 * ConfigChanged and ChannelMaxMin events pull values back into the controls. The DAC range combo
 * unhooks its handler while it selects from the channel, so a refresh is not sent back as a user
 * change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Generators.Configuration;
using Generators.Device;

namespace Generators.View
{
    /// <summary>
    /// Interaction logic for ChannelConfigPanel.xaml
    /// </summary>
    public partial class ChannelConfigPanel : UserControl
    {
        /// <summary>
        /// The channel whose settings this panel shows and edits; it is set once in the constructor
        /// and shared by every handler.
        /// </summary>
        private readonly Channel _channel;

        public ChannelConfigPanel(Channel channel)
        {
            _channel = channel;
            InitializeComponent();

            // SettingsControl must run before UpdateValues, because it fills the start-source
            // combo and the StartSource setter can only select among items already added.
            SettingsControl();
            UpdateValues();
            // Any configuration change on the channel refreshes all controls from it; range
            // changes are handled separately by UpdateChannelRange.
            _channel.ConfigChanged += (sender, args) => UpdateValues();
            _channel.ChannelMaxMin += (sender, args) => UpdateChannelRange();
            // The range row is shown only when ChannlInfo reports DAC-range support. The combo
            // gets one item per RangeParams entry, and its handler is hooked only after the
            // initial selection, so selecting the current range does not write it back.
            if (channel.ChannlInfo.IsDacRangeSupport) {
                ChannelRange.Visibility = Visibility.Visible;
                foreach (GeneratorsLib.RangeParams str in channel.ChannlInfo.RangeParams)
                    ChannelRangeComboBox.Items.Add(new DacRangeIteam(str.Range));
                UpdateChannelRange();
                ChannelRangeComboBox.SelectionChanged += Selector_OnSelectionChanged;
            }
        }

        /// <summary>
        /// Selects the first combo item that matches the channel's current range according to
        /// DacRangeIteam.Equal; if none matches, the previous selection stays.
        /// </summary>
        private void UpdateChannelRange()
        {
            // The handler is detached while selecting, so the programmatic change does not reach
            // Selector_OnSelectionChanged and get written back to the channel.
            ChannelRangeComboBox.SelectionChanged -= Selector_OnSelectionChanged;
            foreach (object item in ChannelRangeComboBox.Items) {
                DacRangeIteam range = item as DacRangeIteam;
                if ((range != null) && range.Equal(_channel.ChannelRange)) {
                    ChannelRangeComboBox.SelectedItem = range;
                    break;
                }
            }
            ChannelRangeComboBox.SelectionChanged += Selector_OnSelectionChanged;
        }

        /// <summary>
        /// Shows, hides or disables each group according to the ChannlInfo flags. Change handlers
        /// are hooked only for controls of supported features, so an unsupported feature never
        /// writes to the channel.
        /// </summary>
        private void SettingsControl()
        {
            if (!_channel.ChannlInfo.IsFilterSupport)
                FilterGroupBox.Visibility = Visibility.Collapsed;
            else
                FilterComboBox.SelectionChanged += filterComboBox_SelectedIndexChanged;

            if (!_channel.ChannlInfo.IsNumberPeriodSupport)
                PeriodsUpDown.Visibility =
                    !_channel.ChannlInfo.IsNumberPeriodSupport ? Visibility.Collapsed : Visibility.Visible;

            if (!_channel.ChannlInfo.IsOnePeriodSupport)
                CountPeriodsGroupBox.Visibility =
                    !_channel.ChannlInfo.IsOnePeriodSupport ? Visibility.Collapsed : Visibility.Visible;

            // The period-count handler is hooked when either period flag is set, even if only one
            // of the two controls is visible.
            if (_channel.ChannlInfo.IsOnePeriodSupport || _channel.ChannlInfo.IsNumberPeriodSupport)
                PeriodsUpDown.ValueChanged += periodsUpDown_ValueChanged;

            if (!_channel.ChannlInfo.IsDelayChanEnable)
                StartDelayBox.IsEnabled = false;
            else
                StartDelayBox.ValueChanged += startDelayBox_ValueChanged;

            // Without start-source support the group is disabled and the method returns here, so
            // the combo stays empty and neither the start-source nor the slope handler is hooked.
            if (!_channel.ChannlInfo.IsStartSourceSupport) {
                StartSourseGroupBox.IsEnabled = false;
                return;
            }

            foreach (GeneratorsLib.StartSource startSource in _channel.ChannlInfo.SupportStartSource)
                StartSourceComboBox.Items.Add(new Controls.Value.StartSourceValue(startSource));

            // Busy is preselected when the channel lists it; otherwise nothing is selected until
            // UpdateValues sets the channel's value.
            foreach (Controls.Value.StartSourceValue item in StartSourceComboBox.Items) {
                if (item.GetStartSource() == GeneratorsLib.StartSource.Busy) {
                    StartSourceComboBox.SelectedItem = item;
                    break;
                }
            }

            // This is hooked after the preselection, so choosing Busy here does not write to the
            // channel.
            StartSourceComboBox.SelectionChanged += startSourceComboBox_SelectedIndexChanged;
            SlopeSelect.SelectionChanged += SlopeSelectOnSelectionChanged;
        }

        /// <summary>
        /// Maps the combo selection to a StartSource. The getter casts SelectedItem, so it needs a
        /// selected item. The setter selects the matching item and leaves the selection unchanged
        /// if none matches.
        /// </summary>
        private GeneratorsLib.StartSource StartSource
        {
            get { return ((Controls.Value.StartSourceValue) StartSourceComboBox.SelectedItem).GetStartSource(); }
            set
            {
                foreach (Controls.Value.StartSourceValue source in StartSourceComboBox.Items) {
                    if (source.GetStartSource().Equals(value))
                        StartSourceComboBox.SelectedItem = source;
                }
            }
        }

        /// <summary>
        /// Maps the three filter items to LowPassFilter values in both directions; any other
        /// selection or value falls back to LPFilterAuto.
        /// </summary>
        private GeneratorsLib.LowPassFilter LpFilter
        {
            get
            {
                if (FilterComboBox.SelectedItem == LpFilterAutoItem)
                    return GeneratorsLib.LowPassFilter.LPFilterAuto;
                if (FilterComboBox.SelectedItem == LpFilterOnItem)
                    return GeneratorsLib.LowPassFilter.LPFilterOn;
                if (FilterComboBox.SelectedItem == LpFilterOffItem)
                    return GeneratorsLib.LowPassFilter.LPFilterOff;
                return GeneratorsLib.LowPassFilter.LPFilterAuto;
            }
            set
            {
                switch (value) {
                    case GeneratorsLib.LowPassFilter.LPFilterAuto:
                        FilterComboBox.SelectedItem = LpFilterAutoItem;
                        break;
                    case GeneratorsLib.LowPassFilter.LPFilterOn:
                        FilterComboBox.SelectedItem = LpFilterOnItem;
                        break;
                    case GeneratorsLib.LowPassFilter.LPFilterOff:
                        FilterComboBox.SelectedItem = LpFilterOffItem;
                        break;
                    default:
                        FilterComboBox.SelectedItem = LpFilterAutoItem;
                        break;
                }
            }
        }

        /// <summary>
        /// A value of 0 is encoded by the checked PeriodsCheckBox, not by the up-down. The getter
        /// returns 0 when the box is checked or IsChecked is unset; otherwise it returns the
        /// up-down value cast to uint. The setter handles 0 by checking the box and parking the
        /// up-down at 1; for 5 it unchecks the box and shows 5.
        /// </summary>
        private uint PeriodsNumber
        {
            get
            {
                bool b = PeriodsCheckBox.IsChecked.GetValueOrDefault(true);
                if (b)
                    return 0;
                return (uint) PeriodsUpDown.Value;
            }
            set
            {
                if (value == 0) {
                    PeriodsUpDown.Value = 1;
                    PeriodsCheckBox.IsChecked = true;
                }
                else {
                    PeriodsUpDown.Value = value;
                    PeriodsCheckBox.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Copies every channel value into the controls. Each Maximum is assigned before its Value,
        /// so the value is set against the channel's current limit.
        /// </summary>
        private void UpdateValues()
        {
            StartSource = _channel.StartSource;
            SlopeSelect.Slope = _channel.SignalSlope;
            LpFilter = _channel.LowPassFilter;
            PeriodsUpDown.Maximum = _channel.ChannlInfo.MaxPeriods;
            PeriodsNumber = _channel.PeriodsNumber;
            StartDelayBox.Maximum = _channel.ChannlInfo.MaxStartDelay;
            StartDelayBox.Value = _channel.StartDelay;
        }

        private void SlopeSelectOnSelectionChanged(object sender, System.EventArgs eventArgs)
        {
            _channel.SignalSlope = SlopeSelect.Slope;
        }

        private void startDelayBox_ValueChanged(object sender, System.EventArgs e)
        {
            _channel.StartDelay = StartDelayBox.Value;
        }

        /// <summary>
        /// Writes the new start source to the channel. The slope selector is hidden for Busy and
        /// AnotherChanStart and shown for every other source.
        /// </summary>
        private void startSourceComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            GeneratorsLib.StartSource startSource = StartSource;
            _channel.StartSource = startSource;

            if ((startSource == GeneratorsLib.StartSource.Busy)
                || (startSource == GeneratorsLib.StartSource.AnotherChanStart))
                SlopeSelect.Visibility = Visibility.Collapsed;
            else
                SlopeSelect.Visibility = Visibility.Visible;
        }

        private void periodsUpDown_ValueChanged(object sender, System.EventArgs e)
        {
            _channel.PeriodsNumber = PeriodsNumber;
        }

        private void filterComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            _channel.LowPassFilter = LpFilter;
        }

        /// <summary>
        /// Checking the box disables the up-down and, through PeriodsNumber, sends 0 to the
        /// channel.
        /// </summary>
        private void PeriodsCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            PeriodsUpDown.IsEnabled = false;
            _channel.PeriodsNumber = PeriodsNumber;
        }

        /// <summary>
        /// Unchecking re-enables the up-down and sends its current value to the channel.
        /// </summary>
        private void PeriodsCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            PeriodsUpDown.IsEnabled = true;
            _channel.PeriodsNumber = PeriodsNumber;
        }

        /// <summary>
        /// A selection that is not a DacRangeIteam, such as a cleared selection, is ignored.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DacRangeIteam range = ChannelRangeComboBox.SelectedItem as DacRangeIteam;
            if (range != null)
                _channel.ChannelRange = range.GetRange();
        }
    }
}
