/*
 * Converts doubles to and from display strings and clones itself; table cells use it.
 */
namespace GraphComponent
{
	public interface ValueFormater
	{
		string ValueToString(double value);

		ValueFormater Clone();

		bool StringToValue(string str, out double dRes);
	}
}
