/*
 * Renders a subobject with a glass effect. The constructor loads the embedded glass.fx shader,
 * looks up its parameters by name, builds a one-row fresnel lookup texture and declares a
 * position-plus-normal vertex layout. Render checks support and stride, then feeds the effect the
 * fog range, matrices, reflection cube map, fresnel texture, eye position, reflection and
 * refraction strengths, per-channel refraction levels and optional specular light data, runs its
 * passes and restores the pipeline. LoadMXB and SaveMXB read and write the options in the same
 * order. The light is stored by ID and resolved lazily on the next lit render.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using System.ComponentModel;

namespace EvleDex
{
	public class NovaGlassShader : NovaShaderMaterial
	{
		/// <summary>
		/// Reflection and refraction strengths are sent to the effect on each Render; the three
		/// levels below go together as the etas array in red, green, blue order.
		/// </summary>
		private float reflection = 1.0f;
		private float refraction = 1.0f;
		private float redLevel = 0.8f;
		private float greenLevel = 0.82f;
		private float blueLevel = 0.84f;
		/// <summary>
		/// Holds the reflection cube map. CubeTexture and ReflectionTexture both read and write
		/// this one field; the constructor replaces it, and LoadMXB reads its contents from the
		/// stream.
		/// </summary>
		private NovaTexture cubeTexture = null;

		/// <summary>
		/// These handles are fetched once in the constructor and reused on every Render, so
		/// parameters are not looked up by name each frame.
		/// </summary>
		private EffectHandle worldViewProjectionHandle;
		private EffectHandle worldHandle;
		private EffectHandle fogStartHandle = null;
		private EffectHandle fogEndHandle = null;
		private EffectHandle eyePosHandle;
		private EffectHandle cubeTextureHandle;        
        private EffectHandle fresnelHandle;
        private EffectHandle reflectionHandle;
        private EffectHandle refractionHandle;
        private EffectHandle refractionLevelsHandle;

		private Texture fresnelTexture = null;

		[Category("Options")]
		public float Reflection
		{
			get { return reflection; }
			set { reflection = value; }
		}
		[Category("Options")]
		public float Refraction
		{
			get { return refraction; }
			set { refraction = value; }
		}
		[Category("Options")]
		public float RedLevel
		{
			get { return redLevel; }
			set { redLevel = value; }
		}
		[Category("Options")]
		public float GreenLevel
		{
			get { return greenLevel; }
			set { greenLevel = value; }
		}
		[Category("Options")]
		public float BlueLevel
		{
			get { return blueLevel; }
			set { blueLevel = value; }
		}


		[Browsable(false)]
		public NovaTexture CubeTexture
		{
			get { return cubeTexture; }
			set { cubeTexture = value; }
		}

		/// <summary>
		/// Exposes the same cube map as CubeTexture through the base material's reflection slot.
		/// </summary>
		[Browsable(false)]
		public override NovaTexture ReflectionTexture
		{
			get { return cubeTexture; }
			set { cubeTexture = value; }
		}

        /// <summary>
        /// A light set here wins over the ID read by LoadMXB, because Render only resolves lightID
        /// while light is null.
        /// </summary>
        [Browsable(false)]
		public NovaLight Light
		{
			get { return light; }
			set { light = value; }
		}

		// Specular management
        private EffectHandle lightWSHandle;
        private EffectHandle omniLightHandle;
        private EffectHandle specularHandle;
        private EffectHandle specularPowerHandle;
        private EffectHandle useSpecularHandle;
        private NovaLight light = null;
        /// <summary>
        /// Scene light ID read by LoadMXB, already offset by the scene's InternalIDDecal; 0 means
        /// no light.
        /// </summary>
        private int lightID = 0;
        private float specularPower = 40.0f;

        [Category("Options")]
		public float SpecularPower
		{
			get { return specularPower; }
			set { specularPower = value; }
		}

		#region Constructor & Destructor
		/// <summary>
		/// Passes the embedded glass.fx resource name, no extra assembly and full precision to the
		/// base, which compiles the effect before any handle lookup here.
		/// </summary>
		protected internal NovaGlassShader(string name, NovaScene parent) : base(name, @"EvleDex.Materials.Shaders.Fx.glass.fx", null, parent, false)
		{
			// Get handlers
			worldViewProjectionHandle = effect.GetParameter(null, "WorldViewProj");
			worldHandle = effect.GetParameter(null, "World");
			eyePosHandle = effect.GetParameter(null, "Eye_PositionWS");
			cubeTextureHandle = effect.GetParameter(null, "cubeMap");
			reflectionHandle = effect.GetParameter(null, "reflectStrength");
			refractionHandle = effect.GetParameter(null, "refractStrength");
			refractionLevelsHandle = effect.GetParameter(null, "etas");

            lightWSHandle = effect.GetParameter(null, "Light_WS");
            omniLightHandle = effect.GetParameter(null, "OmniLight");
            specularHandle = effect.GetParameter(null, "SpecularColor");
            specularPowerHandle = effect.GetParameter(null, "SpecularPower");
            useSpecularHandle = effect.GetParameter(null, "useSpecular");
			fogStartHandle = effect.GetParameter(null, "fogStart");
			fogEndHandle = effect.GetParameter(null, "fogEnd");
			fresnelHandle = effect.GetParameter(null, "fresnelTex");

			// Build fresnel texture
			fresnelTexture = new Texture(DranoLiaCore.D3DDevice, 256, 1, 0, Usage.None, Format.A8R8G8B8, Pool.Managed);
			// Fills the 256 by 1 texture created above, which has a full mip chain (level count
			// 0), by calling ColorFillFresnel for each texel with its coordinate along the row.
			TextureLoader.FillTexture(fresnelTexture, new Fill2DTextureCallback(ColorFillFresnel));

			// Get active technique
            this.SelectActiveTechnique();

			// Create internal texture
			cubeTexture = new NovaTexture();

			// Create vertex declaration
			vertexElements = new VertexElement[]
				{ 
					new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
					new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
					VertexElement.VertexDeclarationEnd
				};
            // The declaration is a 12-byte position followed by a normal at offset 12, so
            // legalStrideSize becomes 24; Render skips meshes with any other stride.
            this.ComputeVertexDeclaration();
        }
		/// <summary>
		/// The finalizer releases the GPU resources through Dispose if the owner did not.
		/// </summary>
		~NovaGlassShader()
		{
			this.Dispose();
		}
        #endregion

        #region Fresnel
        // Fill texture
        private Vector4 ColorFillFresnel(Vector2 texCoord, Vector2 texelSize)
        {
		    const float x0 = 0.2f;
		    const float n = 4.0f;
		    // The same value goes into all four channels: f = 0.2 + 0.8 * (1 - u)^4, with u
		    // clamped below at 0. For u = 0, f = 1; for u = 0.5, f = 0.2 + 0.8 * 0.0625 = 0.25;
		    // for u = 1, f = 0.2.
		    float f = x0 + (1-x0)*(float)System.Math.Pow(1-System.Math.Max(texCoord.X,0), n);
		    return new Vector4(f,f,f,f);
        }
        #endregion

        #region Infos
        [Category("Infos")]
		public override bool IsSupported
		{
			// Reports false when no technique validated on this device, or when vertex or pixel
			// shader support is below 2.0; Render then falls back to the empty material.
			get
			{
				// DX shader part
				if (activeTechnique == null) return false;

				// VP 2.0
				if (DranoLiaCore.VertexShaderVersion < new Version(2,0)) return false;
				if (DranoLiaCore.PixelShaderVersion < new Version(2, 0))return false;

				return true;
			}
        }
        #endregion

        #region Vertex descl

        #region Pipeline
        protected override void RestorePipeline(NovaSubObject subobject)
		{
			base.RestorePipeline (subobject);

			// The effect runs with DoNotSaveState, so the texture stages it changed are not put
			// back; resetting the caches keeps the engine from assuming stale bindings.
			DranoLiaCore.ResetTexturesCaches();
		}
        #endregion

        #region Convenient functions
        // Rendering
        public override void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
		{
			// Use alternate material ?
			if ((!IsSupported) || (!this.Enabled))
			{
				// Unsupported hardware or a disabled material still draws the subobject, using the
				// empty fixed-function material instead.
				NovaFVFMaterial.EmptyMaterial.Render(subobject, enableLights, previousSubobject);
				return;
			}

			// Vertex data whose stride does not match the 24-byte declaration is not drawn at all.
			if (subobject.Parent.StrideSize != legalStrideSize) return;

			// Incorporate camera fog properties into shader
			PreparePipeline (subobject);
			// Fog runs from the camera's near plane to its far plane.
			effect.SetValue(fogStartHandle, ParentScene.ActiveCamera.NearPlane);
			effect.SetValue(fogEndHandle, ParentScene.ActiveCamera.FarPlane);

			// ComputeWorldMatrix folds in the mirror matrix when mirroring is active, so both
			// World and WorldViewProj follow the reflected pose.
			Matrix world = this.ComputeWorldMatrix(subobject.Parent);
			effect.SetValue(worldHandle, world);
			effect.SetValue(worldViewProjectionHandle, world * DranoLiaCore.TransformMatrix);

            // The object's own render texture is used as the cube map only when true reflection is
            // on and that texture exists; otherwise the material's own cube texture is bound.
            if (subobject.Parent.UseTrueReflection && subobject.Parent.RenderTexture!=null) effect.SetValue(cubeTextureHandle, subobject.Parent.RenderTexture.DirectXTexture);
			else effect.SetValue(cubeTextureHandle, cubeTexture.DirectXTexture);
			effect.SetValue(fresnelHandle, fresnelTexture);
			DranoLiaCore.CleanTextureStages();
			this.AffectVector3(eyePosHandle, ParentScene.ActiveCamera.GlobalPosition);

			// Material properties
			effect.SetValue(reflectionHandle, reflection);
			effect.SetValue(refractionHandle, refraction);
			// The per-channel refraction levels go to the effect as a three-float array, red
			// first.
			float[] refrLevels = { redLevel, greenLevel, blueLevel };
			effect.SetValue(refractionLevelsHandle, refrLevels);

            // Lights
            if (enableLights)
            {
                // Lazily resolves the light saved by ID. This happens only on a lit render and
                // only while no light object is set.
                if ((light == null) && (lightID != 0))
                {
                    light = ParentScene.GetLight(lightID);
                }
            }
            // Called even when lights are disabled, so a previously resolved light still drives
            // specular.
            AffectLight();

            // Begin returns the pass count of the active technique. DoNotSaveState leaves device
            // state as the effect set it, and RestorePipeline then resets it.
            int numPasses = effect.Begin(FX.DoNotSaveState);
			this.Render(numPasses, subobject);
			effect.End();

			this.RestorePipeline (subobject);
		}

        internal void AffectLight()
        {
            // Specular is on only when a light is present and the engine's specular channel is
            // enabled. The flag is written before the early return, so a missing light turns it
            // off.
            effect.SetValue(useSpecularHandle, (light != null) && DranoLiaCore.SpecularChannel );
            if (light == null) return;

            // Directional lights send their direction, and other lights their position, through
            // the same Light_WS parameter; OmniLight tells the shader which one it received.
            if (light.Type == LightType.Directional)
            {
                effect.SetValue(omniLightHandle, false);
                this.AffectVector3(lightWSHandle, light.DirectionForPipeline);
            }
            else
            {
                effect.SetValue(omniLightHandle, true);
                this.AffectVector3(lightWSHandle, light.PositionForPipeline);
            }
            effect.SetValue(specularHandle, light.Specular);
            effect.SetValue(specularPowerHandle, specularPower);

        }
        #endregion

        #region Load & Save
        /// <summary>
        /// Reads five floats, the cube texture, a light ID and the specular power, in the order
        /// SaveMXB writes them.
        /// </summary>
        protected internal override void LoadMXB(BinaryReader reader)
		{
			base.LoadMXB (reader);
			this.reflection = reader.ReadSingle();
			this.refraction = reader.ReadSingle();
			this.redLevel = reader.ReadSingle();
			this.greenLevel = reader.ReadSingle();
			this.blueLevel = reader.ReadSingle();
			this.cubeTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.None);
            // The stored ID is shifted by the scene's InternalIDDecal, and a stored 0 is mapped
            // back to 0, meaning no light. With a decal of 100, a stored 5 gives 105 and a stored
            // 0 gives 0.
            lightID = reader.ReadInt32()+ParentScene.InternalIDDecal;
            if (lightID == ParentScene.InternalIDDecal) lightID = 0;
            specularPower = reader.ReadSingle();
        }
		protected internal override void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
		{
			base.SaveMXB (writer, options);
			writer.Write(this.reflection);
			writer.Write(this.refraction);
			writer.Write(this.redLevel);
			writer.Write(this.greenLevel);
			writer.Write(this.blueLevel);
			this.cubeTexture.SaveMXB(writer, options, this.ParentScene);
            // Writes 0 when there is no light, which LoadMXB reads back as no light.
            if (light!=null) writer.Write(light.ID);
            else writer.Write(0);
            writer.Write(specularPower);
        }
        #endregion

        #region Dispose management
        /// <summary>
        /// Releases the fresnel and cube textures. The null checks and resets make repeated calls,
        /// including the one from the finalizer, skip what is already released.
        /// </summary>
        public override void Dispose()
		{
			base.Dispose ();
			if (fresnelTexture != null)
			{
				fresnelTexture.Dispose();
				fresnelTexture = null;
			}
			if (cubeTexture != null) 
			{
				cubeTexture.Dispose();
				cubeTexture = null;
			}
			base.Dispose ();
		}
        #endregion

        #endregion
    }
}
