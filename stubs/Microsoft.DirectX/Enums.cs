// Stand-in for Managed DirectX 9: Microsoft.DirectX.Direct3D enumerations with the Direct3D 9 / D3DX numeric values.
using System;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>
    /// Members carry the native Direct3D 9 and D3DX numbers, so a cast to or from int matches the
    /// native API, and combined flags equal the union of their parts, for example NormalMap.Mirror
    /// 0x30000 = MirrorU 0x10000 | MirrorV 0x20000.
    /// </summary>
    public enum Format
    {
        Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, X1R5G5B5 = 24, A1R5G5B5 = 25, A4R4G4B4 = 26,
        R3G3B2 = 27, A8 = 28, A8R3G3B2 = 29, X4R4G4B4 = 30, A2B10G10R10 = 31, A8B8G8R8 = 32, X8B8G8R8 = 33, G16R16 = 34,
        A2R10G10B10 = 35, A16B16G16R16 = 36, A8P8 = 40, P8 = 41, L8 = 50, A8L8 = 51, A4L4 = 52,
        V8U8 = 60, L6V5U5 = 61, X8L8V8U8 = 62, Q8W8V8U8 = 63, V16U16 = 64, A2W10V10U10 = 67,
        Dxt1 = 0x31545844, Dxt2 = 0x32545844, Dxt3 = 0x33545844, Dxt4 = 0x34545844, Dxt5 = 0x35545844,
        // Upper-case aliases: NovaSmartShader parses upper-cased annotation strings.
        DXT1 = Dxt1, DXT2 = Dxt2, DXT3 = Dxt3, DXT4 = Dxt4, DXT5 = Dxt5,
        D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79, D16 = 80, L16 = 81,
        D32SingleLockable = 82, D24SingleS8 = 83, Q16W16V16U16 = 110,
        R16F = 111, G16R16F = 112, A16B16G16R16F = 113, R32F = 114, G32R32F = 115, A32B32G32R32F = 116
    }

    public enum DepthFormat { Unknown = 0, D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79, D16 = 80 }

    [Flags]
    public enum NormalMap { MirrorU = 0x10000, MirrorV = 0x20000, Mirror = 0x30000, InvertSign = 0x80000, ComputeOcclusion = 0x100000 }

    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }

    [Flags]
    public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, MixedVertexProcessing = 0x80 }

    public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

    [Flags]
    public enum PresentInterval { Default = 0, One = 1, Two = 2, Three = 4, Four = 8, Immediate = unchecked((int)0x80000000) }

    public enum Blend
    {
        Zero = 1, One, SourceColor, InvSourceColor, SourceAlpha, InvSourceAlpha, DestinationAlpha, InvDestinationAlpha,
        DestinationColor, InvDestinationColor, SourceAlphaSat, BothSourceAlpha, BothInvSourceAlpha, BlendFactor, InvBlendFactor
    }

    public enum BlendOperation { Add = 1, Subtract, RevSubtract, Min, Max }

    [Flags]
    public enum ColorWriteEnable { Red = 1, Green = 2, Blue = 4, Alpha = 8, RedGreenBlue = 7, RedGreenBlueAlpha = 15 }

    public enum TextureOperation
    {
        Disable = 1, SelectArg1, SelectArg2, Modulate, Modulate2X, Modulate4X, Add, AddSigned, AddSigned2X, Subtract, AddSmooth,
        BlendDiffuseAlpha, BlendTextureAlpha, BlendFactorAlpha, BlendTextureAlphaPM, BlendCurrentAlpha, PreModulate,
        ModulateAlphaAddColor, ModulateColorAddAlpha, ModulateInvAlphaAddColor, ModulateInvColorAddAlpha,
        BumpEnvironmentMap, BumpEnvironmentMapLuminance, DotProduct3, MultiplyAdd, Lerp
    }

    [Flags]
    public enum TextureArgument
    {
        Diffuse = 0, Current = 1, TextureColor = 2, TFactor = 3, Specular = 4, Temp = 5, Constant = 6, SelectMask = 0xF,
        Complement = 0x10, AlphaReplicate = 0x20
    }

    public enum TextureCoordinateIndex
    {
        PassThru = 0, CameraSpaceNormal = 0x10000, CameraSpacePosition = 0x20000, CameraSpaceReflectionVector = 0x30000, SphereMap = 0x40000
    }

    public enum TextureTransform { Disable = 0, Count1 = 1, Count2 = 2, Count3 = 3, Count4 = 4, Projected = 256 }
    public enum TextureFilter { None = 0, Point = 1, Linear = 2, Anisotropic = 3, PyramidalQuad = 6, GaussianQuad = 7 }
    public enum TextureAddress { Wrap = 1, Mirror, Clamp, Border, MirrorOnce }
    public enum FogMode { None = 0, Exp, Exp2, Linear }
    public enum Cull { None = 1, Clockwise, CounterClockwise }
    public enum FillMode { Point = 1, WireFrame, Solid }
    public enum ShadeMode { Flat = 1, Gouraud, Phong }
    public enum Compare { Never = 1, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum StencilOperation
    {
        Keep = 1, Zero, Replace, IncrementSaturation, DecrementSaturation, Invert, Increment, Decrement,
        Incr = Increment, Decr = Decrement
    }

    public enum PrimitiveType { PointList = 1, LineList, LineStrip, TriangleList, TriangleStrip, TriangleFan }
    public enum LightType { Point = 1, Spot, Directional }

    [Flags]
    public enum LockFlags { None = 0, ReadOnly = 0x10, NoSystemLock = 0x800, NoOverwrite = 0x1000, Discard = 0x2000, DoNotWait = 0x4000, NoDirtyUpdate = 0x8000 }

    [Flags]
    public enum Usage
    {
        None = 0, RenderTarget = 1, DepthStencil = 2, WriteOnly = 8, SoftwareProcessing = 0x10, DoNotClip = 0x20, Points = 0x40,
        RTPatches = 0x80, NPatches = 0x100, Dynamic = 0x200, AutoGenerateMipMap = 0x400
    }

    public enum Pool { Default = 0, Managed, SystemMemory, Scratch }

    [Flags]
    public enum VertexFormats
    {
        None = 0, Position = 0x2, PositionRhw = 0x4, PositionBlend1 = 0x6, PositionBlend2 = 0x8, PositionBlend3 = 0xA,
        PositionBlend4 = 0xC, PositionBlend5 = 0xE, PositionW = 0x4002, PositionMask = 0x400E,
        Normal = 0x10, PointSize = 0x20, Diffuse = 0x40, Specular = 0x80,
        Texture0 = 0, Texture1 = 0x100, Texture2 = 0x200, Texture3 = 0x300, Texture4 = 0x400, Texture5 = 0x500,
        Texture6 = 0x600, Texture7 = 0x700, Texture8 = 0x800, TextureCountMask = 0xF00,
        LastBetaUByte4 = 0x1000, LastBetaD3DColor = 0x8000
    }

    public enum DeclarationType
    {
        Float1 = 0, Float2, Float3, Float4, Color, Ubyte4, Short2, Short4, Ubyte4N, Short2N, Short4N, UShort2N, UShort4N,
        UDec3, Dec3N, Float16Two, Float16Four, Unused
    }

    public enum DeclarationMethod { Default = 0, PartialU, PartialV, CrossUv, UV, LookUp, LookUpPresampled }

    public enum DeclarationUsage
    {
        Position = 0, BlendWeight, BlendIndices, Normal, PointSize, TextureCoordinate, Tangent, BiNormal, TessellateFactor,
        PositionTransformed, Color, Fog, Depth, Sample
    }

    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }

    [Flags]
    public enum ClipStatusFlags
    {
        Left = 0x1, Right = 0x2, Top = 0x4, Bottom = 0x8, Front = 0x10, Back = 0x20,
        Plane0 = 0x40, Plane1 = 0x80, Plane2 = 0x100, Plane3 = 0x200, Plane4 = 0x400, Plane5 = 0x800, All = 0xFFF
    }

    public enum CubeMapFace { PositiveX = 0, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    [Flags]
    public enum Channel { Red = 1, Blue = 2, Green = 4, Alpha = 8, Luminance = 16 }

    [Flags]
    public enum Filter
    {
        None = 1, Point = 2, Linear = 3, Triangle = 4, Box = 5,
        MirrorU = 0x10000, MirrorV = 0x20000, MirrorW = 0x40000, Mirror = 0x70000, Dither = 0x80000
    }

    [Flags]
    public enum IssueFlags { End = 1, Begin = 2 }

    public enum QueryType { VCache = 4, ResourceManager = 5, VertexStats = 6, Event = 8, Occlusion = 9, Timestamp = 10, TimestampDisjoint = 11, TimestampFrequency = 12 }

    [Flags]
    public enum MeshFlags
    {
        Use32Bit = 0x1, DoNotClip = 0x2, Points = 0x4, VbSystemMemory = 0x10, VbManaged = 0x20, VbWriteOnly = 0x40, VbDynamic = 0x80,
        IbSystemMemory = 0x100, IbManaged = 0x200, IbWriteOnly = 0x400, IbDynamic = 0x800,
        SystemMemory = 0x110, Managed = 0x220, WriteOnly = 0x440, Dynamic = 0x880
    }

    [Flags]
    public enum TangentOptions
    {
        None = 0, WrapU = 0x1, WrapV = 0x2, WrapUV = 0x3, DontNormalizePartials = 0x4, DontOrthogonalize = 0x8,
        OrthogonalizeFromV = 0x10, OrthogonalizeFromU = 0x20, WeightByArea = 0x40, WeightEqual = 0x80, WindCW = 0x100,
        CalculateNormals = 0x200, GenerateInPlace = 0x400
    }

    public enum ResourceType { Surface = 1, Volume, Texture, VolumeTexture, CubeTexture, VertexBuffer, IndexBuffer }
}
