/*
 * Adds a label and an icon around an inner ValueBox. Value, range, range checks, units, increment,
 * prefix and change notifications are all passed straight to that box. Apart from the label text
 * and the image, this control stores nothing itself, so ValueBox rules such as clamping or limit
 * checks decide what is kept.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace Generators.Controls.Value
{
    public partial class ValueUpDownWithIcon : UserControl
    {
        public ValueUpDownWithIcon()
        {
            InitializeComponent();
        }

        public string Text
        {
            // The getter returns the label, which includes the colon, so the text does not
            // round-trip: setting "Freq" reads back as "Freq:".
            get { return TextBlock.Text; }
            set
            {
                // The same text goes to two places: the label gets it with a colon appended, and
                // ValueBox.Text gets it unchanged.
                TextBlock.Text = value + ":";
                ValueBox.Text = value;
            }
        }

        public bool HasPrefix
        {
            get { return ValueBox.HasPrefix; }
            set { ValueBox.HasPrefix = value; }
        }

        public ImageSource ImageSource
        {
            get { return Image.Source; }
            set { Image.Source = value; }
        }

        public double Value
        {
            get { return ValueBox.Value; }
            set { ValueBox.Value = value; }
        }

        public double Minimum
        {
            get { return ValueBox.Minimum; }
            set { ValueBox.Minimum = value; }
        }

        public double Maximum
        {
            get { return ValueBox.Maximum; }
            set { ValueBox.Maximum = value; }
        }

        public bool CheckMinimum
        {
            get { return ValueBox.CheckMinimum; }
            set { ValueBox.CheckMinimum = value; }
        }

        public bool CheckMaximum
        {
            get { return ValueBox.CheckMaximum; }
            set { ValueBox.CheckMaximum = value; }
        }

        public string ValueUnits
        {
            get { return ValueBox.ValueUnits; }
            set { ValueBox.ValueUnits = value; }
        }

        public double Increment
        {
            get { return ValueBox.Increment; }
            set { ValueBox.Increment = value; }
        }

        /// <summary>
        /// Subscriptions are stored on ValueBox, so handlers run whenever the inner box raises
        /// ValueChanged, and removing a handler here removes it from ValueBox.
        /// </summary>
        public event EventHandler ValueChanged
        {
            add { ValueBox.ValueChanged += value; }
            remove { ValueBox.ValueChanged -= value; }
        }
    }
}
