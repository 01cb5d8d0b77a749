/*
 * Shows a channel status as a coloured icon with a localized caption. A static table, built once
 * for all instances, maps each status to its image. Setting Status looks up both the icon and the
 * caption. The property is write-only, so the control keeps no status of its own to read back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GeneratorsLib;
using Generators.Properties;

namespace Generators.Controls
{
    public partial class ChannelStatusControl : UserControl
    {
        /// <summary>
        /// Shared by every instance; only the five statuses added in the static constructor have an
        /// icon.
        /// </summary>
        public static readonly Dictionary<ChannelStatus, ImageSource> StatusIcons;

        static ChannelStatusControl()
        {
            StatusIcons = new Dictionary<ChannelStatus, ImageSource>();
            StatusIcons.Add(ChannelStatus.DelayedStatus, new BitmapImage(new Uri("pack://application:,,,/Resources/Yellow.png")));
            StatusIcons.Add(ChannelStatus.PausedStatus, new BitmapImage(new Uri("pack://application:,,,/Resources/Orange.png")));
            StatusIcons.Add(ChannelStatus.StartedStatus, new BitmapImage(new Uri("pack://application:,,,/Resources/Green.png")));
            StatusIcons.Add(ChannelStatus.StoppedStatus, new BitmapImage(new Uri("pack://application:,,,/Resources/Red.png")));
            // Wait uses the same yellow image as Delayed, so the two differ only by caption.
            StatusIcons.Add(ChannelStatus.WaitStatus, new BitmapImage(new Uri("pack://application:,,,/Resources/Yellow.png")));
        }

        public ChannelStatusControl()
        {
            InitializeComponent();
        }

        public ChannelStatus Status
        {
            set
            {
                // A status missing from the table makes the Dictionary indexer throw
                // KeyNotFoundException.
                StatusImage.Source = StatusIcons[value];
                // The resource key is the enum name with a prefix, e.g. StartedStatus gives
                // "ChannelStatus_StartedStatus"; a missing key yields null text.
                StatusBlock.Text = Properties.Resources.ResourceManager.GetString("ChannelStatus_" + value);
            }
        }
    }
}
