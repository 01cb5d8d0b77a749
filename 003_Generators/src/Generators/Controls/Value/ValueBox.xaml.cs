/*
 * Extends SimpleValueBox with a unit suffix in the text and a tooltip label. Its context menu
 * holds a second SimpleValueBox for editing this box's Increment. Both boxes share one format
 * provider, which is rebuilt whenever ValueUnits or HasPrefix changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Generators.Controls.Value
{
    public class ValueBox : SimpleValueBox
    {
        private readonly SimpleValueBox _incrementBox = new SimpleValueBox();
        private bool _hasPrefix;
        private string _suffix = string.Empty;
        private string _label = string.Empty;

        public ValueBox()
        {
            // The base constructor has already created TextBox, and _incrementBox exists from its
            // field initializer, so both can take the provider here.
            SetupFormatProvider();

            _incrementBox.Width = 120;
            _incrementBox.CheckMinimum = true;
            _incrementBox.CheckMaximum = true;
            // Limits an increment to 1e-6..1e7. Because both checks are on, setting Minimum pulls
            // the initial 0 up to 1e-6.
            _incrementBox.Minimum = 1e-6;
            _incrementBox.Maximum = 1e7;
            // The handler is attached only after setup, so the clamping above does not overwrite
            // this box's Increment.
            _incrementBox.ValueChanged += IncrementBoxOnValueChanged;

            TextBox.ContextMenu = new ContextMenu();
            TextBox.ContextMenu.Items.Add(new MenuItem { Header = new TextBlock { Text = Properties.Resources.ValueBox_Increment } });
            TextBox.ContextMenu.Items.Add(new MenuItem { Header = _incrementBox });
            TextBox.ContextMenuOpening += (sender, args) =>
                                          {
                                              // The step of the increment box is one decade below
                                              // the current increment. Increment 1 gives
                                              // floor(log10 1) - 1 = -1, so the step is 0.1.
                                              // Increment 250 gives floor(2.39) - 1 = 1, so the
                                              // step is 10.
                                              _incrementBox.Increment = Math.Pow(10, Math.Floor(Math.Log10(Increment)) - 1);
                                              // If this changes the increment box's value,
                                              // ValueChanged writes the clamped number back into
                                              // Increment.
                                              _incrementBox.Value = Increment;
                                          };
        }

        public bool HasPrefix
        {
            get { return _hasPrefix; }
            set
            {
                _hasPrefix = value;
                SetupFormatProvider();
            }
        }

        public string Text
        {
            get { return _label; }
            set
            {
                _label = value;
                // An empty label sets the tooltip to null, so no empty tooltip is shown.
                this.ToolTip = string.Empty.Equals(_label) ? (object)null : _label;
            }
        }

        public string ValueUnits
        {
            get { return _suffix; }
            set
            {
                _suffix = value;
                SetupFormatProvider();
            }
        }

        private void SetupFormatProvider()
        {
            // HasPrefix chooses ValueWithSiSuffixFormatProvider, otherwise
            // ValueWithSuffixFormatProvider, both built with the current units. Assigning
            // FormatProvider rewrites the text of each box.
            FormatProvider = _hasPrefix ? new ValueWithSiSuffixFormatProvider(_suffix) : new ValueWithSuffixFormatProvider(_suffix);
            _incrementBox.FormatProvider = FormatProvider;
        }

        private void IncrementBoxOnValueChanged(object sender, EventArgs eventArgs)
        {
            Increment = _incrementBox.Value;
        }
    }
}
