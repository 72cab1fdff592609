#region Using

using System;

#endregion

namespace EvleDex.Tools
{
	#region Adler32

	/// <summary>
	/// Computes Adler32 checksum for a stream of data. An Adler32
	/// checksum is not as reliable as a CRC32 checksum, but a lot faster to
	/// compute.
	/// </summary>
	/// <remarks>
	/// The specification for Adler32 may be found in RFC 1950.
	/// ZLIB Compressed Data Format Specification version 3.3) 
	/// <p>
	/// From that document:
	/// </p>
	/// "ADLER32 (Adler-32 checksum)
	/// This contains a checksum value of the uncompressed data
	/// (excluding any dictionary data) computed according to Adler-32
	/// algorithm. This algorithm is a 32-bit extension and improvement
	/// of the Fletcher algorithm, used in the ITU-T X.224 / ISO 8073
	/// standard.
	///
	/// Adler-32 is composed of two sums accumulated per byte: s1 is
	/// the sum of all bytes, s2 is the sum of all s1 values. Both sums
	/// are done modulo 65521. s1 is initialized to 1, s2 to zero.  The
	/// Adler-32 checksum is stored as s2*65536 + s1 in most-
	/// significant-byte first (network) order."
	/// </remarks>
	/// <example> This sample shows how to compute the Adler32 checksum
	/// of data read from stdin.
	/// <code>
	/// using System;
	/// using System.IO;
	/// using EvleDex.Tools;
	/// 
	/// class MainClass 
	/// {
	///     public static void Main(string[] args) 
	///     {
	///         Stream s = Console.OpenStandardInput();
	///         Adler32 adler = new Adler32();
	///         adler.Update(s);
	///         Console.WriteLine("Adler32 checksum: " + adler.Value);
	///     }
	/// }
	///	</code>
	/// </example>
	internal sealed class Adler32 : IChecksum
	{
		/// <summary>
		/// largest prime smaller than 65536
		/// </summary>
		private static readonly uint BASE = 65521;

		/// <summary>
		/// Packs s2 into the high 16 bits and s1 into the low 16 bits. Both halves stay below 65521
		/// after every update.
		/// </summary>
		private uint checksum;

		/// <summary>
		/// Returns the Adler32 data checksum computed so far.
		/// </summary>
		public long Value
		{
			get
			{
				return checksum;
			}
		}

		/// <summary>
		/// Creates a new instance of the <code>Adler32</code> class.
		/// The checksum starts off with a value of 1.
		/// </summary>
		public Adler32()
		{
			Reset();
		}

		/// <summary>
		/// Resets the Adler32 checksum to the initial value.
		/// </summary>
		public void Reset()
		{
			// This means s1 = 1 and s2 = 0, so the Value of empty input is 1.
			checksum = 1;	// Initialised to 1
		}

		/// <summary>
		/// Updates the checksum with the byte b.
		/// </summary>
		/// <param name="bval">
		/// the data value to add. The high byte of the int is ignored.
		/// </param>
		public void Update(int bval)
		{
			// We could make a length 1 byte array and call update again, but I
			// would rather not have that overhead

			uint s1 = checksum & 0xffff;
			uint s2 = checksum >> 16;

			// Only the low byte counts, so negative ints or values above 255 contribute just their
			// bottom 8 bits.
			s1 = (s1 + ((uint)bval & 0xFF)) % BASE;
			s2 = (s1 + s2) % BASE;

			// Example: starting from 1 and adding byte 97 gives s1 = 98, s2 = 98, checksum = 98 *
			// 65536 + 98 = 6422626.
			checksum = (s2 << 16) + s1;
		}

		/// <summary>
		/// Updates the checksum with the bytes taken from the array.
		/// </summary>
		/// <param name="buffer">
		/// an array of bytes
		/// </param>
		public void Update(byte[] buffer)
		{
			Update(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Adds the byte array to the data checksum.
		/// </summary>
		/// <param name="buf">
		/// the buffer which contains the data
		/// </param>
		/// <param name="off">
		/// the offset in the buffer where the data starts
		/// </param>
		/// <param name="len">
		/// the length of the data
		/// </param>
		public void Update(byte[] buf, int off, int len)
		{
			if(buf == null)
			{
				throw new ArgumentNullException("buf");
			}

			if (off < 0 || len < 0 || off + len > buf.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			uint s1 = checksum & 0xffff;
			uint s2 = checksum >> 16;

			// A len of zero skips the loop and leaves the checksum unchanged.
			while (len > 0)
			{
				// We can defer the modulo operation:
				// s1 maximally grows from 65521 to 65521 + 255 * 3800
				// s2 maximally grows by 3800 * max(s1) and stays below 2^32
				int n = 3800;
				// With n = 3800, s1 reaches at most 65520 + 255 * 3800 = 1034520. s2 gains at most
				// 3800 * 1034520 = 3931176000, which is still under 2^32 = 4294967296.
				if (n > len)
				{
					n = len;
				}
				len -= n;
				while (--n >= 0)
				{
					s1 = s1 + (uint)(buf[off++] & 0xff);
					s2 = s2 + s1;
				}
				s1 %= BASE;
				s2 %= BASE;
			}

			// OR works like addition here because s1 is already below 65536 after the modulo.
			checksum = (((s2 << 16) | s1));
		}
	}
	#endregion
}
