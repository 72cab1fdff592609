/*
 * Holds one flare of a lens flare: its size, its position along the line through the screen
 * center, a packed color and a texture. LoadMXB and SaveMXB read and write these in the same
 * order: size, position, color, texture name.
 */
using System;
using System.IO;

namespace EvleDex
{
	public class NovaFlare : IDisposable
	{
		NovaTexture texture;
		float position = 0.0f;
		float size = 0.0f;
		int color = 0;

		public float Size
		{
			get
			{
				return size;
			}
			set
			{
				size = value;
			}
		}
		
		public float Position
		{
			get
			{
				return position;
			}
			set
			{
				position = value;
			}
		}

		public int Color
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
			}
		}

		public NovaTexture Texture
		{
			get
			{
				return texture;
			}
			set
			{
				texture = value;
			}
		}

		internal void LoadMXB(BinaryReader reader)
		{
			size = reader.ReadSingle();
			position = reader.ReadSingle();
			color = reader.ReadInt32();
			// Loading always constructs a texture from the name read. SaveMXB writes an empty name
			// when no texture is set.
			texture = new NovaTexture(NovaResourceManager.ReadString(reader), true);
		}

		internal void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options, NovaScene parentScene)
		{
			writer.Write(size);
			writer.Write(position);
			writer.Write(color);

			if (texture != null)
				texture.SaveBitmapTextureFileName(writer, options, parentScene);
			else
				NovaResourceManager.Write(writer, "");
		}

		/// <summary>
		/// Only the texture is released; the numeric fields stay as they are.
		/// </summary>
		public void Dispose()
		{
			if (texture != null)
				texture.Dispose();
		}
	}
}
