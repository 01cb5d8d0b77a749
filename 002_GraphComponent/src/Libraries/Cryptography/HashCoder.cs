using System.Collections;

namespace Libraries.Cryptography
{
	/// <summary>
	/// Combines the hash codes of several values into one; a sequence (other than a string)
	/// contributes the hash codes of its elements.
	/// </summary>
	public static class HashCoder
	{
		public static int GetHashCode(params object[] values)
		{
			unchecked
			{
				int hash = 17;
				foreach (object value in values)
					hash = hash * 31 + _GetHashCode(value);
				return hash;
			}
		}

		private static int _GetHashCode(object value)
		{
			if (value == null)
				return 0;
			IEnumerable sequence = value as IEnumerable;
			if (sequence == null || value is string)
				return value.GetHashCode();
			unchecked
			{
				int hash = 23;
				foreach (object item in sequence)
					hash = hash * 31 + _GetHashCode(item);
				return hash;
			}
		}
	}
}
