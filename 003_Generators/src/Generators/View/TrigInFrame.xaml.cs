/*
 * Shows and edits the sync mode and sync level of a generator's trigger input. The combo box lists
 * every SyncMode with a localized name. The Device setter switches the bound trigger input, moves
 * the ConfigChanged subscription, and hides the panel when there is no trigger input. Update
 * copies the device's mode, level and level range into the controls, and the control handlers
 * write changes back only while a device is bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Generators.Device;
using GeneratorsLib;

namespace Generators.View
{
    /// <summary>
    /// Interaction logic for TrigInFrame.xaml
    /// </summary>
    public partial class TrigInFrame
    {
        /// <summary>
        /// Null when no generator is set or the generator has no trigger input; the handlers return
        /// early in that case.
        /// </summary>
        private TriggerIn _device;
        private SyncInfo _info;

        public TrigInFrame()
        {
            InitializeComponent();

            // Each label comes from the resource "SyncMode_" plus the enum name.
            var items = Enum.GetValues(typeof (SyncMode))
                                     .Cast<SyncMode>()
                                     .Select(item => new KeyValuePair<string, SyncMode>(
                                         Properties.Resources.ResourceManager.GetString("SyncMode_" + item.ToString()), item))
                                     .ToList();

            ComboBox.DataContext = this;
            ComboBox.ItemsSource = items;
            ComboBox.SelectedValuePath = "Value";
            ComboBox.DisplayMemberPath = "Key";
            ComboBox.SelectedIndex = 0;

            // There is no device yet at this point, so Update returns at once.
            Update();
        }

        #region Properties

        public string Title { get { return Properties.Resources.TrigInFrame_Title; } }

        public Generator Device
        {
            set
            {
                if (_device != null)
                {
                    // Unsubscribes from the previous device first, so it no longer refreshes this
                    // frame.
                    _device.ConfigChanged -= DeviceOnConfigChanged;
                }

                if (value == null || value.TriggerIn == null)
                {
                    _device = null;
                    DeviceInfoControl.Text = null;
                    MainPanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    _device = value.TriggerIn;
                    // Saved so that Update can set the level range from this generator's sync
                    // limits.
                    _info = value.Info.SyncInfo;
                    DeviceInfoControl.Text = value.Name;
                    MainPanel.Visibility = Visibility.Visible;
                    _device.ConfigChanged += DeviceOnConfigChanged;
                    Update();
                }
            }
        }

        #endregion

        private void DeviceOnConfigChanged(object sender, EventArgs eventArgs)
        {
            if (_device == null)
                return;

            Update();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_device == null)
                return;
            // This also runs when Update changes SelectedValue, which sends the device's own mode
            // back to it.
            _device.SyncMode = (SyncMode)ComboBox.SelectedValue;
        }

        private void ValueBox_OnValueChanged(object sender, EventArgs e)
        {
            if (_device == null)
                return;
            _device.SyncLevel = ValueBox.Value;
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The found level goes into ValueBox, and ValueBox's change handler passes it on
                // to the device. A failure is logged and shown to the user instead.
                ValueBox.Value = _device.FindSyncLevel();
            }
            catch (Exception ex)
            {
                ApplicationLog.Error("Sync find level failed.", ex);
                MessageBox.Show(Properties.Resources.TrigInFrame_FindError);
            }
        }

        #region Other

        private void Update()
        {
            if (_device == null)
                return;
            ComboBox.SelectedValue = _device.SyncMode;
            // The range is set before the value, so the level is placed within this device's
            // limits and not the previous device's.
            ValueBox.Minimum = _info.minSyncLevel;
            ValueBox.Maximum = _info.maxSyncLevel;
            ValueBox.Value = _device.SyncLevel;
        }

        #endregion
    }
}
