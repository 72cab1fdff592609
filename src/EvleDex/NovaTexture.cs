/*
 * Pairs a shared loaded texture, obtained from DranoLiaCore.LoadTexture and handed back through
 * DranoLiaCore.UnloadTexture, with per-use mapping settings: address modes, rotation angles,
 * scale, offset, noise and four interpolators that animate offset and scale. LoadMXB and SaveMXB
 * read and write these settings in one fixed binary order, and a mirrored axis changes its scale
 * and offset on load and changes them back on save. ComputeTextureMatrix turns the angles, scale
 * and offset into a Direct3D texture transform. For reflections, CreateCubeRender allocates a cube
 * render target, BeginCubeRender and EndCubeRender wrap the drawing of each face, and Invalidate
 * releases the target. Clone raises the loaded texture's Counter under a lock, and Dispose returns
 * the texture through UnloadTexture.
 */
using System;
using Microsoft.DirectX; 
using Microsoft.DirectX.Direct3D; 
using System.Collections;
using System.IO; 

namespace EvleDex
{
	/// <summary>
	/// Owners must call Dispose so that the loaded texture is returned through UnloadTexture and
	/// any cube render target is released.
	/// </summary>
	public class NovaTexture : ICloneable,IDisposable
	{
		// ***********************
		// *      Enumerators    *
		// ***********************
		
		public enum NovaTextureType
		{
			/// <summary>
			/// Values are cast to and from a 16-bit integer by SaveMXB and LoadMXB, so they are
			/// part of the file format; None (255) makes both methods stop right after the type
			/// field.
			/// </summary>
			Bitmap = 0,
			Render = 1,
			TrueReflection = 2,
			None = 255,
		}
	
		/// <summary>
		/// Stored as a single byte, and only for TrueReflection textures; Bitmap and Render
		/// textures are always loaded as Multiplicative.
		/// </summary>
		public enum NovaTextureReflectionType
		{
			Additive = 0,
			Multiplicative = 1,
		}
		
		/// <summary>
		/// Stored as a 32-bit integer; LoadMXB replaces the stored value with Cubic for
		/// TrueReflection textures and for loaded cube textures.
		/// </summary>
		public enum NovaTextureMapType
		{
			Explicit = 0,
			Spherical = 1,
			Planar = 2,
			Cubic = 3,
			Projection = 4,
		}
		
		/// <summary>
		/// AutoDetect is resolved on first use by HasAlpha from the format of mip level 0, and the
		/// result is cached as Yes or No.
		/// </summary>
		public enum TextureAlphaState
		{
			AutoDetect = 0,
			Yes = 1,
			No = 2,
		}

		/// <summary>
		/// Passed through to DranoLiaCore.LoadTexture; LoadMXB drops GenerateAlphaFromRGB when the
		/// file's alphaRGB flag is set.
		/// </summary>
		public enum NovaConvertTextureType
		{
			None = 0,
			GenerateAlphaFromRGB = 1,
			GenerateNormalMap = 2,
			GenerateV8U8 = 3
		}
		
		// ***********************
		// *     Attributes      *
		// ***********************

		NovaTextureType type = NovaTextureType.Bitmap;
		NovaTextureReflectionType reflectionType = NovaTextureReflectionType.Multiplicative;
		NovaTextureMapType mapType = NovaTextureMapType.Explicit;

		/// <summary>
		/// Null after the parameterless constructor and for TrueReflection textures, in which case
		/// the Infos getters return defaults and ReadTexel returns zero colour.
		/// </summary>
		NovaLoadedTexture loadedTexture = null;
		/// <summary>
		/// Created together with renderToEnvMap by CreateCubeRender and released by Invalidate or
		/// Dispose; while isCubeRender is set, DirectXTexture returns this field even when it is
		/// still null.
		/// </summary>
		CubeTexture       cubeTexture = null;
		RenderToSurface   renderToEnvMap = null;
		bool isCubeRender = false;

		int  mapCoordIndex = 0;
		/// <summary>
		/// Used for the sizes read from MXB and as fallbacks for MapSizeX and MapSizeY when no
		/// texture is loaded.
		/// </summary>
		int  mapSizeX = 0;
		int  mapSizeY = 0;
		bool enabled = true;
		
