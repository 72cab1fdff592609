/*
 * Emits, moves and draws up to 2048 particles spawned around an emitter object. Construction
 * creates the GPU buffer and registers the system in the emitter scene's ParticleSystems list, and
 * Dispose removes it again. Start enables Animate, which advances the system once per distinct
 * level: each step updates live particles, then fills free or dead slots with new ones. Stop ends
 * emission, and once no particle is left alive the system clears its started flag and raises
 * EndOfParticlesFlow. Render uploads live particles each call, either as point sprites or, when
 * Enhanced, as camera-facing textured quads. SaveMXB and LoadMXB keep the settings in one matching
 * field order.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// DranoLia Particle System class
    /// </summary>
    public class NovaParticleSystem : IDisposable
    {
        /// <summary>
        /// Standard DranoLia Particle Blending Types
        /// </summary>
        public enum ParticleBlendTypes
        {
            OneOne, Standard
        }

        /// <summary>
        /// Texture utilization
        /// </summary>
        public enum ParticleTextureUsages
        {
            A, RGB, ARGB
        }

        /// <summary>
        /// Special function for generating a random number in the specified diapason
        /// Set this delegate if you do not want to use the default particle random
        /// </summary>
        public delegate float RandomNumberDelegate(float min, float max);

        /// <summary>
        /// Special function for generating a random sign for particles
        /// Set this delegate if you do not want to use the default particle random
        /// </summary>
        public delegate float RandomSignDelegate();

        public delegate void EndOfParticlesFlowDelegate();
        public delegate void UpdateParticleDelegate(NovaParticle particle);

        /// <summary>
        /// Raised from Animate after Stop, on the first step that finds no particle alive at its
        /// start; started is already false when handlers run.
        /// </summary>
        public event EndOfParticlesFlowDelegate EndOfParticlesFlow;

        /// <summary>
        /// When set, replaces the built-in uniform random in RandomNumber entirely, so it receives
        /// min and max exactly as passed, even when min is greater than max.
        /// </summary>
        public RandomNumberDelegate GenerateRandomNumber = null;

        /// <summary>
        /// When set, replaces the built-in coin flip that RandomSign uses to sign each emit-radius
        /// offset.
        /// </summary>
        public RandomSignDelegate GenerateRandomSign = null;

        /// <summary>
        /// When set, this is called instead of the default step (particle.Update with updateSpeed,
        /// then gravity scaled by updateSpeed added to Direction), so gravity is then not applied
        /// here.
        /// </summary>
        public UpdateParticleDelegate UpdateParticle = null;
        /// <summary>
        /// Raised for every particle that was alive at the start of the step, after whichever
        /// update ran and before its Dead flag decides whether it is counted.
        /// </summary>
        public event UpdateParticleDelegate AfterParticleUpdate;

        /// <summary>
        /// Fixes the length of the particle array and the capacity of the GPU buffers. Emission
        /// drops new particles once no null or dead slot remains below this bound.
        /// </summary>
        private const int maxParticles = 2048;

        /// <summary>
        /// Live count after the last step and emission. Render sizes its vertex arrays, buffer
        /// locks and draw calls from this value.
        /// </summary>
        private int liveParticles = 0;

        /// <summary>
        /// Used only in point-sprite mode, as the point sprite size; together with sizeModeA, B and
        /// C it feeds the device's point scale factors.
        /// </summary>
        private float particleSize;
        private float sizeModeA;
        private float sizeModeB;
        private float sizeModeC;
        /// <summary>
        /// Added to each particle's Direction once per step, scaled by updateSpeed, when the
        /// default update runs.
        /// </summary>
        private Vector3 gravity;
        /// <summary>
        /// Number of extra steps per Animate call: Animate runs frameSkip + 1 steps and then sets
        /// this back to 0.
        /// </summary>
        private int frameSkip;
        /// <summary>
        /// Time step passed to each particle update and multiplied with the emit rate. It is stored
        /// in files multiplied by 100.
        /// </summary>
        private float updateSpeed;

        /// <summary>
        /// Bounds of particles per unit of updateSpeed. One value between them is drawn each step,
        /// so the count emitted varies from step to step.
        /// </summary>
        private float minEmitRate;
        private float maxEmitRate;
        /// <summary>
        /// Each new particle gets a lifetime drawn between these bounds. Its colour step is derived
        /// from that lifetime.
        /// </summary>
        private float minLifeTime;
        private float maxLifeTime;
        /// <summary>
        /// Bounds for each particle's Size, which is the side length of its quad in enhanced mode.
        /// </summary>
        private float minSize;
        private float maxSize;
        /// <summary>
        /// Bounds for each particle's AngularSpeed.
        /// </summary>
        private float minAngle;
        private float maxAngle;
        /// <summary>
        /// Per-axis bounds of the spawn offset from the emitter. Each axis value is drawn between
        /// min and max, then given a random sign.
        /// </summary>
        public Vector3 MinEmitRadius;
        public Vector3 MaxEmitRadius;
        /// <summary>
        /// Per-axis bounds of the spawn direction; each axis is drawn independently between
        /// SpawnDir1 and SpawnDir2 and then scaled by the emit power.
        /// </summary>
        public Vector3 SpawnDir1;
        public Vector3 SpawnDir2;
        /// <summary>
        /// Each spawn colour is a random blend between color1 and color2 with alpha forced to 1.
        /// </summary>
        private ColorValue color1;
        private ColorValue color2;
        /// <summary>
        /// Colour every particle fades toward; its alpha is overwritten with deadAlpha at each
        /// spawn.
        /// </summary>
        private ColorValue colorDead;
        private float minEmitPower;
        private float maxEmitPower;
        private bool applyRotation;
        private float deadAlpha;


        private Random rand = new Random();

        /// <summary>
        /// Slots are filled from the front, so a null slot marks the end of the used part, and
        /// every loop over this array stops at the first null. Dead particles keep their slot and
        /// are reused by later emission.
        /// </summary>
        private NovaParticle[] particles = new NovaParticle[maxParticles];
        private NovaObject emitter = null;

        /// <summary>
        /// Point-sprite buffer with one vertex per particle; Render treats a non-null vb as
        /// point-sprite mode.
        /// </summary>
        private VertexBuffer vb = null;
        /// <summary>
        /// Quad buffers for enhanced mode: four vertices and six indices per particle.
        /// </summary>
        private VertexBuffer vbEx = null;
        private IndexBuffer ibEx = null;

        private ParticleBlendTypes blendType = ParticleBlendTypes.OneOne;
        private ParticleTextureUsages textureUsage = ParticleTextureUsages.A;

        private NovaTexture texture = null;

        /// <summary>
        /// started gates Animate and Render; stopped blocks emission until live particles run out.
        /// </summary>
        bool started = false;
        bool stopped = false;
        bool autoUpdate = true;

        /// <summary>
        /// Steps since Start, compared after each increment with targetStopFrame. Since it is at
        /// least 1 at that check, a targetStopFrame of 0 never triggers Stop.
        /// </summary>
        int actualFrame = 0;
        /// <summary>
        /// Last level passed to Animate. Starting at -1 lets the first call with any other level
        /// run.
        /// </summary>
        int animLevel = -1;
        int targetStopFrame = 0;

        bool enhanced = false;

        /// <summary>
        /// Fractional part of the emission count carried across steps, so fractional rates still
        /// emit particles over time.
        /// </summary>
        float newPartsExcess = 0;

        object tag = null;

        #region Construction

        /// <summary>
        /// Creates the point-sprite buffer (setting Enhanced rebuilds the buffers for its mode) and
        /// joins the emitter's scene, which animates and renders it in its frame.
        /// </summary>
        public NovaParticleSystem(string textureFile, NovaObject obj)
        {
            emitter = obj;
            // An empty name names no file: the system is untextured.
            if (textureFile != "")
                texture = new NovaTexture(textureFile);
            Create();
            obj.ParentScene.ParticleSystems.Add(this);
        }

        /// <summary>
        /// Builds only the buffers for the current mode. Since enhanced is false during
        /// construction, the constructor always gets the point-sprite buffer.
        /// </summary>
        internal void Create()
        {
            if (enhanced)
            {
                // Dynamic and write-only because Render refills the whole used range every frame
                // with a Discard lock.
                vbEx = new VertexBuffer(typeof(NovaVertexParticlesExtended), maxParticles * 4, DranoLiaCore.D3DDevice,
                    Usage.Dynamic | Usage.WriteOnly, NovaVertexParticlesExtended.Format, Pool.Default);
                // Index contents never change, so they are written once here.
                ibEx = new IndexBuffer(typeof(short), maxParticles * 6, DranoLiaCore.D3DDevice, Usage.WriteOnly, Pool.Managed);
                GraphicsStream gs = ibEx.Lock(0, 0, 0);
                // Quad i uses vertices 4i to 4i+3 as the triangles (0,1,2) and (0,2,3). For
                // example, particle 1 gets 4,5,6,4,6,7. The largest index, 4·2047+3 = 8191, fits
                // in a short.
                for (short i = 0; i < maxParticles; i++)
                {
                    gs.Write((short)(i * 4));
                    gs.Write((short)(i * 4 + 1));
                    gs.Write((short)(i * 4 + 2));
                    gs.Write((short)(i * 4));
                    gs.Write((short)(i * 4 + 2));
                    gs.Write((short)(i * 4 + 3));
                }
                ibEx.Unlock();
            }
            else
            {
                // One vertex per particle, created with the Points usage for the point-list draw
                // in Render.
                vb = new VertexBuffer(typeof(NovaVertexParticles), maxParticles, DranoLiaCore.D3DDevice,
                    Usage.WriteOnly | Usage.Dynamic | Usage.Points, NovaVertexParticles.Format, Pool.Default);
            }
        }

        /// <summary>
        /// Releases whichever buffers exist and nulls them. Until Validate or Create runs again, no
        /// buffer exists for Render to fill.
        /// </summary>
        internal void Invalidate()
        {
            if (vbEx != null)
            {
                vbEx.Dispose();
                ibEx.Dispose();
                vbEx = null;
                ibEx = null;
            }
            if (vb != null)
            {
                vb.Dispose();
                vb = null;
            }
        }

        /// <summary>
        /// Recreates the buffers for the current Enhanced mode after Invalidate.
        /// </summary>
        internal void Validate()
        {
            Create();
        }

        #endregion

        #region Properties

        public bool Enhanced
        {
            get
            {
                return enhanced;
            }
            set
            {
                // The flag is set before rebuilding so that Create builds the new mode's buffers.
                // Invalidate runs first so the old buffers are released and vb becomes null in
                // enhanced mode, which is how Render picks quads.
                enhanced = value;
                Invalidate();
                Create();
            }
        }

        [System.ComponentModel.Browsable(false)]
        public NovaObject Emitter
        {
            get
            {
                return emitter;
            }
        }

        public float DeadAlpha
        {
            get
            {
                return deadAlpha;
            }
            set
            {
                deadAlpha = value;
            }
        }

        public int TargetStopFrame
        {
            get
            {
                return targetStopFrame;
            }
            set
            {
                targetStopFrame = value;
            }
        }

        public bool ApplyRotation
        {
            get
            {
                return applyRotation;
            }
            set
            {
                applyRotation = value;
            }
        }

        public float MaxEmitPower
        {
            get
            {
                return maxEmitPower;
            }
            set
            {
                maxEmitPower = value;
            }
        }

        public float MinEmitPower
        {
            get
            {
                return minEmitPower;
            }
            set
            {
                minEmitPower = value;
            }
        }

        public System.Drawing.Color Color2
        {
            get
            {
                // Goes through a packed ARGB int, so channels read back as 8-bit values.
                return System.Drawing.Color.FromArgb(color2.ToArgb());
            }
            set
            {
                color2 = ColorValue.FromColor(value);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public ColorValue ColorValue2
        {
            get
            {
                return color2;
            }
            set
            {
                color2 = value;
            }
        }

        public System.Drawing.Color ColorDead
        {
            get
            {
                return System.Drawing.Color.FromArgb(colorDead.ToArgb());
            }
            set
            {
                colorDead = ColorValue.FromColor(value);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public ColorValue ColorValueDead
        {
            get
            {
                return colorDead;
            }
            set
            {
                colorDead = value;
            }
        }

        public System.Drawing.Color Color1
        {
            get
            {
                return System.Drawing.Color.FromArgb(color1.ToArgb());
            }
            set
            {
                color1 = ColorValue.FromColor(value);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public ColorValue ColorValue1
        {
            get
            {
                return color1;
            }
            set
            {
                color1 = value;
            }
        }

        public float MinSize
        {
            get
            {
                return minSize;
            }
            set
            {
                minSize = value;
            }
        }

        public float MaxSize
        {
            get
            {
                return maxSize;
            }
            set
            {
                maxSize = value;
            }
        }

        public float MinAngle
        {
            get
            {
                return minAngle;
            }
            set
            {
                minAngle = value;
            }
        }

        public float MaxAngle
        {
            get
            {
                return maxAngle;
            }
            set
            {
                maxAngle = value;
            }
        }

        public float MinLifeTime
        {
            get
            {
                return minLifeTime;
            }
            set
            {
                minLifeTime = value;
            }
        }

        public float MaxLifeTime
        {
            get
            {
                return maxLifeTime;
            }
            set
            {
                maxLifeTime = value;
            }
        }

        public float MinEmitRate
        {
            get
            {
                return minEmitRate;
            }
            set
            {
                minEmitRate = value;
            }
        }

        public float MaxEmitRate
        {
            get
            {
                return maxEmitRate;
            }
            set
            {
                maxEmitRate = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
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

        public ParticleBlendTypes BlendType
        {
            get
            {
                return blendType;
            }
            set
            {
                blendType = value;
            }
        }

        public ParticleTextureUsages TextureUsage
        {
            get
            {
                return textureUsage;
            }
            set
            {
                textureUsage = value;
            }
        }

        public float ParticleSize
        {
            get
            {
                return particleSize;
            }
            set
            {
                particleSize = value;
            }
        }

        public float SizeModeA
        {
            get
            {
                return sizeModeA;
            }
            set
            {
                sizeModeA = value;
            }
        }

        public float SizeModeB
        {
            get
            {
                return sizeModeB;
            }
            set
            {
                sizeModeB = value;
            }
        }

        public float SizeModeC
        {
            get
            {
                return sizeModeC;
            }
            set
            {
                sizeModeC = value;
            }
        }

        [System.ComponentModel.Editor(typeof(EvleDex.UI.NovaVector3Designer), typeof(System.Drawing.Design.UITypeEditor)),
        System.ComponentModel.TypeConverter(typeof(EvleDex.UI.NovaVector3TypeConverter))]
        public Vector3 Gravity
        {
            get
            {
                return gravity;
            }
            set
            {
                gravity = value;
            }
        }

        public int FrameSkip
        {
            get
            {
                return frameSkip;
            }
            set
            {
                frameSkip = value;
            }
        }

        public float UpdateSpeed
        {
            get
            {
                return updateSpeed;
            }
            set
            {
                updateSpeed = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public bool IsStarted
        {
            get
            {
                return started;
            }
        }

        public bool AutoUpdate
        {
            get
            {
                return autoUpdate;
            }
            set
            {
                autoUpdate = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        #endregion

        #region File input/output routines

        internal void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
        {
            // The texture file name is written first; with no texture an empty name is written in
            // its place.
            if (texture != null)
                texture.SaveBitmapTextureFileName(writer, options, emitter.ParentScene);
            else NovaResourceManager.Write(writer, "");
            // Booleans are stored as 16-bit values, 1 or 0.
            writer.Write((short)(started ? 1 : 0));
            writer.Write((short)(Enhanced ? 1 : 0));
            writer.Write(frameSkip);
            // Stored multiplied by 100; for example, 0.25 is written as 25 and LoadMXB divides it
            // back.
            writer.Write(updateSpeed * 100);
            writer.Write((int)blendType);
            writer.Write((int)textureUsage);
            NovaResourceManager.Write(writer, gravity);
            writer.Write(particleSize);
            writer.Write(sizeModeA);
            writer.Write(sizeModeB);
            writer.Write(sizeModeC);
            writer.Write(minEmitRate);
            writer.Write(maxEmitRate);
            writer.Write(minLifeTime);
            writer.Write(maxLifeTime);
            writer.Write(minSize);
            writer.Write(maxSize);
            writer.Write(minAngle);
            writer.Write(maxAngle);
            NovaResourceManager.Write(writer, MinEmitRadius);
            NovaResourceManager.Write(writer, MaxEmitRadius);
            writer.Write(color1.ToArgb());
            writer.Write(color2.ToArgb());
            writer.Write(colorDead.ToArgb());
            writer.Write(minEmitPower);
            writer.Write(maxEmitPower);
            writer.Write((short)(applyRotation ? 1 : 0));
            NovaResourceManager.Write(writer, SpawnDir1);
            NovaResourceManager.Write(writer, SpawnDir2);
            writer.Write(deadAlpha);
        }

        /// <summary>
        /// Reads the fields in the order SaveMXB writes them after the texture name, which is not
        /// read here, so the reader must already be past it.
        /// </summary>
        internal void LoadMXB(System.IO.BinaryReader reader)
        {
            // The started state is restored directly, so a loaded system can animate without
            // Start; actualFrame is left as it was.
            started = reader.ReadInt16() != 0;
            // Going through the property rebuilds the GPU buffers for the loaded mode.
            Enhanced = reader.ReadInt16() != 0;
            frameSkip = reader.ReadInt32();
            updateSpeed = reader.ReadSingle() / 100;
            blendType = (ParticleBlendTypes)reader.ReadInt32();
            textureUsage = (ParticleTextureUsages)reader.ReadInt32();
            gravity = NovaResourceManager.ReadVector3(reader);
            particleSize = reader.ReadSingle();
            sizeModeA = reader.ReadSingle();
            sizeModeB = reader.ReadSingle();
            sizeModeC = reader.ReadSingle();
            minEmitRate = reader.ReadSingle();
            maxEmitRate = reader.ReadSingle();
            minLifeTime = reader.ReadSingle();
            maxLifeTime = reader.ReadSingle();
            minSize = reader.ReadSingle();
            maxSize = reader.ReadSingle();
            minAngle = reader.ReadSingle();
            maxAngle = reader.ReadSingle();
            MinEmitRadius = NovaResourceManager.ReadVector3(reader);
            MaxEmitRadius = NovaResourceManager.ReadVector3(reader);
            color1 = ColorValue.FromArgb(reader.ReadInt32());
            color2 = ColorValue.FromArgb(reader.ReadInt32());
            colorDead = ColorValue.FromArgb(reader.ReadInt32());
            minEmitPower = reader.ReadSingle();
            maxEmitPower = reader.ReadSingle();
            applyRotation = reader.ReadInt16() != 0;
            SpawnDir1 = NovaResourceManager.ReadVector3(reader);
            SpawnDir2 = NovaResourceManager.ReadVector3(reader);
            deadAlpha = reader.ReadSingle();
        }

        #endregion

        #region Drawing

        internal void Render()
        {
            int textureStage = 0;
            int vertexCount = 0;
            Matrix mIdentity = Matrix.Identity;
            // Returns before any render state is changed, so a stopped system leaves blend and
            // texture settings untouched.
            if (!started) return;
            // Particle positions are already in world space (spawned at the emitter's
            // GlobalPosition), so an identity world matrix is used.
            DranoLiaCore.SetWorldMatrix(mIdentity, false);

            switch (blendType)
            {
                case ParticleBlendTypes.OneOne:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.OneOne;
                    break;
                case ParticleBlendTypes.Standard:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
                    break;
            }

            // Selects how the particle texture is combined: as opacity only, as colour only, or as
            // colour with alpha.
            switch (textureUsage)
            {
                case ParticleTextureUsages.A:
                    DranoLiaCore.SetTexture(ref textureStage, texture, DranoLiaCore.NovaTextureOperations.Opacity);
                    break;
                case ParticleTextureUsages.RGB:
                    DranoLiaCore.SetTexture(ref textureStage, texture, DranoLiaCore.NovaTextureOperations.Diffuse);
                    break;
                case ParticleTextureUsages.ARGB:
                    DranoLiaCore.SetTexture(ref textureStage, texture, DranoLiaCore.NovaTextureOperations.DiffuseWithAlpha);
                    break;
            }
            // After the particle texture, this sets a null texture with the None operation at
            // whatever stage index the previous call left in textureStage.
            DranoLiaCore.SetTexture(ref textureStage, null, DranoLiaCore.NovaTextureOperations.None);

            if (liveParticles > 0)
            {
                // A non-null vb means point-sprite mode; otherwise the enhanced quad buffers are
                // used.
                if (vb != null)
                {
                    DranoLiaCore.PointSprites = true;
                    DranoLiaCore.PointSpritesScale = true;
                    DranoLiaCore.PointSpritesSize = particleSize;
                    DranoLiaCore.PointSpritesScaleA = sizeModeA;
                    DranoLiaCore.PointSpritesScaleB = sizeModeB;
                    DranoLiaCore.PointSpritesScaleC = sizeModeC;
                    
                    DranoLiaCore.FVF = NovaVertexParticles.Format;
                    DranoLiaCore.SetVertexBuffer(vb, NovaVertexParticles.Stride);
                    // The loop below writes one vertex per non-dead particle up to the first null
                    // slot. The array length assumes that this count equals liveParticles.
                    NovaVertexParticles[] vertexData = new NovaVertexParticles[liveParticles];
                    // Perform our iteration
                    foreach (NovaParticle particle in particles)
                    {
                        // If particle is null we have reached the end of the array
                        if (particle == null)
                        {
                            break;
                        }
                        // Dead particles still left over after iteration
                        if (particle.Dead)
                        {
                            continue;
                        }

                        vertexData[vertexCount].position = particle.Position;
                        vertexData[vertexCount++].diffuse = particle.Color;
                    }
                    // Copy the data across to the vertex buffer
                    GraphicsStream data = vb.Lock(0, liveParticles * NovaVertexParticles.Stride, LockFlags.Discard);
                    data.Write(vertexData);
                    vb.Unlock();
                    // Now we can render liveParticles
                    DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.PointList, 0, liveParticles);
                    vertexData = null;

                    // Point-sprite state is turned off again so later draws are unaffected.
                    DranoLiaCore.PointSprites = false;
                    DranoLiaCore.PointSpritesScale = false;
                    DranoLiaCore.PointSpritesSize = 1;
                }
                else
                {
                    DranoLiaCore.SetWorldMatrix(mIdentity, true);
                    DranoLiaCore.FVF = NovaVertexParticlesExtended.Format;
                    DranoLiaCore.SetVertexBuffer(vbEx, NovaVertexParticlesExtended.Stride);
                    DranoLiaCore.IndexBuffer = ibEx;
                    // Four corners per live particle, in the same order the index buffer expects.
                    NovaVertexParticlesExtended[] vertexDataEx = new NovaVertexParticlesExtended[liveParticles * 4];
                    int vertexCountEx = 0;
                    // Corners are built in view space and brought back to world space with the
                    // inverse view, so each quad faces the camera.
                    Matrix inverseView = Matrix.Invert(emitter.ParentScene.ViewMatrix);
                    Matrix toView;
                    // With mirroring active, centres go through the mirror matrix and then the
                    // view matrix, while corners are still returned through the inverse of the
                    // view matrix alone.
                    if (DranoLiaCore.MirrorMatrixActivated)
                    {
                        toView = DranoLiaCore.MirrorMatrix * emitter.ParentScene.ViewMatrix;
                    }
                    else toView = emitter.ParentScene.ViewMatrix;
                    Matrix m = Matrix.Identity;
                    // Perform our iteration
                    foreach (NovaParticle particle in particles)
                    {
                        // If particle is null we have reached the end of the array
                        if (particle == null)
                        {
                            break;
                        }
                        // Dead particles still left over after iteration
                        if (particle.Dead)
                        {
                            continue;
                        }

                        // v1 becomes the particle centre in view space. Corners are offset from it
                        // in the view XY plane by half of Size. For example, Size 2 with no angle
                        // puts corners one unit left, right, above and below.
                        Vector3 v1 = particle.Position;
                        Vector3 v2 = particle.Position;
                        v1.TransformCoordinate(toView);
                        // m is a rotation about the view Z axis by the particle's angle. It is
                        // only rebuilt, and only used, when the angle is non-zero.
                        if (particle.angle != 0)
                        {
                            m = Matrix.RotationZ(particle.angle);
                        }
                        if (particle.angle != 0)
                        {
                            // Corner order is (-,-) with uv (0,0), (+,-) with (1,0), (+,+) with
                            // (1,1) and (-,+) with (0,1), matching the triangles (0,1,2) and
                            // (0,2,3) from Create.
                            v2 = (new Vector3(-0.5f, -0.5f, 0)) * particle.Size;
                            v2.TransformCoordinate(m);
                            v2 = v2 + v1;
                        }
                        else
                        {
                            v2 = v1 + (new Vector3(-0.5f, -0.5f, 0)) * particle.Size;
                        }
                        v2.TransformCoordinate(inverseView);
                        vertexDataEx[vertexCountEx].position = v2;
                        vertexDataEx[vertexCountEx].diffuse = particle.Color;
                        vertexDataEx[vertexCountEx].tu = 0;
                        vertexDataEx[vertexCountEx++].tv = 0;

                        if (particle.angle != 0)
                        {
                            v2 = (new Vector3(0.5f, -0.5f, 0)) * particle.Size;
                            v2.TransformCoordinate(m);
                            v2 = v2 + v1;
                        }
                        else
                        {
                            v2 = v1 + (new Vector3(0.5f, -0.5f, 0)) * particle.Size;
                        }
                        v2.TransformCoordinate(inverseView);
                        vertexDataEx[vertexCountEx].position = v2;
                        vertexDataEx[vertexCountEx].diffuse = particle.Color;
                        vertexDataEx[vertexCountEx].tu = 1;
                        vertexDataEx[vertexCountEx++].tv = 0;

                        if (particle.angle != 0)
                        {
                            v2 = (new Vector3(0.5f, 0.5f, 0)) * particle.Size;
                            v2.TransformCoordinate(m);
                            v2 = v2 + v1;
                        }
                        else
                        {
                            v2 = v1 + (new Vector3(0.5f, 0.5f, 0)) * particle.Size;
                        }
                        v2.TransformCoordinate(inverseView);
                        vertexDataEx[vertexCountEx].position = v2;
                        vertexDataEx[vertexCountEx].diffuse = particle.Color;
                        vertexDataEx[vertexCountEx].tu = 1;
                        vertexDataEx[vertexCountEx++].tv = 1;

                        if (particle.angle != 0)
                        {
                            v2 = (new Vector3(-0.5f, 0.5f, 0)) * particle.Size;
                            v2.TransformCoordinate(m);
                            v2 = v2 + v1;
                        }
                        else
                        {
                            v2 = v1 + (new Vector3(-0.5f, 0.5f, 0)) * particle.Size;
                        }
                        v2.TransformCoordinate(inverseView);
                        vertexDataEx[vertexCountEx].position = v2;
                        vertexDataEx[vertexCountEx].diffuse = particle.Color;
                        vertexDataEx[vertexCountEx].tu = 0;
                        vertexDataEx[vertexCountEx++].tv = 1;
                    }
                    // Copy the data across to the vertex buffer
                    GraphicsStream data = vbEx.Lock(0, liveParticles * 4 * NovaVertexParticlesExtended.Stride, LockFlags.Discard);
                    data.Write(vertexDataEx);
                    vbEx.Unlock();
                    // Now we can render liveParticles
                    DranoLiaCore.D3DDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                        liveParticles * 4, 0, liveParticles * 2);
                    vertexDataEx = null;
                }
            }
            // Blending is put back to Standard whatever BlendType was used.
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
        }

        #endregion

        #region Core routines

        /// <summary>
        /// Returns a value in [min, max), swapping reversed bounds first. For example, (5, 1)
        /// becomes 1..5, and a ratio of 0.25 gives 2. Equal bounds return min without drawing.
        /// </summary>
        private float RandomNumber(float min, float max)
        {
            if (GenerateRandomNumber != null)
                return GenerateRandomNumber(min, max);

            if (min > max)
            {
                float temp = min;
                min = max;
                max = temp;
            }

            if (min == max)
                return min;

            float ratio = (float)rand.NextDouble();
            return ratio * (max - min) + min;
        }

        /// <summary>
        /// Returns 1 or -1 with equal odds unless a custom delegate is set.
        /// </summary>
        private float RandomSign()
        {
            if (GenerateRandomSign != null)
                return GenerateRandomSign();

            if (rand.NextDouble() >= 0.5)
                return 1;

            return -1;
        }

        /// <summary>
        /// Start the particle system iteration
        /// </summary>
        public void Start()
        {
            // Particles already in the array are kept; only the step counter and the stop state
            // are reset.
            started = true;
            stopped = false;
            actualFrame = 0;
        }

        /// <summary>
        /// Stop the iteration
        /// </summary>
        public void Stop()
        {
            // Only sets a flag: Animate then stops emitting, lets existing particles run out, and
            // ends the system.
            stopped = true;
        }

        /// <summary>
        /// Serialize particles to the stream
        /// </summary>
        /// <param name="formatter">Formattor to use for serializing</param>
        /// <param name="stream">Stream to which will be serialize the particles</param>
        public void SerializeParticles(IFormatter formatter, System.IO.Stream stream)
        {
            // Writes the whole array, null and dead slots included.
            formatter.Serialize(stream, this.particles);
        }

        /// <summary>
        /// Deserialize particles from the stream
        /// </summary>
        /// <param name="formatter">Formattor to use for deserializing</param>
        /// <param name="stream">Stream from which will be deserialize the particles</param>
        public void DeserializeParticles(IFormatter formatter, System.IO.Stream stream)
        {
            // The as-cast gives null for any other object type, and the count loop below then
            // throws.
            this.particles = (formatter.Deserialize(stream) as NovaParticle[]);
            // Animate and Render rely on the live count of the array in use.
            liveParticles = 0;
            foreach (NovaParticle particle in particles)
            {
                if (particle == null) break;
                if (!particle.Dead) liveParticles++;
            }
        }

        /// <summary>
        /// Animate top the specified level
        /// </summary>
        /// <param name="level">Level to which we should animate</param>
        public void Animate(int level)
        {
            // Nothing moves before Start, or after the system has ended.
            if (!started) return;
            // A repeated level is ignored, so several calls with the same level advance the system
            // only once.
            if (level == animLevel) return;
            animLevel = level;
            // Runs frameSkip + 1 steps; for example, frameSkip 2 gives three steps in this call.
            for (int step = 0; !(step > frameSkip); step++)
            {
                bool anyAlive = false;
                actualFrame++;
                // For example, targetStopFrame 100 calls Stop on the 100th step after Start.
                if (actualFrame == targetStopFrame) Stop();
                // The previous count, lowered for each particle that dies in this step. Once the
                // survivor count reaches it, every remaining live particle has been seen.
                int oldliveParticles = liveParticles;
                liveParticles = 0;
                foreach (NovaParticle particle in particles)
                {
                    // If particle is null we have reached the end of the array
                    if (particle == null)
                    {
                        break;
                    }
                    // If particle is alive at the moment
                    if (!particle.Dead)
                    {
                        // Perform an update on it
                        if (UpdateParticle == null)
                        {
                            // The default update: the particle advances by updateSpeed, then
                            // gravity scaled by the same step is added to its direction.
                            particle.Update(updateSpeed);
                            particle.Direction += updateSpeed * gravity;
                        }
                        else UpdateParticle(particle);
                        if (AfterParticleUpdate != null) AfterParticleUpdate(particle);

                        // Set for any particle alive at the start of the step, even one that dies
                        // now. The end event therefore fires one step after the last particle
                        // dies.
                        anyAlive = true;

                        // If it's still alive, increment our count
                        if (!particle.Dead)
                            ++liveParticles;
                        else
                            --oldliveParticles;
                    }
                    // Checked after every slot, dead or not. For example, with 3 previously live
                    // particles and one dying, the count drops to 2 and the loop breaks after the
                    // second survivor. With none live, it breaks at the first slot.
                    if (oldliveParticles == liveParticles)
                    {
                        // We know that no more live particles are in array
                        break;
                    }
                }

                // If the system was stopped
                if (stopped)
                {
                    // If there is not a single alive particle left
                    if (!anyAlive)
                    {
                        // Stop the particle system
                        started = false;
                        // Raise our event
                        if (this.EndOfParticlesFlow != null)
                            this.EndOfParticlesFlow();
                    }
                    // Return
                    return;
                }

                #region New particles emitting

                // Create new particles based upon the minEmitRate and the frame rate
                float emitRate = RandomNumber(minEmitRate, maxEmitRate);
                // Whole particles are emitted now and the fraction is carried. With emitRate 6 and
                // updateSpeed 0.25, each step gives 1.5: the first step emits 1 with carry 0.5,
                // the second emits 1 with carry 1.0 (not above 1), and the third emits 2 with
                // carry 0.5.
                int newParts = (int)(emitRate * updateSpeed);
                newPartsExcess += emitRate * updateSpeed - newParts;
                if (newPartsExcess > 1)
                {
                    newParts += (int)newPartsExcess;
                    newPartsExcess -= (int)newPartsExcess;
                }

                // The slot search resumes after the last slot it used, so one emission pass scans
                // the array at most once.
                int skipTo = 0;
                for (int i = 0; i < newParts; ++i)
                {
                    int newParticleIndex;
                    for (newParticleIndex = skipTo; newParticleIndex < maxParticles; ++newParticleIndex)
                    {
                        // Since null slots only follow used ones, filling a null slot extends the
                        // used part of the array by one.
                        if (particles[newParticleIndex] == null)
                        {
                            // Create the particle
                            particles[newParticleIndex] = new NovaParticle();
                            skipTo = newParticleIndex + 1;
                            break;
                        }
                        // A dead particle's slot is reused; all of its fields are reset below.
                        if (particles[newParticleIndex].Dead)
                        {
                            skipTo = newParticleIndex + 1;
                            break;
                        }
                    }
                    // With no free slot left, the rest of this step's new particles are dropped
                    // rather than queued.
                    if (newParticleIndex == maxParticles)
                    {
                        // Too many particles already
                        break;
                    }

                    // Local reference
                    NovaParticle particle = particles[newParticleIndex];

                    // Counted here because the update loop above has already run for this step.
                    ++liveParticles;

                    // Set alive
                    particle.Dead = false;

                    // Reset age
                    particle.Age = 0;

                    // Each direction axis is drawn separately between the two spawn directions,
                    // then the whole vector is scaled by a random emit power.
                    float dirX = RandomNumber(SpawnDir1.X, SpawnDir2.X);
                    float dirY = RandomNumber(SpawnDir1.Y, SpawnDir2.Y);
                    float dirZ = RandomNumber(SpawnDir1.Z, SpawnDir2.Z);
                    float emitPower = RandomNumber(minEmitPower, maxEmitPower);
                    particle.Direction = new Vector3(dirX, dirY, dirZ) * emitPower;
                    if (applyRotation) particle.Direction.TransformNormal(emitter.WorldMatrix);
                    particle.Position = emitter.GlobalPosition;

                    // Set lifetime
                    particle.LifeTime = RandomNumber(minLifeTime, maxLifeTime);

                    // Set size
                    particle.Size = RandomNumber(minSize, maxSize);

                    // Set angular speed
                    particle.AngularSpeed = RandomNumber(minAngle, maxAngle);

                    // Each axis offset has a magnitude between the radius bounds and a random
                    // sign. For example, X bounds 1..2 give an offset in -2..-1 or 1..2.
                    dirX = RandomNumber(MinEmitRadius.X, MaxEmitRadius.X) * RandomSign();
                    dirY = RandomNumber(MinEmitRadius.Y, MaxEmitRadius.Y) * RandomSign();
                    dirZ = RandomNumber(MinEmitRadius.Z, MaxEmitRadius.Z) * RandomSign();
                    particle.Position += new Vector3(dirX, dirY, dirZ);

                    // Spawn colour is a random blend between the two colours, forced fully opaque.
                    ColorValue spawnColor = ColorOperator.Lerp(color1, color2, RandomNumber(0, 1));
                    spawnColor.Alpha = 1f;
                    // This writes the field itself, so ColorValueDead reports deadAlpha as its
                    // alpha after any spawn.
                    colorDead.Alpha = deadAlpha;
                    particle.Color = spawnColor.ToArgb();

                    // The colour step is the dead colour minus the spawn colour, scaled by
                    // 1/LifeTime. For example, a lifetime of 2 gives half the difference per unit,
                    // and a lifetime of 0 makes the scale factor infinite.
                    particle.ColorStep = ColorOperator.Scale(ColorOperator.Subtract(colorDead.ToArgb(), spawnColor.ToArgb()), 1.0f / particle.LifeTime);

                }
                #endregion
            }
            // The next Animate call runs a single step unless FrameSkip is set again.
            frameSkip = 0; // Reset frameSkip for next animation
        }

        #endregion

        /// <summary>
        /// Dispose routine.
        /// </summary>
        public void Dispose()
        {
            // Dispose of Vertex Buffer
            if (vb != null) vb.Dispose();
            // Releases both buffer sets and unregisters from the scene. The emitter's scene must
            // still be reachable at this point.
            if (vbEx != null) vbEx.Dispose();
            if (ibEx != null) ibEx.Dispose();
            emitter.ParentScene.ParticleSystems.Remove(this);
        }
    }
}
