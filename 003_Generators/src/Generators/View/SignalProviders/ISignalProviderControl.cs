/*
 * A settings control for one waveform: it supplies the IWaveform it configures, its UI element and
 * a change event, and saves and loads through a Bundle.
 */
using System;
using System.Windows;
using GeneratorsLib;
using Generators.Configuration;
using Generators.Controls.Value;


namespace Generators.View.SignalProviders
{
    public interface ISignalProviderControl : IConfigurable
    {
        IWaveform GetSignalProvider();

        event EventHandler ValueChanged;

        UIElement GetControl();
    }
}
