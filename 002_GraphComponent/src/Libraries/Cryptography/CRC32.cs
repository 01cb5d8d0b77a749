namespace Libraries.Cryptography
{
	/// <summary>
	/// CRC-32 (polynomial 0xEDB88320) of a byte block, as the serializer writes it after each record.
	/// </summary>
	public static class CRC32
	{
		private static readonly uint[] _table = _CreateTable();

		private static uint[] _CreateTable()
		{
			uint[] table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				table[i] = c;
			}
			return table;
		}

		public static int Compute(byte[] data)
		{
			return Compute(data, 0, data.Length);
		}

		public static int Compute(byte[] data, int offset, int length)
		{
			uint crc = 0xFFFFFFFF;
			for (int i = offset; i < offset + length; i++)
				crc = _table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			return unchecked((int)~crc);
		}
	}
}
