/*
 * Provides a cartoon-shading material that draws meshes with an effect file and three small
 * generated lookup textures: a banded fill ramp, an edge strip and a specular strip. The
 * constructor fetches effect handles first, because the option setters and the texture builders
 * use them to rebind each rebuilt texture. Each draw goes through Render, which checks the mesh
 * stride, then PreparePipeline pushes matrices, fog range, technique, eye and light data, then the
 * effect passes run, then RestorePipeline. LoadMXB and SaveMXB read and write the options in the
 * same order. Dispose releases the generated textures and the assigned diffuse texture.
 */
using System;
using System.Drawing;
using System.ComponentModel.Design;
using System.ComponentModel;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using EvleDex;

namespace EvleDex
{
	/// <summary>
	/// Cartoon shading material.
	/// </summary>
	public class NovaCartoonShader: NovaShaderMaterial
	{
		#region Attributes

		#region Options

		/// <summary>
		/// Diffuse and ambient only affect the fill ramp, so their setters rebuild it; specular is
		/// pushed as a colour on every draw instead.
		/// </summary>
		private System.Drawing.Color diffuse=Color.White;
		private System.Drawing.Color ambient=Color.Black;
		private System.Drawing.Color specular=Color.White;
		private int levels=2;
		private float specularLevel=0.0f;
		private float edgeWidth=0.1f;
		private NovaTexture diffuseTexture=null;
		/// <summary>
		/// Scene light ID read from MXB data; it is resolved into light lazily in PreparePipeline.
		/// </summary>
		private int lightID=0;
		private NovaLight light=null;

		#endregion

		#region Internal Variables

		/// <summary>
		/// Generated lookup textures owned by this material, replaced and disposed whenever their
		/// option changes.
		/// </summary>
		private NovaTexture textureFill=null;
		private NovaTexture textureEdge=null;
		private NovaTexture textureSpecular=null;
		/// <summary>
		/// Handles into the effect, fetched once in the constructor and reused on every draw.
		/// </summary>
		private Microsoft.DirectX.Direct3D.EffectHandle worldViewProjectionHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle worldHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle fillHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle edgeHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle specularHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle diffuseHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle matrixHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle diffuseTechnique=null;
		private Microsoft.DirectX.Direct3D.EffectHandle baseTechnique=null;
		private Microsoft.DirectX.Direct3D.EffectHandle specColorHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle eyePosHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle lightVectorHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle lightTypeHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle lightColorHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle fogStartHandle=null;
		private Microsoft.DirectX.Direct3D.EffectHandle fogEndHandle=null;

		#endregion

		#endregion

		#region Public Properties

		#region Options

		/// <summary>
		/// Diffuse Color, this is the "main" color for cartoon effects
		/// </summary>
		[Category("Options")] public Color Diffuse { get { return diffuse; } set { diffuse=value; ConstructFillTexture(); } }

		/// <summary>
		/// Ambient Color for "adjusting" the FillTexture colors with it
		/// </summary>
		[Category("Options")] public Color Ambient { get { return ambient; } set { ambient=value; ConstructFillTexture(); } }

		/// <summary>
		/// Specular Color, self explainatory name properties
		/// </summary>
		[Category("Options")] public Color Specular { get { return specular; } set { specular=value; } }

		/// <summary>
		/// How many levels the cartoon lighting will have
		/// </summary>
		[Category("Options")] public int Levels { get { return levels; } set { levels=value; ConstructFillTexture(); } }

		/// <summary>
		/// How much white specular there will be
		/// </summary>
		[Category("Options")] public float SpecularLevel { get { return specularLevel; } set { specularLevel=value; if(textureSpecular!=null) textureSpecular.Dispose(); textureSpecular=CartoonTextureSpecular(); effect.SetValue(specularHandle, textureSpecular.DirectXTexture); } }

		/// <summary>
		/// Specifies the width of the black edge
		/// </summary>
		[Category("Options")] public float EdgeWidth { get { return edgeWidth; } set { edgeWidth=value; if(textureEdge!=null) textureEdge.Dispose(); textureEdge=CartoonTextureEdge(); effect.SetValue(edgeHandle, textureEdge.DirectXTexture); } }

		/// <summary>
		/// Diffuse Texture Layer
		/// </summary>
		[Browsable(false)] public NovaTexture DiffuseTexture { get { return diffuseTexture; } set { diffuseTexture=value; } }

		/// <summary>
		/// Light
		/// </summary>
		[Browsable(false)] public NovaLight Light { get { return light; } set { light=value; } }

