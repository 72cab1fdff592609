using System;
using System.IO;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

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

		public static void Write(BinaryWriter writer,Quaternion value)
		{
			writer.Write(value.X);
			writer.Write(value.Y);
			writer.Write(value.Z);
			writer.Write(value.W);
		}

		public static Quaternion ReadQuaternion(BinaryReader reader)
		{
			return new Quaternion(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
		}

		/// <summary>
		/// Red, green and blue; alpha reads back as 1.
		/// </summary>
		public static void WriteColorValue(BinaryWriter writer,ColorValue value)
		{
			writer.Write(value.Red);
			writer.Write(value.Green);
			writer.Write(value.Blue);
		}

		public static ColorValue ReadColorValue(BinaryReader reader)
		{
			return new ColorValue(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
		}

		/// <summary>
		/// Red, green, blue and alpha.
		/// </summary>
		public static void WriteColorValue4(BinaryWriter writer,ColorValue value)
		{
			WriteColorValue(writer,value);
			writer.Write(value.Alpha);
		}

		public static ColorValue ReadColorValue4(BinaryReader reader)
		{
			ColorValue color=ReadColorValue(reader);
			color.Alpha=reader.ReadSingle();
			return color;
		}
		#endregion

		#region Resources
		/// <summary>
		/// The data of a file (relative names from the current directory) or, failing that, of a
		/// resource embedded in the engine under that name; null when there is neither.
		/// </summary>
		public static Stream LoadData(string name)
		{
			if(string.IsNullOrEmpty(name))
				return null;
			// Saved paths use the backslash separator.
			string file=name.Replace('\\',Path.DirectorySeparatorChar);
			if(File.Exists(file))
				return File.OpenRead(file);
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
		}

		/// <summary>
		/// Copies the data to a temporary file with the same extension, for players that open
		/// files by path; null when there is no such data.
		/// </summary>
		public static string LoadDataAsTempFile(string name)
		{
			using(Stream stream=LoadData(name))
			{
				if(stream==null)
					return null;
				string path=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+Path.GetExtension(name));
				using(FileStream file=File.Create(path))
					stream.CopyTo(file);
				return path;
			}
		}

		/// <summary>
		/// Path of file relative to baseDirectory, with backslash separators as saved files hold
		/// them; file itself when it is not a full path.
		/// </summary>
		public static string GetRelativeDirectory(string baseDirectory,string file)
		{
			if(string.IsNullOrEmpty(baseDirectory) || !Path.IsPathRooted(file))
				return file;
			Uri baseUri=new Uri(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar);
			Uri relative=baseUri.MakeRelativeUri(new Uri(Path.GetFullPath(file)));
			return Uri.UnescapeDataString(relative.ToString()).Replace('/','\\');
		}
		#endregion
	}
}
