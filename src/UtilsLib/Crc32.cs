/*
 * The standard reflected CRC-32 (polynomial 0xEDB88320) with the start value given by the caller
 * and a final XOR of 0xFFFFFFFF.
 */
namespace UtilsLib
{
	public static class Crc32
	{
		static readonly uint[] Table = MakeTable();

		static uint[] MakeTable()
		{
			var table = new uint[256];
			for (uint i = 0; i < 256; i++)
			{
				uint c = i;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				table[i] = c;
			}
			return table;
		}

		public static uint Compute(byte[] data, int offset, int length, uint seed)
		{
			uint crc = seed;
			for (int i = offset; i < offset + length; i++)
				crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFF;
		}
	}
}
