/*
 * Contract for turning doubles into display text and back, and for copying formatters.
 */
namespace Libraries
{
	public interface ValueFormater
	{
		string ValueToString(double value);
		bool StringToValue(string str, out double dRes);
		ValueFormater Clone();
	}
}
