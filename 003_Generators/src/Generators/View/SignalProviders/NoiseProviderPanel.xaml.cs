/*
 * Wraps a noise waveform created by the COM factory; the panel has no parameters of its own, so
 * settings are neither read nor written and GetSignalProvider returns what Copy gives for the
 * waveform.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
	public partial class NoiseProviderPanel: ISignalProviderControl
	{
		/// <summary>
		/// Created once in the constructor and kept for the panel's life.
		/// </summary>
		INoiseForm waveform;
	
		public NoiseProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			waveform = (INoiseForm) factory.Create(WaveformType.Noise);
		}

		public void LoadSettings(Bundle bundle)
		{}

		public void SaveSettings(Bundle bundle)
		{}

		public IWaveform GetSignalProvider()
		{
			return waveform.Copy();
		}

		public event EventHandler ValueChanged;

		public UIElement GetControl()
		{
			return this;
		}


		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}
	}
}
