// Stand-in for Managed DirectX 9: the Direct3D Device, a renderer that draws nothing. It keeps the states,
// transforms, lights, targets and resources it is given, reports the capabilities of a shader-model-3 card, and
// records every draw call (DrawCalls, the stand-in's one addition) so tests can see what reached the device.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public enum VertexBlend { Disable = 0, OneWeights = 1, TwoWeights = 2, ThreeWeights = 3, Tweening = 255, ZeroWeights = 256 }

    public struct TextureCaps { public bool SupportsCubeMap => true; }
    public struct TextureOperationCaps { public bool SupportsDotProduct3 => true; public bool SupportsBumpEnvironmentMap => true; }
    public struct StencilCaps { public bool SupportsTwoSided => true; }
    public struct MiscCaps { public bool SupportsColorWrite => true; }

    public struct Caps
    {
        public Version VertexShaderVersion => new Version(3, 0);
        public Version PixelShaderVersion => new Version(3, 0);
        public int MaxSimultaneousTextures => 8;
        public int MaxActiveLights => 8;
        public TextureCaps TextureCaps => new TextureCaps();
        public TextureOperationCaps TextureOperationCaps => new TextureOperationCaps();
        public StencilCaps StencilCaps => new StencilCaps();
        public MiscCaps PrimitiveMiscCaps => new MiscCaps();
    }

    // Direct3D default values.
    public sealed class RenderStateManager
    {
        public bool AlphaBlendEnable { get; set; }
        public bool AlphaTestEnable { get; set; }
        public int ReferenceAlpha { get; set; }
        public Compare AlphaFunction { get; set; } = Compare.Always;
        public Blend SourceBlend { get; set; } = Blend.One;
        public Blend DestinationBlend { get; set; } = Blend.Zero;
        public BlendOperation BlendOperation { get; set; } = BlendOperation.Add;
        public bool Lighting { get; set; } = true;
        public Color Ambient { get; set; } = Color.FromArgb(0);
        public bool FogEnable { get; set; }
        public Color FogColor { get; set; } = Color.FromArgb(0);
        public float FogStart { get; set; }
        public float FogEnd { get; set; } = 1;
        public FogMode FogTableMode { get; set; }
        public bool ZBufferEnable { get; set; } = true;
        public bool ZBufferWriteEnable { get; set; } = true;
        public Compare ZBufferFunction { get; set; } = Compare.LessEqual;
        public ColorWriteEnable ColorWriteEnable { get; set; } = ColorWriteEnable.RedGreenBlueAlpha;
        public bool ColorVertex { get; set; } = true;
        public bool SpecularEnable { get; set; }
        public bool NormalizeNormals { get; set; }
        public Cull CullMode { get; set; } = Cull.CounterClockwise;
        public FillMode FillMode { get; set; } = FillMode.Solid;
        public ShadeMode ShadeMode { get; set; } = ShadeMode.Gouraud;
        public bool StencilEnable { get; set; }
        public Compare StencilFunction { get; set; } = Compare.Always;
        public StencilOperation StencilFail { get; set; } = StencilOperation.Keep;
        public StencilOperation StencilPass { get; set; } = StencilOperation.Keep;
        public StencilOperation StencilZBufferFail { get; set; } = StencilOperation.Keep;
        public Compare CounterClockwiseStencilFunction { get; set; } = Compare.Always;
        public StencilOperation CounterClockwiseStencilFail { get; set; } = StencilOperation.Keep;
        public StencilOperation CounterClockwiseStencilPass { get; set; } = StencilOperation.Keep;
        public StencilOperation CounterClockwiseStencilZBufferFail { get; set; } = StencilOperation.Keep;
        public int ReferenceStencil { get; set; }
        public int StencilMask { get; set; } = -1;
        public int StencilWriteMask { get; set; } = -1;
        public bool TwoSidedStencilMode { get; set; }
        public int TextureFactor { get; set; } = -1;
        public float DepthBias { get; set; }
        public float SlopeScaleDepthBias { get; set; }
        public bool PointSpriteEnable { get; set; }
        public bool PointScaleEnable { get; set; }
        public float PointSize { get; set; } = 1;
        public float PointScaleA { get; set; } = 1;
        public float PointScaleB { get; set; }
        public float PointScaleC { get; set; }
        public VertexBlend VertexBlend { get; set; }
        public bool IndexedVertexBlendEnable { get; set; }
        public bool ScissorTestEnable { get; set; }

        public RenderStateManager Clone() => (RenderStateManager)MemberwiseClone();
    }

    public sealed class SamplerStateManager
    {
        public TextureAddress AddressU { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressV { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressW { get; set; } = TextureAddress.Wrap;
        public TextureFilter MinFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MagFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MipFilter { get; set; } = TextureFilter.None;
    }

    public sealed class SamplerStateManagerCollection
    {
        readonly SamplerStateManager[] samplers = new SamplerStateManager[16];

        internal SamplerStateManagerCollection()
        {
            for (int i = 0; i < samplers.Length; i++)
                samplers[i] = new SamplerStateManager();
        }

        public SamplerStateManager this[int index] => samplers[index];
    }

    public sealed class TextureStateManager
    {
        internal TextureStateManager(int stage)
        {
            ColorOperation = stage == 0 ? TextureOperation.Modulate : TextureOperation.Disable;
            AlphaOperation = stage == 0 ? TextureOperation.SelectArg1 : TextureOperation.Disable;
            TextureCoordinateIndex = stage;
        }

        public TextureOperation ColorOperation { get; set; }
        public TextureOperation AlphaOperation { get; set; }
        public TextureArgument ColorArgument0 { get; set; } = TextureArgument.Current;
        public TextureArgument ColorArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument ColorArgument2 { get; set; } = TextureArgument.Current;
        public TextureArgument AlphaArgument0 { get; set; } = TextureArgument.Current;
        public TextureArgument AlphaArgument1 { get; set; } = TextureArgument.TextureColor;
        public TextureArgument AlphaArgument2 { get; set; } = TextureArgument.Current;
        public TextureArgument ResultArgument { get; set; } = TextureArgument.Current;
        public int TextureCoordinateIndex { get; set; }
        public TextureTransform TextureTransform { get; set; } = TextureTransform.Disable;
        public float BumpEnvironmentMaterial00 { get; set; }
        public float BumpEnvironmentMaterial01 { get; set; }
        public float BumpEnvironmentMaterial10 { get; set; }
        public float BumpEnvironmentMaterial11 { get; set; }
        public float BumpEnvironmentLuminanceScale { get; set; }
        public float BumpEnvironmentLuminanceOffset { get; set; }
    }

    public sealed class TextureStateManagerCollection
    {
        readonly TextureStateManager[] stages = new TextureStateManager[8];

        internal TextureStateManagerCollection()
        {
            for (int i = 0; i < stages.Length; i++)
                stages[i] = new TextureStateManager(i);
        }

        public TextureStateManager this[int index] => stages[index];
    }

    public sealed class Transforms
    {
        public Matrix World { get; set; } = Matrix.Identity;
        public Matrix View { get; set; } = Matrix.Identity;
        public Matrix Projection { get; set; } = Matrix.Identity;
        public Matrix Texture0 { get; set; } = Matrix.Identity;
        public Matrix Texture1 { get; set; } = Matrix.Identity;
        public Matrix Texture2 { get; set; } = Matrix.Identity;
        public Matrix Texture3 { get; set; } = Matrix.Identity;
        public Matrix Texture4 { get; set; } = Matrix.Identity;
        public Matrix Texture5 { get; set; } = Matrix.Identity;
        public Matrix Texture6 { get; set; } = Matrix.Identity;
        public Matrix Texture7 { get; set; } = Matrix.Identity;
    }

    public sealed class LightsCollection
    {
        // Slots are made as they are asked for: the device keeps every light it is given.
        readonly List<Light> lights = new List<Light>();

        public Light this[int index]
        {
            get
            {
                while (lights.Count <= index)
                    lights.Add(new Light());
                return lights[index];
            }
        }

        internal int Count => lights.Count;
    }

    // What one draw call found on the device.
    public sealed class DrawCall
    {
        public PrimitiveType PrimitiveType;
        public int PrimitiveCount, StartVertex, StartIndex, BaseVertex, MinVertexIndex, NumVertices;
        public Matrix World, View, Projection;
        public Material Material;
        public BaseTexture[] Textures;
        public TextureOperation[] ColorOperations;
        public RenderStateManager RenderState;
        public Surface RenderTarget;
        public VertexBuffer StreamSource;
        public int StreamStride;
        public IndexBuffer Indices;
        public VertexFormats VertexFormat;
        public VertexDeclaration VertexDeclaration;
        public List<Light> Lights;
        public object UserVertices;
        public string EffectTechnique;  // the technique of the effect whose pass is open, and its parameters by name
        public Dictionary<string, object> EffectValues;
    }

    public class GraphicsException : DirectXException { }
    public class InvalidCallException : GraphicsException { }

    public class Device : IDisposable
    {
        readonly BaseTexture[] textures = new BaseTexture[16];
        readonly VertexBuffer[] streams = new VertexBuffer[16];
        readonly int[] streamOffsets = new int[16], streamStrides = new int[16];
        readonly Surface[] renderTargets = new Surface[4];
        readonly Surface backBuffer, autoDepthStencil;

        // A zero back-buffer size takes the window's client size, as Direct3D does; the parameters are updated.
        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            PresentParameters p = presentationParameters[0];
            if (p.BackBufferWidth == 0)
                p.BackBufferWidth = Math.Max(1, renderWindow.ClientSize.Width);
            if (p.BackBufferHeight == 0)
                p.BackBufferHeight = Math.Max(1, renderWindow.ClientSize.Height);
            if (p.BackBufferFormat == Format.Unknown)
                p.BackBufferFormat = Format.X8R8G8B8;
            PresentationParameters = p;
            renderTargets[0] = backBuffer = new Surface(this, p.BackBufferWidth, p.BackBufferHeight, p.BackBufferFormat, Usage.RenderTarget, Pool.Default);
            DepthStencilSurface = autoDepthStencil = new Surface(this, p.BackBufferWidth, p.BackBufferHeight,
                p.AutoDepthStencilFormat == DepthFormat.Unknown ? Format.D24S8 : (Format)p.AutoDepthStencilFormat, Usage.DepthStencil, Pool.Default);
            Viewport = new Viewport { Width = p.BackBufferWidth, Height = p.BackBufferHeight, MaxZ = 1 };
        }

        public PresentParameters PresentationParameters { get; }
        public Caps DeviceCaps => new Caps();
        public RenderStateManager RenderState { get; } = new RenderStateManager();
        public SamplerStateManagerCollection SamplerState { get; } = new SamplerStateManagerCollection();
        public TextureStateManagerCollection TextureState { get; } = new TextureStateManagerCollection();
        public Transforms Transform { get; } = new Transforms();
        public LightsCollection Lights { get; } = new LightsCollection();
        public Material Material { get; set; }
        public Viewport Viewport { get; set; }
        public System.Drawing.Rectangle ScissorRectangle { get; set; }
        VertexFormats vertexFormat;

        // As in Direct3D, the vertex format and the vertex declaration share one slot: setting a
        // format replaces the declaration.
        public VertexFormats VertexFormat
        {
            get => vertexFormat;
            set
            {
                vertexFormat = value;
                VertexDeclaration = null;
            }
        }

        public VertexDeclaration VertexDeclaration { get; set; }
        public IndexBuffer Indices { get; set; }
        public Surface DepthStencilSurface { get; set; }
        public List<DrawCall> DrawCalls { get; } = new List<DrawCall>();
        public int PresentCount { get; private set; }
        internal Effect ActiveEffect;

        public void SetTexture(int stage, BaseTexture texture) => textures[stage] = texture;
        public BaseTexture GetTexture(int stage) => textures[stage];

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes, int stride)
        {
            streams[streamNumber] = streamData;
            streamOffsets[streamNumber] = offsetInBytes;
            streamStrides[streamNumber] = stride;
        }

        public VertexBuffer GetStreamSource(int streamNumber, out int offsetInBytes, out int stride)
        {
            offsetInBytes = streamOffsets[streamNumber];
            stride = streamStrides[streamNumber];
            return streams[streamNumber];
        }

        public Surface GetRenderTarget(int renderTargetIndex) => renderTargets[renderTargetIndex];

        internal bool Holds(Surface s) => s == backBuffer || s == autoDepthStencil || s == DepthStencilSurface || Array.IndexOf(renderTargets, s) >= 0;

        // Setting target 0 resets the viewport to the whole surface, as in Direct3D.
        public void SetRenderTarget(int renderTargetIndex, Surface renderTarget)
        {
            renderTargets[renderTargetIndex] = renderTarget;
            if (renderTargetIndex == 0 && renderTarget != null)
                Viewport = new Viewport { Width = renderTarget.Width, Height = renderTarget.Height, MaxZ = 1 };
        }

        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool) =>
            new Surface(this, width, height, format, Usage.None, pool);

        // Fills the viewport rectangle of render target 0 with the colour; depth and stencil are not kept.
        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            Surface t = renderTargets[0];
            if ((flags & ClearFlags.Target) == 0 || t == null)
                return;
            Viewport v = Viewport;
            for (int y = Math.Max(0, v.Y); y < Math.Min(t.Height, v.Y + v.Height); y++)
                for (int x = Math.Max(0, v.X); x < Math.Min(t.Width, v.X + v.Width); x++)
                    Pixels.Write(t.Texel(x, y), t.Format, color);
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) => Clear(flags, color.ToArgb(), zdepth, stencil);

        // As in Direct3D, a scene does not begin inside another, nor end when none is open.
        bool inScene;

        public void BeginScene()
        {
            if (inScene)
                throw new InvalidCallException();
            inScene = true;
        }

        public void EndScene()
        {
            if (!inScene)
                throw new InvalidCallException();
            inScene = false;
        }

        /// <summary>
        /// Present only counts its calls and shows nothing, whereas Direct3D puts the back buffer
        /// on the device window.
        /// </summary>
        public void Present() => PresentCount++;

        /// <summary>
        /// This and the other draw methods render nothing into the render target, unlike Direct3D,
        /// which rasterizes the primitives. They only append a snapshot of the device state to
        /// DrawCalls through Record.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) =>
            Record(primitiveType, primitiveCount).StartVertex = startVertex;

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primCount)
        {
            DrawCall call = Record(primitiveType, primCount);
            call.BaseVertex = baseVertex;
            call.MinVertexIndex = minVertexIndex;
            call.NumVertices = numVertices;
            call.StartIndex = startIndex;
        }

        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData) =>
            Record(primitiveType, primitiveCount).UserVertices = vertexStreamZeroData is Array a ? a.Clone() : vertexStreamZeroData;

        DrawCall Record(PrimitiveType type, int count)
        {
            var call = new DrawCall
            {
                PrimitiveType = type, PrimitiveCount = count, World = Transform.World, View = Transform.View,
                Projection = Transform.Projection, Material = Material, Textures = new BaseTexture[8],
                ColorOperations = new TextureOperation[8], RenderState = RenderState.Clone(), RenderTarget = renderTargets[0],
                StreamSource = streams[0], StreamStride = streamStrides[0], Indices = Indices, VertexFormat = VertexFormat,
                VertexDeclaration = VertexDeclaration, Lights = new List<Light>(), EffectTechnique = ActiveEffect?.Technique?.Name, EffectValues = ActiveEffect?.Values()
            };
            Array.Copy(textures, call.Textures, 8);
            for (int i = 0; i < 8; i++)
                call.ColorOperations[i] = TextureState[i].ColorOperation;
            for (int i = 0; i < Lights.Count; i++)
                if (Lights[i].Enabled)
                {
                    var copy = new Light();
                    copy.FromLight(Lights[i]);
                    call.Lights.Add(copy);
                }
            DrawCalls.Add(call);
            return call;
        }

        public void Dispose()
        {
            backBuffer.Release();
            autoDepthStencil.Release();
        }
    }
}