		bool alphaRGB = false;
		bool mipmap = true;
		TextureAlphaState hasAlpha = TextureAlphaState.No;
		
		/// <summary>
		/// Stays true in this class, so ComputeTextureMatrix always flips V.
		/// </summary>
		bool needInverseY = true;
		
		float level = 0;
		float uAng = 0;
		float vAng = 0;
		float wAng = 0;
		float uScale = 1;
		float vScale = 1;
		float uOffset = 0;
		float vOffset = 0;
		
		/// <summary>
		/// Filled by LoadMXB; Animate writes their values over uOffset, vOffset, uScale and vScale
		/// once they are Ready.
		/// </summary>
		NovaFloatInterpolator itpUOffset = new NovaFloatInterpolator();
		NovaFloatInterpolator itpVOffset = new NovaFloatInterpolator();
		NovaFloatInterpolator itpUScale = new NovaFloatInterpolator();
		NovaFloatInterpolator itpVScale = new NovaFloatInterpolator();

		float noiseAmount = 0;
		float noisePhase = 0;
		
		Microsoft.DirectX.Direct3D.TextureAddress uAddressMode = Microsoft.DirectX.Direct3D.TextureAddress.Wrap;
		Microsoft.DirectX.Direct3D.TextureAddress vAddressMode = Microsoft.DirectX.Direct3D.TextureAddress.Wrap;
		
		Microsoft.DirectX.Direct3D.TextureFilter mipFilter = Microsoft.DirectX.Direct3D.TextureFilter.Linear;
		
		/// <summary>
		/// Opaque per-texture data; Clone does not copy it, so a clone starts with an empty table.
		/// </summary>
		Hashtable userDatas = new Hashtable();

		[System.ComponentModel.Browsable(false)]
		public Hashtable UserDatas
		{
			get { return userDatas; }
			set { userDatas = value; }
		}
		
		[System.ComponentModel.Category("Infos")]
		public string Filename
		{
			get { if (loadedTexture != null) return loadedTexture.Filename; else return null; }
			// Renames the shared loaded texture, so every clone that shares it sees the new name;
			// does nothing when no texture is loaded.
			set { if (loadedTexture != null) loadedTexture.Filename =  value; }
		}
		
		[System.ComponentModel.Category("Infos")]
		public string Directory
		{
			get { if (loadedTexture != null) return loadedTexture.Directory; else return null; }
		}

		[System.ComponentModel.Category("Options")]
		public Microsoft.DirectX.Direct3D.TextureAddress UAddressMode
		{
			get { return uAddressMode; }
			set { uAddressMode = value; }
		}
	
		[System.ComponentModel.Category("Options")]
		public Microsoft.DirectX.Direct3D.TextureAddress VAddressMode
		{
			get { return vAddressMode; }
			set { vAddressMode = value; }
		}
	
