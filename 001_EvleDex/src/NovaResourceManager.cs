using System;
using System.IO;
using Microsoft.DirectX;

namespace EvleDex
{
	/// <summary>
	/// MXB read and write primitives, and the lookup of resources by name.
	/// </summary>
	public static class NovaResourceManager
	{
		#region MXB primitives
		/// <summary>
		/// Writes a string as ReadString reads it back; null is written as an empty string.
		/// </summary>
		public static void Write(BinaryWriter writer,string value)
		{
			writer.Write(value ?? "");
		}

		public static string ReadString(BinaryReader reader)
		{
			return reader.ReadString();
		}

		public static void Write(BinaryWriter writer,Vector3 value)
		{
			writer.Write(value.X);
			writer.Write(value.Y);
			writer.Write(value.Z);
		}

		public static Vector3 ReadVector3(BinaryReader reader)
		{
			return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
		}
		#endregion
	}
}
