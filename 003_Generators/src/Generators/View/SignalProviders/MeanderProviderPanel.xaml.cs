/*
 * Edits a meander waveform from the COM factory through a phase box and a duty-cycle box, both
 * first set from the waveform. The duty box shows percent while the waveform takes a fraction. The
 * handlers push each edit into the waveform and raise ValueChanged, and settings store the box
 * values under DutyCycle and Phase.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
	public partial class MeanderProviderPanel : ISignalProviderControl
	{
		private readonly IMeandrForm waveform;

		public MeanderProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			waveform = (IMeandrForm) factory.Create(WaveformType.Meander);

			PhaseBox.Value = waveform.GetPhase();
			// A waveform duty of 0.25 shows as 25.
			DutyCycleBox.Value = waveform.GetDuty()*100;
		}

		public event EventHandler ValueChanged;

		public IWaveform GetSignalProvider()
		{
			return waveform.Copy();
		}

		public UIElement GetControl()
		{
			return this;
		}

		public void LoadSettings(Bundle bundle)
		{
			DutyCycleBox.Value = bundle.GetValue("DutyCycle", DutyCycleBox.Value);
			PhaseBox.Value = bundle.GetValue("Phase", PhaseBox.Value);
		}

		public void SaveSettings(Bundle bundle)
		{
			bundle.SetValue("DutyCycle", DutyCycleBox.Value);
			bundle.SetValue("Phase", PhaseBox.Value);
		}

		/// <summary>
		/// Folds the phase into [0, 360): 400 gives 40, and -400 gives -40 after truncation, then
		/// 320.
		/// </summary>
		private void PhaseBox_OnValueChanged(object sender, EventArgs e)
		{
			double v = PhaseBox.Value;
			v -= (int) (v/360)*360;
			if (v < 0)
				v += 360;
			waveform.SetPhase(v);
			if(ValueChanged != null)
				ValueChanged(this,new EventArgs());
		}

		private void DutyCycleBox_OnValueChanged(object sender, EventArgs e)
		{
			// Percent back to fraction: 50 becomes 0.5.
			waveform.SetDuty(DutyCycleBox.Value/100);
			OnValueChanged(new EventArgs());
		}

		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}
	}
}
