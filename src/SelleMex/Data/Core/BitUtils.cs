namespace SelleMex.Data.Core
{
    public static class BitUtils
    {
		/// <summary>
		/// Writes the low bits of val into a bit field, e.g. bits 3 and shift 4 replace bits 4..6
		/// and keep the rest.
		/// </summary>
		public static int WriteInt(int manyBits, int bits, int shift, int val)
		{
			// mask of the affected area
			int fieldMask = (((1 << bits) - 1) << shift);
			// mask off any other bits in val that we do not want to write
			int masked = val & ((1 << bits) - 1);
			// overwrite old data, keep other data
			return (manyBits & ~fieldMask) | (masked << shift);
		}

		/// <summary>
		/// Inverse of WriteInt: shifts the field down and masks it to its width.
		/// </summary>
		public static int ReadInt(int manyBits, int bits, int shift)
		{
			int stateMask = (1 << bits) - 1;
			return (manyBits >> shift) & stateMask;
		}
    }
}
