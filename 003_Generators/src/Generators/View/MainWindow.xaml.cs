/*
 * Hosts one docked document per enabled device channel, kept in _frames, which is bound as the
 * docking manager's document source. UpdateDocumentsList adds and removes channel frames after the
 * device list dialog. Frames are also removed when the device manager reports a generator closing
 * or when the user closes a document tab. After each change, UpdateActiveFrame points the title,
 * the generator menu and the trigger-in, trigger-out and frequency-counter panels at the active
 * channel's generator. The layout and per-channel settings are written to and read from a Bundle,
 * and the window bounds go to application settings when the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Generators.Configuration;
using Generators.Device;
using Generators.Properties;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using WindowState = System.Windows.WindowState;


namespace Generators.View
{
    public partial class MainWindow : Window, IConfigurable
    {
        /// <summary>
        /// Becomes true after the first device-list pass, so the global config is loaded only once
        /// however often the dialog is reopened.
        /// </summary>
        private bool _globalConfigLoaded;
        /// <summary>
        /// Adding or removing a frame here adds or removes its document tab. UpdateDocumentsList
        /// checks before adding, so each channel has at most one frame.
        /// </summary>
        private readonly ObservableCollection<ChannelFrame> _frames = new ObservableCollection<ChannelFrame>();

        /// <summary>
        /// Window bounds are restored before the document source is bound. The first device-list
        /// dialog is handed to App.BackgroundInvoke rather than shown directly in the constructor.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadDimensions();
            
            DockingManager.DocumentsSource = _frames;
            App.CurrentApp.DeviceManager.GeneratorClosing += DeviceManagerOnGeneratorClosing;
            App.BackgroundInvoke(ShowDeviceList);
        }

        /// <summary>
        /// When the active content is not a channel frame, such as a focused anchorable panel, this
        /// falls back to the last focused document and then to the first selected document. It
        /// returns null when no frame is found or the frame's generator is disposed, and callers
        /// treat null as having no generator.
        /// </summary>
        private ChannelFrame ActiveFrame
        {
            get
            {
                var frame = DockingManager.ActiveContent as ChannelFrame;
                if (frame == null)
                {
                    frame =
                        (DockingManager.Layout.LastFocusedDocument ??
                         DockingManager.Layout.Descendents()
                             .OfType<LayoutDocument>()
                             .FirstOrDefault(d => d.IsSelected) as LayoutContent)?.Content as ChannelFrame;
                }

                if (frame == null || frame.Channel.Generator.Disposed)
                    return null;
                
                return frame;
            }
        }

        /// <summary>
        /// The layout is restored first, and then only the frames currently open read their own
        /// sub-bundle. The key is the generator type, "_" and the channel number; a type printing
        /// as "A" with channel 2 gives "A_2".
        /// </summary>
        public void LoadSettings(Bundle bundle)
        {
            var layout = bundle.GetValue("Layout", "");
            LoadLayout(layout);

            foreach (var frame in _frames)
                frame.LoadSettings(bundle.GetBundle(frame.Channel.Generator.Type + "_" + frame.Channel.Number));
        }

        /// <summary>
        /// Uses the same keys as LoadSettings, so a saved bundle maps back onto the same channels.
        /// </summary>
        public void SaveSettings(Bundle bundle)
        {
            bundle.SetValue("Layout", SaveLayout());

            foreach (var frame in _frames)
                frame.SaveSettings(bundle.GetBundle(frame.Channel.Generator.Type + "_" + frame.Channel.Number));
        }

        void LoadDimensions()
        {
            Top = Settings.Default.MainWindow_Top;
            Left = Settings.Default.MainWindow_Left;
            Width = Settings.Default.MainWindow_Width;
            Height = Settings.Default.MainWindow_Height;
            WindowState = Settings.Default.MainWindow_Maximized ? WindowState.Maximized : WindowState.Normal;
        }

        /// <summary>
        /// The matching frames are copied to an array first, because CloseChannelFrame removes from
        /// _frames and enumerating the collection while it changes would throw.
        /// </summary>
        private void DeviceManagerOnGeneratorClosing(object sender, DeviceManager.GeneratorEventArgs args)
        {
            var frames = _frames.Where(frame => frame.Channel.Generator == args.Generator).ToArray();
            foreach(var frame in frames)
                CloseChannelFrame(frame);
        }

        private void ShowDeviceList()
        {
            // The steps run in order: refresh the device list, let the user choose in the dialog,
            // call CloseAllDisabled, then rebuild the document tabs. The global config is loaded
            // only after the tabs exist, and only on the first pass.
            App.BackgroundInvoke(() =>
            {
                App.CurrentApp.DeviceManager.UpdateDeviceList();
                new DeviceSelectDialog().ShowDialog();
                App.CurrentApp.DeviceManager.CloseAllDisabled();
                UpdateDocumentsList();
                if (!_globalConfigLoaded)
                {
                    App.CurrentApp.LoadConfig();
                    _globalConfigLoaded = true;
                }
            });
        }

        private void LoadLayout(string layout)
        {
            // An empty or missing saved layout leaves the current layout untouched.
            if (String.IsNullOrEmpty(layout))
                return;

            var serializer = new XmlLayoutSerializer(DockingManager);
            // Each serialized entry is matched to live content by title: first the three fixed
            // panels, then the channel frames.
            serializer.LayoutSerializationCallback += (sender, args) =>
            {
                if (args.Model.Title == TrigInFrame.Title)
                {
                    args.Content = TrigInFrame;
                    return;
                }
                
                if (args.Model.Title == TrigOutFrame.Title)
                {
                    args.Content = TrigOutFrame;
                    return;
                }
                
                if (args.Model.Title == FreqCounterFrame.Title)
                {
                    args.Content = FreqCounterFrame;
                    return;
                }

                var frame = _frames.FirstOrDefault(f => f.Title.Equals(args.Model.Title));
                if (frame != null)
                {
                    args.Content = frame;
                    return;
                }

                // An entry whose title matches nothing, such as a channel that is not enabled now,
                // is dropped from the restored layout.
                args.Cancel = true;
            };
            try
            {
                using (var sr = new StringReader(layout))
                    serializer.Deserialize(sr);
            }
            catch (Exception e)
            {
                // A corrupt layout is only logged, so startup continues with the default layout.
                ApplicationLog.Warning("LoadLayout failed", e);
            }
        }

        /// <summary>
        /// Produces the XML string that LoadLayout later reads back through the same serializer
        /// type.
        /// </summary>
        private string SaveLayout()
        {
            string layout;
            var serializer = new XmlLayoutSerializer(DockingManager);
            using (var sw = new StringWriter())
            {
                serializer.Serialize(sw); 
                layout = sw.ToString(); 
            }
            return layout;
        }

        /// <summary>
        /// Makes one pass over every channel. An enabled channel without a frame gets one, and a
        /// disabled channel loses its frame. Frames are matched to channels by reference.
        /// </summary>
        private void UpdateDocumentsList()
        {
            var channels = App.CurrentApp.DeviceManager.Channels;
            foreach (var channel in channels)
            {
                if (channel.Enabled)
                {
                    if (_frames.All(frame => frame.Channel != channel))
                    {
                        var frame = new ChannelFrame(channel);
                        _frames.Add(frame);
                    }
                }
                else
                {
                    var frame = _frames.FirstOrDefault(fr => fr.Channel == channel);
                    if (frame != null)
                        _frames.Remove(frame);
                }
            }

            UpdateActiveFrame();
        }

        private void CloseChannelFrame(ChannelFrame frame)
        {
            // The channel is disabled before the frame is removed, so a later UpdateDocumentsList
            // does not recreate the frame.
            frame.Channel.Enabled = false;
            _frames.Remove(frame);
            UpdateActiveFrame();
        }

        private void MenuItemDeviceList_OnClick(object sender, RoutedEventArgs e)
        {
            ShowDeviceList();
        }

        private void MenuItemExit_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItemTrigIn_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleAnchorable(TrigInFrame);
        }
        
        private void MenuItemTrigOut_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleAnchorable(TrigOutFrame);
        }

        private void MenuItemStartAll_OnClick(object sender, RoutedEventArgs e)
        {
            // The start, stop and disconnect commands all act on the active frame's generator and
            // do nothing when there is none.
            var frame = ActiveFrame;
            if (frame == null)
                return;
            frame.Channel.Generator.StartAll(true);
        }

        private void MenuItemStopAll_OnClick(object sender, RoutedEventArgs e)
        {
            var frame = ActiveFrame;
            if (frame == null)
                return;
            frame.Channel.Generator.StopAll();
        }

        private void MenuItemDisconnect_OnClick(object sender, RoutedEventArgs e)
        {
            var frame = ActiveFrame;
            if (frame == null)
                return;
            App.CurrentApp.DeviceManager.CloseGenerator(frame.Channel.Generator);
        }

        private void MenuItemAbout_OnClick(object sender, RoutedEventArgs e)
        {
            new AboutDialog().ShowDialog();
        }
        
        private void UpdateActiveFrame()
        {
            var frame = ActiveFrame;
            if (frame != null)
            {
                Title = $"{Properties.Resources.MainWindow_Title} {frame.Channel.Generator.Name} {frame.Channel.Name}";
                MenuItemGenerator.Header = $"{Properties.Resources.Menu_Generator} ({frame.Channel.Generator.Name})";
                MenuItemGenerator.Visibility = Visibility.Visible;
                
                // The sync menu is hidden only when the generator supports neither trigger
                // direction.
                if (!frame.Channel.Generator.TriggerInSupport && !frame.Channel.Generator.TriggerOutSupport)
                    SyncMenuItem.Visibility = Visibility.Collapsed;
                else
                {
                    SyncMenuItem.Visibility = Visibility.Visible;
                }

                // A trigger menu item is disabled when unsupported, and that panel is assigned the
                // generator only when supported.
                TrigInFrameMenu.IsEnabled = frame.Channel.Generator.TriggerInSupport;
                if (frame.Channel.Generator.TriggerInSupport)
                    TrigInFrame.Device = frame.Channel.Generator;
                
                TrigOutFrameMenu.IsEnabled = frame.Channel.Generator.TriggerOutSupport;
                if (frame.Channel.Generator.TriggerOutSupport)
                    TrigOutFrame.Device = frame.Channel.Generator;

                // The frequency counter follows the active generator without any capability check.
                FreqCounterFrame.Device = frame.Channel.Generator;
            }
            else
            {
                // With no active channel, the generator menu is hidden and all three panels are
                // detached.
                MenuItemGenerator.Visibility = Visibility.Collapsed;
                Title = Properties.Resources.MainWindow_Title;
                
                TrigInFrame.Device = null;
                TrigOutFrame.Device = null;
                FreqCounterFrame.Device = null;
            }
        }

        private void DockingManager_OnActiveContentChanged(object sender, EventArgs e)
        {
            UpdateActiveFrame();
        }

        private void DockingManager_OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // The docking manager's own close is cancelled. The frame is removed through
            // CloseChannelFrame instead, and removing it from _frames removes the tab. If this was
            // the generator's last enabled channel, the generator is closed too. For example,
            // closing the remaining tab of a two-channel generator whose other channel is disabled
            // closes that generator.
            var frame = (e.Document.Content as ChannelFrame);
            if (frame != null)
            {
                e.Cancel = true;
                CloseChannelFrame(frame);
                if (frame.Channel.Generator.Channels.All(ch => !ch.Enabled))
                    App.CurrentApp.DeviceManager.CloseGenerator(frame.Channel.Generator);
            }

            UpdateActiveFrame();
        }

        void SaveDimensions()
        {
            // Any state other than Normal, including Minimized, stores only the flag. This keeps
            // the last normal bounds for the next start.
            if (WindowState != WindowState.Normal)
            {
                Settings.Default.MainWindow_Maximized = true;
            }
            else
            {
                Settings.Default.MainWindow_Maximized = false;
                Settings.Default.MainWindow_Top = Top;
                Settings.Default.MainWindow_Left = Left;
                Settings.Default.MainWindow_Width = Width;
                Settings.Default.MainWindow_Height = Height;
            }

            Settings.Default.Save();
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // The window bounds and the application config are saved on every close.
            SaveDimensions();
            App.CurrentApp.SaveConfig();
        }

        /// <summary>
        /// Cycles a side panel through its states. A panel missing from the layout is created, a
        /// hidden one is shown, an auto-hidden one is pinned back, an inactive one is activated,
        /// and a visible one is hidden.
        /// </summary>
        private void ToggleAnchorable(FrameworkElement content)
        {
            var anchorable =
                DockingManager.Layout.Descendents().OfType<LayoutAnchorable>().FirstOrDefault(a => a.Content == content);
            if (anchorable == null)
            {
                // The new anchorable cannot be closed, so later clicks find it again in the layout
                // instead of creating a duplicate.
                anchorable = new LayoutAnchorable { CanClose = false, Content = content };
                DockingManager.Layout.RootPanel.Children.Add(new LayoutAnchorablePaneGroup(new LayoutAnchorablePane(anchorable)));
                DockingManager.UpdateLayout();
                return;
            }

            if (anchorable.IsHidden)
            {
                anchorable.Dock();
                anchorable.Show();
                // With no previous container to dock back into, the panel is floated. Its
                // remembered floating bounds are then copied onto the new floating pane.
                if (anchorable.PreviousContainerIndex < 0)
                {
                    anchorable.Float();
                    var floatAnchorablePane = anchorable.FindParent<LayoutAnchorablePane>();
                    if (floatAnchorablePane != null)
                    {
                        floatAnchorablePane.FloatingLeft = anchorable.FloatingLeft;
                        floatAnchorablePane.FloatingTop = anchorable.FloatingTop;
                        floatAnchorablePane.FloatingWidth = anchorable.FloatingWidth;
                        floatAnchorablePane.FloatingHeight = anchorable.FloatingHeight;
                    }
                }
            }
            else if (anchorable.IsAutoHidden)
            {
                anchorable.ToggleAutoHide();
            }
            else if (!anchorable.IsVisible && !anchorable.IsActive)
            {
                // The panel is present but neither visible nor active, so it is brought forward
                // instead of being hidden.
                anchorable.IsActive = true;
            }
            else
            {
                anchorable.Hide();
            }
        }

        private void MenuItemFreqCounter_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleAnchorable(FreqCounterFrame);
        }

        private void MenuItemImport_OnClick(object sender, RoutedEventArgs e)
        {
            // The file dialog is owned by this window, and the config loads only when the user
            // confirms. A cancelled or dismissed dialog returns false or null.
            App.BackgroundInvoke(() =>
            {
                var dlg = new OpenFileDialog {Filter = "Config file|*.json"};
                var result = dlg.ShowDialog(this);
                if (result.HasValue && result.Value)
                {
                    App.CurrentApp.LoadConfig(dlg.FileName);
                }
            });
        }

        private void MenuItemExport_OnClick(object sender, RoutedEventArgs e)
        {
            // The export mirrors the import: it uses the same *.json filter and saves only on
            // confirmation.
            App.BackgroundInvoke(() =>
            {
                var dlg = new SaveFileDialog {Filter = "Config file|*.json"};
                var result = dlg.ShowDialog(this);
                if (result.HasValue && result.Value)
                {
                    App.CurrentApp.SaveConfig(dlg.FileName);
                }
            });
        }
    }
}
