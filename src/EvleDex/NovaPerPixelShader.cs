using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
#if !NOVAACTIVEX
using Microsoft.DirectX.DirectInput;
#endif

namespace EvleDex
{
    public class NovaPerPixelShader : NovaShaderMaterial
    {
        [Browsable(false)]
        public NovaFloatInterpolator SelfIlluminationInterpolator
        {
            get { return itpSelfIllumination; }
            set { itpSelfIllumination = value; }
        }

        private Material preparedMaterial = new Material();

        private Material material = new Material();
        private float refractionLevel = 1.0f;
        private float refractionIndex = 1.0f;
        private float selfIllumination = 0.0f;
        private NovaTexture ambientTexture = null;
        private NovaTexture diffuseTexture = null;
        private NovaTexture specularTexture = null;
        private NovaTexture opacityTexture = null;
        private NovaTexture bumpTexture = null;
        private NovaTexture bumpEnvTexture = null;
        private NovaTexture reflectionTexture = null;
        private NovaTexture emissiveTexture = null;
        private NovaFloatInterpolator itpSelfIllumination = new NovaFloatInterpolator();
        private NovaLight[] lights = new NovaLight[4];
        private int[] lightsID = new int[4];
        private EffectHandle worldHandle;

        private EffectHandle worldViewProjectionHandle;
        private EffectHandle projectionHandle;
        private EffectHandle ambientHandle;
        private EffectHandle diffuseHandle;
        private EffectHandle specularHandle;
        private EffectHandle specularPowerHandle;
        private EffectHandle eyePositionWSHandle;
        private EffectHandle lightWSHandle;
        private EffectHandle textureMatrix1Handle;
        private EffectHandle textureMatrix2Handle;
        private EffectHandle textureMatrix3Handle;
        private EffectHandle bumpPowerHandle;
        private EffectHandle emissiveLevelHandle;
        private EffectHandle diffuseLevelHandle;
        private EffectHandle reflectionLevelHandle;
        private EffectHandle refractionLevelHandle;
        private EffectHandle ambientLevelHandle;
        private EffectHandle useAmbientHandle;
        private EffectHandle useDiffuseHandle;
        private EffectHandle useSpecularHandle;
        private EffectHandle useRefractionHandle;
        private EffectHandle useReflectionHandle;
        private EffectHandle useBumpHandle;
        private EffectHandle useAmbientHandleCanal2;
        private EffectHandle useDiffuseHandleCanal2;
        private EffectHandle useBumpHandleCanal2;
        private EffectHandle textureDiffuseHandle;
        private EffectHandle textureBumpHandle;
        private EffectHandle textureAmbientHandle;
        private EffectHandle textureReflectionHandle;
        private EffectHandle textureRefractionHandle;
        private EffectHandle omniLightHandle;
        private EffectHandle mainPassHandle;
        private EffectHandle refractionIndexHandle;
        private EffectHandle fogStartHandle = null;
        private EffectHandle fogEndHandle = null;
        private EffectHandle useFogHandle = null;
        private EffectHandle fogColorHandle = null;
        private EffectHandle useVertexPaintHandle = null;