		#endregion

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name</param>
		public NovaCartoonShader(string name, NovaScene scene): base(name, "EvleDex.Materials.Shaders.Fx.cartoon.fx", null, scene, true)
		{
			// get shader handles for parameters
			worldViewProjectionHandle=effect.GetParameter(null,"WorldViewProj");
			worldHandle=effect.GetParameter(null,"World");
			fillHandle=effect.GetParameter(null,"TextureFill");
			edgeHandle=effect.GetParameter(null,"TextureEdge");
			specularHandle=effect.GetParameter(null,"TextureSpecular");
			diffuseHandle=effect.GetParameter(null,"TextureDiffuse");
			matrixHandle=effect.GetParameter(null,"DiffuseMatrix");
			// Two techniques exist; PreparePipeline picks one per draw depending on whether a
			// diffuse texture is set.
			diffuseTechnique=effect.GetTechnique("DiffuseTechnique");
			baseTechnique=effect.GetTechnique("BaseTechnique");
			specColorHandle=effect.GetParameter(null,"specColor");
			eyePosHandle=effect.GetParameter(null,"eyePos");
			lightVectorHandle=effect.GetParameter(null,"lightVector");
			lightTypeHandle=effect.GetParameter(null,"isLightPoint");
			lightColorHandle=effect.GetParameter(null,"lightColor");
			fogStartHandle=effect.GetParameter(null,"fogStart");
			fogEndHandle=effect.GetParameter(null,"fogEnd");

			// set vertex format
			vertexElements=new VertexElement[] 
				{
					new VertexElement(0, 0, DeclarationType.Float3,	DeclarationMethod.Default, DeclarationUsage.Position				, 0),
					new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal				, 0),
					new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate	, 0),
					VertexElement.VertexDeclarationEnd 
				};

			// The declaration is built from the layout above: position at byte 0, normal at 12,
			// one UV pair at 24.
			ComputeVertexDeclaration();

			// compute active technique
			SelectActiveTechnique();

