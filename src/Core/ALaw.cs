namespace MxScout.Core
{
	/// <summary>
	/// ITU G.711 A-law expansion table: byte -> 16-bit linear PCM sample.
	/// </summary>
	public static class ALaw
	{
		private static short[] Build()
		{
			var t = new short[256];
			for (int i = 0; i < 256; i++)
			{
				// Even bits of a stored A-law byte are inverted, so XOR with 0x55 restores the
				// sign, segment and mantissa bits.
				int a = i ^ 0x55;
				int mantissa = (a & 0x0f) << 4;
				int segment = (a & 0x70) >> 4;
				switch (segment)
				{
					// Segment 0 is linear: the half step is added and there is no implied leading
					// bit.
					case 0: mantissa += 8; break;
					case 1: mantissa += 0x108; break;
					default: mantissa += 0x108; mantissa <<= (segment - 1); break;
				}
				// In this decoding a set top bit gives a positive sample.
				t[i] = (short)((a & 0x80) != 0 ? mantissa : -mantissa);
			}
			return t;
		}

		public static readonly short[] Table = Build();
	}
}