        protected internal NovaPerPixelShader(string name, NovaScene parent) :
            base(name, DranoLiaCore.PixelShaderVersion >=  new Version(3, 0) ? 
            "EvleDex.Materials.Shaders.Fx.perpixelV3.fx" : "EvleDex.Materials.Shaders.Fx.perpixel.fx",  null, parent, false)
        {
            vertexElements = new VertexElement[] 
			{
				new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
				new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
				new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
				new VertexElement(0, 32, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
				new VertexElement(0, 40, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Tangent, 0),
				new VertexElement(0, 52, DeclarationType.Float4, DeclarationMethod.Default, DeclarationUsage.Color, 0),
				VertexElement.VertexDeclarationEnd
			};
            ComputeVertexDeclaration();
            worldHandle = effect.GetParameter(null, "World");
            worldViewProjectionHandle = effect.GetParameter(null, "WorldViewProjection");
            projectionHandle = effect.GetParameter(null, "Projection");
            ambientHandle = effect.GetParameter(null, "AmbientColor");
            diffuseHandle = effect.GetParameter(null, "DiffuseColor");
            specularHandle = effect.GetParameter(null, "SpecularColor");
            specularPowerHandle = effect.GetParameter(null, "SpecularPower");
            eyePositionWSHandle = effect.GetParameter(null, "Eye_PositionWS");
            lightWSHandle = effect.GetParameter(null, "Light_WS");
            textureMatrix1Handle = effect.GetParameter(null, "TextureMatrix1");
            textureMatrix2Handle = effect.GetParameter(null, "TextureMatrix2");
            textureMatrix3Handle = effect.GetParameter(null, "TextureMatrix3");
            bumpPowerHandle = effect.GetParameter(null, "BumpPower");
            emissiveLevelHandle = effect.GetParameter(null, "EmissiveLevel");
            diffuseLevelHandle = effect.GetParameter(null, "DiffuseLevel");
            ambientLevelHandle = effect.GetParameter(null, "AmbientLevel");
            reflectionLevelHandle = effect.GetParameter(null, "ReflectionLevel");
            refractionLevelHandle = effect.GetParameter(null, "RefractionLevel");
                useAmbientHandle = effect.GetParameter(null, "useAmbient");
                useDiffuseHandle = effect.GetParameter(null, "useDiffuse");
                useSpecularHandle = effect.GetParameter(null, "useSpecular");
                useBumpHandle = effect.GetParameter(null, "useBump");
                useReflectionHandle = effect.GetParameter(null, "useReflection");
                useAmbientHandleCanal2 = effect.GetParameter(null, "useAmbientCanal2");
                useDiffuseHandleCanal2 = effect.GetParameter(null, "useDiffuseCanal2");
                useBumpHandleCanal2 = effect.GetParameter(null, "useBumpCanal2");
                textureDiffuseHandle = effect.GetParameter(null, "diffuseTexture");
                textureBumpHandle = effect.GetParameter(null, "bumpTexture");
                textureAmbientHandle = effect.GetParameter(null, "ambientTexture");
                textureReflectionHandle = effect.GetParameter(null, "refTexture");
                omniLightHandle = effect.GetParameter(null, "OmniLight");
                mainPassHandle = effect.GetParameter(null, "mainPass");
                useRefractionHandle = effect.GetParameter(null, "useRefraction");
                textureRefractionHandle = effect.GetParameter(null, "refractionTexture");
                refractionIndexHandle = effect.GetParameter(null, "RefractionIndex");
                fogStartHandle = effect.GetParameter(null, "fogStart");
                fogEndHandle = effect.GetParameter(null, "fogEnd");
                useFogHandle = effect.GetParameter(null, "useFog");
                fogColorHandle = effect.GetParameter(null, "fogColor");
                useVertexPaintHandle = effect.GetParameter(null, "vertexPaint");
            for (int i = 0; i < 4; i++)
                {
                    lights[i] = null;
                    lightsID[i] = 0;
                }
            SelectActiveTechnique();
        }

        [CategoryAttribute("Options")]
        public float Alpha
        {
            get { return material.DiffuseColor.Alpha; }
            set
            { 
                ColorValue col = material.DiffuseColor;
                col.Alpha = value;
                material.DiffuseColor =  col;
            }
        }

        [CategoryAttribute("Options")]
        public float SelfIllumination
        {
            get { return selfIllumination; }
            set { selfIllumination = value; }
        }

        [CategoryAttribute("Options")]
        public override bool IsTransparent
        {
            get { return (!(Alpha == 1.0f)); }
        }

        [CategoryAttribute("Options")]
        public override bool IsOpacity
        {
            get
            {
                if (HasAlphaTexture)
                    return true;
                return false;
            }
        }

        [CategoryAttribute("Infos")]
        public override bool IsSupported
        {
            get
            {
                if (activeTechnique == null)
                    return false;
                if (DranoLiaCore.VertexShaderVersion < new Version(2, 0))
                    return false;
                if (DranoLiaCore.PixelShaderVersion < new Version(2, 0))
                    return false;
                return true;
            }
        }

        [CategoryAttribute("Options")]
        public Color Diffuse
        { 
            get { return material.Diffuse; }
            set { material.Diffuse = value; }
        }

        [CategoryAttribute("Options")]
        public Color Ambient
        {
            get { return material.Ambient; }
            set { material.Ambient = value; }
        }

        [CategoryAttribute("Options")]
        public Color Specular
        {
            get { return material.Specular; }
            set { material.Specular = value; }
        }

        [CategoryAttribute("Options")]
        public Color Emissive
        {
            get { return material.Emissive; }
            set { material.Emissive = value; }
        }

        [BrowsableAttribute(false)]
        public NovaLight[] Lights
        {
            get { return lights; }
            set { lights = value; }
        }

        [CategoryAttribute("Infos")]
        public bool HasAlphaTexture
        {
            get
            {
                if (DranoLiaCore.OpacityChannel == false)
                    return false;
                if (diffuseTexture != null && diffuseTexture.HasAlpha)
                    return true;
                return false;
            }
        }

        [BrowsableAttribute(false)]
        public NovaTexture BumpTexture
        {
            get { return bumpTexture; }
            set { bumpTexture = value; }
        }

        [BrowsableAttribute(false)]
        public override NovaTexture ReflectionTexture
        {
            get { return reflectionTexture; }
            set { reflectionTexture = value; }
        }

        [BrowsableAttribute(false)]
        public NovaTexture EmissiveTexture
        {
            get { return emissiveTexture; }
            set { emissiveTexture = value; }
        }

        [BrowsableAttribute(false)]
        public NovaTexture AmbientTexture
        {
            get { return ambientTexture; }
            set { ambientTexture = value; }
        }

        [BrowsableAttribute(false)]
        public NovaTexture SpecularTexture
        {
            get { return specularTexture; }
            set { specularTexture = value; }
        }

        [BrowsableAttribute(false)]
        public NovaTexture OpacityTexture
        {
            get { return opacityTexture; }
            set { opacityTexture = value; }
        }

        [BrowsableAttribute(false)]
        public NovaTexture DiffuseTexture
        {
            get { return diffuseTexture; }
            set { diffuseTexture = value; }
        }

        [CategoryAttribute("Options")]
        public override bool NeedConstruct
        {
            get { return true; }
        }

        [CategoryAttribute("Infos")]
        public override bool UseRefraction
        {
            get { return (!(refractionLevel == 0.0f)); }
        }

        [CategoryAttribute("Options")]
        public float RefractionIndex
        {
            get { return refractionIndex; }
            set { refractionIndex = value; }
        }

        [CategoryAttribute("Options")]
        public float RefractionLevel
        {
            get { return refractionLevel; }
            set { refractionLevel = value; }
        }

        protected internal override void LoadMXB(BinaryReader reader)
        {
            base.LoadMXB(reader);
            for (int i = 0; i < 4; i++)
            {
                lightsID[i] = reader.ReadInt32() + ParentScene.InternalIDDecal;
                if (lightsID[i] == ParentScene.InternalIDDecal) lightsID[i] = 0;
            }
            refractionLevel = reader.ReadSingle();
            refractionIndex = reader.ReadSingle();
            int modeFlags = reader.ReadInt32();
            if ((modeFlags & 1) != 0) CullMode = Cull.None;
            if ((modeFlags & 2) != 0) ShadeMode = ShadeMode.Flat;
            if ((modeFlags & 4) != 0) FillMode = FillMode.WireFrame;
            material.AmbientColor = NovaResourceManager.ReadColorValue(reader);
            material.DiffuseColor = NovaResourceManager.ReadColorValue4(reader);
            material.SpecularSharpness = reader.ReadSingle() * 128;
            float intensity = reader.ReadSingle();
            float red = reader.ReadSingle() * intensity;
            float green = reader.ReadSingle() * intensity;
            float blue = reader.ReadSingle() * intensity;
            material.SpecularColor = new ColorValue(red, green, blue);
            material.EmissiveColor = NovaResourceManager.ReadColorValue(reader);
            selfIllumination = reader.ReadSingle();
            slidingFriction = reader.ReadSingle();
            friction = reader.ReadSingle();
            restitution = reader.ReadSingle();
            ambientTexture = new NovaTexture();
            ambientTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);
            diffuseTexture = new NovaTexture();
            diffuseTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);
            specularTexture = new NovaTexture();
            specularTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, true);
            opacityTexture = new NovaTexture();
            opacityTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, true);
            bumpTexture = new NovaTexture();
            bumpTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.None);
            reflectionTexture = new NovaTexture();
            reflectionTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.None);
            emissiveTexture = new NovaTexture();
            emissiveTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);
            itpSelfIllumination.Init(reader.ReadInt32(), ParentScene.AnimationKeyMax, reader);
        }

        protected internal override void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
        {
            base.SaveMXB(writer, options);
            for (int i = 0; i < 4; i++)
            {
                if (lights[i] != null)
                    writer.Write(lights[i].ID);
                else
                    writer.Write(lightsID[i]);
            }
            writer.Write(refractionLevel);
            writer.Write(refractionIndex);
            int modeFlags = 0;
            modeFlags += (CullMode == Cull.None ? 1 : 0);
            modeFlags += (ShadeMode == ShadeMode.Flat ? 2 : 0);
            modeFlags += (FillMode == FillMode.WireFrame ? 4 : 0);
            writer.Write(modeFlags);
            NovaResourceManager.WriteColorValue(writer, material.AmbientColor);
            NovaResourceManager.WriteColorValue4(writer, material.DiffuseColor);
            writer.Write(material.SpecularSharpness / 128.0f);
            writer.Write(1.0f);
            NovaResourceManager.WriteColorValue(writer, material.SpecularColor);
            NovaResourceManager.WriteColorValue(writer, material.EmissiveColor);
            writer.Write(selfIllumination);
            writer.Write(slidingFriction);
            writer.Write(friction);
            writer.Write(restitution);
            if (ambientTexture != null)
                ambientTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (diffuseTexture != null)
                diffuseTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (specularTexture != null)
                specularTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (opacityTexture != null)
                opacityTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (bumpTexture != null)
                bumpTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (reflectionTexture != null)
                reflectionTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            if (emissiveTexture != null)
                emissiveTexture.SaveMXB(writer, options, ParentScene);
            else
                writer.Write((short)NovaTexture.NovaTextureType.None);
            itpSelfIllumination.SaveMXB(writer);
        }

        public override bool Animate(int level, int step)
        {
            if (!base.Animate(level, step))
                return false;
            if (ambientTexture != null)
                ambientTexture.Animate(animationActualKey);
            if (diffuseTexture != null)
                diffuseTexture.Animate(animationActualKey);
            if (specularTexture != null)
                specularTexture.Animate(animationActualKey);
            if (opacityTexture != null)
                opacityTexture.Animate(animationActualKey);
            if (bumpTexture != null)
                bumpTexture.Animate(animationActualKey);
            if (bumpEnvTexture != null)
                bumpEnvTexture.Animate(animationActualKey);
            if (reflectionTexture != null)
                reflectionTexture.Animate(animationActualKey);
            if (emissiveTexture != null)
                emissiveTexture.Animate(animationActualKey);
            if (itpSelfIllumination.Ready)
                selfIllumination = itpSelfIllumination.GetValue(animationActualKey);
            return true;
        }

        public override void ResetInterpolators()
        {
            if (ambientTexture != null)
                ambientTexture.ResetInterpolators();
            if (diffuseTexture != null)
                diffuseTexture.ResetInterpolators();
            if (specularTexture != null)
                specularTexture.ResetInterpolators();
            if (opacityTexture != null)
                opacityTexture.ResetInterpolators();
            if (bumpTexture != null)
                bumpTexture.ResetInterpolators();
            if (bumpEnvTexture != null)
                bumpEnvTexture.ResetInterpolators();
            if (reflectionTexture != null)
                reflectionTexture.ResetInterpolators();
            if (emissiveTexture != null)
                emissiveTexture.ResetInterpolators();
            itpSelfIllumination.Reset();
        }

        private void AffectLight(NovaLight light, bool disable)
        {
            if (light.Type == LightType.Directional)
            {
                effect.SetValue(omniLightHandle, false);
                AffectVector3(lightWSHandle, light.DirectionForPipeline);
            }
            else
            {
                effect.SetValue(omniLightHandle, true);
                AffectVector3(lightWSHandle, light.PositionForPipeline);
            }
            ColorValue color = new ColorValue();
            if (disable == true)
            {
                color = new ColorValue(0, 0, 0, 1);
                effect.SetValue(specularHandle, color);
                effect.SetValue(diffuseHandle, color);
                return;
            }
            color.Alpha = light.Specular.Alpha * preparedMaterial.SpecularColor.Alpha;
            color.Red = light.Specular.Red * preparedMaterial.SpecularColor.Red * light.Multiplicator;
            color.Green = light.Specular.Green * preparedMaterial.SpecularColor.Green * light.Multiplicator;
            color.Blue = light.Specular.Blue * preparedMaterial.SpecularColor.Blue * light.Multiplicator;
            effect.SetValue(specularHandle, color);
            color.Red = light.Diffuse.Red * preparedMaterial.DiffuseColor.Red * light.Multiplicator;
            color.Green = light.Diffuse.Green * preparedMaterial.DiffuseColor.Green * light.Multiplicator;
            color.Blue = light.Diffuse.Blue * preparedMaterial.DiffuseColor.Blue * light.Multiplicator;
            color.Alpha = light.Diffuse.Alpha * preparedMaterial.DiffuseColor.Alpha;
            effect.SetValue(diffuseHandle, color);
        }

        private void AffectMaterial(NovaSubObject subobject)
        {
            preparedMaterial = new Material();
            if (DranoLiaCore.EmissiveChannel)
            {
                float comp = 1 - selfIllumination;
                if (DranoLiaCore.AmbientChannel)
                    preparedMaterial.AmbientColor = new ColorValue(comp * material.AmbientColor.Red, comp * material.AmbientColor.Green,
                        comp * material.AmbientColor.Blue);
                if (DranoLiaCore.DiffuseChannel)
                    preparedMaterial.DiffuseColor = new ColorValue(comp * material.DiffuseColor.Red, comp * material.DiffuseColor.Green,
                        comp * material.DiffuseColor.Blue, material.DiffuseColor.Alpha * subobject.Visibility);
                else
                    preparedMaterial.DiffuseColor = new ColorValue(0, 0, 0, material.DiffuseColor.Alpha * subobject.Visibility);
                preparedMaterial.EmissiveColor = new ColorValue(material.EmissiveColor.Red * selfIllumination,
                    material.EmissiveColor.Green * selfIllumination, material.EmissiveColor.Blue * selfIllumination);
            }
            else
            {
                if (DranoLiaCore.AmbientChannel)
                    preparedMaterial.AmbientColor = material.AmbientColor;
                if (DranoLiaCore.DiffuseChannel)
                    preparedMaterial.DiffuseColor = new ColorValue(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue,
                        material.DiffuseColor.Alpha * subobject.Visibility);
                else
                    preparedMaterial.DiffuseColor = new ColorValue(0, 0, 0, material.DiffuseColor.Alpha * subobject.Visibility);
                preparedMaterial.EmissiveColor = new ColorValue(0, 0, 0, 0);
            }
            preparedMaterial.SpecularColor = material.SpecularColor;
            preparedMaterial.SpecularSharpness = material.SpecularSharpness;
        }

        protected override void PreparePipeline(NovaSubObject subobject)
        {
            AffectMaterial(subobject);
            ColorValue ambientColor = ParentScene.AmbientColorValue;
            ambientColor.Alpha = ambientColor.Alpha * preparedMaterial.AmbientColor.Alpha;
            ambientColor.Red = ambientColor.Red * preparedMaterial.AmbientColor.Red;
            ambientColor.Green = ambientColor.Green * preparedMaterial.AmbientColor.Green;
            ambientColor.Blue = ambientColor.Blue * preparedMaterial.AmbientColor.Blue;
            effect.SetValue(ambientHandle, ambientColor);
            effect.SetValue(specularPowerHandle, preparedMaterial.SpecularSharpness);
            if (diffuseTexture != null && diffuseTexture.DirectXTexture != null && DranoLiaCore.DiffuseChannel)
            {
                effect.SetValue(textureDiffuseHandle, diffuseTexture.DirectXTexture);
                effect.SetValue(useDiffuseHandle, true);
                effect.SetValue(textureMatrix1Handle, diffuseTexture.ComputeTextureMatrix());
                effect.SetValue(useDiffuseHandleCanal2, (diffuseTexture.MapCoordinateIndex > 0));
                effect.SetValue(diffuseLevelHandle, diffuseTexture.Level);
            }
            else
                effect.SetValue(useDiffuseHandle, false);
            if (bumpTexture != null && bumpTexture.DirectXTexture != null && DranoLiaCore.BumpChannel)
            {
                effect.SetValue(textureBumpHandle, bumpTexture.DirectXTexture);
                effect.SetValue(useBumpHandle, true);
                effect.SetValue(textureMatrix2Handle, bumpTexture.ComputeTextureMatrix());
                effect.SetValue(useBumpHandleCanal2, (bumpTexture.MapCoordinateIndex > 0));
                effect.SetValue(bumpPowerHandle, bumpTexture.Level / 5.0f);
            }
            else
                effect.SetValue(useBumpHandle, false);
            if (ambientTexture != null && ambientTexture.DirectXTexture != null && DranoLiaCore.AmbientChannel)
            {
                effect.SetValue(textureAmbientHandle, ambientTexture.DirectXTexture);
                effect.SetValue(useAmbientHandle, true);
                effect.SetValue(textureMatrix3Handle, ambientTexture.ComputeTextureMatrix());
                effect.SetValue(useAmbientHandleCanal2, (ambientTexture.MapCoordinateIndex > 0));
                effect.SetValue(ambientLevelHandle, ambientTexture.Level);
            }
            else
                effect.SetValue(useAmbientHandle, false);
            if (reflectionTexture != null && (reflectionTexture.DirectXTexture != null || subobject.Parent.UseTrueReflection) &&
                DranoLiaCore.ReflectionChannel)
            {
                if (subobject.Parent.UseTrueReflection && subobject.Parent.RenderTexture != null)
                    effect.SetValue(textureReflectionHandle, subobject.Parent.RenderTexture.DirectXTexture);
                else
                    effect.SetValue(textureReflectionHandle, reflectionTexture.DirectXTexture);
                effect.SetValue(useReflectionHandle, true);
                effect.SetValue(reflectionLevelHandle, reflectionTexture.Level);
            }
            else
                effect.SetValue(useReflectionHandle, false);
            if (UseRefraction && subobject.Parent.RefractionTexture != null && subobject.Parent.RefractionTexture.DirectXTexture != null && DranoLiaCore.RefractionChannel)
            {
                effect.SetValue(textureRefractionHandle, subobject.Parent.RefractionTexture.DirectXTexture);
                effect.SetValue(useRefractionHandle, true);
                effect.SetValue(refractionLevelHandle, refractionLevel);
                effect.SetValue(refractionIndexHandle, refractionIndex);
            }
            else
                effect.SetValue(useRefractionHandle, false);
            AffectVector3(eyePositionWSHandle, ParentScene.ActiveCamera.GlobalPosition);
            effect.SetValue(emissiveLevelHandle, DranoLiaCore.EmissiveChannel ? selfIllumination : 0f);
            effect.SetValue(useSpecularHandle, DranoLiaCore.SpecularChannel);
            effect.SetValue(fogStartHandle, ParentScene.ActiveCamera.NearPlane);
            effect.SetValue(fogEndHandle, ParentScene.ActiveCamera.FarPlane);
            if (useFogHandle != null)
            {
                effect.SetValue(useFogHandle, ParentScene.Fog);
                effect.SetValue(fogColorHandle, ParentScene.FogColorValue);
            }
            DranoLiaCore.CleanTextureStages();
        }

        protected override void RestorePipeline(NovaSubObject subobject)
        {
            base.RestorePipeline(subobject);
            DranoLiaCore.ResetTexturesCaches();
        }

        public override void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
        {
            if (!Enabled)
            {
                NovaFVFMaterial.EmptyMaterial.Render(subobject, enableLights, previousSubobject);
                return;
            }
            bool mainPass = enableLights;
            bool oldAlphaBlend = DranoLiaCore.AlphaBlend;
            DranoLiaCore.AlphaBlendTypes oldAlphaBlendType = DranoLiaCore.AlphaBlendType;
            if (subobject.Parent.StrideSize != legalStrideSize)
                    return;
                if (lights.Length == 0)
                    return;
            base.PreparePipeline(subobject);
                if (NeedChange(subobject, previousSubobject))
                    PreparePipeline(subobject);
                effect.SetValue(useVertexPaintHandle, subobject.Parent.VertexPaint);
                Matrix world = ComputeWorldMatrix(subobject.Parent);
                effect.SetValue(worldHandle, world);
                effect.SetValue(projectionHandle, DranoLiaCore.TransformMatrix);
                effect.SetValue(worldViewProjectionHandle, world * DranoLiaCore.TransformMatrix);
                int passes = effect.Begin(FX.None);
                for (int i = 0; i < 4; i++)
                {
                    if (lights[i] == null)
                        if (lightsID[i] != 0)
                        {
                            lights[i] = ParentScene.GetLight(lightsID[i]);
                        }
                        else
                            break;
                    if (lights[i] == null || !lights[i].Enabled)
                        continue;
                    if (!lights[i].Actived && DranoLiaCore.Shadows)
                        AffectLight(lights[i], true);
                    else
                        AffectLight(lights[i], false);
                    effect.SetValue(mainPassHandle, mainPass);
                    if (!mainPass)
                    {
                        DranoLiaCore.AlphaBlend = true;
                        DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.SourceOne;
                        DranoLiaCore.DepthBufferFunction = Compare.Equal;
                    }
                    Render(passes, subobject);
                    mainPass = false;
                }
                effect.End();
                DranoLiaCore.AlphaBlend = oldAlphaBlend;
                DranoLiaCore.AlphaBlendType = oldAlphaBlendType;
                DranoLiaCore.DepthBufferFunction = Compare.LessEqual;
            RestorePipeline(subobject);
        }

        public override VertexFormats GetFVF(ref int strideSize)
        {
            strideSize = legalStrideSize;
            fvf = (VertexFormats.Position | 
                VertexFormats.Normal | VertexFormats.Texture3 | VertexTextureCoordinate.Size3(2) | VertexFormats.Diffuse);
            return fvf;
        }

        public override NovaTexture AlphaTexture
        {
            get
            {
                if (IsOpacity == false)
                    return null;
                else
                    if (diffuseTexture != null && diffuseTexture.HasAlpha)
                        return diffuseTexture;
                    else
                        return null;
            }
        }

		public override void ConstructMesh(Mesh mesh, System.Collections.Hashtable objetUserDatas)
		{
			GraphicsStream bitangents = null;
			IntPtr adjacencyPointer;
			GraphicsStream adjBuffer = null;
			int[] adjacency = new int[mesh.NumberFaces * 3];
			mesh.GenerateAdjacency(0.0f, adjacency);
			System.Runtime.InteropServices.GCHandle pin = System.Runtime.InteropServices.GCHandle.Alloc(adjacency, System.Runtime.InteropServices.GCHandleType.Pinned);
			adjacencyPointer = pin.AddrOfPinnedObject();
			adjBuffer = new GraphicsStream(adjacencyPointer, adjacency.Length, true, false);
			Geometry.ComputeTangentFrame(mesh,
				(int)DeclarationUsage.TextureCoordinate, 0,
				-1, 0,
				(int)DeclarationUsage.Tangent, 0,
				-1, 0,
				TangentOptions.GenerateInPlace,
				adjBuffer, -1.01f, -0.01f, 0.0f, out bitangents);
            if(bitangents != null)
			bitangents.Dispose();
            if(adjBuffer != null)
			adjBuffer.Dispose();
			pin.Free();
		}

        public override void Dispose()
        {
            if (ambientTexture != null)
                ambientTexture.Dispose();
            if (diffuseTexture != null)
                diffuseTexture.Dispose();
            if (specularTexture != null)
                specularTexture.Dispose();
            if (opacityTexture != null)
                opacityTexture.Dispose();
            if (bumpTexture != null)
                bumpTexture.Dispose();
            if (bumpEnvTexture != null)
                bumpEnvTexture.Dispose();
            if (reflectionTexture != null)
                reflectionTexture.Dispose();
            if (emissiveTexture != null)
                emissiveTexture.Dispose();
            base.Dispose();
        }
    }



}
