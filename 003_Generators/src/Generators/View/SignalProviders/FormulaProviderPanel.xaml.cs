/*
 * Holds a formula waveform from the COM factory and edits it through FormulaEditDialog, which is
 * given the waveform object itself. Settings keep only the formula text under the key Formula.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GeneratorsLib;
using Generators.Configuration;

namespace Generators.View.SignalProviders
{
	public partial class FormulaProviderPanel : ISignalProviderControl
	{
		private readonly IFormulaForm waveform;

		public FormulaProviderPanel()
		{
			InitializeComponent();
			var factory = (WaveFormFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("CE4DE4EC-43FD-4975-9A4D-B6401C83C24C")));
			waveform = (IFormulaForm) factory.Create(WaveformType.Formula);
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

		private void ButtonEdit_OnClick(object sender, RoutedEventArgs e)
		{
			// ValueChanged is raised once the dialog closes, whatever the dialog's result.
			var dialog = new FormulaEditDialog(waveform) {Owner = Window.GetWindow(this)};
			dialog.ShowDialog();
			OnValueChanged(new EventArgs());
		}

		public void LoadSettings(Bundle bundle)
		{
			// Falls back to the current formula when the bundle has none, writes it straight into
			// the waveform and raises ValueChanged.
			waveform.SetFormula(bundle.GetValue("Formula", waveform.GetFormula()));
			OnValueChanged(EventArgs.Empty);
		}

		public void SaveSettings(Bundle bundle)
		{
			bundle.SetValue("Formula", waveform.GetFormula());
		}

		protected void OnValueChanged(EventArgs args)
		{
			if (ValueChanged != null)
				ValueChanged(this, args);
		}
	}
}
