/*
 * Models one scene light. It wraps a Direct3D Light structure and exposes editable settings:
 * colors and their multiplier, range, attenuation, cone angles, shadows, a volumetric glow sprite
 * and a lens flare. Setters write into that structure and clear the transmited flag. TransmitLight
 * then copies the structure to the device light slot given by Number, and Actived switches that
 * slot on or off. ComputeWorldMatrix works out the world position and direction once per frame,
 * including parent inheritance and a tweening blend. LoadMXB and SaveMXB read and write the binary
 * form in one fixed order, with flag bits deciding which optional blocks are present, so the two
 * methods must change together.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    public class NovaLight : NovaEntity, IDisposable
    {
        /// <summary>
        /// Shared by all lights. Each constructor takes the next value and numbers are never handed
        /// back, so Number, which is also the device light slot used by TransmitLight and Actived,
        /// only grows over the program's life.
        /// </summary>
        static int nextLightNumber = 0;
        int number = 0;
        /// <summary>
        /// The device-side description: type, range, attenuation and cone angles, colors already
        /// scaled by multiplicator, and the position and direction last computed by
        /// ComputeWorldMatrix. TransmitLight copies exactly this structure.
        /// </summary>
        internal Light light = new Microsoft.DirectX.Direct3D.Light();
        /// <summary>
        /// Scale applied to Diffuse and Specular by TransmitColorValues; the Multiplicator property
        /// keeps it at zero or above.
        /// </summary>
        float multiplicator = 1.0f;
        /// <summary>
        /// Shadow-map depth bias. The file stores it divided by 0.0001, so this default is written
        /// as 1.0.
        /// </summary>
        float depthBias = 0.0001f;
        float slopeScaleDepthBiasNoCache = 0.0f;
        NovaLensFlare lensFlare = null;
        List<NovaObject> includedObjects = new List<NovaObject>();

      
       

 

        public List<NovaObject> IncludedObjects
        {
            get { return includedObjects; }
            set { includedObjects = value; }
        }

        /// <summary>
        /// Gives the light its slot number and sets constant attenuation (1,0,0), so intensity does
        /// not fall with distance. Range gets the sentinel that SaveMXB reads as "no range".
        /// DiffuseColor is set through its property, which also pushes the colors into light. Type
        /// is not assigned here, so it keeps the Light structure's default until set.
        /// </summary>
        protected internal NovaLight(string name, NovaScene parent):base(name,parent)
        {
            number = nextLightNumber++;
            SetAttenuation(1.0f, 0.0f, 0.0f);
            // Square root of float.MaxValue is the "unlimited range" sentinel. SaveMXB and LoadMXB
            // compare Range against this exact value, so any other way of writing an unlimited
            // range would be saved as an attenuated light.
            Range = (float)Math.Sqrt(float.MaxValue);
            DiffuseColor = System.Drawing.Color.White;
            SpecularColor = System.Drawing.Color.Black;
        }

        [System.ComponentModel.Category("Geometry")]
        [System.ComponentModel.TypeConverter(typeof(UI.NovaVector3TypeConverter))]
        [System.ComponentModel.Editor(typeof(UI.NovaVector3Designer), typeof(System.Drawing.Design.UITypeEditor))]
        public Vector3 Direction = new Vector3();
       
       

        /// <summary>
        /// Unscaled colors. Assigning these fields directly does not update light until
        /// TransmitColorValues runs, unlike the DiffuseColor and SpecularColor properties.
        /// </summary>
        public ColorValue Diffuse = new ColorValue(0, 0, 0);
        public ColorValue Specular = new ColorValue(0, 0, 0);

        [System.ComponentModel.Browsable(false)]
        public Vector3 PositionForPipeline
        {
            get { return light.Position; }
        }

        [System.ComponentModel.Browsable(false)]
        public Vector3 DirectionForPipeline
        {
            get { return light.Direction; }
        }

   
        int renderTag = -1;
        bool isVolumetric = false;

        NovaTexture volumetricTexture = null;
        float volumetricSize = 0.0f;

        public enum SupportedShadowMethods
        {
            None,
            ShadowVolumes,
            ShadowMaps
        }

        SupportedShadowMethods shadowMethod = SupportedShadowMethods.None;
        int shadowMapSize = 128;

        ColorValue shadowColor = new ColorValue(0, 0, 0);

        bool activated = false;
        /// <summary>
        /// False whenever light has changed since its last copy to the device. TransmitLight sets
        /// it true, and Actived reads it to decide whether a copy is needed.
        /// </summary>
        bool transmited = false;

        bool emitBumpVector = false;
        bool coloredShadows = false;
        bool shaderShadows = false;

        float attenuationStart = 0.0f;

        [System.ComponentModel.Browsable(false)]
        public List<NovaSubObject> AffectedSubobjects
        {
            get { return affectedSubobjects; }
        }

        [System.ComponentModel.Category("Shadows")]
        public bool ShaderShadows
        {
            get { return shaderShadows; }
            set { shaderShadows = value; }
        }

        [System.ComponentModel.Category("Shadows")]
        public float DepthBias
        {
            get
            {
                return depthBias;
            }
            set
            {
                depthBias = value;
            }
        }

        [System.ComponentModel.Category("Shadows")]
        public float SlopeScaleDepthBiasNoCache
        {
            get
            {
                return slopeScaleDepthBiasNoCache;
            }
            set
            {
                slopeScaleDepthBiasNoCache = value;
            }
        }

        NovaShadowGenerator shadowGenerator = null;

        [System.ComponentModel.Category("Shadows")]
        [System.ComponentModel.Browsable(false)]
        public NovaShadowGenerator ShadowGenerator
        {
            get
            {
                // Created on first access, so this getter never returns null.
                if (shadowGenerator == null) shadowGenerator = new NovaShadowGenerator(this);
                return shadowGenerator;
            }
        }

        [System.ComponentModel.Category("Shadows")]
        public SupportedShadowMethods ShadowMethod
        {
            get
            {
                return shadowMethod;
            }
            set
            {
                // Shadow maps are accepted only for directional lights; for any other type the
                // request becomes None. Choosing ShadowMaps before Type is Directional therefore
                // turns shadows off. The generator is created if needed and its UseShadowMaps flag
                // is kept in line with the chosen method.
                if (value == SupportedShadowMethods.ShadowMaps && Type != LightType.Directional) value = SupportedShadowMethods.None;
                shadowMethod = value;
                if (shadowGenerator == null) shadowGenerator = new NovaShadowGenerator(this);
                shadowGenerator.UseShadowMaps = shadowMethod == SupportedShadowMethods.ShadowMaps;
            }
        }

        [System.ComponentModel.Category("Shadows")]
        public int ShadowMapSize
        {
            get
            {
                return shadowMapSize;
            }
            set
            {
                shadowMapSize = value;
                // Setting a size also asks for shadow maps. On a light that isn't directional this
                // goes through the rule above and leaves shadows set to None.
                ShadowMethod = SupportedShadowMethods.ShadowMaps;
            }
        }


        [System.ComponentModel.Category("Options")]
        public override bool Enabled
        {
            get
            {
                if (!enabled) return false;
                else return true;
            }
            set
            {
                enabled = value;
            }
        }

        NovaFloatInterpolator itpMultiplicator = new NovaFloatInterpolator();

        [System.ComponentModel.Browsable(false)]
        public NovaFloatInterpolator MultiplicatorInterpolator
        {
            get { return itpMultiplicator; }
            set { itpMultiplicator = value; }
        }

        [System.ComponentModel.Browsable(false)]
        public bool Transmited
        {
            get
            {
                return transmited;
            }
            internal set
            {
                transmited = value;
            }
        }



        [System.ComponentModel.Category("Shadows")]
        public bool ColoredShadows
        {
            get
            {
                return coloredShadows;
            }
            set
            {
                coloredShadows = value;
            }
        }

        [System.ComponentModel.Category("Options")]
        public bool EmitBumpVector
        {
            get
            {
                return emitBumpVector;
            }
            set
            {
                emitBumpVector = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public ColorValue ShadowColorValue
        {
            get
            {
                return shadowColor;
            }
            set
            {
                shadowColor = value;
            }
        }

        [System.ComponentModel.Category("Shadows")]
        public System.Drawing.Color ShadowColor
        {
            get
            {
                // Converts through a 32-bit ARGB value, so each channel comes back with 8-bit
                // precision.
                return System.Drawing.Color.FromArgb(shadowColor.ToArgb());
            }
            set
            {
                shadowColor = ColorValue.FromColor(value);
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public System.Drawing.Color DiffuseColor
        {
            get
            {
                return System.Drawing.Color.FromArgb(Diffuse.ToArgb());
            }
            set
            {
                // Unlike writing the Diffuse field, this setter pushes the scaled colors into
                // light right away.
                Diffuse = ColorValue.FromColor(value);
                TransmitColorValues();
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public System.Drawing.Color SpecularColor
        {
            get
            {
                return System.Drawing.Color.FromArgb(Specular.ToArgb());
            }
            set
            {
                Specular = ColorValue.FromColor(value);
                TransmitColorValues();
            }
        }

        [System.ComponentModel.Browsable(false)]
        public NovaTexture VolumetricTexture
        {
            get
            {
                return volumetricTexture;
            }
            set
            {
                volumetricTexture = value;
            }
        }

        [System.ComponentModel.Category("Options")]
        public float VolumetricSize
        {
            get
            {
                return volumetricSize;
            }
            set
            {
                volumetricSize = value;
            }
        }

        List<NovaSubObject> affectedSubobjects = new List<NovaSubObject>();

        internal int RenderTag
        {
            get
            {
                return renderTag;
            }
            set
            {
                renderTag = value;
            }
        }

        [System.ComponentModel.Category("Options")]
        public bool Volumetric
        {
            get
            {
                return isVolumetric;
            }
            set
            {
                isVolumetric = value;
            }
        }

        [System.ComponentModel.Category("Infos")]
        public bool HasLensFlares
        {
            get
            {
                return !(lensFlare == null);
            }
        }

        [System.ComponentModel.Category("Options")]
        [System.ComponentModel.TypeConverter(typeof(UI.NovaGeneralTypeConverter))]
        public NovaLensFlare LensFlare
        {
            get
            {
                return lensFlare;
            }
            set
            {
                // Gives the flare a back-reference to this light so it knows its emitter.
                lensFlare = value;
                // Null removes the flare.
                if (lensFlare != null) lensFlare.Emitter = this;
            }
        }

        // Position after transformation
        Vector3 tweeningVector = Vector3.Empty;

        protected internal override void ComputeWorldMatrix(int frameID)
        {
            // Runs at most once per frame ID: a second call with the same ID returns before
            // anything is recomputed.
            if (this.frameID == frameID) return;
            base.ComputeWorldMatrix(frameID);

            if (ParentEntity != null)
            {
                // Starts from identity, so OnlyPosition copies just the translation row (M41 to
                // M43) and drops the parent's rotation and scale. Any other InheritType leaves
                // identity, and the parent then has no effect on the position.
                Matrix inheritBaseMatrix = Matrix.Identity;
                switch (InheritType)
                {
                    case InheritTypes.All:
                        inheritBaseMatrix = ParentEntity.WorldHierarchyMatrix;
                        break;
                    case InheritTypes.OnlyPosition:
                        // Here, we force the export to only take in account the position
                        inheritBaseMatrix.M41 = ParentEntity.WorldHierarchyMatrix.M41;
                        inheritBaseMatrix.M42 = ParentEntity.WorldHierarchyMatrix.M42;
                        inheritBaseMatrix.M43 = ParentEntity.WorldHierarchyMatrix.M43;    
                        break;
                }
                globalPosition = Vector3.TransformCoordinate(Position, inheritBaseMatrix);
            }
            else globalPosition = Position;
            
            // Blends from the position captured by CaptureTweeningDatas toward the new one. For
            // example, factor 0.25 with captured (0,0,0) and new (8,0,0) gives (2,0,0).
            if (tweeningFactor < 1.0f)
            {
                globalPosition = globalPosition * tweeningFactor + tweeningVector * (1.0f - tweeningFactor);
            }
            // The direction points from the light to its target and is not normalized: a light at
            // (0,10,0) aiming at the origin gets (0,-10,0).
            if (Target != null) Direction = Target.GlobalPosition - globalPosition;
            light.Direction = Direction;
            light.Position = globalPosition;
            // Cleared so the next TransmitLight sends the new position and direction.
            transmited = false;
        }

        public void TransmitColorValues()
        {
            // Scales each channel by the multiplier. Diffuse (1,0.5,0) with multiplicator 2
            // becomes (2,1,0).
            light.DiffuseColor = new ColorValue(Diffuse.Red * multiplicator, Diffuse.Green * multiplicator, Diffuse.Blue * multiplicator);
            light.SpecularColor = new ColorValue(Specular.Red * multiplicator, Specular.Green * multiplicator, Specular.Blue * multiplicator);

            transmited = false;
        }

        [System.ComponentModel.Category("Infos")]
        public int Number
        {
            get { return number; }
        }

        [System.ComponentModel.Category("Options")]
        public float Multiplicator
        {
            get
            {
                return multiplicator;
            }
            set
            {
                // Negative values are clamped to zero, so the colors go black instead of negative.
                if (value < 0.0f) value = 0.0f;
                multiplicator = value;
                TransmitColorValues();
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public LightType Type
        {
            get
            {
                return light.Type;
            }

            set
            {
                // Only marks light as changed. The shadow method is not rechecked here, so the
                // directional-only rule applies only when ShadowMethod is set.
                light.Type = value;
                transmited = false;
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public float Range
        {
            get
            {
                return light.Range;
            }

            set
            {
                light.Range = value;
                transmited = false;
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public float Falloff
        {
            get
            {
                return light.Falloff;
            }

            set
            {
                light.Falloff = value;
                transmited = false;
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public float InnerConeAngle
        {
            get
            {
                return light.InnerConeAngle;
            }

            set
            {
                light.InnerConeAngle = value;
                transmited = false;
            }
        }

        [System.ComponentModel.Category("Lighting")]
        public float OuterConeAngle
        {
            get
            {
                return light.OuterConeAngle;
            }

            set
            {
                light.OuterConeAngle = value;
                transmited = false;
            }
        }

        /// <summary>
        /// Direct3D divides intensity by a + b*d + c*d² at distance d, so (1,0,0) means no falloff.
        /// The values reach the device on the next TransmitLight.
        /// </summary>
        public void SetAttenuation(float a, float b, float c)
        {
            light.Attenuation0 = a;
            light.Attenuation1 = b;
            light.Attenuation2 = c;

            transmited = false;
        }

        public void GetAttenuation(ref float a, ref float b, ref float c)
        {
            a = light.Attenuation0;
            b = light.Attenuation1;
            c = light.Attenuation2;
        }

        [System.ComponentModel.Category("Options")]
        public bool Actived
        {
            get
            {
                // Reports true only while the light is also Enabled.
                return activated && Enabled;
            }
            set
            {
                // The setter does nothing while Enabled is false.
                if (!Enabled) return;
                // Skips the device call when the state is unchanged and the device copy is
                // current. When switching on with pending changes, the light is sent first so the
                // slot holds current values before it is enabled. Switching off sends nothing.
                if (activated == value && transmited) return;
                if (value && !transmited)
                {
                    TransmitLight();
                }
                DranoLiaCore.D3DDevice.Lights[Number].Enabled = value;
                activated = value;
            }
        }

        internal void TransmitLight()
        {
            // Copies light into device slot Number only when something has changed since the last
            // copy.
            if (transmited) return;
            DranoLiaCore.D3DDevice.Lights[Number].FromLight(light);
            transmited = true;
        }

        internal void LoadAnimationsFromMXB(System.IO.BinaryReader reader)
        {
            LoadAnimationsPositionFromMXB(reader);
            // The reads must match SaveAnimationsToMXB: position animations first, then the
            // multiplier's key count and keys.
            itpMultiplicator.Init(reader.ReadInt32(), ParentScene.AnimationKeyMax, reader);
           
        }

        internal void SaveAnimationsToMXB(System.IO.BinaryWriter writer)
        {
            SaveAnimationsPositionToMXB(writer);
            itpMultiplicator.SaveMXB(writer);
        }

        protected internal override void LoadMXB(System.IO.BinaryReader reader)
        {
            name = NovaResourceManager.ReadString(reader);
            // IDs in the file are offset by the scene's InternalIDDecal. A stored 0 maps to
            // exactly InternalIDDecal, which the include-object and target reads below treat as
            // "none".
            ID = reader.ReadInt32() + ParentScene.InternalIDDecal;
            LoadParentFromMXB(reader);

            // flags
            int flags = reader.ReadInt32();
            // Bits: 1 bump vector, 2 volumetric, 4 diffuse stored, 8 specular stored, 16
            // attenuation, 32 enabled, 64 shadows, 128 colored shadows, 256 shader shadows, 512
            // shadow maps. SaveMXB builds the same bits.
            emitBumpVector = !((flags & (1)) == 0);
            isVolumetric = !((flags & (2)) == 0);
            bool useDiffuse = !((flags & (4)) == 0);
            bool useSpecular = !((flags & (8)) == 0);
            bool isAttenuation = !((flags & (16)) == 0);
            enabled = !((flags & (32)) == 0);
            bool isShadow = !((flags & (64)) == 0);
            coloredShadows = !((flags & (128)) == 0);
            shaderShadows = !((flags & (256)) == 0);
            bool useShadowMaps = !((flags & (512)) == 0);

            // Shadow-map lights fall back to shadow volumes when the hardware lacks shadow map
            // support; the stored map size and bias are read all the same.
            if (!DranoLiaCore.IsHardwareShadowMapsPresent) useShadowMaps = false;

            //-----
            if (isVolumetric)
            {
                // Size and texture name are present only when bit 2 is set.
                volumetricSize = reader.ReadSingle();
                volumetricTexture = new NovaTexture(NovaResourceManager.ReadString(reader));
            }

            if (isShadow)
            {
                // The shadow block is the color and then the generator's own data. A generator is
                // created even when one already exists.
                shadowColor = NovaResourceManager.ReadColorValue4(reader);
                shadowGenerator = new NovaShadowGenerator(this);
                shadowGenerator.LoadMXB(reader);

                // Tests the raw flags, not useShadowMaps, so the file position stays right
                // whatever the hardware supports. The stored bias is scaled back: 1.0 becomes
                // 0.0001.
                if ((flags & 512) != 0)
                {
                    shadowMapSize = reader.ReadInt32();
                    depthBias = 0.0001f * reader.ReadSingle();     
                    // Set past the property, whose directional-only rule would see the light type
                    // that is read further on; the shadow generator's flag is updated as it does.
                    shadowMethod = useShadowMaps ? SupportedShadowMethods.ShadowMaps : SupportedShadowMethods.ShadowVolumes;
                    shadowGenerator.UseShadowMaps = useShadowMaps;
                }
                else
                    ShadowMethod = SupportedShadowMethods.ShadowVolumes;
                
            }


            // Infos
            int nbIncludeObjects = reader.ReadInt32();
            NovaObject obj;
            int objectID = 0;
            // A stored 0 is skipped, and IDs the scene can't resolve are dropped, so the list can
            // end up shorter than the count. Only objects the scene can already resolve by ID get
            // listed.
            for (int i = 0; i < nbIncludeObjects; i++)
            {
                objectID = reader.ReadInt32() + ParentScene.InternalIDDecal;

                if (objectID != ParentScene.InternalIDDecal)
                {
                    obj = ParentScene.GetObject(objectID);
                    if (obj != null)
                        includedObjects.Add(obj);
                }
            }

            //------
            //  mère de tout le bordel ! on lit le parent 
            base.LoadMXB(reader);

            // Lens Flares

            short nbLensFlares = reader.ReadInt16();
            // Zero means no flare, which matches the short 0 that SaveMXB writes when there is
            // none. A positive count is passed to the flare so it can read that many entries.
            if (nbLensFlares > 0)
            {
                lensFlare = new NovaLensFlare();
                lensFlare.Emitter = this;
                lensFlare.LoadMXB(reader, nbLensFlares);
            }

            short lightType = reader.ReadInt16();
            // Codes 0 point, 1 spot, 4 directional: the inverse of SaveMXB's switch. Set through
            // the Type property, so light is marked changed.
            switch (lightType)
            {
                case 0:
                    Type = Microsoft.DirectX.Direct3D.LightType.Point;
                    break;
                case 1:
                    Type = Microsoft.DirectX.Direct3D.LightType.Spot;
                    break;
                case 4:
                    Type = Microsoft.DirectX.Direct3D.LightType.Directional;
                    break;
            }

            Position = NovaResourceManager.ReadVector3(reader);
            Direction = NovaResourceManager.ReadVector3(reader);
            int targetID = reader.ReadInt32() + ParentScene.InternalIDDecal; ;
            // Resolved through GetEntity, so the target must already be in the scene.
            if (targetID != ParentScene.InternalIDDecal) Target = ParentScene.GetEntity(targetID);

            // One color is stored. Flags 4 and 8 decide whether it goes to Diffuse, Specular or
            // both, so with both bits set the two colors come back equal.
            ColorValue cv = NovaResourceManager.ReadColorValue(reader);
            if (useDiffuse) Diffuse = cv;
            if (useSpecular) Specular = cv;
            // Set after the colors on purpose: the assignments above only touch the fields, and
            // this setter's TransmitColorValues is what pushes the loaded colors into light.
            Multiplicator = reader.ReadSingle();


            // Both floats are always present. The start distance is kept in a field so SaveMXB can
            // write it back.
            attenuationStart = reader.ReadSingle();
            float attenuation = reader.ReadSingle();



            float b;
            // Directional lights get the unlimited-range sentinel and keep whatever attenuation
            // they already had; from the constructor that is (1,0,0).
            if (Type == Microsoft.DirectX.Direct3D.LightType.Directional)
            {
                Range = (float)Math.Sqrt(float.MaxValue);
            }
            else
            {
                if (isAttenuation)
                {
                    Range = attenuation;

                    // Equal start and end would give b = 0 and leave all three terms at zero, and
                    // both zero would give 0/0. Constant attenuation 1 is used instead.
                    if (attenuation == attenuationStart) SetAttenuation(1.0f, 0.0f, 0.0f);
                    else
                    {
                        // Linear-only falloff: D3D divides by b*d, with b = (r - s)^2 / r^2. For
                        // example, r=100 and s=50 give b=0.25, so intensity is 4/d and falls to 1
                        // at d=4.
                        b = (attenuation - attenuationStart) * (attenuation - attenuationStart) / (attenuation * attenuation);
                        SetAttenuation(0.0f, b, 0.0f);
                    }
                }
                else
                {
                    Range = (float)Math.Sqrt(float.MaxValue);
                    SetAttenuation(1.0f, 0.0f, 0.0f);
                }


            }


            // Both cone angles are always read but applied only to spots. The stored values are
            // double the properties' values; SaveMXB multiplies by 2, so a round trip keeps them.
            // Falloff is fixed at 1.
            float innerConeAngle = reader.ReadSingle();
            float outerConeAngle = reader.ReadSingle();
            if (Type == Microsoft.DirectX.Direct3D.LightType.Spot)
            {
                Falloff = 1.0f;
                InnerConeAngle = innerConeAngle / 2.0f;
                OuterConeAngle = outerConeAngle / 2.0f;
            }

            // Animation data comes last in a light's record.
            LoadAnimationsFromMXB(reader);
        }


        protected internal override void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
        {
            // A leading zero byte comes before the name.
            writer.Write((byte)0);
            NovaResourceManager.Write(writer, name);
            writer.Write(ID);

            SaveParentToMXB(writer);

            // flags
            int flags = 0;
            flags += emitBumpVector ? 1 : 0;
            flags += (isVolumetric) ? 2 : 0;
            // These bits come from the current state, not from the flags that were loaded: diffuse
            // and specular count as present when not black in ARGB, and attenuation when Range
            // isn't the unlimited sentinel.
            flags += (Diffuse.ToArgb() != System.Drawing.Color.Black.ToArgb()) ? 4 : 0;
            flags += (Specular.ToArgb() != System.Drawing.Color.Black.ToArgb()) ? 8 : 0;
            flags += (Range != (float)Math.Sqrt(float.MaxValue)) ? 16 : 0;
            flags += (enabled) ? 32 : 0;
            flags += (shadowMethod!=SupportedShadowMethods.None) ? 64 : 0;
            flags += (coloredShadows) ? 128 : 0;
            flags += (shaderShadows) ? 256 : 0;
            flags += (shadowMethod == SupportedShadowMethods.ShadowMaps) ? 512 : 0;

            writer.Write(flags);

            // Requires volumetricTexture to be non-null whenever Volumetric is true.
            if (isVolumetric)
            {
                writer.Write(volumetricSize);
                volumetricTexture.SaveBitmapTextureFileName(writer, options,ParentScene);
            }

            // shadowGenerator exists whenever shadowMethod isn't None, because both the
            // ShadowMethod setter and LoadMXB create it before setting the method.
            if (shadowMethod != SupportedShadowMethods.None)
            {
                NovaResourceManager.WriteColorValue4(writer, shadowColor);
                shadowGenerator.SaveMXB(writer);
                
                if (shadowMethod == SupportedShadowMethods.ShadowMaps)
                {
                    writer.Write(shadowMapSize);
                    // Stored divided by 0.0001, the inverse of the load; a bias of 0.0002 is
                    // written as 2.0.
                    writer.Write(depthBias / 0.0001f);
                }
            }

            // Infos

            writer.Write(includedObjects.Count);
            foreach (NovaObject obj in includedObjects)
            {
                // Writes the IDs as held in the scene.
                writer.Write(obj.ID);
            }


            //------
            //  mère de tout le bordel ! on écrit le parent 
            base.SaveMXB(writer, options);

            // Lens Flares
            if (lensFlare != null)
            {
                // When there is no flare, a zero count is written so LoadMXB skips flare data.
                lensFlare.SaveMXB(writer,options);
            }
            else writer.Write((short)0);


            // type
            switch (Type)
            {
                case Microsoft.DirectX.Direct3D.LightType.Point:
                    writer.Write((short)0);
                    break;
                case Microsoft.DirectX.Direct3D.LightType.Directional:
                    writer.Write((short)4);
                    break;
                case Microsoft.DirectX.Direct3D.LightType.Spot:
                    writer.Write((short)1);
                    break;
                // A light whose type was never set writes a code LoadMXB does not know, which
                // leaves the loaded light's type unset too.
                default:
                    writer.Write((short)-1);
                    break;
            }

            NovaResourceManager.Write(writer, Position);
            NovaResourceManager.Write(writer, Direction);
            // A missing target, or one that isn't a NovaEntity, is written as 0, which LoadMXB
            // reads as no target.
            if (Target as NovaEntity != null) writer.Write((Target as NovaEntity).ID); else writer.Write(0);

            // One color slot: Diffuse if it isn't black, otherwise Specular, otherwise zero. Flags
            // 4 and 8 above tell LoadMXB where it belongs.
            if (Diffuse.ToArgb() != System.Drawing.Color.Black.ToArgb())
                NovaResourceManager.WriteColorValue(writer, Diffuse);
            else if (Specular.ToArgb() != System.Drawing.Color.Black.ToArgb())
                NovaResourceManager.WriteColorValue(writer, Specular);
            else NovaResourceManager.WriteColorValue(writer, ColorValue.FromArgb(0));
            writer.Write(Multiplicator);

            // Range is written as the end distance, which LoadMXB assigns back to Range. Unlimited
            // lights write two zeros, and since bit 16 is clear for them the loader ignores those
            // zeros.
            if (Range != (float)Math.Sqrt(float.MaxValue))
            {
                writer.Write(attenuationStart);
                writer.Write(Range);
            }
            else
            {
                writer.Write(0.0f);
                writer.Write(0.0f);
            }

            // Written doubled, the inverse of LoadMXB's halving.
            if (Type == Microsoft.DirectX.Direct3D.LightType.Spot)
            {
                writer.Write(InnerConeAngle * 2.0f);
                writer.Write(OuterConeAngle * 2.0f);
            }
            else
            {
                writer.Write(0.0f);
                writer.Write(0.0f);
            }

            SaveAnimationsToMXB(writer);
        }

        internal bool IntersectObject(NovaObject obj)
        {
            // Directional lights reach every object. Others test a sphere around the light against
            // the object's bounding sphere, in object space.
            if (Type == LightType.Directional) return true;
            else
            {
                // Test avec une sphère simple
                Vector3 radius = new Vector3(Range / 3.0f, Range / 3.0f, Range / 3.0f);

                // The radius vector (r,r,r) is transformed in place as a normal, so the object's
                // scale changes it. Its length is r·√3: with Range 300 and an identity world,
                // (100,100,100) has length about 173.2. A center distance of 190 then hits a
                // bounding sphere of radius 20, since 190 < 193.2.
                Vector3 objectLightCenter = Vector3.TransformCoordinate(globalPosition, obj.WorldInverse);
                radius.TransformNormal(obj.WorldInverse);
                objectLightCenter -= obj.BoundingInfo.SphereCenter;
                if (objectLightCenter.Length() < radius.Length() + obj.BoundingInfo.SphereRadius) return true;

                return false;
            }
        }

        internal void RenderVolumetric()
        {
            // The glow uses the unscaled Diffuse as its emissive color, so Multiplicator does not
            // affect it.
            DranoLiaCore.Material = new Material() { EmissiveColor = Diffuse };

            int stage = 0;
            Matrix m;
            Vector3 truePosition;

            // In a mirror pass, the position is reflected first so the sprite appears in the
            // mirrored scene.
            if (DranoLiaCore.MirrorMatrixActivated) truePosition = Vector3.TransformCoordinate(globalPosition, DranoLiaCore.MirrorMatrix);
            else truePosition = globalPosition;

            // Moves the point into view space and builds a matrix that scales X and Y by
            // volumetricSize there. Multiplying by the inverse view cancels the device's view
            // transform, so the quad always faces the camera.
            truePosition.TransformCoordinate(ParentScene.ViewMatrix);
            
            m = Matrix.Translation(truePosition);
            m.M11 = volumetricSize;
            m.M22 = volumetricSize;
            m.M33 = 1.0f;

            DranoLiaCore.SetWorldMatrix(m * Matrix.Invert(ParentScene.ViewMatrix), true);
            DranoLiaCore.FVF = NovaVertexBillboard.Format;
            DranoLiaCore.SetTexture(ref stage, volumetricTexture, DranoLiaCore.NovaTextureOperations.Diffuse);
            DranoLiaCore.SetTexture(ref stage, null, DranoLiaCore.NovaTextureOperations.None);
            DranoLiaCore.SetVertexBuffer(DranoLiaCore.BillboardVertexBuffer, NovaVertexBillboard.Stride);
            // A two-triangle strip from the shared billboard buffer: one quad.
            DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }

      

    #region NovaAnimatable implementation

        public override bool Animate(int level, int step)
        {
            // When the base reports no animation, nothing more is done. The multiplier goes
            // through its property, so each animated frame pushes freshly scaled colors.
            if (!base.Animate(level, step)) return false;

            if (itpMultiplicator.Ready)
            {
                Multiplicator = itpMultiplicator.GetValue(AnimationActualKey);
            }

            return true;
        }

        public override void ResetInterpolators()
        {
            base.ResetInterpolators();
            itpMultiplicator.Reset();
        }

        #endregion

    #region NovaTweenable implementation

        internal override void CaptureTweeningDatas()
        {
            // A factor of 0 makes the next ComputeWorldMatrix place the light at this captured
            // position; the blend moves toward the new position only as the factor rises.
            tweeningFactor = 0.0f;
            tweeningVector = globalPosition;
        }

    #endregion

        internal void Validate()
        {
            // Forwards to the owned shadow generator and lens flare, when they exist.
            if (shadowGenerator != null)
            {
                shadowGenerator.Validate();
            }

            if(lensFlare!=null) lensFlare.Validate();    
        }

        internal void Invalidate()
        {
            if (shadowGenerator != null)
            {
                shadowGenerator.Invalidate();
            }

            if (lensFlare != null) lensFlare.Invalidate();
        }

        #region Gestion du rendu des shadowmaps

        // Retourne la matrice de projection pour le Shadow Mapping depuis le point de vue de la light
        Matrix ProjectionMatrix
        {
            get
            {
                // Looks from the global position along Direction with +Y as up, using a 60° square
                // field of view and the active camera's near and far clip. An active camera is
                // needed.
                Vector3 lookupPoint;
                Vector3 up = new Vector3(0, 1, 0);

                lookupPoint.X = GlobalPosition.X + Direction.X;
                lookupPoint.Y = GlobalPosition.Y + Direction.Y;
                lookupPoint.Z = GlobalPosition.Z + Direction.Z;

                Matrix lightView = Matrix.LookAtLH(GlobalPosition, lookupPoint, up);

                Matrix lightProjection = Matrix.PerspectiveFovLH(Geometry.DegreeToRadian(60.0f),1.0f ,ParentScene.ActiveCamera.NearClip,ParentScene.ActiveCamera.FarClip);

                return lightView * lightProjection;
            }
        }

        internal void RenderShadowMap()
        {
            // The generator draws into its own targets. The previous color and depth surfaces are
            // put back afterward, and the saved references are then disposed.
            Surface savedSurface = DranoLiaCore.D3DDevice.GetRenderTarget(0);
            Surface savedDepthSurface = DranoLiaCore.D3DDevice.DepthStencilSurface;
            shadowGenerator.RenderToShadowMap(ProjectionMatrix);
            DranoLiaCore.D3DDevice.SetRenderTarget(0, savedSurface);
            DranoLiaCore.D3DDevice.DepthStencilSurface = savedDepthSurface;
            savedSurface.Dispose();
            savedDepthSurface.Dispose();
        }

        internal void RenderWithShadowMap(List<NovaSubObject> renderablesSubobjects)
        {
            // Alignment correction
            float tu = 0.5f + (0.5f / shadowMapSize);
            float tv = 1.0f;

            float dv = 0.0f;
            //Transposé trouvé dans un vieux source dx8
            Matrix TexScaleBiasMat = new Matrix();
            // Row-vector matrix mapping clip x and y in [-1,1] to texture u = 0.5x + tu and v =
            // -0.5y + tu, with y flipped; z passes through. Clip (1,1) at size 128 gives u ≈
            // 1.0039, v ≈ 0.0039.
            TexScaleBiasMat.M11 = 0.5f; TexScaleBiasMat.M12 = 0.0f; TexScaleBiasMat.M13 = 0.0f; TexScaleBiasMat.M14 = 0.0f;
            TexScaleBiasMat.M21 = 0.0f; TexScaleBiasMat.M22 = -0.5f; TexScaleBiasMat.M23 = 0.0f; TexScaleBiasMat.M24 = 0.0f;
            TexScaleBiasMat.M31 = 0.0f; TexScaleBiasMat.M32 = 0.0f; TexScaleBiasMat.M33 = tv; TexScaleBiasMat.M34 = 0.0f;
            TexScaleBiasMat.M41 = tu; TexScaleBiasMat.M42 = tu; TexScaleBiasMat.M43 = dv; TexScaleBiasMat.M44 = 1.0f;
            
            // Applied after the light's view-projection, so vertices go light space, then clip
            // space, then shadow-map texture coordinates.
            shadowGenerator.RenderWithShadowMap(renderablesSubobjects, ProjectionMatrix * TexScaleBiasMat);
        }

        #endregion

        /// <summary>
        /// Releases the owned shadow generator, lens flare and volumetric texture. The device light
        /// slot is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (shadowGenerator != null)
            {
                shadowGenerator.Dispose();
            }

            if (lensFlare != null) lensFlare.Dispose();
            if (volumetricTexture != null) volumetricTexture.Dispose();
        }
    }
}
