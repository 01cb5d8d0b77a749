/*
 * Turns a double into display text and parses such text back into a double.
 */
namespace Generators.Controls.Value
{
    public interface IValueFormatProvider
    {
        string ValueToString(double value);
        double ValueFromString(string text);
    }
}
