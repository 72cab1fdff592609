using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// The engine core: the Direct3D device on the host's window, its capabilities, the cached
    /// render states, the texture stages and pool, the current camera matrices and the frame clock.
    /// </summary>
    public static class DranoLiaCore
    {
        #region Device
        private static Device device = null;

        /// <summary>
        /// The one Direct3D device, created by <see cref="Launch"/>.
        /// </summary>
        public static Device D3DDevice
        {
            get { return device; }
        }

        /// <summary>
        /// The same device as <see cref="D3DDevice"/>.
        /// </summary>
        public static Device Direct3DDevice
        {
            get { return device; }
        }

        /// <summary>
        /// Starts the engine on the host's window: creates the device on it, with a back buffer of
        /// the window's client size.
        /// </summary>
        public static void Launch(Control window)
        {
            PresentParameters presentParams = new PresentParameters();
            presentParams.Windowed = true;
            presentParams.SwapEffect = SwapEffect.Discard;
            presentParams.EnableAutoDepthStencil = true;
            presentParams.AutoDepthStencilFormat = DepthFormat.D24S8;
            presentParams.BackBufferWidth = Math.Max(1, window.ClientSize.Width);
            presentParams.BackBufferHeight = Math.Max(1, window.ClientSize.Height);
            presentParams.BackBufferFormat = Format.X8R8G8B8;
            presentParams.DeviceWindow = window;

            device = new Device(0, DeviceType.Hardware, window, CreateFlags.HardwareVertexProcessing, presentParams);
            frames = 0;
            timeRender = previousTimeRender = DateTime.Now;
            renderWidth = BackBufferWidth;
            renderHeight = BackBufferHeight;
            states.Clear();
            ResetTexturesCaches();
            loadedTextures.Clear();
            billboardVertexBuffer = null;
        }
        #endregion

        #region Capabilities
        public static Format BackBufferFormat
        {
            get { return device.PresentationParameters.BackBufferFormat; }
        }

        public static DepthFormat DepthBufferFormat
        {
            get { return device.PresentationParameters.AutoDepthStencilFormat; }
        }

        public static int BackBufferWidth
        {
            get { return device.PresentationParameters.BackBufferWidth; }
        }

        public static int BackBufferHeight
        {
            get { return device.PresentationParameters.BackBufferHeight; }
        }

        public static bool CanDisableColorWrite
        {
            get { return device.DeviceCaps.PrimitiveMiscCaps.SupportsColorWrite; }
        }

        public static bool IsCubeMapPresent
        {
            get { return device.DeviceCaps.TextureCaps.SupportsCubeMap; }
        }

        public static bool IsDOT3Present
        {
            get { return device.DeviceCaps.TextureOperationCaps.SupportsDotProduct3; }
        }

        public static bool IsEMBMPresent
        {
            get { return device.DeviceCaps.TextureOperationCaps.SupportsBumpEnvironmentMap; }
        }

        /// <summary>
        /// Depth textures usable as shadow maps: shader model 2 hardware.
        /// </summary>
        public static bool IsHardwareShadowMapsPresent
        {
            get { return PixelShaderVersion >= new Version(2, 0); }
        }

        public static bool IsTwoSidedStencilPresent
        {
            get { return device.DeviceCaps.StencilCaps.SupportsTwoSided; }
        }

        public static int MaxSimultaneousTextures
        {
            get { return device.DeviceCaps.MaxSimultaneousTextures; }
        }

        public static Version PixelShaderVersion
        {
            get { return device.DeviceCaps.PixelShaderVersion; }
        }

        public static Version VertexShaderVersion
        {
            get { return device.DeviceCaps.VertexShaderVersion; }
        }
        #endregion

        #region Options
        private static Vector3 upVector = new Vector3(0, 1, 0);

        /// <summary>
        /// World up, used by the look-at matrices.
        /// </summary>
        public static Vector3 UpVector
        {
            get { return upVector; }
        }

        /// <summary>
        /// In simulation mode, reading an entity's GlobalPosition computes its world matrix first.
        /// </summary>
        public static bool SimulationMode { get; set; }

        /// <summary>
        /// Global switches: textures, mirrors, shadows and physics.
        /// </summary>
        public static bool Textures { get; set; } = true;
        public static bool Mirrors { get; set; } = true;
        public static bool Shadows { get; set; } = true;
        public static bool Physics { get; set; } = true;

        /// <summary>
        /// Rendering split over several screens: TotalX by TotalY screens, this one being column
        /// DecomposeX and row DecomposeY (from the bottom).
        /// </summary>
        public static bool DecomposeRender { get; set; }
        public static int TotalX { get; set; } = 1;
        public static int TotalY { get; set; } = 1;
        public static int DecomposeX { get; set; }
        public static int DecomposeY { get; set; }

        /// <summary>
        /// Channel switches for all materials.
        /// </summary>
        public static bool AmbientChannel { get; set; } = true;
        public static bool DiffuseChannel { get; set; } = true;
        public static bool OpacityChannel { get; set; } = true;
        public static bool BumpChannel { get; set; } = true;
        public static bool ReflectionChannel { get; set; } = true;
        public static bool RefractionChannel { get; set; } = true;
        public static bool SpecularChannel { get; set; } = true;
        public static bool VertexPaintChannel { get; set; } = true;
        public static bool EmissiveChannel { get; set; } = true;
        #endregion

        #region Render target size
        private static int renderWidth = 1;
        private static int renderHeight = 1;

        /// <summary>
        /// Size of the current render target.
        /// </summary>
        public static int RenderWidth
        {
            get { return renderWidth; }
            set { renderWidth = value; }
        }

        public static int RenderHeight
        {
            get { return renderHeight; }
            set { renderHeight = value; }
        }
        #endregion

        #region Render states
        /// <summary>
        /// Blend recipes of AlphaBlendType.
        /// </summary>
        public enum AlphaBlendTypes
        {
            Standard,
            OneOne,
            SourceOne,
            Modulate,
            Negative,
            Bright,
            Darker,
        }

        /// <summary>
        /// Last value given to each cached state; a state is sent to the device only when it changes.
        /// </summary>
        private static readonly Dictionary<string, object> states = new Dictionary<string, object>();

        private static T Get<T>(T initial, [CallerMemberName] string name = null)
        {
            object value;
            return states.TryGetValue(name, out value) ? (T)value : initial;
        }

        private static void Set<T>(T value, Action<T> apply, [CallerMemberName] string name = null)
        {
            object current;
            if (states.TryGetValue(name, out current) && Equals(current, value))
                return;
            states[name] = value;
            apply(value);
        }

        public static bool AlphaBlend { get { return Get(false); } set { Set(value, v => device.RenderState.AlphaBlendEnable = v); } }
        public static bool AlphaTest { get { return Get(false); } set { Set(value, v => { device.RenderState.AlphaTestEnable = v; device.RenderState.AlphaFunction = Compare.GreaterEqual; }); } }
        public static int AlphaTestValue { get { return Get(0); } set { Set(value, v => device.RenderState.ReferenceAlpha = v); } }
        public static bool Lighting { get { return Get(true); } set { Set(value, v => device.RenderState.Lighting = v); } }
        public static bool Fog { get { return Get(false); } set { Set(value, v => device.RenderState.FogEnable = v); } }
        public static bool DepthWrite { get { return Get(true); } set { Set(value, v => device.RenderState.ZBufferWriteEnable = v); } }
        public static bool DepthBuffer { get { return Get(true); } set { Set(value, v => device.RenderState.ZBufferEnable = v); } }
        public static Compare DepthBufferFunction { get { return Get(Compare.LessEqual); } set { Set(value, v => device.RenderState.ZBufferFunction = v); } }
        public static bool ColorWrite { get { return Get(true); } set { Set(value, v => device.RenderState.ColorWriteEnable = v ? ColorWriteEnable.RedGreenBlueAlpha : 0); } }
        public static bool ColorVertex { get { return Get(true); } set { Set(value, v => device.RenderState.ColorVertex = v); } }
        public static bool Specular { get { return Get(false); } set { Set(value, v => device.RenderState.SpecularEnable = v); } }
        public static Cull CullMode { get { return Get(Cull.CounterClockwise); } set { Set(value, v => device.RenderState.CullMode = v); } }
        public static FillMode FillMode { get { return Get(FillMode.Solid); } set { Set(value, v => device.RenderState.FillMode = v); } }
        public static ShadeMode ShadeMode { get { return Get(ShadeMode.Gouraud); } set { Set(value, v => device.RenderState.ShadeMode = v); } }
        public static bool StencilBuffer { get { return Get(false); } set { Set(value, v => device.RenderState.StencilEnable = v); } }
        public static Compare StencilBufferFunction { get { return Get(Compare.Always); } set { StencilBuffer = true; Set(value, v => device.RenderState.StencilFunction = v); } }
        public static StencilOperation StencilFail { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.StencilFail = v); } }
        public static StencilOperation StencilPass { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.StencilPass = v); } }
        public static StencilOperation StencilZFail { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.StencilZBufferFail = v); } }
        public static Compare StencilBufferFunctionCounterClockwise { get { return Get(Compare.Always); } set { Set(value, v => device.RenderState.CounterClockwiseStencilFunction = v); } }
        public static StencilOperation StencilFailCounterClockwise { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.CounterClockwiseStencilFail = v); } }
        public static StencilOperation StencilPassCounterClockwise { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.CounterClockwiseStencilPass = v); } }
        public static StencilOperation StencilZFailCounterClockwise { get { return Get(StencilOperation.Keep); } set { Set(value, v => device.RenderState.CounterClockwiseStencilZBufferFail = v); } }
        public static int StencilReference { get { return Get(0); } set { Set(value, v => device.RenderState.ReferenceStencil = v); } }
        public static bool TwoSidedStencil { get { return Get(false); } set { Set(value, v => device.RenderState.TwoSidedStencilMode = v); } }
        public static int TFactor { get { return Get(-1); } set { Set(value, v => device.RenderState.TextureFactor = v); } }
        public static float DepthBias { get { return Get(0f); } set { Set(value, v => device.RenderState.DepthBias = v); } }
        public static bool PointSprites { get { return Get(false); } set { Set(value, v => device.RenderState.PointSpriteEnable = v); } }
        public static bool PointSpritesScale { get { return Get(false); } set { Set(value, v => device.RenderState.PointScaleEnable = v); } }
        public static float PointSpritesSize { get { return Get(1f); } set { Set(value, v => device.RenderState.PointSize = v); } }
        public static float PointSpritesScaleA { get { return Get(1f); } set { Set(value, v => device.RenderState.PointScaleA = v); } }
        public static float PointSpritesScaleB { get { return Get(0f); } set { Set(value, v => device.RenderState.PointScaleB = v); } }
        public static float PointSpritesScaleC { get { return Get(0f); } set { Set(value, v => device.RenderState.PointScaleC = v); } }

        /// <summary>
        /// Slope-scaled depth bias, sent at every call.
        /// </summary>
        public static float SlopeScaleDepthBiasNoCache
        {
            set { device.RenderState.SlopeScaleDepthBias = value; }
        }

        public static AlphaBlendTypes AlphaBlendType
        {
            get { return Get(AlphaBlendTypes.Standard); }
            set
            {
                Set(value, v =>
                {
                    Blend[] recipes = { Blend.SourceAlpha, Blend.InvSourceAlpha, Blend.One, Blend.One, Blend.SourceAlpha, Blend.One,
                        Blend.DestinationColor, Blend.Zero, Blend.InvDestinationColor, Blend.Zero, Blend.DestinationColor, Blend.One, Blend.Zero, Blend.InvSourceColor };
                    device.RenderState.SourceBlend = recipes[(int)v * 2];
                    device.RenderState.DestinationBlend = recipes[(int)v * 2 + 1];
                    device.RenderState.BlendOperation = BlendOperation.Add;
                });
            }
        }

        public static Material Material
        {
            set { device.Material = value; }
        }

        public static VertexFormats FVF
        {
            get { return Get((VertexFormats)0); }
            set { Set(value, v => device.VertexFormat = v); }
        }

        /// <summary>
        /// Vertex format sent at every call; the cache forgets the last one.
        /// </summary>
        public static VertexFormats FVFNoCache
        {
            set
            {
                states.Remove("FVF");
                device.VertexFormat = value;
            }
        }

        public static VertexDeclaration VertexDeclaration
        {
            set { device.VertexDeclaration = value; }
        }

        public static IndexBuffer IndexBuffer
        {
            set { Set(value, v => device.Indices = v); }
        }

        public static void SetVertexBuffer(VertexBuffer vb, int stride)
        {
            Set(Tuple.Create(vb, stride), v => device.SetStreamSource(0, vb, 0, stride), "StreamSource");
        }

        /// <summary>
        /// True while an effect draws: the texture-stage caches are not trusted.
        /// </summary>
        public static bool ShadersActivated { get; set; }
        #endregion

        #region Textures
        /// <summary>
        /// Stage recipes of SetTexture.
        /// </summary>
        public enum NovaTextureOperations
        {
            None,
            Diffuse,
            DiffuseWithAlpha,
            DiffuseWithOpacity,
            DiffuseColorOnly,
            TextureOnly,
            Opacity,
            Bump,
            BumpEnv,
            ReflectionAdd,
            ReflectionWithFactor,
            ReflectionWithAlphaFactor,
            Emissive,
            Specular,
            LightLevel,
        }

        private static readonly List<NovaLoadedTexture> loadedTextures = new List<NovaLoadedTexture>();
        private static readonly BaseTexture[] stageTextures = new BaseTexture[8];
        private static readonly NovaTextureOperations[] stageOperations = new NovaTextureOperations[8];

        /// <summary>
        /// From the projection's clip space to texture space: x and y from -1..1 to 0..1, v downwards.
        /// </summary>
        private static readonly Matrix screenToTexture = Matrix.Scaling(0.5f, -0.5f, 1) * Matrix.Translation(0.5f, 0.5f, 0);

        /// <summary>
        /// Every loaded texture; each NovaLoadedTexture registers itself.
        /// </summary>
        public static List<NovaLoadedTexture> LoadedTextures
        {
            get { return loadedTextures; }
        }

        /// <summary>
        /// A file texture, shared by name: the one already loaded gets one more user. With a
        /// size, a render texture of that size under that name.
        /// </summary>
        public static NovaLoadedTexture LoadTexture(string name, NovaTexture.NovaConvertTextureType convert, float level, int mapSizeX, int mapSizeY, bool mipmap, Format format)
        {
            // Materials' finalizers release their textures from the finalizer thread.
            lock (loadedTextures)
                return LoadPooledTexture(name, convert, level, mapSizeX, mapSizeY, mipmap, format);
        }

        private static NovaLoadedTexture LoadPooledTexture(string name, NovaTexture.NovaConvertTextureType convert, float level, int mapSizeX, int mapSizeY, bool mipmap, Format format)
        {
            // A file is known by its full path, so saves can write it relative to their folder.
            string file = name.Replace('\\', Path.DirectorySeparatorChar);
            if (mapSizeX <= 0 && File.Exists(file))
                name = Path.GetFullPath(file);
            NovaLoadedTexture loaded = loadedTextures.Find(t => t.Filename == name && t.ConvertOption == convert);
            if (loaded != null)
            {
                loaded.Counter++;
                return loaded;
            }

            if (mapSizeX > 0)
                loaded = new NovaLoadedTexture(mapSizeX, mapSizeY > 0 ? mapSizeY : mapSizeX, true, format);
            else
            {
                Stream stream = NovaResourceManager.LoadData(name);
                if (stream == null)
                    throw new FileNotFoundException("Texture not found", name);
                // Alpha is generated into a texture that has an alpha channel.
                Format fileFormat = convert == NovaTexture.NovaConvertTextureType.GenerateAlphaFromRGB ? Format.A8R8G8B8 : format;
                ImageInformation image = new ImageInformation();
                using (stream)
                    loaded = new NovaLoadedTexture(TextureLoader.FromStream(device, stream, 0, 0, mipmap ? 0 : 1, Usage.None, fileFormat, Pool.Managed, Filter.Linear, Filter.Box, 0, ref image));
                // It reports the image's size, the folder it was loaded from and the level it is converted with.
                loaded.MapSizeX = image.Width;
                loaded.MapSizeY = image.Height;
                loaded.Directory = Path.GetDirectoryName(name);
                loaded.Level = level;
                switch (convert)
                {
                    case NovaTexture.NovaConvertTextureType.GenerateAlphaFromRGB:
                        loaded.GenerateAlpha();
                        break;
                    case NovaTexture.NovaConvertTextureType.GenerateNormalMap:
                        loaded.ConvertToNormalMap(level);
                        break;
                    case NovaTexture.NovaConvertTextureType.GenerateV8U8:
                        loaded.ConvertToV8U8();
                        break;
                }
            }
            loaded.Filename = name;
            loaded.ConvertOption = convert;
            return loaded;
        }

        public static NovaLoadedTexture LoadTexture(string file, bool generateAlpha)
        {
            return LoadTexture(file, generateAlpha ? NovaTexture.NovaConvertTextureType.GenerateAlphaFromRGB : NovaTexture.NovaConvertTextureType.None, 0, 0, 0, true, Format.Unknown);
        }

        /// <summary>
        /// One user less; the last one releases the texture.
        /// </summary>
        public static void UnloadTexture(NovaLoadedTexture texture)
        {
            lock (loadedTextures)
            {
                texture.Counter--;
                if (texture.Counter > 0)
                    return;
                texture.Dispose();
                loadedTextures.Remove(texture);
            }
        }

        /// <summary>
        /// Binds the texture at stage with the recipe op, then moves stage on to the next one. A
        /// null texture or None disables the stage and ends the chain there.
        /// </summary>
        public static void SetTexture(ref int stage, NovaTexture texture, NovaTextureOperations op)
        {
            if (texture == null || op == NovaTextureOperations.None || !Textures)
            {
                DisableStage(stage);
                return;
            }

            BaseTexture directX = texture.DirectXTexture;
            if (ShadersActivated || stageTextures[stage] != directX)
            {
                device.SetTexture(stage, directX);
                stageTextures[stage] = directX;
            }
            device.SamplerState[stage].AddressU = texture.UAddressMode;
            device.SamplerState[stage].AddressV = texture.VAddressMode;
            device.SamplerState[stage].MinFilter = TextureFilter.Linear;
            device.SamplerState[stage].MagFilter = TextureFilter.Linear;
            device.SamplerState[stage].MipFilter = texture.MipFilter;
            // The map type's coordinates as the fixed-function pipeline generates them: the mesh's
            // for Explicit and Planar, a sphere map, the camera-space reflection vector of a cube
            // map, or the camera-space position projected to the screen.
            NovaTexture.NovaTextureMapType map = texture.MapType;
            TextureCoordinateIndex[] generations = { TextureCoordinateIndex.PassThru, TextureCoordinateIndex.SphereMap, TextureCoordinateIndex.PassThru,
                TextureCoordinateIndex.CameraSpaceReflectionVector, TextureCoordinateIndex.CameraSpacePosition };
            device.TextureState[stage].TextureCoordinateIndex = (int)generations[(int)map] | texture.MapCoordinateIndex;
            Matrix matrix = map == NovaTexture.NovaTextureMapType.Cubic ? Matrix.Identity
                : map == NovaTexture.NovaTextureMapType.Projection ? projection * screenToTexture : texture.ComputeTextureMatrix();
            if (matrix == Matrix.Identity)
                device.TextureState[stage].TextureTransform = TextureTransform.Disable;
            else
            {
                typeof(Transforms).GetProperty("Texture" + stage).SetValue(device.Transform, matrix, null);
                device.TextureState[stage].TextureTransform = map == NovaTexture.NovaTextureMapType.Projection ? TextureTransform.Count4 | TextureTransform.Projected : TextureTransform.Count2;
            }
            SetTextureType(stage, op, 0, texture);
            stage++;
        }

        /// <summary>
        /// Programs the recipe op on a stage whose texture is already bound.
        /// </summary>
        public static void SetTextureType(int stage, NovaTextureOperations op, int argument, NovaTexture texture)
        {
            TextureStateManager state = device.TextureState[stage];
            TextureOperation color = TextureOperation.Modulate, alpha = TextureOperation.SelectArg2;
            TextureArgument colorArgument2 = TextureArgument.Current;
            switch (op)
            {
                case NovaTextureOperations.DiffuseWithAlpha:
                case NovaTextureOperations.DiffuseWithOpacity:
                    alpha = TextureOperation.Modulate;
                    break;
                case NovaTextureOperations.DiffuseColorOnly:
                case NovaTextureOperations.TextureOnly:
                    color = TextureOperation.SelectArg1;
                    alpha = op == NovaTextureOperations.TextureOnly ? TextureOperation.SelectArg1 : TextureOperation.SelectArg2;
                    break;
                case NovaTextureOperations.Opacity:
                    color = TextureOperation.SelectArg2;
                    alpha = TextureOperation.Modulate;
                    break;
                case NovaTextureOperations.Bump:
                    color = TextureOperation.DotProduct3;
                    colorArgument2 = TextureArgument.TFactor;
                    break;
                case NovaTextureOperations.BumpEnv:
                    color = TextureOperation.BumpEnvironmentMap;
                    break;
                case NovaTextureOperations.ReflectionAdd:
                case NovaTextureOperations.Emissive:
                case NovaTextureOperations.Specular:
                    color = TextureOperation.Add;
                    break;
                case NovaTextureOperations.ReflectionWithFactor:
                    color = TextureOperation.BlendFactorAlpha;
                    break;
                case NovaTextureOperations.ReflectionWithAlphaFactor:
                    color = TextureOperation.BlendTextureAlpha;
                    break;
                case NovaTextureOperations.LightLevel:
                    color = TextureOperation.Modulate2X;
                    break;
            }
            state.ColorArgument1 = TextureArgument.TextureColor;
            state.ColorArgument2 = colorArgument2;
            state.ColorOperation = color;
            state.AlphaArgument1 = TextureArgument.TextureColor;
            state.AlphaArgument2 = TextureArgument.Current;
            state.AlphaOperation = alpha;
            stageOperations[stage] = op;
        }

        private static void DisableStage(int stage)
        {
            if (stage >= stageTextures.Length)
                return;
            device.TextureState[stage].ColorOperation = TextureOperation.Disable;
            device.TextureState[stage].AlphaOperation = TextureOperation.Disable;
            if (stageTextures[stage] != null || ShadersActivated)
                device.SetTexture(stage, null);
            stageTextures[stage] = null;
            stageOperations[stage] = NovaTextureOperations.None;
        }

        /// <summary>
        /// Switches every stage off, before an effect draws.
        /// </summary>
        public static void CleanTextureStages()
        {
            for (int i = 0; i < stageTextures.Length; i++)
                DisableStage(i);
        }

        /// <summary>
        /// Forgets which textures are bound: an effect has bound its own.
        /// </summary>
        public static void ResetTexturesCaches()
        {
            Array.Clear(stageTextures, 0, stageTextures.Length);
            states.Remove("StreamSource");
            states.Remove("IndexBuffer");
            states.Remove("FVF");
        }
        #endregion

        #region Camera and world matrices
        private static Matrix viewMatrix = Matrix.Identity;
        private static Matrix viewMatrixNoTrans = Matrix.Identity;
        private static Matrix transformMatrix = Matrix.Identity;
        private static Matrix projection = Matrix.Identity;
        private static Matrix projectionBias = Matrix.Identity;
        private static Matrix projectionInvBias = Matrix.Identity;
        private static VertexBuffer billboardVertexBuffer = null;

        /// <summary>
        /// Depth bias of the biased projections.
        /// </summary>
        private const float ProjectionBias = 0.0001f;

        public static Matrix ViewMatrix
        {
            get { return viewMatrix; }
        }

        public static Matrix ViewMatrixNoTrans
        {
            get { return viewMatrixNoTrans; }
        }

        /// <summary>
        /// View times projection.
        /// </summary>
        public static Matrix TransformMatrix
        {
            get { return transformMatrix; }
        }

        /// <summary>
        /// Projection pushing depths slightly away (shadow volumes) or nearer (receivers).
        /// </summary>
        public static Matrix ProjectionMatrixBias
        {
            get { return projectionBias; }
        }

        public static Matrix ProjectionMatrixInvBias
        {
            get { return projectionInvBias; }
        }

        /// <summary>
        /// Reflection applied to world matrices during a mirror pass.
        /// </summary>
        public static Matrix MirrorMatrix { get; set; } = Matrix.Identity;
        public static bool MirrorMatrixActivated { get; set; }

        /// <summary>
        /// Sends the camera's view and projection (its field of view and clip distances, at the
        /// aspect ratio of the current render) to the device and keeps the matrices derived from them.
        /// </summary>
        public static void SetCamera(NovaCamera camera)
        {
            camera.Projection = Matrix.PerspectiveFovLH(camera.FOV, camera.AspectRatio, camera.NearClip, camera.FarClip);
            viewMatrix = camera.worldMatrix;
            projection = camera.Projection;
            viewMatrixNoTrans = viewMatrix;
            viewMatrixNoTrans.M41 = viewMatrixNoTrans.M42 = viewMatrixNoTrans.M43 = 0;
            transformMatrix = viewMatrix * projection;
            projectionBias = projection;
            projectionBias.M33 *= 1 + ProjectionBias;
            projectionInvBias = projection;
            projectionInvBias.M33 *= 1 - ProjectionBias;
            device.Transform.View = viewMatrix;
            device.Transform.Projection = projection;
        }

        public static void SetBiasProjection(bool on)
        {
            device.Transform.Projection = on ? projectionBias : projection;
        }

        /// <summary>
        /// World matrix of the next draws; during a mirror pass it is reflected unless the caller
        /// mirrored it already.
        /// </summary>
        public static void SetWorldMatrix(Matrix world, bool mirrored)
        {
            device.Transform.World = MirrorMatrixActivated && !mirrored ? world * MirrorMatrix : world;
        }

        public static void SetWorldMatrix(NovaObject obj)
        {
            SetWorldMatrix(obj.WorldMatrix, false);
        }

        /// <summary>
        /// Shared quad of NovaVertexBillboard vertices, drawn as a strip of two triangles.
        /// </summary>
        public static VertexBuffer BillboardVertexBuffer
        {
            get
            {
                if (billboardVertexBuffer == null)
                {
                    billboardVertexBuffer = new VertexBuffer(typeof(NovaVertexBillboard), 4, device, Usage.WriteOnly, NovaVertexBillboard.Format, Pool.Managed);
                    NovaVertexBillboard[] quad = (NovaVertexBillboard[])billboardVertexBuffer.Lock(0, LockFlags.None);
                    float[,] corners = { { -0.5f, 0.5f, 0, 0 }, { 0.5f, 0.5f, 1, 0 }, { -0.5f, -0.5f, 0, 1 }, { 0.5f, -0.5f, 1, 1 } };
                    for (int i = 0; i < 4; i++)
                    {
                        quad[i].x = corners[i, 0];
                        quad[i].y = corners[i, 1];
                        quad[i].tu = corners[i, 2];
                        quad[i].tv = corners[i, 3];
                    }
                    billboardVertexBuffer.Unlock();
                }
                return billboardVertexBuffer;
            }
        }

        /// <summary>
        /// Draws one sub-object: its attribute range of the object's triangles, or its own strips
        /// or merged index buffer when it has them.
        /// </summary>
        public static void SendDrawOrder(NovaSubObject sub)
        {
            AttributeRange range = sub.AttributeRange;
            int vertices = sub.Parent.VerticesCount;
            if (sub.IBCumulate != null)
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertices, 0, sub.CumulateCount);
            else if (sub.UseStrips && sub.StripsCount > 0)
                device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0, vertices, 0, sub.StripsCount);
            else
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, range.VertexStart, range.VertexCount > 0 ? range.VertexCount : vertices, range.FaceStart * 3, range.FaceCount);
        }
        #endregion

        #region Frame clock
        private static int frames = 0;
        private static DateTime timeRender = DateTime.Now;
        private static DateTime previousTimeRender = DateTime.Now;

        /// <summary>
        /// Frame counter: the frame ID with which world matrices are computed.
        /// </summary>
        public static int Frames
        {
            get { return frames; }
        }

        /// <summary>
        /// Time of the current frame.
        /// </summary>
        public static DateTime TimeRender
        {
            get { return timeRender; }
        }

        /// <summary>
        /// Time of the previous frame.
        /// </summary>
        public static DateTime PreviousTimeRender
        {
            get { return previousTimeRender; }
        }

        /// <summary>
        /// Starts a new frame: the counter moves on and the frame times shift.
        /// </summary>
        internal static void NewFrame()
        {
            frames++;
            previousTimeRender = timeRender;
            timeRender = DateTime.Now;
        }
        #endregion
    }
}
