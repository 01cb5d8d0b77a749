/*
 * Edits a sine waveform from the COM factory through one phase box, first set from the waveform's
 * phase. Phase edits are folded into [0, 360) before they reach the waveform, and settings store
 * the box value under Phase.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
	public partial class SinProviderPanel : ISignalProviderControl
	{
		private readonly ISinusForm waveform;

		public SinProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			waveform = (ISinusForm) factory.Create(WaveformType.Sinus);

			PhaseBox.Value = waveform.GetPhase();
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

		/// <summary>
		/// Only the box is set, with its current value as fallback; the waveform is updated in
		/// PhaseBox_OnValueChanged, not here.
		/// </summary>
		public void LoadSettings(Bundle bundle)
		{
			PhaseBox.Value = bundle.GetValue("Phase", PhaseBox.Value);
		}

		public void SaveSettings(Bundle bundle)
		{
			bundle.SetValue("Phase", PhaseBox.Value);
		}

		/// <summary>
		/// For 370, (int)(370/360) is 1, which leaves 10; for -90 the truncation gives 0, so it
		/// becomes 270.
		/// </summary>
		private void PhaseBox_OnValueChanged(object sender, EventArgs e)
		{
			double v = PhaseBox.Value;
			v -= (int) (v/360)*360;
			if (v < 0)
				v += 360;
			waveform.SetPhase(v);
			OnValueChanged(new EventArgs());
		}

		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}
	}
}