		[System.ComponentModel.Category("Options")]
		public	Microsoft.DirectX.Direct3D.TextureFilter MipFilter
		{
			get { return mipFilter; }
			set { mipFilter = value; }
		}
		
	
		[System.ComponentModel.Browsable(false)]
		public NovaFloatInterpolator UOffsetInterpolator
		{
			get { return itpUOffset; }
			set { itpUOffset = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public NovaFloatInterpolator VOffsetInterpolator
		{
			get { return itpVOffset; }
			set { itpVOffset = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public NovaFloatInterpolator UScaleInterpolator
		{
			get { return itpUScale; }
			set { itpUScale = value; }
		}


		[System.ComponentModel.Browsable(false)]
		public NovaFloatInterpolator VScaleInterpolator
		{
			get { return itpVScale; }
			set { itpVScale = value; }
		}

		internal NovaLoadedTexture LoadedTexture
		{
			get { return loadedTexture; }
		}
		
		/// <summary>
		/// Returns null when nothing is loaded; otherwise the loaded texture decides how the level
		/// index is handled.
		/// </summary>
		public ColorValue[,] GetColorValues(int level)
		{
			if (loadedTexture == null)
				return null;

			return loadedTexture.GetColorValues(level);
		}
		
		public NovaTexture()
		{
		}
		
		public NovaTexture(string file) : this(file,false)
		{
		}
		
		public NovaTexture(string file, bool generateAlpha)
		{
			// Try loading the texture
			loadedTexture = DranoLiaCore.LoadTexture(file,generateAlpha);

			// The format is unknown until queried, so HasAlpha inspects it on first use.
			hasAlpha = TextureAlphaState.AutoDetect;
			alphaRGB = true;
		}
	
		public NovaTexture(Microsoft.DirectX.Direct3D.Texture innerTexture)
		{
			loadedTexture = new NovaLoadedTexture(innerTexture);

			hasAlpha = TextureAlphaState.AutoDetect;
			alphaRGB = true;
		}
	
		public NovaTexture(int mapSizeX,int mapSizeY,bool createAsRender) : this(mapSizeX,mapSizeY,createAsRender,Format.A8R8G8B8)
		{
		}
	
		public NovaTexture(int mapSizeX,int mapSizeY,bool createAsRender,Format format)
		{
			// Create a raw texture
			loadedTexture = new NovaLoadedTexture(mapSizeX, mapSizeY, createAsRender, format);
			
			hasAlpha = TextureAlphaState.AutoDetect;
			alphaRGB = true;
		}

		// ***********************
		// *      Properties     *
		// ***********************	
		[System.ComponentModel.Category("Options")]
		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		[System.ComponentModel.Category("Infos")]
		public string Name
		{
			// Returns an empty string instead of null, unlike Filename.
			get { if (loadedTexture == null) return ""; else return loadedTexture.Filename; }
		}

		[System.ComponentModel.Category("Infos")]
		public bool IsCube
		{
			get { if (loadedTexture == null) return false; else return loadedTexture.IsCube; }
		}

		[System.ComponentModel.Category("Animations")]
		public float NoisePhase
		{
			get { return noisePhase; }
			set { noisePhase = value; }
		}

		[System.ComponentModel.Category("Animations")]
		public float NoiseAmount
		{
			get { return noiseAmount; }
			set { noiseAmount = value; }
		}

		[System.ComponentModel.Category("Options")]
		public bool IsCubeRender
		{
			get { return isCubeRender; }
			set { isCubeRender = value; }
		}
		
		[System.ComponentModel.Category("Infos")]
		public int MapSizeX
		{
			// The loaded texture's size wins when one exists; the setter updates both so the size
			// survives if the texture is later cleared.
			get { if (loadedTexture != null) return loadedTexture.MapSizeX; else return mapSizeX; }
			set { if (loadedTexture != null) loadedTexture.MapSizeX = value; mapSizeX = value; }
		}

		[System.ComponentModel.Category("Infos")]
		public int MapSizeY
		{
			get { if (loadedTexture != null) return loadedTexture.MapSizeY; else return mapSizeY; }
			set { if (loadedTexture != null) loadedTexture.MapSizeY = value; mapSizeY = value; }
		}

		[System.ComponentModel.Category("Infos")]
		public bool IsVideo
		{
			get { if (loadedTexture == null) return false; else return loadedTexture.IsVideo; }
		}

		[System.ComponentModel.Category("Options")]
		public float Level
		{
			get { return level; }
			set { level = value; }
		}

		[System.ComponentModel.Category("Infos")]
		public bool HasAlpha
		{
			get
			{
				if (hasAlpha == TextureAlphaState.AutoDetect)
				{
					if (loadedTexture == null)
						return false;
					
					if (loadedTexture.Texture == null)
						return false;

					// Cube and volume textures are not Texture instances: they report false
					// without caching, so the check runs again on every call.
					if (loadedTexture.Texture as Microsoft.DirectX.Direct3D.Texture == null)
						return false;

					Microsoft.DirectX.Direct3D.Texture texture = loadedTexture.Texture as Microsoft.DirectX.Direct3D.Texture;
					SurfaceDescription description = texture.GetLevelDescription(0);
						
					// These formats have no alpha channel and are treated as opaque; any other
					// format, for example A8R8G8B8, counts as having alpha.
					if (description.Format == Format.R3G3B2 || description.Format == Format.R5G6B5  || description.Format == Format.X8R8G8B8 || description.Format == Format.R8G8B8 || description.Format == Format.Dxt1 )
						hasAlpha = TextureAlphaState.No;
					else
						hasAlpha = TextureAlphaState.Yes;
					
					// The state is now Yes or No, so this call takes one of the branches below and
					// cannot recurse again.
					return HasAlpha;
				}
				else if (hasAlpha == TextureAlphaState.Yes)
					return true;

				return false;
			}
		}

		internal bool NeedInverseY
		{
			get { return needInverseY; }
		}
		
		[System.ComponentModel.Category("Coordinates")]
		public float UAng
		{
			get { return uAng; }
			set { uAng = value; }
		}

		[System.ComponentModel.Category("Coordinates")]
		public float VAng
		{
			get { return vAng; }
			set { vAng = value; }
		}
		
		[System.ComponentModel.Category("Coordinates")]
		public float WAng
		{
			get { return wAng; }
			set { wAng = value; }
		}

		[System.ComponentModel.Category("Coordinates")]
		public float UOffset
		{
			get { return uOffset; }
			set { uOffset = value; }
		}

		[System.ComponentModel.Category("Coordinates")]
		public float VOffset
		{
			get { return vOffset; }
			set { vOffset = value; }
		}

		[System.ComponentModel.Category("Coordinates")]
		public float UScale
		{
			get { return uScale; }
			set { uScale = value; }
		}

		[System.ComponentModel.Category("Coordinates")]
		public float VScale
		{
			get { return vScale; }
			set { vScale = value; }
		}

		[System.ComponentModel.Category("Infos")]
		public NovaTextureType Type
		{
			get { return type; }
		}

		[System.ComponentModel.Category("Options")]
		public NovaTextureReflectionType ReflectionType
		{
			get { return reflectionType; }
			set { reflectionType = value; }
		}

		[System.ComponentModel.Category("Options")]
		public NovaTextureMapType MapType
		{
			get { return mapType; }
			set { mapType = value; }
		}

		[System.ComponentModel.Category("Options")]
		public int MapCoordinateIndex
		{
			get { return mapCoordIndex; }
			set { mapCoordIndex = value; }
		}

		[System.ComponentModel.Browsable(false)]
		public BaseTexture DirectXTexture
		{
			get
			{
				// A disabled texture binds nothing; a cube render returns its target, which is
				// null until CreateCubeRender has run.
				if (!enabled) return null;

				if (isCubeRender) return cubeTexture;
				
				if (loadedTexture != null)
				{
					return loadedTexture.Texture;
				}
				else
					return null;
			}
		}

		public ColorValue ReadTexel(int x,int y)
		{
			return ReadTexel(x,y,0);
		}

		/// <summary>
		/// The address modes are passed on so the loaded texture can wrap or mirror out-of-range
		/// coordinates; with nothing loaded the result is ColorValue.FromArgb(0), all channels
		/// zero.
		/// </summary>
		public ColorValue ReadTexel(int x,int y,int level)
		{
			if (loadedTexture != null)
				return loadedTexture.ReadTexel(x,y,level,uAddressMode,vAddressMode);
			else
				return ColorValue.FromArgb(0);
		}

		public ColorValue ReadTexel(float u,float v)
		{
			if (loadedTexture != null)
				return loadedTexture.ReadTexel(u,v,0,uAddressMode,vAddressMode);
			else
				return ColorValue.FromArgb(0);
		}

		public ColorValue ReadTexel(float u,float v,int level)
		{
			if (loadedTexture != null)
				return loadedTexture.ReadTexel(u,v,level,uAddressMode,vAddressMode);
			else
				return ColorValue.FromArgb(0);
		}

		/// <summary>
		/// The replacement is assigned before the old texture is unloaded; if LoadTexture throws,
		/// the field still holds the previous texture and it is not unloaded.
		/// </summary>
		public void Load(string filename)
		{
			NovaLoadedTexture previous = loadedTexture;
			loadedTexture = DranoLiaCore.LoadTexture(filename,NovaConvertTextureType.None,0,0,0, true, Format.Unknown);
			if (previous != null)
				DranoLiaCore.UnloadTexture(previous);
		}
		
		public void Load(string filename,NovaConvertTextureType convertOption)
		{
			NovaLoadedTexture previous = loadedTexture;
			loadedTexture = DranoLiaCore.LoadTexture(filename,convertOption,0,0,0, true, Format.Unknown);
			if (previous != null)
				DranoLiaCore.UnloadTexture(previous);
		}
		
		public void Load(string filename,NovaConvertTextureType convertOption,float level)
		{
			NovaLoadedTexture previous = loadedTexture;
			loadedTexture = DranoLiaCore.LoadTexture(filename,convertOption, level,0,0, true, Format.Unknown);
			if (previous != null)
				DranoLiaCore.UnloadTexture(previous);
		}
		
		/// <summary>
		/// A true needAlpha becomes GenerateAlphaFromRGB, which the other overload may still drop
		/// when the file's alphaRGB flag is set.
		/// </summary>
		public void LoadMXB(BinaryReader reader,int keyMax,bool needAlpha)
		{
			this.LoadMXB(reader,keyMax,needAlpha ? NovaConvertTextureType.GenerateAlphaFromRGB : NovaConvertTextureType.None);
		}

		/// <summary>
		/// Reads fields in exactly the order SaveMXB writes them, so changing either method means
		/// changing both.
		/// </summary>
		public void LoadMXB(BinaryReader reader,int keyMax,NovaConvertTextureType convertOption)
		{
			string filename="";
			
			type = (NovaTextureType)reader.ReadInt16();

			// A None texture has no further fields in the stream, and the other settings keep
			// their current values.
			if (type == NovaTextureType.None)
				return;
			
			switch(type)
			{
				case NovaTextureType.Bitmap:
					filename = NovaResourceManager.ReadString(reader);
					reflectionType = NovaTextureReflectionType.Multiplicative;
					break;
				case NovaTextureType.Render:
					filename = NovaResourceManager.ReadString(reader);
					// One size is stored for both axes, so textures read from MXB are always
					// square.
					mapSizeX = mapSizeY = reader.ReadInt32();
					reflectionType = NovaTextureReflectionType.Multiplicative;
					break;
				case NovaTextureType.TrueReflection:
					// Reflections have no file name and load no texture; the cube target is only
					// created later by CreateCubeRender.
					mapSizeX = mapSizeY = reader.ReadInt32();
					reflectionType = (NovaTextureReflectionType)reader.ReadByte();
					isCubeRender = true;
					break;
			}
			
			// alphaRGB accepts any nonzero value, while mipmap is set only by exactly 1.
			alphaRGB = (reader.ReadInt16() == 0 ? false : true);	
			level = reader.ReadSingle();
			mipmap = (reader.ReadInt16() == 1);

			// Load the texture
			if (convertOption == NovaConvertTextureType.GenerateAlphaFromRGB)
			{
				// If the file already marks alpha as coming from RGB, conversion is skipped;
				// otherwise alpha will be generated, so it is known to exist.
				if (alphaRGB)
					convertOption = NovaConvertTextureType.None;
				else
					hasAlpha = TextureAlphaState.Yes;
			}

			if (type != NovaTextureType.TrueReflection)
			{
				loadedTexture = DranoLiaCore.LoadTexture(filename,convertOption,level,mapSizeX,mapSizeY,mipmap,Format.Unknown);
			}
			
			mapType = (NovaTextureMapType)reader.ReadInt32();

			// The type test comes first so that a TrueReflection texture, with no loaded texture,
			// never dereferences loadedTexture.
			if (type == NovaTextureType.TrueReflection || loadedTexture.IsCube)
				mapType = NovaTextureMapType.Cubic;

			mapCoordIndex = reader.ReadInt32();
			
			// Same opaque-format list as HasAlpha, applied when the file says alpha comes from RGB
			// and the texture is a plain 2D one.
			if ((alphaRGB)&& (loadedTexture != null) && (!loadedTexture.IsCube) && (loadedTexture.Texture != null))
			{
				Microsoft.DirectX.Direct3D.Texture texture = loadedTexture.Texture as Microsoft.DirectX.Direct3D.Texture;

				Microsoft.DirectX.Direct3D.SurfaceDescription description = texture.GetLevelDescription(0);
					
				if (description.Format == Format.R3G3B2 || description.Format == Format.R5G6B5  || description.Format == Format.X8R8G8B8 || description.Format == Format.R8G8B8 || description.Format == Format.Dxt1 )
				{
					hasAlpha = TextureAlphaState.No;
				}
				else
					hasAlpha = TextureAlphaState.Yes;
			}
			
			uAng = reader.ReadSingle();
			vAng = reader.ReadSingle();
			wAng = reader.ReadSingle();

			uScale = reader.ReadSingle();
			vScale = reader.ReadSingle();
			uOffset = reader.ReadSingle();
			vOffset = reader.ReadSingle();

			// A mirror flag of 1 switches to Mirror addressing, doubles the scale and remaps the
			// offset; for example uScale 1 and uOffset 0.4 become 2 and 0.1, and vOffset 0.2
			// becomes -0.3. A flag of 0 leaves the address mode as it was.
			if (reader.ReadInt32() == 1)
			{
				uAddressMode = Microsoft.DirectX.Direct3D.TextureAddress.Mirror;
				uScale *= 2.0f;
				uOffset *= 0.25f;
			}

			if (reader.ReadInt32() == 1)
			{
				vAddressMode = Microsoft.DirectX.Direct3D.TextureAddress.Mirror;
				vScale *= 2.0f;
				vOffset = - 0.5f + vOffset;
			}
		
			needInverseY = true;

			noiseAmount = reader.ReadSingle();
			noisePhase = reader.ReadSingle();

			// Each interpolator reads its key count first and then its keys, in the same U offset,
			// V offset, U scale, V scale order that SaveMXB writes.
			itpUOffset.Init(reader.ReadInt32(),keyMax,reader);
			itpVOffset.Init(reader.ReadInt32(),keyMax,reader);	
			itpUScale.Init(reader.ReadInt32(),keyMax,reader);
			itpVScale.Init(reader.ReadInt32(),keyMax,reader);
		}
		
		/// <summary>
		/// With CopyRessources, backslashes and colons become underscores so the file is copied
		/// flat into the output directory, for example textures\wood.dds as textures_wood.dds, and
		/// the flattened name is the one written. Copy errors, such as a target that already
		/// exists, are ignored and the name is still written.
		/// </summary>
		internal void SaveBitmapTextureFileName(BinaryWriter writer,NovaScene.SaveOptions options,NovaScene parentScene)
		{
			string relativeDirectory = NovaResourceManager.GetRelativeDirectory(parentScene.TargetOutputDir,loadedTexture.Filename);
			
			// If we have to copy the ressources write it now !
			if ((options & NovaScene.SaveOptions.CopyRessources) != 0)
			{
				try
				{
					relativeDirectory = relativeDirectory.Replace("\\" ,"_");
					relativeDirectory = relativeDirectory.Replace(":","_");
					System.IO.File.Copy(System.IO.Path.Combine(loadedTexture.Directory,loadedTexture.Filename),System.IO.Path.Combine(parentScene.TargetOutputDir,relativeDirectory));
				}
				catch
				{
				}
			}

			NovaResourceManager.Write(writer,relativeDirectory);
		}

		/// <summary>
		/// Writes the stream that LoadMXB reads, field for field.
		/// </summary>
		internal void SaveMXB(BinaryWriter writer,NovaScene.SaveOptions options,NovaScene parentScene)
		{
			writer.Write((short)type);
			
			if (type == NovaTextureType.None)
				return;

			switch(type)
			{
				case NovaTextureType.Bitmap:
					this.SaveBitmapTextureFileName(writer,options,parentScene);
					break;
				case NovaTextureType.Render:
					// Only mapSizeX is written because LoadMXB reads one size for both axes.
					NovaResourceManager.Write(writer,loadedTexture.Filename);
					writer.Write(mapSizeX);
					break;
				case NovaTextureType.TrueReflection:
					writer.Write(mapSizeX);
					writer.Write((byte)reflectionType);
					break;
			}
			
			writer.Write((short)(alphaRGB ? 1 : 0));
			writer.Write(level);
			writer.Write((short)(mipmap ? 1 : 0));

			writer.Write((int)MapType);

			writer.Write(mapCoordIndex);
			writer.Write(uAng);
			writer.Write(vAng);
			writer.Write(wAng);
			// Reverses the mirror remapping done on load: scale 2 goes back to 1, uOffset 0.1 to
			// 0.4 and vOffset -0.3 to 0.2, so a load followed by a save keeps the stored values.
			writer.Write(uAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror ? uScale / 2.0f : uScale);
			writer.Write(vAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror ? vScale / 2.0f : vScale);
			writer.Write(uAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror ? uOffset / 0.25f : uOffset);
			writer.Write(vAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror ? vOffset + 0.5f : vOffset);
			// The mirror flags come after the scale and offset values, matching the read order in
			// LoadMXB.
			if (uAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror)
				writer.Write(1);
			else
				writer.Write(0);

			if (vAddressMode == Microsoft.DirectX.Direct3D.TextureAddress.Mirror)
				writer.Write(1);
			else
				writer.Write(0);

			writer.Write(noiseAmount);
			writer.Write(noisePhase);

			itpUOffset.SaveMXB(writer);
			itpVOffset.SaveMXB(writer);
			itpUScale.SaveMXB(writer);
			itpVScale.SaveMXB(writer);
		}
		
		/// <summary>
		/// Requires a loaded texture; BeginRender and EndRender only forward to it and must be
		/// called as a pair.
		/// </summary>
		internal void BeginRender()
		{
			loadedTexture.BeginRender();
		}

		internal void EndRender()
		{
			loadedTexture.EndRender();
		}

		/// <summary>
		/// Direct3D requires default-pool resources such as this cube target to be released before
		/// the device is reset. isCubeRender stays set, so DirectXTexture returns null until
		/// CreateCubeRender runs again.
		/// </summary>
		internal void Invalidate()
		{
			if (isCubeRender && cubeTexture != null)
			{
				renderToEnvMap.Dispose();
				cubeTexture.Dispose();
				
				cubeTexture = null;
				renderToEnvMap = null;
			}
		}

		internal void Validate()
		{
		}
			
		/// <summary>
		/// Only Ready interpolators overwrite their field; the other offsets and scales keep their
		/// loaded or assigned values.
		/// </summary>
		internal void Animate(int animationKey)
		{
			if (itpUOffset.Ready)
				uOffset = itpUOffset.GetValue(animationKey);

			if (itpVOffset.Ready)
				vOffset = itpVOffset.GetValue(animationKey);

			if (itpUScale.Ready)
				uScale = itpUScale.GetValue(animationKey);

			if (itpVScale.Ready)
				vScale = itpVScale.GetValue(animationKey);
		}

		internal void ResetInterpolators()
		{
			itpUOffset.Reset();
			itpVOffset.Reset();
			itpUScale.Reset();
			itpVScale.Reset();
		}
		
		internal void CreateCubeRender(int size)
		{
			// One mip level, used as a render target in the back buffer format and the default
			// pool.
			cubeTexture = new CubeTexture(DranoLiaCore.D3DDevice, size, 1,Usage.RenderTarget,DranoLiaCore.BackBufferFormat,Pool.Default);
			
			SurfaceDescription s = cubeTexture.GetLevelDescription(0);
			
			// Sized from the created level-0 surface, with a depth buffer in the device's depth
			// format, so each face can be drawn with depth testing.
			renderToEnvMap = new RenderToSurface(DranoLiaCore.D3DDevice, s.Width, s.Height ,s.Format,true,DranoLiaCore.DepthBufferFormat);

			isCubeRender = true;
		}
		
		/// <summary>
		/// The face index is cast straight to CubeMapFace; the surface handle is released once
		/// BeginScene has taken it. Call this only after CreateCubeRender and before EndCubeRender.
		/// </summary>
		internal void BeginCubeRender(int face)
		{
			using (Surface surf = cubeTexture.GetCubeMapSurface((CubeMapFace)face,0))
			{	
				renderToEnvMap.BeginScene(surf);
			}
		}

		internal void EndCubeRender()
		{
			// Filter.None means no mip levels are generated when the scene ends; the target has
			// only one level.
			renderToEnvMap.EndScene(Filter.None);
		}

		/// <summary>
		/// Moves the point so the rotation centre is (0.5, 0.5, 0.5) shifted by the offsets,
		/// rotates it with yaw VAng, pitch UAng and roll WAng, scales U and V, and moves it back.
		/// With zero angles and offsets and UScale 2, the point (0,0,0) becomes (-0.5,0,0).
		/// </summary>
		void PrepareRowForTextureGeneration(ref Vector3 t)
		{
			Matrix m = Matrix.RotationYawPitchRoll(VAng,UAng,WAng);
			
			t.X = t.X - (UOffset + 0.5f );
			t.Y = t.Y - (VOffset + 0.5f );
			t.Z = t.Z - 0.5f ;

			t.TransformCoordinate(m);
			
			if (UScale != 1)		
			{
				t.X *= UScale;
			}
			
			if (VScale != 1)		
			{
				t.Y *= VScale;
			}
					
			t.X += 0.5f;
			t.Y += 0.5f;
			t.Z += 0.5f;
		}

		/// <summary>
		/// Transforms the origin and the U and V unit points; the differences form the basis rows,
		/// and the transformed origin becomes the third row, where Direct3D takes the translation
		/// for 2D texture coordinates. With default settings this gives the identity; with UScale 2
		/// it gives u' = 2u - 0.5, a scale about the centre 0.5.
		/// </summary>
		public Matrix ComputeTextureMatrix()
		{
			Matrix result;

			Vector3 t0 = new Vector3(0,0,0);
			Vector3 t1 = new Vector3(1,0,0);
			Vector3 t2 = new Vector3(0,1,0);

			result = Matrix.Identity;
				
			PrepareRowForTextureGeneration(ref t0);
			PrepareRowForTextureGeneration(ref t1);
			PrepareRowForTextureGeneration(ref t2);

			t1 = t1 - t0;
			t2 = t2 - t0;

			result.M11 = t1.X;
			result.M12 = t1.Y;
			result.M13 = t1.Z;

			result.M21 = t2.X;
			result.M22 = t2.Y;
			result.M23 = t2.Z;
			
			result.M31 = t0.X;
			result.M32 = t0.Y;
			
			// Maps v to 1 - v after the other transforms.
			if (NeedInverseY)
			{
				Matrix m = Matrix.Identity;
				m.M22 = -1;
				m.M32 = 1;

				result *= m;
			}

			return result;
		}

		/// <summary>
		/// Settings and interpolator keys are copied, and the clone shares the loaded texture as one
		/// more user of it. A cube render target is not shared with the clone.
		/// </summary>
		public object Clone()
		{
			NovaTexture texure = new NovaTexture();
			
			texure.loadedTexture = loadedTexture;
			// The lock on DranoLiaCore.LoadedTextures serializes this count change with any other
			// code that locks the same collection.
			if (loadedTexture != null)
				lock (DranoLiaCore.LoadedTextures)
					loadedTexture.Counter++;
			texure.enabled = enabled;
			texure.alphaRGB = alphaRGB;
			texure.mipmap = mipmap;
			texure.mipFilter = mipFilter;
			texure.type = type;
			texure.reflectionType = reflectionType;
			texure.mapType = mapType;
			// The flag is copied but the cube target is not, so the clone's DirectXTexture returns
			// null until it calls its own CreateCubeRender.
			texure.isCubeRender = isCubeRender;
			texure.hasAlpha = hasAlpha;
			texure.mapCoordIndex = mapCoordIndex;
			texure.needInverseY = needInverseY;
			texure.level = level;
			texure.mapSizeX = mapSizeX;
			texure.mapSizeY = mapSizeY;

			texure.uAng = uAng;
			texure.vAng = vAng;
			texure.wAng = wAng;
			texure.uScale = uScale;
			texure.vScale = vScale;
			texure.uOffset = uOffset;
			texure.vOffset = vOffset;
			
			texure.UAddressMode = uAddressMode;
			texure.VAddressMode = vAddressMode;
			
			texure.noiseAmount = noiseAmount;
			texure.noisePhase = noisePhase;
			
			// The clone's fresh interpolators receive copies of the keys, so animating one texture
			// does not change the other's interpolators.
			itpUOffset.CopyTo(texure.itpUOffset);
			itpVOffset.CopyTo(texure.itpVOffset);
			itpUScale.CopyTo(texure.itpUScale);
			itpVScale.CopyTo(texure.itpVScale);

			return texure;
		}
		
		/// <summary>
		/// The loaded texture is handed back to DranoLiaCore.UnloadTexture instead of being
		/// disposed here.
		/// </summary>
		public void Dispose()
		{
			// loadedTexture is set to null at the end, so a second Dispose does not unload it
			// again.
			if (cubeTexture != null)
				cubeTexture.Dispose();
			if (renderToEnvMap != null)
				renderToEnvMap.Dispose();

			if (loadedTexture != null)
				DranoLiaCore.UnloadTexture(loadedTexture);
			
			loadedTexture = null;
		}
	}
}
