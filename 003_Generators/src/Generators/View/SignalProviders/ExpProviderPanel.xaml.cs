/*
 * Edits an exponent waveform from the COM factory through phase and time boxes and an invert check
 * box, and the constructor first sets these controls from the waveform's own values. Each control
 * handler writes its value into the waveform and raises ValueChanged. Settings go to and from the
 * bundle as control values under the keys Time, Phase and Inverted.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
	public partial class ExpProviderPanel :ISignalProviderControl 
	{
		private IExponentForm waveform;

		public ExpProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			waveform = (IExponentForm) factory.Create(WaveformType.Exponent);
			
			PhaseBox.Value = waveform.GetPhase();
			TimeBox.Value = waveform.GetTime();
			InvertCheckBox.IsChecked = waveform.GetInverted();
		}

		public event EventHandler ValueChanged;

		public IWaveform GetSignalProvider()
		{
			return waveform.Copy();
		}

		private void InvertCheckBox_OnChecked(object sender, RoutedEventArgs e)
		{
			waveform.SetInverted(true);
			OnValueChanged(new EventArgs());
		}

		/// <summary>
		/// Folds the phase into [0, 360): for 725, (int)(725/360) is 2, which leaves 5; for -30 the
		/// truncation gives 0, so -30 becomes 330.
		/// </summary>
		private void PhaseBox_OnValueChanged(object sender, EventArgs e)
		{
			double v = PhaseBox.Value;
			v -= (int) (v/360)*360;
			if (v < 0)
				v += 360;
			waveform.SetPhase(v);
			if (ValueChanged != null)
				ValueChanged(this, new EventArgs());
		}

		public UIElement GetControl()
		{
			return this;
		}

		private void TimeBox_OnValueChanged(object sender, EventArgs e)
		{
			waveform.SetTime(TimeBox.Value);
			OnValueChanged(new EventArgs());
		}

		private void InvertCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
		{
			waveform.SetInverted(false);
			OnValueChanged(new EventArgs());
		}

		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}

		/// <summary>
		/// Only the controls are set here, each with its current value as fallback; the waveform is
		/// changed in the change handlers, not in this method.
		/// </summary>
		public void LoadSettings(Bundle bundle)
		{
			TimeBox.Value = bundle.GetValue("Time", TimeBox.Value);
			PhaseBox.Value = bundle.GetValue("Phase", PhaseBox.Value);
			InvertCheckBox.IsChecked = bundle.GetValue("Inverted", InvertCheckBox.IsChecked);
		}

		public void SaveSettings(Bundle bundle)
		{
			bundle.SetValue("Time", TimeBox.Value);
			bundle.SetValue("Phase", PhaseBox.Value);
			bundle.SetValue("Inverted", InvertCheckBox.IsChecked);
		}
	}
}
