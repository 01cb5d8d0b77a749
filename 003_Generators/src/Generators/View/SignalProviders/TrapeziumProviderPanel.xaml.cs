/*
 * A WPF panel that edits a trapezium waveform made by WaveFormFactory and reports each edit
 * through ValueChanged. Three boxes hold the raise, length and fall as percents of the period.
 * When an edit pushes their sum over 100, the other two boxes are shrunk in proportion, and the
 * shares reach the waveform as fractions. The invert and phase boxes write straight to the
 * waveform. Settings move through a serializable ProviderSettings struct stored under one Bundle
 * key.
 */
using System;
using System.Windows;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
    /// <summary>
    /// Interaction logic for TrapeziumProviderPanel.xaml
    /// </summary>
    public partial class TrapeziumProviderPanel : ISignalProviderControl, IConfigurable
    {
        /// <summary>
        /// Created once and edited in place by every handler; GetSignalProvider hands out the
        /// result of its Copy, not this object.
        /// </summary>
        private readonly ITrapezForm _waveform;
        public event EventHandler ValueChanged;
        /// <summary>
        /// While set, the three share handlers return at once, so the rebalancing writes they make
        /// do not start another rebalance.
        /// </summary>
        private bool _controlsLocked = false;

        public TrapeziumProviderPanel()
        {
            InitializeComponent();

            WaveFormFactory factory = new WaveFormFactory();
            _waveform = (ITrapezForm)factory.Create(WaveformType.Trapezium);
            // Reads the factory's default inverted, phase and share values and applies them
            // through SetProviderSettings, so the boxes start in step with the waveform.
            ProviderSettings config = new ProviderSettings();
            
            config.Inverted = _waveform.GetInverted();
            config.Phase = _waveform.GetPhase();
            config.Trapezium = _waveform.GetTrapezParams();
            SetProviderSettings(config);
        }

        public IWaveform GetSignalProvider()
        {
            return _waveform.Copy();
        }

        public UIElement GetControl()
        {
            return this;
        }

        public void LoadSettings(Bundle bundle)
        {
            // The current settings are passed as the second argument of GetValue, under the same
            // key that SaveSettings writes.
            SetProviderSettings(bundle.GetValue("ProviderSettings", GetProviderSettings()));
        }

        public void SaveSettings(Bundle bundle)
        {
            bundle.SetValue("ProviderSettings", GetProviderSettings());
        }

        private void InvertCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            _waveform.SetInverted(true);
            OnValueChanged(EventArgs.Empty);
        }

        private void PhaseBox_OnValueChanged(object sender, EventArgs e)
        {
            var phase = PhaseBox.Value;
            // Folds the phase into 0 to under 360: 370 becomes 10, and -400 becomes -40 after the
            // subtraction and then 320.
            phase -= (int)(phase / 360) * 360;

            if (phase < 0)
            {
                phase += 360;
            }

            _waveform.SetPhase(phase);

            EventHandler handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void InvertCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _waveform.SetInverted(false);
            OnValueChanged(EventArgs.Empty);
        }

        protected void OnValueChanged(EventArgs args)
        {
            EventHandler handler = ValueChanged;
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// The changed box keeps its value, and the excess is taken from the other two in
        /// proportion to their sizes. With raise set to 50, length 40 and fall 30, others is -20
        /// and sum is 70. Length gains floor(-11.4) = -12 and drops to 28, and fall gains
        /// floor(-8.6) = -9 and drops to 21. The total is 99, since Math.Floor rounds the negative
        /// shares down.
        /// </summary>
        private void RaiseBox_OnValueChanged(object sender, EventArgs e)
        {
            if (!_controlsLocked)
            {
                var others = (100 - (RaiseBox.Value + LengthBox.Value + FallBox.Value));
                if (others < 0)
                {
                    var sum = LengthBox.Value + FallBox.Value;
                    _controlsLocked = true;
                    // When both other boxes are at zero there is nothing to scale, so they are set
                    // to 0 and the changed box keeps whatever it holds, even above 100.
                    if (sum <= 0)
                    {
                        LengthBox.Value = 0;
                        FallBox.Value = 0;
                    }
                    else
                    {
                        LengthBox.Value += Math.Floor(LengthBox.Value / sum * others);
                        FallBox.Value += Math.Floor(FallBox.Value / sum * others);
                    }
                    _controlsLocked = false;
                }

                _waveform.SetTrapezParams(GetTrapezium());
                OnValueChanged(EventArgs.Empty);
            }
        }

        private TrapezParams GetTrapezium()
        {
            // Turns the box percents into fractions, so 25 becomes 0.25; SetProviderSettings
            // multiplies by 100 to go back.
            return new TrapezParams
            {
                raise = RaiseBox.Value/100,
                length = LengthBox.Value/100,
                fall = FallBox.Value/100
            };
        }

        private ProviderSettings GetProviderSettings()
        {
            return new ProviderSettings
                {
                   Trapezium = GetTrapezium(),
                   Inverted = InvertCheckBox.IsChecked.GetValueOrDefault(false),
                   Phase = PhaseBox.Value
                };
        }

        private void SetProviderSettings(ProviderSettings trapezium)
        {
            // The lock makes the three assignments write the values as given, without the 100
            // percent rebalance between them. No share handler pushes them to the waveform, so
            // they are given to it together afterwards.
            _controlsLocked = true;
            RaiseBox.Value = trapezium.Trapezium.raise *100;
            LengthBox.Value = trapezium.Trapezium.length * 100;
            FallBox.Value = trapezium.Trapezium.fall * 100;
            _controlsLocked = false;
            _waveform.SetTrapezParams(GetTrapezium());
            InvertCheckBox.IsChecked = trapezium.Inverted;
            PhaseBox.Value = trapezium.Phase;
        }

        /// <summary>
        /// Serializable so it can be stored in a Bundle; the three shares are fractions of the
        /// period, not percents.
        /// </summary>
        [Serializable]
        public struct ProviderSettings
        {
            public bool Inverted;
            public double Phase;
            public TrapezParams Trapezium;
        }

        /// <summary>
        /// Same rebalance as the raise handler, with raise and fall as the boxes that absorb the
        /// excess.
        /// </summary>
        private void LengthBox_OnValueChanged(object sender, EventArgs e)
        {
            if (!_controlsLocked)
            {
                var others = (100 - (RaiseBox.Value + LengthBox.Value + FallBox.Value));
                if (others < 0)
                {
                    var sum = RaiseBox.Value +  FallBox.Value;
                    _controlsLocked = true;
                    if (sum <= 0)
                    {
                        RaiseBox.Value = 0;
                        FallBox.Value = 0;
                    }
                    else
                    {
                        RaiseBox.Value += Math.Floor(RaiseBox.Value / sum * others);
                        FallBox.Value += Math.Floor(FallBox.Value / sum * others);
                    }
                    _controlsLocked = false;
                }

                _waveform.SetTrapezParams(GetTrapezium());
                OnValueChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same rebalance again, with raise and length absorbing the excess.
        /// </summary>
        private void FallBox_OnValueChanged(object sender, EventArgs e)
        {
            if (!_controlsLocked)
            {
                var others = (100 - (RaiseBox.Value + LengthBox.Value + FallBox.Value));
                if (others < 0)
                {
                    var sum = RaiseBox.Value + LengthBox.Value;
                    _controlsLocked = true;
                    if (sum <= 0)
                    {
                        RaiseBox.Value = 0;
                        LengthBox.Value = 0;
                    }
                    else
                    {
                        RaiseBox.Value += Math.Floor(RaiseBox.Value / sum * others);
                        LengthBox.Value += Math.Floor(LengthBox.Value / sum * others);
                    }
                    _controlsLocked = false;
                }

                _waveform.SetTrapezParams(GetTrapezium());
                OnValueChanged(EventArgs.Empty);
            }
        }
    }
}
