namespace EvleDex.Tools
{
	/// <summary>
	/// A running checksum over a stream of bytes.
	/// </summary>
	public interface IChecksum
	{
		/// <summary>
		/// The checksum computed so far.
		/// </summary>
		long Value
		{
			get;
		}

		/// <summary>
		/// Starts the checksum over.
		/// </summary>
		void Reset();

		/// <summary>
		/// Adds one byte (the low 8 bits of bval).
		/// </summary>
		void Update(int bval);

		/// <summary>
		/// Adds a whole buffer.
		/// </summary>
		void Update(byte[] buffer);

		/// <summary>
		/// Adds len bytes of buf from off.
		/// </summary>
		void Update(byte[] buf, int off, int len);
	}
}
