using System;
using System.Runtime.InteropServices;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	/// <summary>
	/// Represent a texture loaded by the framework
	/// </summary>
	public class NovaLoadedTexture : IDisposable
	{
		BaseTexture texture;
		string filename = "";
		string directory = "";
		/// <summary>
		/// Starts at 1 because the creator holds the first reference.
		/// </summary>
		int counter = 1;
		NovaTexture.NovaConvertTextureType convertOption = NovaTexture.NovaConvertTextureType.None;
		float level = 0;
		int mapSizeX = 0;
		int mapSizeY = 0;
		bool isRender = false;
		RenderToSurface renderToSurface = null;
		/// <summary>
		/// Not read anywhere in this class; only the internal property exposes it.
		/// </summary>
		bool needCompute = true;
		bool isVideo = false;
		bool isCube = false;
		Surface surface = null;
		/// <summary>
		/// Remembered so Validate can rebuild the render target with the same format after
		/// Invalidate.
		/// </summary>
		Format internalFormat = Format.Unknown;
		NovaVideoTexture videoTexture = null;

		internal NovaVideoTexture VideoTexture
		{
			get
			{
				return this.videoTexture;
			}
			set
			{
				this.videoTexture = value;
			}
		}

		/// <summary>
		/// Represent the directory where the texture file was found
		/// </summary>
		public string Directory
		{
			get
			{
				return this.directory;
			}

			set
			{
				this.directory = value;
			}
		}

		/// <summary>
		/// Determine if the texture is a cube texture
		/// </summary>
		public bool IsCube
		{
			get
			{
				return this.isCube;
			}

			internal set
			{
				this.isCube = value;
			}
		}

		/// <summary>
		/// Determine if texture is video
		/// </summary>
		public bool IsVideo
		{
			get
			{
				return this.isVideo;
			}

			internal set
			{
				this.isVideo = value;
			}
		}

		internal bool NeedCompute
		{
			get
			{
				return this.needCompute;
			}

			set
			{
				this.needCompute = value;
			}
		}

		/// <summary>
        /// Represent le texture true width with padding if changed by manager
        /// </summary>
        public int TrueMapSizeX
        {
            get
            {
                // Zero for any texture that is not a render target or has been invalidated.
                if(this.renderToSurface==null)
                    return 0;
                return renderToSurface.Description.Width;
            }
        }

		/// <summary>
        /// Represent the texture true height with padding if changed by manager
        /// </summary>
        public int TrueMapSizeY
        {
            get
            {
                if (this.renderToSurface == null)
                    return 0;
                return renderToSurface.Description.Height;
            }
        }

		/// <summary>
		/// Represent the texture width
		/// </summary>
		public int MapSizeX
		{
			get
			{
				return this.mapSizeX;
			}

			set
			{
				this.mapSizeX = value;
			}
		}

		/// <summary>
		/// Represent the texture height
		/// </summary>
		public int MapSizeY
		{
			get
			{
				return this.mapSizeY;
			}

			set
			{
				this.mapSizeY = value;
			}
		}

		/// <summary>
		/// Represent if the texture was create as render texture
		/// </summary>
		public bool IsRender
		{
			get
			{
				return this.isRender;
			}
		}
		/// <summary>
		/// Represent the convertion level if ConvertOption is not set to NovaConvertTextureType.None
		/// </summary>
		public float Level
		{
			get
			{
				return this.level;
			}

			set
			{
				this.level = value;
			}
		}
		/// <summary>
		/// Represent the loaded texture convert option
		/// </summary>
		internal NovaTexture.NovaConvertTextureType ConvertOption
		{
			get
			{
				return this.convertOption;
			}

			set
			{
				this.convertOption = value;
			}
		}

		/// <summary>
		/// Represent the counter of reference for this specified texture. If it the texture was succefully disposed, the counter is to 0 and set in pool
		/// </summary>
		public int Counter
		{
			get
			{
				return this.counter;
			}

			set
			{
				this.counter = value;
			}
		}

		/// <summary>
		/// Represent the texture internal direct3d texture
		/// </summary>
		public BaseTexture Texture
		{
			get
			{
                // Every access to a video texture first lets the player check its movie status, so
                // this getter is not free.
                if(this.isVideo)
                {
                    this.videoTexture.CheckMovieStatus();
                }
				return this.texture;
			}

			internal set
			{
				this.texture = value;
			}
		}

		/// <summary>
		/// Represent the filename of texture
		/// </summary>
		public string Filename
		{
			get
			{
				return this.filename;
			}

			set
			{
				this.filename = value;
			}
		}

		/// <summary>
		/// Every constructor registers the instance in the global loaded texture list, under its lock:
		/// finalizers release textures from their own thread.
		/// </summary>
		internal NovaLoadedTexture()
		{
			lock (DranoLiaCore.LoadedTextures)
				DranoLiaCore.LoadedTextures.Add(this);
		}

		internal NovaLoadedTexture(Texture innerTexture)
		{
			lock (DranoLiaCore.LoadedTextures)
				DranoLiaCore.LoadedTextures.Add(this);
			this.texture = innerTexture;
		}

		internal NovaLoadedTexture(int mapSize)
		{
			this.mapSizeX = mapSize;
			this.mapSizeY = mapSize;
			lock (DranoLiaCore.LoadedTextures)
				DranoLiaCore.LoadedTextures.Add(this);
			// Format.Unknown makes CreateRenderTexture use the back buffer format.
			this.CreateRenderTexture(Format.Unknown);
		}
		
		/// <summary>
		/// Read a texel from texture. Only works with composable texel format (basic color format)
		/// </summary>
		/// <param name="u">U coordinate</param>
		/// <param name="v">V coordinate</param>
		/// <param name="level">Mipmap level to read from</param>
		/// <param name="uMode">Adressing mode for coordinate U</param>
		/// <param name="vMode">Adressing mode for coordinate V</param>
		/// <returns>Collor structure which represent the texel collor</returns>
		public ColorValue ReadTexel(float u, float v, int level, TextureAddress uMode,TextureAddress vMode)
		{
			ColorValue colorValue = ColorValue.FromArgb(0);
			if (this.texture == null)
			return colorValue;
			Texture d3dTexture = this.texture as Texture;
			if(d3dTexture==null)
				return colorValue;
			SurfaceDescription desc =  d3dTexture.GetLevelDescription(level);
			// Truncation, not rounding: u = 0.5 on a 256-wide level gives x = 128, and u = 1.0
			// gives 256, which the addressing mode then resolves.
			int x = (int)(u * desc.Width);
			int y = (int)(v * desc.Height);
			return this.ReadTexel(x,y,level,uMode,vMode);
		}

		/// <summary>
		/// Read a texel from texture. Only works with composable texel format (basic color format)
		/// </summary>
		/// <param name="u">U coordinate</param>
		/// <param name="v">V coordinate</param>
		/// <returns>Collor structure which represent the texel collor</returns>
		public ColorValue ReadTexel(float u, float v)
		{
			return this.ReadTexel(u, v, 0, TextureAddress.Clamp, TextureAddress.Clamp);
		}

		/// <summary>
		/// Read a texel from base texture. Only works with composable texel format (basic color format)
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <returns>Collor structure which represent the texel collor</returns>
		public ColorValue ReadTexel(int x, int y)
		{
			return this.ReadTexel(x,y,0, TextureAddress.Clamp,TextureAddress.Clamp);
		}

		int ComputeCorrectCoordinate(int value, TextureAddress mode, int max)
		{
			
			// In-range values are returned unchanged whatever the mode.
			if(value<0||value>=max)
			{
				switch(mode)
				{
					case TextureAddress.Wrap:
						// Adds or subtracts max until in range; with max = 4, -1 becomes 3 and 9
						// becomes 1. The loop count grows with distance, and max of 0 never ends.
						while(value<0||value>=max)
						{
							if(value<0)
								value+=max;
							else
								value-=max;
						}
						break;
					case TextureAddress.Mirror:
						while(value<0 || value >= max)
						{
							// Reflects around the edges without repeating the edge texel twice:
							// with max = 4, -1 maps to 0 and 5 maps to 2.
							if(value<0)
								value=-value-1;
							else
								value=2*max-value-1;
						}
						break;
					// Clamp, Border and any other mode pin to the nearest edge texel.
					default:
						//unknown or clamp
						if(value<0)
							value=0;
						else
							value=max-1;
						break;
				}
			}
			return value;
		}

		/// <summary>
		/// Get texture in ColorValue[,] format
		/// </summary>
		/// <param name="level">Level to extract</param>
		/// <returns>Texture in ColorValue[,] format</returns>
		public ColorValue[,] GetColorValues(int level)
		{
			ColorValue[,] values = null;

			if (this.texture == null)
				return values;

			Texture d3dTexture = this.texture as Texture;
			if(d3dTexture==null)
				return values;

			SurfaceDescription desc = d3dTexture.GetLevelDescription(level);

			// The level is first copied into a system memory A8R8G8B8 surface so any
			// loader-convertible format and any pool can be locked and read as 32-bit ARGB.
			Surface dest = DranoLiaCore.D3DDevice.CreateOffscreenPlainSurface(desc.Width, desc.Height, Format.A8R8G8B8,Pool.SystemMemory);
			
			// Indexed [x, y], column first, unlike row-major texel order.
			values = new ColorValue[desc.Width, desc.Height];
			Surface source = d3dTexture.GetSurfaceLevel(level);
			try
			{
				SurfaceLoader.FromSurface(dest,source,Filter.None, 0);
				int pitch;
				
				GraphicsStream stream = dest.LockRectangle(LockFlags.ReadOnly,out pitch);
				for(int i=0;i<desc.Width;i++)
					for(int j=0;j<desc.Height;j++)
					{
						// Byte offset of texel (i, j): 4 bytes per texel across, pitch bytes per
						// row, since pitch can exceed width * 4.
						stream.Position = i * Marshal.SizeOf(typeof(int)) + j*pitch;
						int value = (int)stream.Read(typeof(int));
						values[i,j] = ColorValue.FromArgb(value);
					}
				dest.UnlockRectangle();
			}
			finally
			{
				if(source!=null)
					source.Dispose();
				dest.Dispose();
			}
			return values;
		}
		

		/// <summary>
		/// Read a texel from base texture. Only works with composable texel format (basic color format)
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <param name="level">Mipmap level to read from</param>
		/// <param name="uMode">Adressing mode for coordinate U</param>
		/// <param name="vMode">Adressing mode for coordinate V</param>
		/// <returns>Collor structure which represent the texel collor</returns>
		public ColorValue ReadTexel(int x, int y, int level,TextureAddress uMode,TextureAddress vMode)
		{
			ColorValue colorValue = ColorValue.FromArgb(0);
			int value = 0;
			if (this.texture == null)
				return colorValue;

			Texture d3dTexture = this.texture as Texture;
			if(d3dTexture==null)
				return colorValue;
			SurfaceDescription desc =  d3dTexture.GetLevelDescription(level);

			// Wraps, mirrors or clamps the coordinates against this level's size before computing
			// the offset.
			x=this.ComputeCorrectCoordinate(x,uMode,desc.Width);
			y=this.ComputeCorrectCoordinate(y,vMode,desc.Height);

			// The whole level is copied to read one texel, so calling this per texel in a loop is
			// expensive.
			Surface dest = DranoLiaCore.D3DDevice.CreateOffscreenPlainSurface(desc.Width, desc.Height, Format.A8R8G8B8,Pool.SystemMemory);
			Surface source = d3dTexture.GetSurfaceLevel(level);
			try
			{
				SurfaceLoader.FromSurface(dest,source,Filter.None, 0);
				
				int pitch;
				
				GraphicsStream stream = dest.LockRectangle(LockFlags.ReadOnly,out pitch);
				stream.Position = x * Marshal.SizeOf(typeof(int)) + y*pitch;
				value = (int)stream.Read(typeof(int));
				dest.UnlockRectangle();
			}
			finally
			{
				if(source!=null)
					source.Dispose();
				dest.Dispose();
			}

			return ColorValue.FromArgb(value);
		}

		internal NovaLoadedTexture(int mapSizeX, int mapSizeY, bool createAsRender, Format format)
		{
			this.mapSizeX = mapSizeX;
			this.mapSizeY = mapSizeY;
			lock (DranoLiaCore.LoadedTextures)
				DranoLiaCore.LoadedTextures.Add(this);
			if(createAsRender)
				this.CreateRenderTexture(format);
			else
			{
				// A non-render texture has a single mip level in the managed pool and is filled by
				// the caller.
				this.texture = new Texture(DranoLiaCore.D3DDevice, mapSizeX, mapSizeY, 1, Usage.None, format, Pool.Managed);
			}
		}

		internal void CreateRenderTexture(Format textureFormat)
		{
			// Cube textures never become render targets, so isRender stays false and BeginRender
			// returns false.
			if (this.IsCube)
				return;
			Format f;
			if(textureFormat==Format.Unknown)
				f = DranoLiaCore.BackBufferFormat;
			else
				f = textureFormat;
			this.isRender = true;
			// Render targets must live in Pool.Default, which is why Invalidate and Validate must
			// release and rebuild them around a device reset.
			this.texture = new Texture(DranoLiaCore.D3DDevice,this.mapSizeX,this.mapSizeY,1,Usage.RenderTarget , f, Pool.Default);
			this.surface = (this.texture as Texture).GetSurfaceLevel(0);
			SurfaceDescription desc = this.surface.Description;
			// The helper uses the surface's actual size and format, which can differ from the
			// requested map size, and gets its own depth buffer.
			this.renderToSurface = new RenderToSurface(DranoLiaCore.D3DDevice, desc.Width, desc.Height, desc.Format, true, DranoLiaCore.DepthBufferFormat);
			this.internalFormat = f;
		}

		internal void GenerateAlpha(float alpha)
		{
			if (this.IsCube)
				return;
			int i;
			int value;
			// Alpha is scaled to 0..255 and moved to the top byte; 1.0 gives 0xFF000000, 0.5 gives
			// 0x7F000000.
			int alphaBits = ((int)(alpha * 255.0f) & 0xFF) << 24;
			for (int j = 0; j < this.texture.LevelCount; j++)
			{
				SurfaceDescription desc = (this.texture as Texture).GetLevelDescription(j);
				// Levels in any other format are skipped untouched.
				if (desc.Format == Format.A8R8G8B8)
				{
                    // Assumes rows are tightly packed (pitch = width * 4), since the array is read
                    // as width * height ints.
                    int[] pixels = (int[])(this.texture as Texture).LockRectangle(typeof(int), j, LockFlags.None, new int[1] { desc.Width * desc.Height });
					for (i = 0; i < desc.Width * desc.Height; i++)
					{
                        value = pixels[i];
						// Keeps RGB and replaces only the alpha byte.
						value = (value & 0xFFFFFF) | alphaBits;
						pixels[i] = value;
					}
					(this.texture as Texture).UnlockRectangle(j);
				}
			}
		}

		internal void ConvertToNormalMap(float level)
		{
			if (this.IsCube)
				return;
			if (this.texture == null)
				return;
			SurfaceDescription desc = (this.texture as Texture).GetLevelDescription(0);
			// Zero levels asks for a full mip chain on the new texture.
			Texture newTexture = new Texture(DranoLiaCore.D3DDevice, desc.Width, desc.Height, 0, Usage.None, Format.X8R8G8B8, Pool.Managed);
			TextureLoader.ComputeNormalMap(newTexture, this.texture as Texture, 0, Channel.Luminance, level);
			// The old texture is disposed and replaced, so references to it held elsewhere become
			// invalid.
			this.texture.Dispose();
			this.texture = newTexture;
		}

		internal void GenerateAlpha()
		{
			if (this.IsCube)
				return;
			int i;
			int value;
			if (this.texture == null)
				return;
			for (int j = 0; j < this.texture.LevelCount; j++)
			{
				SurfaceDescription desc = (this.texture as Texture).GetLevelDescription(j);
				if (desc.Format == Format.A8R8G8B8)
				{
					int[] pixels = (int[])(this.texture as Texture).LockRectangle(typeof(int), j, LockFlags.None, new int[1] { desc.Width * desc.Height });
					for (i = 0; i < desc.Width * desc.Height; i++)
					{
						value = pixels[i];
						// Copies the lowest byte, blue in A8R8G8B8, into alpha; a texel 0x00123456
						// becomes 0x56123456.
						value = (value & 0xFFFFFF) | ((value & 0xFF) << 24);
						pixels[i] = value;
					}
					(this.texture as Texture).UnlockRectangle(j);
				}
			}
		}

		internal bool BeginRender()
		{
			if (!isRender)
				return false;
			else
			{
				// RenderWidth and RenderHeight are switched to the target's size so later drawing
				// uses it; EndRender does not restore them.
				this.renderToSurface.BeginScene(this.surface);
                DranoLiaCore.RenderWidth = this.renderToSurface.Description.Width;
                DranoLiaCore.RenderHeight = this.renderToSurface.Description.Height;
				return true;
			}
		}
		internal void EndRender()
		{
			if (!isRender)
				return;
			this.renderToSurface.EndScene(Filter.None);
		}
		internal void Invalidate()
		{
			if (!this.isRender)
				return;
			if (this.surface != null)
			{
				this.surface.Dispose();
				this.surface = null;
			}
			// The render helper is only released when a texture exists; after Dispose or a second
			// call both are null and this is skipped.
			if (this.texture != null)
			{
				this.renderToSurface.Dispose();
				this.renderToSurface = null;
				(this.texture as Texture).Dispose();
				this.texture = null;
			}
		}
		internal void Validate()
		{
			// Only render textures are rebuilt; loaded managed textures survive a device reset
			// without this.
			if (this.isRender)
				this.CreateRenderTexture(this.internalFormat);
		}

		internal void ConvertToV8U8()
		{
			if (this.IsCube)
				return;
			// Assumes a 32-bit source at level 0; only one byte of each 4-byte texel is sampled as
			// height.
			SurfaceDescription desc = (this.texture as Texture).GetLevelDescription(0);

			Texture newTexture = new Texture(DranoLiaCore.D3DDevice, desc.Width, desc.Height, 1, Usage.None, Format.V8U8, Pool.Managed);
			int pitch;
			int normalPitch;
			int length = desc.Width * desc.Height;
			byte[] pixels = (byte[])(this.texture as Texture).LockRectangle(typeof(byte), 0, LockFlags.ReadOnly, out pitch, new int[1] { length * 4 });
			byte[] normalmap = (byte[])(newTexture).LockRectangle(typeof(byte), 0, LockFlags.None, out normalPitch, new int[1] { length * 2 });

			int rowOffset = 0;
			int normalRowOffset = 0;

			// Byte offset of the last row, used as the row below row 0 so the edges wrap.
			int lastRowOffset = pitch * (desc.Height - 1);
			int normalLastRowOffset = normalPitch * (desc.Height - 1);

			for (int i = 0; i < desc.Height; i++)
			{
				int current = rowOffset;
				int up;
				int bottom;
				int normalOffset = normalRowOffset;

				// The top row looks at row 0 as its neighbour, wrapping vertically.
				if (i == desc.Height - 1)
					up = 0;
				else
					up = rowOffset + pitch;

				if (i == 0)
					bottom = lastRowOffset;
				else
					bottom = rowOffset - pitch;


				for (int j = 0; j < desc.Width; j++)
				{
					byte value = pixels[current];//current
					byte right;
					// Horizontal neighbours wrap inside the same row: the last column uses the
					// first and the first uses the last.
					if (j == desc.Width - 1)
						right = pixels[rowOffset];
					else
						right = pixels[current + 4];

					byte left;
					if (j == 0)
						left = pixels[rowOffset + 4 * (desc.Width - 1)];
					else
						left = pixels[current - 4];

					byte upValue = pixels[up];
					byte bottomValue = pixels[bottom];

					//add new pixel
					normalmap[normalOffset++] = (byte)(left - right);
					normalmap[normalOffset++] = (byte)(bottomValue - upValue);

					//increment count
					current += 4;
					up += 4;
					bottom += 4;
				}
				// Source and destination advance by their own pitches since row padding differs
				// between them.
				rowOffset += pitch;
				normalRowOffset += normalPitch;
			}
			newTexture.UnlockRectangle(0);
			(this.texture as Texture).UnlockRectangle(0);
			// As with the normal map, the original texture is released and replaced by the new
			// single-level V8U8 texture.
			this.texture.Dispose();
			this.texture = newTexture;
		}


		/// <summary>
		/// Dispose the texture
		/// </summary>
		public void Dispose()
		{
			// Releases everything regardless of Counter; reference counting is left to whoever
			// calls this.
			if (this.texture != null)
			{
				this.texture.Dispose();
				this.texture = null;
			}
			if (this.surface != null)
			{
				this.surface.Dispose();
				this.surface = null;
			}
			if (this.renderToSurface != null)
			{
				this.renderToSurface.Dispose();
				this.renderToSurface = null;
			}
		}
	}
}
