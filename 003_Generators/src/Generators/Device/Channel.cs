/*
 * Wraps one generator channel device in properties that clamp values to the limits in its
 * ChannelConfigInfo and calibration data, pass them to the device, and raise change events for the
 * UI. The config info is built first in construction, because the calibration object and the
 * setters' range checks read it. Enabling the channel switches the device on and starts a
 * half-second dispatcher timer that polls status. A COMException during polling is treated as a
 * lost connection: the owning generator is disposed and an error dialog is shown. Settings move to
 * and from a configuration bundle only while the channel is enabled.
 */
using System;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Generators.View;
using Xceed.Wpf.AvalonDock.Layout;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.Device
{
	public class Channel : Configuration.IConfigurable
	{
		#region Private members

		readonly ChannelCalibration _calibration;
		readonly IGeneratorChannel _device;
		readonly Generator _generator;
		readonly DispatcherTimer _statusTimer;

		#endregion

        #region Constructor

        public Channel(IGeneratorChannel device, Generator generator)
		{
			_device = device;
			_generator = generator;
            // ChannlInfo must exist before the calibration is constructed, since the calibration
            // receives it.
            ChannlInfo = new ChannelConfigInfo(_device);
            _calibration = new ChannelCalibration(device,ChannlInfo);
			// The timer is created stopped; only the Enabled setter starts it, so polling runs
			// only for enabled channels.
			_statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
			_statusTimer.Tick += StatusTimer_Tick;
            // The digital filter is read once here and never reassigned in this class.
            DigitalFilter = _device.GetDigitalFilter();
        }
        #endregion

        #region Innocvations

        // A ClockOutput; held as object so that the device layer loads without the WPF
        // assemblies, as under Mono, where its tests run.
        private object _clockOutputControl;

        public void UpdateClockOutputControl()
        {
            (_clockOutputControl as ClockOutput)?.UpdateControl();
        }

        /// <summary>
        /// Creates the clock output control lazily and only when the channel reports clock-out
        /// support, so unsupported channels get null. Later calls return the same instance.
        /// </summary>
        public ClockOutput GetClockOutput()
        {
            if (ChannlInfo.IsClockOutSupport&&_clockOutputControl==null)
            {
                _clockOutputControl=new ClockOutput(_generator);
            }
            return (ClockOutput)_clockOutputControl;
        }

        public WaveformType[] SupportedWaveforms => ChannlInfo.SupportWaveformTypes;

        public IDigitalFilter DigitalFilter { get; private set; }

		/// <summary>
		/// Linear search over the supported list; a null list means no waveform is allowed.
		/// </summary>
		public bool IsEnableSignal(WaveformType type)
		{
		    if (SupportedWaveforms == null) return false;
		    foreach (WaveformType tp in SupportedWaveforms)
		    {
		        if (tp == type) return true;
		    }
		    return false;
		}

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event EventHandler EnabledChanged = delegate { };
		public event EventHandler SignalChanged = delegate { };
		public event EventHandler ConfigChanged = delegate { };
		public event EventHandler StatusChanged = delegate { };
        public event EventHandler ChannelMaxMin = delegate { };
        public event EventHandler VoltageChange = delegate { };
        #endregion

        #region Enabled property

        public Generator Generator => _generator;

        public ChannelCalibration  Calibration => _calibration;

        public ChannelStatus Status { get; private set; }

		public string Name => GetChannelName(_device.GetChannelNumber());

        public string FullName => string.Format(Properties.Resources.Channel_FullName,Name,_generator.Name);

        /// <summary>
        /// The timer state stands for the enabled state; the device is not queried.
        /// </summary>
        public bool Enabled
		{
			get { return _statusTimer.IsEnabled; }
			set
			{
				// Once the generator is disposed, the device is left untouched and only polling
				// stops, but EnabledChanged is still raised below.
				if (_generator.Disposed)
				{
					_statusTimer.IsEnabled = false;
				}
				else
				{
					try
					{
						_device.SetEnabled(value);
						// Status is read on enable so it is current before the first timer tick.
						if (value)
							Status = _device.GetStatus();

						_statusTimer.IsEnabled = value;
					}
					catch (COMException ex)
					{
						ApplicationLog.Error("Connection lost (set_Enabled)", ex);
						// After a lost connection the channel reads back as disabled.
						_statusTimer.IsEnabled = false;
					}
				}

				EnabledChanged(this, EventArgs.Empty);
			}
		}

        #endregion

        #region Channel Info

        public uint Number => _device.GetChannelNumber();
        public ChannelConfigInfo ChannlInfo { get; }

        #endregion

        #region Frequency property

        public double Frequency
		{
			get { return _device.GetFrequency();  }
			set
			{
			    // Unsupported channels ignore the value and raise no event. Otherwise the value is
			    // clamped, e.g. with MinFreq 1 and MaxFreq 1000, a request of 5000 becomes 1000.
			    if (!ChannlInfo.IsFrequencySupport) return;
                var val = value;
                if (val < ChannlInfo.MinFreq)
                    val =  ChannlInfo.MinFreq;
                else if (val > ChannlInfo.MaxFreq)
                    val =  ChannlInfo.MaxFreq;
                _device.SetFrequency(val);
                SignalChanged(this, EventArgs.Empty);
            }
		}
        
        #endregion

        #region ChannelRange

        public DacRange ChannelRange
        {
            get { return _device.GetDacRange(); }
            set
            {
                // The current amplitude is saved before the DAC range changes and written back
                // after it, which runs it through the Amplitude setter's clamping and raises
                // SignalChanged.
                double amplituda = Amplitude; ;
                _device.SetDacRange(value);
                Amplitude = amplituda;
                App.BackgroundInvokeWaitResult(() => ChannelMaxMin(this, EventArgs.Empty));
            }
        }
        #endregion

        #region Amplitude property

        public double Offset
        {
            get
            {
                return _device.GetOffset();
            }
            set
            {
                // Offset is clamped to both the ChannlInfo amplitude limits and the calibration
                // minV/maxV. Upper bounds apply first and lower bounds last, so a lower bound wins
                // if the two overlap. Example: MaxAmplitude 10, maxV 8, value 9 gives 8.
                if (!ChannlInfo.IsOffsetSupport) return;
                var newCalibrationData = Calibration.CalibrationData;
                double val = value;
                if (val > ChannlInfo.MaxAmplitude)
                    val = ChannlInfo.MaxAmplitude;
                if (val > newCalibrationData.maxV)
                    val = newCalibrationData.maxV;
                if (val < ChannlInfo.MinAmplitude)
                    val = ChannlInfo.MinAmplitude;
                if (val < newCalibrationData.minV)
                    val = newCalibrationData.minV;
                _device.SetOffset(val);
                SignalChanged(this, EventArgs.Empty);
            }
        }

        public double Amplitude
		{
			get
			{
                // The device stores gain as a fraction of the amplitude span, e.g. MinAmplitude -5
                // and MaxAmplitude 5 give a span of 10, so gain 0.3 reads as 3.
                var range = ChannlInfo.MaxAmplitude - ChannlInfo.MinAmplitude;
			    return _device.GetGain() * range;
			}
			set
            {
                if (!ChannlInfo.IsAmplitudeSupport) return;
                double range = ChannlInfo.MaxAmplitude - ChannlInfo.MinAmplitude;
                // The requested amplitude is turned into a gain fraction and kept in 0..1, e.g. 12
                // over a span of 10 gives 1.2, which is stored as 1.0.
                var val = value / range;
                if (val > 1.0)
                    val = 1.0;
                else if (val < 0)
                    val = 0;
                _device.SetGain(val);
                SignalChanged(this, EventArgs.Empty);
			}
		}

        #endregion

        #region StartDelay property

        public double StartDelay
		{
			get { return _device.GetStartDelay(); }
			set
			{
				// Passed to the device with no support check or clamping; ConfigChanged is raised
				// rather than SignalChanged.
				_device.SetStartDelay(value);
                ConfigChanged(this, EventArgs.Empty);
            }
		}

		#endregion

		#region LowPassFilter property

		public LowPassFilter LowPassFilter
		{
			get { return _device.GetLowPassFilter(); }
			set
			{
				_device.SetLowPassFilter(value);
                ConfigChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region StartSource property

		public StartSource StartSource
		{
			get
			{
				// The device reports source and slope together; this getter discards the slope.
				_device.GetStartSource(out StartSource source, out SignalSlope _);
				return source;
			}
			set
            {
                if (!ChannlInfo.IsStartSourceSupport) return;
                // The current slope is read back so that only the source changes.
                _device.GetStartSource(out StartSource _, out SignalSlope slope);
				_device.SetStartSource(value, slope);
                ConfigChanged(this, EventArgs.Empty);
            }
		}

        public ChannelConfig ChannelConfig => _device.GetConfig();

        #endregion

        #region SignalSlope property

        public SignalSlope SignalSlope
		{
			get
			{
				_device.GetStartSource(out StartSource _, out SignalSlope slope);
				return slope;
			}
			set
            {
                if (!ChannlInfo.IsStartSourceSupport) return;
                // The current source is read back so that only the slope changes.
                _device.GetStartSource(out StartSource source, out SignalSlope _);
				_device.SetStartSource(source, value);
                ConfigChanged(this, EventArgs.Empty);
            }
		}

		#endregion

		#region PeriodsNumber property

		public uint PeriodsNumber
		{
			get { return _device.GetNumberOfPeriods(); }
			set
			{
				// Either support flag is enough to accept a period count.
				if (ChannlInfo.IsNumberPeriodSupport||ChannlInfo.IsOnePeriodSupport)
				{
				    _device.SetNumberOfPeriods(value);
				    ConfigChanged(this, EventArgs.Empty);
                }
			}
		}

		#endregion

		#region Save and load settings

		/// <summary>
		/// Each stored value falls back to the current one, and all go through the property
		/// setters, so clamping, support checks and change events apply as for user edits.
		/// </summary>
		public void LoadSettings(Configuration.Bundle bundle)
		{
			if (!Enabled) return;

			Offset = bundle.GetValue("Offset", Offset);
            Amplitude = bundle.GetValue("Amplitude", Amplitude);
            Frequency = bundle.GetValue("Frequency", Frequency);
			StartDelay = bundle.GetValue("StartDelay", StartDelay);
			SignalSlope = bundle.GetValue("SignalSlope", SignalSlope);
			StartSource = bundle.GetValue("StartSource", StartSource);
			PeriodsNumber = bundle.GetValue("PeriodsNumber", PeriodsNumber);
			LowPassFilter = bundle.GetValue("LowPassFilter", LowPassFilter);

			Calibration.LoadSettings(bundle.GetBundle("Calibration"));
		}

		/// <summary>
		/// Uses the same keys LoadSettings reads, with calibration in a nested "Calibration"
		/// bundle.
		/// </summary>
		public void SaveSettings(Configuration.Bundle bundle)
		{
			if (!Enabled) return;

            bundle.SetValue("Offset", Offset);
            bundle.SetValue("Amplitude", Amplitude);
            bundle.SetValue("Frequency", Frequency);
            bundle.SetValue("StartDelay", StartDelay);
            bundle.SetValue("SignalSlope", SignalSlope);
            bundle.SetValue("StartSource", StartSource);
            bundle.SetValue("PeriodsNumber", PeriodsNumber);
            bundle.SetValue("LowPassFilter", LowPassFilter);
            Calibration.SaveSettings(bundle.GetBundle("Calibration"));
		}
        #endregion

        #region Static methods

        /// <summary>
        /// The zero-based number becomes a letter: 0 gives 'A', 1 gives 'B'. That letter is
        /// inserted into the resource format.
        /// </summary>
        public static string GetChannelName(uint channelNumber)
		{
			return string.Format(Properties.Resources.Channel_Name, (char)('A' + channelNumber));
		}

        #endregion

        #region Implementation

        /// <summary>
        /// StatusChanged is raised only when the polled status differs from the last one.
        /// </summary>
        void StatusTimer_Tick(object sender, EventArgs e)
		{
			if (!Enabled) return;

			try
			{
				var status = _device.GetStatus();

				if (Status != status)
				{
					Status = status;
					StatusChanged(this, EventArgs.Empty);
				}
			}
			catch (COMException ex)
			{
				ApplicationLog.Error("Connection lost (Status tick)", ex);
				// Polling stops before the generator is disposed, so no further tick touches the
				// device. The manager is then asked to close the generator if one is set, and the
				// dialog is shown through App.BackgroundInvoke.
				_statusTimer.Stop();
				_generator.Dispose();
				_generator.Manager?.CloseGenerator(_generator);

				App.BackgroundInvoke(
					() =>
					new ErrorDialog { Text = ex.ToString() }.ShowDialog());
			}
		}

        /// <summary>
        /// Raises VoltageChange and writes any handler exception to the console rather than letting
        /// it escape.
        /// </summary>
        void AdcTimer(object sender, EventArgs e)
        {
            try
            {
                VoltageChange(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// The voltage comes from the generator's DirectControl for this channel's number.
        /// </summary>
        public double GetAdcVoltage()
	    {
	        return _generator.DirectControl.GetVoltage(Number);
	    }
        

        public void SetVoltage()
        {
            double range = _generator.DirectControl.GetVoltage(Number);
        }

        /// <summary>
        /// SignalChanged is raised through App.BackgroundInvoke. Failures are logged and not
        /// rethrown.
        /// </summary>
        public void SetSignalProvider(IWaveform provider)
        {
            try
            {
                _device.SetSignal(provider);
                App.BackgroundInvoke(() => SignalChanged(this, EventArgs.Empty));
            }
            catch (Exception ex)
            {
                ApplicationLog.Error("SetSignalFromProvider failed", ex);
            }
        }

        /// <summary>
        /// A provider that is not an IWaveform fails the cast inside the try, so its message is
        /// only printed.
        /// </summary>
        void SetSignal(object provider)
		{
			try
			{
				var signalProvider = (IWaveform)provider;
				_device.SetSignal(signalProvider);
				App.BackgroundInvoke(() => SignalChanged(this, EventArgs.Empty));
			}
			catch (Exception ex)
			{
                Console.WriteLine(ex.Message);
			}
		}

        #endregion

        #region Start/stop/pause

        /// <summary>
        /// When asked, the calibration prompt runs before the device starts.
        /// </summary>
        public void Start(bool calibrate)
		{
			if (calibrate)
			{
				_calibration.AskForCalibration();
			}
			_device.Start();
		}

		public void Stop()
		{
			_device.Stop();
		}

        public void Pause()
        {
            _device.Pause();
        }

        public double[] GetResultSignal(bool clip)
        {
            return (double[])_device.GetResultSignal(clip);
        }

		/// <summary>
		/// Starting is allowed only from the paused or stopped status.
		/// </summary>
		public bool CanStart(ChannelStatus status)
		{
            return status == ChannelStatus.PausedStatus || status == ChannelStatus.StoppedStatus;
        }

		/// <summary>
		/// Stopping is allowed from any status other than stopped.
		/// </summary>
		public bool CanStop(ChannelStatus status)
		{
			return status != ChannelStatus.StoppedStatus;
		}

        /// <summary>
        /// Pausing needs both pause support and the started status.
        /// </summary>
        public bool CanPause(ChannelStatus status)
        {
            return ChannlInfo.IsPauseSupport && status == ChannelStatus.StartedStatus;
        }

        #endregion

        #region ToString override

        public override string ToString()
		{
			return FullName;
		}

        #endregion

        public bool GetClockOutEnable()
        {
            return _device.GetClockOutEnable();
        }

        public void SetClockOutEnable(bool isEnable)
        {
            _device.SetClockOutEnable(isEnable);
        }

        public void SetClockOutLength(double length)
        {
            // Clamped to MaxLengthClock first and MinLengthClock second, e.g. limits 1..100 turn
            // 250 into 100.
            length = length > ChannlInfo.MaxLengthClock ? ChannlInfo.MaxLengthClock : length;
            length = length < ChannlInfo.MinLengthClock? ChannlInfo.MinLengthClock : length;
            _device.SetClokOutLength(length);
        }

        public double GetClockOutLength()
        {
            return _device.GetClockOutLength();
        }

        /// <summary>
        /// The setter forwards the value as is, and only when length clock-out is supported;
        /// otherwise it ignores it.
        /// </summary>
        public double ClockLength
        {
            get { return _device.GetClockOutLength(); }
            set
            {
                if (ChannlInfo.IsLengthClockOutSupport)
                {
                    _device.SetClokOutLength(value);
                }
            }
        }
	}
}
