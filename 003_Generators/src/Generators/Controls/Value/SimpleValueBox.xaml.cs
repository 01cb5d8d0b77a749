/*
 * A numeric spin box. It keeps a double in _value and shows it in TextBox through a swappable
 * IValueFormatProvider. Typed text is parsed back only when Value is read, Enter is pressed or
 * focus is lost. Buttons, arrow and page keys and the mouse wheel all change the number through
 * the Value setter. That setter clamps to the bounds when CheckMinimum or CheckMaximum is on and
 * otherwise colors out-of-range text red. It raises ValueChanged only when the stored number
 * changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Generators.Controls.Value
{
    public partial class SimpleValueBox
    {
        /// <summary>
        /// Text color for values that lie outside the bounds but were not clamped because the
        /// matching check is off.
        /// </summary>
        private readonly SolidColorBrush _markedBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));

        private bool _checkMaximum;
        private bool _checkMinimum;
        private IValueFormatProvider _formatProvider = new DecimalValueFormatProvider();
        private double _increment = 1;
        private double _maximum = 100;
        private double _minimum;
        private double _value;

        public SimpleValueBox()
        {
            InitializeComponent();
        }

        public IValueFormatProvider FormatProvider
        {
            get { return _formatProvider; }
            set
            {
                _formatProvider = value;
                UpdateText();
            }
        }

        public double Value
        {
            get
            {
                // Reading Value first parses the current text, so `Value += Increment` steps from
                // what the user typed. A change found here raises ValueChanged during the get.
                ValidateText();
                return _value;
            }
            set
            {
                var isMarked = false;
                var isClamped = false;
                // Example with Maximum 100 and value 150: with CheckMaximum on, 100 is stored and
                // the text is rewritten; with it off, 150 is stored and shown in red. The Minimum
                // and Maximum setters keep Minimum ≤ Maximum, so a value clamped to the maximum
                // cannot then fall below the minimum.
                if (value > Maximum)
                {
                    if (CheckMaximum)
                    {
                        value = _maximum;
                        isClamped = true;
                    }
                    else
                        isMarked = true;
                }
                if (value < Minimum)
                {
                    if (CheckMinimum)
                    {
                        value = _minimum;
                        isClamped = true;
                    }
                    else
                        isMarked = true;
                }

                // The color reflects only this assignment, so a later in-range value turns the
                // text back to the default color.
                TextBox.Foreground = isMarked ? _markedBrush : SystemColors.ControlTextBrush;
                // ValueChanged fires only when the stored value actually changes; setting the same
                // value again only recolors the text, and rewrites it when it was clamped.
                if (Math.Abs(_value - value) > double.Epsilon)
                {
                    _value = value;
                    UpdateText();
                    OnValueChanged(EventArgs.Empty);
                }
                else if (isClamped)
                {
                    UpdateText();
                }
            }
        }

        public bool CheckMinimum
        {
            get { return _checkMinimum; }
            set
            {
                _checkMinimum = value;
                // Reassigning the current value applies the new clamp right away. Turning the
                // check off leaves an out-of-range value as it is.
                if (_checkMinimum)
                    this.Value = this.Value;
            }
        }

        public bool CheckMaximum
        {
            get { return _checkMaximum; }
            set
            {
                _checkMaximum = value;
                if (_checkMaximum)
                    this.Value = this.Value;
            }
        }

        public double Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                // Keeps Minimum ≤ Maximum by raising the maximum. For example, Minimum 150 with
                // Maximum 100 moves Maximum to 150.
                if (_maximum < _minimum)
                    _maximum = _minimum;
                // Re-runs the setter so the current value is clamped or re-marked against the new
                // bounds.
                this.Value = this.Value;
            }
        }

        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                // Keeps the same invariant from the other side by lowering the minimum.
                if (_minimum > _maximum)
                    _minimum = _maximum;
                this.Value = this.Value;
            }
        }

        public double Increment
        {
            get { return _increment; }
            set { _increment = value; }
        }

        public event EventHandler ValueChanged;

        private void UpdateText()
        {
            this.TextBox.Text = _formatProvider.ValueToString(_value);
        }

        private void ValidateText()
        {
            try
            {
                // Unparsable or overflowing text is ignored. _value stays unchanged and the typed
                // text stays visible until the next UpdateText.
                this.Value = _formatProvider.ValueFromString(this.TextBox.Text);
            }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        private void OnValueChanged(EventArgs args)
        {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot cause a null dereference.
            var handler = ValueChanged;
            if (handler != null)
                handler(this, args);
        }

        private void ButtonUp_OnClick(object sender, RoutedEventArgs e)
        {
            this.Value += Increment;
        }

        private void ButtonDown_OnClick(object sender, RoutedEventArgs e)
        {
            this.Value -= Increment;
        }

        private void TextBox_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
                return;
            e.Handled = true;

            // Wheel delta comes in units of 120 per notch, and integer division truncates. A delta
            // of 240 gives 2 steps, -120 gives -1, and a delta smaller than 120 in size gives 0.
            var steps = e.Delta / 120;
            this.Value += Increment * steps;
        }

        private void TextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
                return;

            switch (e.Key)
            {
            case Key.Return:
                // Parses the text, then rewrites it even when the number did not change. With G5,
                // "3,14159" becomes 3.14159 and is shown as "3.1416". Unparsable text is replaced
                // by the last valid value.
                ValidateText();
                UpdateText();
                break;
            case Key.Up:
                this.Value += Increment;
                break;
            case Key.Down:
                this.Value -= Increment;
                break;
            case Key.PageUp:
                this.Value += Increment * 10;
                break;
            case Key.PageDown:
                this.Value -= Increment * 10;
                break;
            default:
                // Returns before marking the event handled, so ordinary typing still reaches the
                // text box.
                return;
            }

            e.Handled = true;
        }

        private void TextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            ValidateText();
        }
    }
}
