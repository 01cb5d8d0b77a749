/*
 * Routes a generator's clock output to one of its channels, or to none, and sets the clock length.
 * The selector holds a leading off entry followed by the generator's channels. SetControlValue
 * reads the state back from the channels with the handlers detached, so the refresh is not taken
 * as user input. User changes go to the channel first, and then Generator.UpdateClockOutputControl
 * is called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using Generators.Controls;
using Generators.Device;

namespace Generators.View
{
	/// <summary>
	/// Interaction logic for ClockOutput.xaml
	/// </summary>
	public partial class ClockOutput : UserControl
	{
        private readonly string disenable = "Выкл";
        private Generator Generator;
        /// <summary>
        /// Set while the handler writes the channel's adjusted length back into the box, so any
        /// ValueChanged raised by that assignment returns at once instead of being sent again.
        /// </summary>
        bool isNotUpdate = false;

        public ClockOutput(Generator generator)
		{
			this.InitializeComponent();
            ChannelSelector.Items.Add(disenable);
            Generator = generator;
            if (generator != null)
            {
                foreach (Channel item in generator.Channels)
                {
                    ChannelSelector.Items.Add(item);
                }
            }
            LengthValue.ValueChanged += SimpleValueBox_OnValueChanged;
            ChannelSelector.SelectionChanged += Selector_OnSelectionChanged;
		}

        /// <summary>
        /// Scans all items. The off entry comes first, so it stays chosen unless a channel reports
        /// clock output enabled; if several do, the last one wins. With no enabled channel, the
        /// minimum, maximum and length are 0 and the length box is disabled.
        /// </summary>
        private void SetControlValue()
        {
            object activItem = null;
            double length = 0; 
            bool isLength = false;
            double min = 0;
            double max = 0;
            foreach (object item in ChannelSelector.Items) {
                var chan = item as Channel;
                if (chan != null)
                {
                    if (chan.GetClockOutEnable())
                    {
                        activItem = item;
                        length = chan.ClockLength;
                        isLength = (chan.ChannlInfo.IsLengthClockOutSupport);
                        min = chan.ChannlInfo.MinLengthClock;
                        max = chan.ChannlInfo.MaxLengthClock;
                    }                }
                else
                {
                    activItem = item;
                }
            }
            LengthValue.ValueChanged -= SimpleValueBox_OnValueChanged;
            ChannelSelector.SelectionChanged -= Selector_OnSelectionChanged;
            LengthValue.Minimum = min;
            LengthValue.Maximum = max;
            LengthValue.Value = length;
            LengthValue.IsEnabled = isLength;
            ChannelSelector.SelectedItem = activItem;
            // The length handler is hooked again only when the chosen channel supports clock
            // length; the selection handler is always hooked again.
            if (isLength) {
                LengthValue.ValueChanged += SimpleValueBox_OnValueChanged;
            }
            ChannelSelector.SelectionChanged += Selector_OnSelectionChanged;
        }

        public void UpdateControl()
        {
            SetControlValue();
        }
        
        private void UpdateControls()
        {
            Generator.UpdateClockOutputControl();
        }

        private void SimpleValueBox_OnValueChanged(object sender, EventArgs e)
        {
            if (isNotUpdate)
            {
                isNotUpdate = false;
                return;
            }
            // Sends the entered length, then reads back and shows the channel's value, which may
            // differ from the entered one.
            Channel chan = ChannelSelector.SelectedItem as Channel;            
            chan?.SetClockOutLength(LengthValue.Value);
            if (chan != null)
            {
                isNotUpdate = true;
                LengthValue.Value = chan.GetClockOutLength();
                isNotUpdate = false;
            }
            UpdateControls();
        }

        private void Selector_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) 
        {
            Channel chan = ChannelSelector.SelectedItem as Channel;
            // The generator's clock output is disabled first, then enabled on the selected
            // channel. Choosing the off entry leaves it disabled.
            Generator?.DisableClockOut();
            chan?.SetClockOutEnable(true);
            UpdateControls();            
        }
    }
}
