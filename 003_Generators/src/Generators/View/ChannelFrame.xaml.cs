/*
 * Builds one channel's frame, which hosts the signal and channel setting panels, start/stop/pause
 * buttons with a status display, and a graph of the channel's result signal. Two memory-based
 * signals feed a main plotter and a translucent dashed sub-plotter. UpdateSignal refills both from
 * Channel.GetResultSignal(true) and GetResultSignal(false) whenever the signal or calibration
 * changes. Status events re-enable only the buttons allowed in the new status. When the channel
 * becomes disabled, the frame detaches its handlers and disposes both signals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows;
using GeneratorsLib;
using GraphComponent;
using Generators.Configuration;
using Generators.Device;
using System.Runtime.CompilerServices;

namespace Generators.View
{
    public partial class ChannelFrame : IConfigurable
    {
        /// <summary>
        /// Alpha for the sub-plotter colour: 127 of 255, applied on top of the main plotter's
        /// colour so both lines share one hue.
        /// </summary>
        private const int SignalOpacity = 127;
        private List<Libraries.Signals.DataSampleFix> _dataSamples;
        private Libraries.Signals.SignalFixedFreq _fixedSignal1;
        private Libraries.Signals.SignalFixedFreq _fixedSignal2;
        private GraphControl _graph;
        private PlotterY_t _plotter;

        public ChannelFrame(Channel channel)
        {
            // InitGraph must run before the UpdateSignal call at the end, because it creates the
            // signals and graph that UpdateSignal fills.
            Channel = channel;
            InitializeComponent();
            InitGraph();
            SignalConfigBox.Content = new SignalConfigPanel(channel);
            ChannelConfigBox.Content = new ChannelConfigPanel(channel);
            if (!channel.ChannlInfo.IsCallibrateSupport)
                Callibrate.IsEnabled = false;
            else
                Callibrate.Click += Calibrate_Click;
            if (!channel.ChannlInfo.IsClockOutSupport)
                ChannelClockOut.Visibility = Visibility.Collapsed;
            else
            {
                // When clock output is supported, the frame shows the channel's clock output
                // control and asks the generator to update it so it reflects the current state.
                ChannelClockOut.Content = channel.GetClockOutput();
                channel.Generator.UpdateClockOutputControl();
            }
            SubscribeToEvents();
            UpdateStatus();
            UpdateSignal();
        }

        public Channel Channel { get; private set; }

        public string Title
        {
            get { return Channel.FullName; }
        }

        public void LoadSettings(Bundle bundle)
        {
            // Reads "GraphColor" with the current colour as its default, then derives the
            // sub-plotter colour again so it keeps following the main one. The signal panel uses
            // its own nested "SignalConfigPanel" bundle.
            _plotter.Color = Color.FromArgb(bundle.GetValue("GraphColor", _plotter.Color.ToArgb()));
            _plotter.SubPlotterAdaptor.Plotter.Color = Color.FromArgb(SignalOpacity, _plotter.Color);
            ((SignalConfigPanel) SignalConfigBox.Content).LoadSettings(bundle.GetBundle("SignalConfigPanel"));
        }

        public void SaveSettings(Bundle bundle)
        {
            // Only the main colour is stored, as an ARGB int; LoadSettings derives the sub-plotter
            // colour from it.
            bundle.SetValue("GraphColor", _plotter.Color.ToArgb());
            ((SignalConfigPanel) SignalConfigBox.Content).SaveSettings(bundle.GetBundle("SignalConfigPanel"));
        }

        private void SubscribeToEvents()
        {
            Channel.EnabledChanged += ChannelOnEnabledChanged;
            Channel.StatusChanged += ChannelOnStatusChanged;
            Channel.SignalChanged += ChannelOnSignalChanged;
            // Calibration changes trigger the same redraw as signal changes.
            Channel.Calibration.CalibrationChanged += ChannelOnSignalChanged;
            Channel.VoltageChange += ChannelVoltageChange;
        }

        private void ChannelVoltageChange(object sender, System.EventArgs eventArgs)
        {
            
        }

        private void ChannelOnSignalChanged(object sender, System.EventArgs eventArgs)
        {
            UpdateSignal();
        }

        private void ChannelOnStatusChanged(object sender, EventArgs eventArgs)
        {
            UpdateStatus();
        }

        private void ChannelOnEnabledChanged(object sender, EventArgs eventArgs)
        {
            // Only a change to disabled has an effect: handlers are detached and both graph
            // signals disposed. After that the frame no longer reacts to this channel's events.
            if (!Channel.Enabled) {
                UnsubscribeFromEvents();
                _fixedSignal1.Dispose();
                _fixedSignal2.Dispose();
            }
        }

        private void UnsubscribeFromEvents()
        {
            Channel.EnabledChanged -= ChannelOnEnabledChanged;
            Channel.StatusChanged -= ChannelOnStatusChanged;
            Channel.SignalChanged -= ChannelOnSignalChanged;
            Channel.Calibration.CalibrationChanged -= ChannelOnSignalChanged;
        }

        private void InitGraph()
        {
            _graph = new GraphControl();
            Host.Child = _graph;
            _graph.ShowToolStrip = false;
            _graph.GraphColorChanged += Graph_OnGraphColorChanged;
            // The X zoom limits span 1e-5 to 1e11.
            _graph.XAxis.MinZoom = 0.00001;
            _graph.XAxis.MaxZoom = 1e+11;

            _fixedSignal1 = Libraries.Signals.SignalFixedFreq.CreateNewSignalMemoryBased("name1", "group");
            _fixedSignal2 = Libraries.Signals.SignalFixedFreq.CreateNewSignalMemoryBased("name2", "group");

            _plotter =
                new PlotterY_t(_fixedSignal1, new Libraries.Themes.ThemePen(Color.DarkRed), LineStyle.Solid)
                {
                    SubPlotterAdaptor =
                        new SubPlotterMarkersAsParent(
                            new PlotterY_t(_fixedSignal2, new Libraries.Themes.ThemePen(Color.Beige), LineStyle.Dash),
                            true, null),
                    Color = Color.FromArgb(255, 196, 79, 35)
                };
            // The dashed sub-plotter is drawn in the main colour at SignalOpacity alpha.
            _plotter.SubPlotterAdaptor.Plotter.Color = Color.FromArgb(SignalOpacity, _plotter.Color);

            SimpleGraph graph = new SimpleGraph(_plotter, "Cигнал", "В") {Visible = true};
            _graph.AddGraph(graph, null);
        }

        /// <summary>
        /// Synchronized locks on this instance, so fills run one at a time; both signals share the
        /// _dataSamples buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void FillSignal(Libraries.Signals.SignalFixedFreq signal, IList<double> data)
        {
            // Null or empty data returns early and leaves the signal's previous samples in place.
            if ((data == null) || (data.Count == 0))
                return;
            // The data is spread over one period: the step is 1/(frq*count), so 1000 Hz with 500
            // points gives a step of 2 µs. A zero frequency is replaced by 1 Hz to keep the step
            // finite.
            double frq = Math.Abs(Channel.Frequency) < double.Epsilon ? 1 : Channel.Frequency;
            // The buffer is reused across calls and allocated on first use, with the first data's
            // count as its capacity.
            if (_dataSamples == null)
                _dataSamples = new List<Libraries.Signals.DataSampleFix>(data.Count);
            _dataSamples.Clear();
            foreach (double num in data)
            {
                Libraries.Signals.DataSampleFix dataSampleFix = new Libraries.Signals.DataSampleFix((float) num);
                _dataSamples.Add(dataSampleFix);
            }
            signal.Clear();
            signal.AddSamples(0, 1 / (frq * data.Count), _dataSamples);
        }

        private void Work(object state)
        {
            FillSignal(_fixedSignal1, Channel.GetResultSignal(true));
            FillSignal(_fixedSignal2, Channel.GetResultSignal(false));
            _graph.DataChanged();
        }

        private void UpdateSignal()
        {
            // Both arrays are fetched before either signal is filled. DataChanged then tells the
            // graph to redraw.
            double[] ch1 = Channel.GetResultSignal(true);
            double[] ch2 = Channel.GetResultSignal(false);
            FillSignal(_fixedSignal1, ch1);
            FillSignal(_fixedSignal2, ch2);
            _graph.DataChanged();
        }

        private void UpdateStatus()
        {
            // Status is read once, so all three buttons and the status display reflect the same
            // value.
            ChannelStatus status = Channel.Status;
            Start.IsEnabled = Channel.CanStart(status);
            Stop.IsEnabled = Channel.CanStop(status);
            Pause.IsEnabled = Channel.CanPause(status);
            StatusControl.Status = status;
        }

        private void Calibrate_Click(object sender, EventArgs e)
        {
            CalibrationDialog dialog = new CalibrationDialog(Channel);
            dialog.ShowDialog();
        }

        private void Stop_Click(object sender, EventArgs e)
        {
            Channel.Stop();
        }

        private void Start_Click(object sender, EventArgs e)
        {
            Channel.Start(true);
        }

        private void Pause_Click(object sender, EventArgs e)
        {
            Channel.Pause();
        }

        private void Graph_OnGraphColorChanged(object sender, GraphControl.GraphChangedEventArgs e)
        {
            // Keeps the sub-plotter tied to the main colour after the graph changes its colour.
            _plotter.SubPlotterAdaptor.Plotter.Color = Color.FromArgb(SignalOpacity, _plotter.Color);
        }

        private void GetAdcValue_OnClick(object sender, RoutedEventArgs e)
        {
        }


        private void StartCalibrateMany_OnClick(object sender, RoutedEventArgs e)
        {
            // Any existing calibration is reset before a new calibration run starts.
            Channel.Calibration.ResetCalibration();
            Channel.Calibration.Calibrate();
        }

        private void DigitalFilter_OnClick(object sender, RoutedEventArgs e)
        {
            DigitalFilters dialog = new DigitalFilters(Channel);
            dialog.ShowDialog();
        }
    }
}