			// The ramps of the default levels and colours, as the setters build them.
			ConstructFillTexture();
			// Assigning each property to itself runs its setter, which builds the specular and
			// edge textures and binds them; this only works after the handles above are fetched.
			SpecularLevel=specularLevel;
			EdgeWidth=edgeWidth;
		}

		/// <summary>
		/// Replaces the fill ramp: disposes the old texture, builds a new one from levels, ambient
		/// and diffuse, and binds it to TextureFill.
		/// </summary>
		private void ConstructFillTexture()
		{
			if(textureFill!=null) textureFill.Dispose();
			textureFill=CartoonTextureFill();
			effect.SetValue(fillHandle, textureFill.DirectXTexture);
		}

		#region material infos

		[Category("Infos")]
		public override bool IsTransparent { get { return false; } }

		/// <summary>
		/// Opacity follows the diffuse texture's alpha; without a texture the material is opaque.
		/// </summary>
		[Category("Infos")]
		public override bool IsOpacity { get { if(diffuseTexture==null) return false; return diffuseTexture.HasAlpha; } }

		[Category("Infos")]
		public override bool IsSupported
		{
			get
			{
				// Unsupported if no technique was selected or the device lacks vertex and pixel
				// shader 1.1.
				if(this.activeTechnique==null) return false;
				if(DranoLiaCore.VertexShaderVersion<new System.Version(1,1)) return false;
				if(DranoLiaCore.PixelShaderVersion<new System.Version(1,1)) return false;

				return true;
			}
		}

		#endregion

		#endregion

		#region Animation

		public override bool Animate(int level, int step)
		{
			// Adds nothing to the base animation; it only passes the base result through.
			if(!base.Animate(level,step)) return false;
			return true;
		}

		#endregion

		#region Up and Down

		protected override void PreparePipeline(NovaSubObject subobject)
		{
			base.PreparePipeline(subobject);

			// compute world matrix
			Matrix world=ComputeWorldMatrix(subobject.Parent);

			// concatenate world view and projection matrix by hand (else flicker bugs...)
			effect.SetValue(worldViewProjectionHandle, world*DranoLiaCore.TransformMatrix);

			// sets the world matrix
			effect.SetValue(worldHandle,world);

			// setup fog
			effect.SetValue(fogStartHandle, this.ParentScene.ActiveCamera.NearPlane);
			// Fog spans the active camera's full near-to-far range.
			effect.SetValue(fogEndHandle, this.ParentScene.ActiveCamera.FarPlane);

			// process the diffuse texture
			if(diffuseTexture!=null)
			{
				// With a diffuse texture, its texture and texture matrix are bound and
				// DiffuseTechnique is used; otherwise BaseTechnique is used.
				effect.SetValue(diffuseHandle, diffuseTexture.DirectXTexture);
				effect.SetValue(matrixHandle, diffuseTexture.ComputeTextureMatrix());
				effect.Technique=diffuseTechnique;
			}
			else
				effect.Technique=baseTechnique;

			// affects the specular color
			effect.SetValue(specColorHandle, ColorValue.FromColor(specular));

			// affects the camera position
			Vector3 eyePosition=this.ParentScene.ActiveCamera.GlobalPosition;
			AffectVector3(eyePosHandle, eyePosition);

			// The light is looked up from lightID on the first draw and cached; once set, later
			// draws reuse it.
			if(light==null) light=ParentScene.GetLight(lightID);

			if(light!=null)
			{
				Vector3 dir;
				// A point light sends its position, any other type its direction; isLightPoint
				// tells the shader which one it got.
				if(light.Type==LightType.Point) dir=light.PositionForPipeline; else dir=light.DirectionForPipeline;

				AffectVector3(lightVectorHandle, dir);
				effect.SetValue(lightTypeHandle, light.Type==LightType.Point);
				effect.SetValue(lightColorHandle, light.Diffuse);			
			}

			DranoLiaCore.CleanTextureStages();
		}

		/// <summary>
		/// Runs the base restore, then resets the core texture caches after the effect has bound
		/// its own textures.
		/// </summary>
		protected override void RestorePipeline(NovaSubObject subobject)
		{
			base.RestorePipeline (subobject);
			DranoLiaCore.ResetTexturesCaches();
		}

		/// <summary>
		/// Meshes whose stride differs from the legal stride are skipped without drawing anything.
		/// </summary>
		public override void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
		{
			// test if the current mesh is compatible with the material
			if(!(subobject.Parent.StrideSize==legalStrideSize)) return;

			// prepare device
			PreparePipeline(subobject);

			// actual rendering of object, using the given parameters
			int passCount=effect.Begin(FX.None);
			// Runs every pass the effect reported from Begin, between Begin and End.
			Render(passCount, subobject);
			effect.End();

			// restore device
			RestorePipeline(subobject);
		}

		/// <summary>
		/// Reports position, normal and one texture coordinate set, matching the vertex elements
		/// built in the constructor.
		/// </summary>
		public override VertexFormats GetFVF(ref int strideSize)
		{
			strideSize=legalStrideSize;
			this.fvf=VertexFormats.Position	// position part
				|VertexFormats.Normal			// normal part
				|VertexFormats.Texture1			// texture coordinates part
				;

			return fvf;
		}

		#endregion

		#region MXB Serialization

		protected internal override void LoadMXB(System.IO.BinaryReader reader)
		{
			base.LoadMXB(reader);

			// Levels and edge width are read into locals and applied at the end, so the fill ramp
			// is rebuilt only after the diffuse and ambient colours are loaded.
			int levels=reader.ReadInt32();
			float edgeWidth=reader.ReadSingle();
			diffuse=Color.FromArgb(NovaResourceManager.ReadColorValue(reader).ToArgb());
			diffuseTexture=new NovaTexture();
			diffuseTexture.LoadMXB(reader, this.ParentScene.AnimationKeyMax, true);
			// A texture slot that loaded no DirectX texture is treated as having no diffuse
			// texture, which selects BaseTechnique.
			if(diffuseTexture.DirectXTexture==null) diffuseTexture=null;
			ambient=Color.FromArgb(NovaResourceManager.ReadColorValue(reader).ToArgb());
			specular=Color.FromArgb(NovaResourceManager.ReadColorValue(reader).ToArgb());
			// Assigning through the property rebuilds and rebinds the specular strip immediately.
			this.SpecularLevel=reader.ReadSingle();
			// Stored IDs are shifted by the scene's InternalIDDecal; a stored 0 stays 0 rather
			// than being shifted.
			lightID=reader.ReadInt32()+ParentScene.InternalIDDecal;
			if(lightID==ParentScene.InternalIDDecal) lightID=0;
			// A flag of 1 turns culling off; any other value leaves the cull mode from the base
			// load.
			if(reader.ReadInt32()==1) this.CullMode=Cull.None;

			this.Levels=levels;
			this.EdgeWidth=edgeWidth;	
		}

		protected internal override void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
		{
			base.SaveMXB (writer, options);
			writer.Write(levels);		// levels
			writer.Write(edgeWidth);	// EdgeWidth
			NovaResourceManager.WriteColorValue(writer,ColorValue.FromColor(diffuse));	// diffuse
			// Without a diffuse texture, a None texture-type tag is written in its place so the
			// texture slot is still present when loading.
			if(diffuseTexture!=null) diffuseTexture.SaveMXB(writer, options, this.ParentScene); else writer.Write((Int16)NovaTexture.NovaTextureType.None);
			NovaResourceManager.WriteColorValue(writer,ColorValue.FromColor(ambient));	// ambient
			NovaResourceManager.WriteColorValue(writer,ColorValue.FromColor(specular));	// specular	
			writer.Write(specularLevel);		// Specular level
			// Writes 0 when no light has been resolved yet, which LoadMXB maps back to 0.
			if(light==null) writer.Write(0); else writer.Write(light.ID);		// light ID
			if(this.CullMode==Cull.None) writer.Write(1); else writer.Write(0);
		}

		#endregion

		#region Texture Construction

		/// <summary>
		/// Builds a one-row ramp of levels bands, 32 texels each. Example: levels=2, black ambient,
		/// white diffuse gives band 0 = (1*255/2+0)*255/255 = 127 and band 1 = 255, using integer
		/// division.
		/// </summary>
		private NovaTexture CartoonTextureFill()
		{
			int wd=32;
			int[,] buffer=new int[levels*wd,1];
			for(int i=0; i<levels; i++)
			{
				// Each band moves from the ambient value toward 255 in equal integer steps, and
				// the result is scaled by the diffuse channel.
				int r=((i+1)*(255-ambient.R)/this.levels+ambient.R)*diffuse.R/255;
				int g=((i+1)*(255-ambient.G)/this.levels+ambient.G)*diffuse.G/255;
				int b=((i+1)*(255-ambient.B)/this.levels+ambient.B)*diffuse.B/255;
				for(int j=0; j<wd; j++)
					buffer[i*wd+j,0]=new ColorValue(r,g,b).ToArgb();
			}

			return NovaTextureFromBuffer(buffer);
		}

		/// <summary>
		/// Builds a 128-texel strip, black below (1-specularLevel)*128 and white above. Example:
		/// 0.25 gives 96 black and 32 white texels, and 0 gives all black.
		/// </summary>
		private NovaTexture CartoonTextureSpecular()
		{
			int wd=128;

			int[,] buffer=new int[wd,1];
			for(int i=0; i<wd; i++)
			{
				if(i<(1.0f-specularLevel)*wd) buffer[i,0]=Color.Black.ToArgb();
				else buffer[i,0]=Color.White.ToArgb();
			}

			return NovaTextureFromBuffer(buffer);
		}

		/// <summary>
		/// Builds a 64-texel strip whose first texels are black while i &lt; 64*edgeWidth. Example:
		/// 0.1 gives a threshold of 6.4, so texels 0 to 6 are black and the other 57 are white.
		/// </summary>
		private NovaTexture CartoonTextureEdge()
		{
			int wd=64;

			int[,] buffer=new int[wd,1];
			for(int i=0; i<wd; i++)
			{
				if(i<wd*edgeWidth) buffer[i,0]=new ColorValue(0,0,0).ToArgb();
				else buffer[i,0]=new ColorValue(255,255,255).ToArgb();
			}

			return NovaTextureFromBuffer(buffer);
		}

		/// <summary>
		/// The buffer's first dimension becomes the texture width and the second its height; level
		/// 0 is locked, the ints are written as A8R8G8B8 texels, and the texture is unlocked.
		/// </summary>
		private NovaTexture NovaTextureFromBuffer(int[,] buffer)
		{
			int rowPitch=0;

			NovaTexture tex=new NovaTexture(buffer.GetLength (0), buffer.GetLength (1), false, Format.A8R8G8B8);
			Texture t=tex.DirectXTexture as Texture;
			
			GraphicsStream stream=t.LockRectangle(0, LockFlags.None, out rowPitch);

			stream.Write(buffer);
			t.UnlockRectangle(0);
		
			return tex;
		}

		#endregion

		#region IDisposable Membres

		/// <summary>
		/// Disposes the assigned diffuse texture as well, so a texture handed to this material is
		/// owned by it after that.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if(diffuseTexture!=null) diffuseTexture.Dispose();
			if(textureFill!=null) textureFill.Dispose();
			if(textureEdge!=null) textureEdge.Dispose();
			if(textureSpecular!=null) textureSpecular.Dispose();
		}

		#endregion
	}
}
