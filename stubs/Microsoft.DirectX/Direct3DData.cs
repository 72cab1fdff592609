// Stand-in for Managed DirectX 9: Microsoft.DirectX.Direct3D data holders (colours, material, light, viewport,
// descriptions, presentation parameters, vertex layout helpers).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    // D3DXCOLOR: float components, 0..1 nominal.
    public struct ColorValue
    {
        float r, g, b, a;

        public ColorValue(float r, float g, float b) : this(r, g, b, 1f) { }
        public ColorValue(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public ColorValue(int r, int g, int b) : this(r / 255f, g / 255f, b / 255f, 1f) { }
        public ColorValue(int r, int g, int b, int a) : this(r / 255f, g / 255f, b / 255f, a / 255f) { }

        public float Red { get => r; set => r = value; }
        public float Green { get => g; set => g = value; }
        public float Blue { get => b; set => b = value; }
        public float Alpha { get => a; set => a = value; }

        public static ColorValue FromArgb(int argb) => new ColorValue((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF, (argb >> 24) & 0xFF);
        public static ColorValue FromColor(Color c) => FromArgb(c.ToArgb());
        public Color ToColor() => Color.FromArgb(ToArgb());

        static int Byte(float v) => v >= 1 ? 255 : v <= 0 ? 0 : (int)(v * 255 + 0.5f);
        public int ToArgb() => Byte(a) << 24 | Byte(r) << 16 | Byte(g) << 8 | Byte(b);
        public override string ToString() => $"Red: {r} Green: {g} Blue: {b} Alpha: {a}";
    }

    public static class ColorOperator
    {
        public static ColorValue Add(ColorValue c1, ColorValue c2) => new ColorValue(c1.Red + c2.Red, c1.Green + c2.Green, c1.Blue + c2.Blue, c1.Alpha + c2.Alpha);
        public static ColorValue Subtract(ColorValue c1, ColorValue c2) => new ColorValue(c1.Red - c2.Red, c1.Green - c2.Green, c1.Blue - c2.Blue, c1.Alpha - c2.Alpha);
        public static ColorValue Scale(ColorValue c, float s) => new ColorValue(c.Red * s, c.Green * s, c.Blue * s, c.Alpha * s);
        public static ColorValue Modulate(ColorValue c1, ColorValue c2) => new ColorValue(c1.Red * c2.Red, c1.Green * c2.Green, c1.Blue * c2.Blue, c1.Alpha * c2.Alpha);
        public static ColorValue Lerp(ColorValue c1, ColorValue c2, float s) => Add(c1, Scale(Subtract(c2, c1), s));
        public static int Add(int c1, int c2) => Add(ColorValue.FromArgb(c1), ColorValue.FromArgb(c2)).ToArgb();
        public static int Subtract(int c1, int c2) => Subtract(ColorValue.FromArgb(c1), ColorValue.FromArgb(c2)).ToArgb();
        public static int Scale(int c, float s) => Scale(ColorValue.FromArgb(c), s).ToArgb();
    }

    // D3DMATERIAL9; the Color properties read and write the same ColorValue storage.
    public struct Material
    {
        public ColorValue DiffuseColor { get; set; }
        public ColorValue AmbientColor { get; set; }
        public ColorValue SpecularColor { get; set; }
        public ColorValue EmissiveColor { get; set; }
        public float SpecularSharpness { get; set; }
        public Color Diffuse { get => DiffuseColor.ToColor(); set => DiffuseColor = ColorValue.FromColor(value); }
        public Color Ambient { get => AmbientColor.ToColor(); set => AmbientColor = ColorValue.FromColor(value); }
        public Color Specular { get => SpecularColor.ToColor(); set => SpecularColor = ColorValue.FromColor(value); }
        public Color Emissive { get => EmissiveColor.ToColor(); set => EmissiveColor = ColorValue.FromColor(value); }
    }

    // D3DLIGHT9 plus the enable flag; the device keeps these objects.
    public class Light
    {
        public LightType Type { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; set; }
        public ColorValue DiffuseColor { get; set; }
        public ColorValue SpecularColor { get; set; }
        public ColorValue AmbientColor { get; set; }
        public float Range { get; set; }
        public float Falloff { get; set; }
        public float Attenuation0 { get; set; }
        public float Attenuation1 { get; set; }
        public float Attenuation2 { get; set; }
        public float InnerConeAngle { get; set; }
        public float OuterConeAngle { get; set; }
        public bool Enabled { get; set; }

        public void FromLight(Light l)
        {
            Type = l.Type;
            Position = l.Position;
            Direction = l.Direction;
            DiffuseColor = l.DiffuseColor;
            SpecularColor = l.SpecularColor;
            AmbientColor = l.AmbientColor;
            Range = l.Range;
            Falloff = l.Falloff;
            Attenuation0 = l.Attenuation0;
            Attenuation1 = l.Attenuation1;
            Attenuation2 = l.Attenuation2;
            InnerConeAngle = l.InnerConeAngle;
            OuterConeAngle = l.OuterConeAngle;
            Enabled = l.Enabled;
        }

        /// <summary>
        /// Update and Commit do nothing in this stub; in Managed DirectX they hand the light's
        /// values to the device. Here the device instead reads the Light objects it holds each time
        /// a draw call is recorded.
        /// </summary>
        public void Update() { }
        public void Commit() { }
    }

    public struct Viewport
    {
        public int X, Y, Width, Height;
        public float MinZ, MaxZ;
    }

    public struct ClipStatus
    {
        public ClipStatusFlags ClipUnion, ClipIntersection;
    }

    public struct AttributeRange
    {
        public int AttributeId, FaceStart, FaceCount, VertexStart, VertexCount;
    }

    public struct SurfaceDescription
    {
        public Format Format;
        public ResourceType Type;
        public Usage Usage;
        public Pool Pool;
        public int Width, Height;
    }

    public class PresentParameters
    {
        public int BackBufferWidth, BackBufferHeight, BackBufferCount;
        public Format BackBufferFormat;
        public bool Windowed, EnableAutoDepthStencil;
        public SwapEffect SwapEffect;
        public DepthFormat AutoDepthStencilFormat;
        public PresentInterval PresentationInterval;
        public Control DeviceWindow;
    }

    public struct VertexElement
    {
        public short Stream, Offset;
        public DeclarationType DeclarationType;
        public DeclarationMethod DeclarationMethod;
        public DeclarationUsage DeclarationUsage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            DeclarationType = type;
            DeclarationMethod = method;
            DeclarationUsage = usage;
            UsageIndex = usageIndex;
        }

        public static VertexElement VertexDeclarationEnd => new VertexElement(0xFF, 0, DeclarationType.Unused, 0, 0, 0);
    }

    public static class CustomVertex
    {
        public struct PositionOnly
        {
            public float X, Y, Z;
            public const int StrideSize = 12;
            public const VertexFormats Format = VertexFormats.Position;
        }

        public struct PositionTextured
        {
            public float X, Y, Z, Tu, Tv;
            public const int StrideSize = 20;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
        }

        public struct PositionNormalTextured
        {
            public float X, Y, Z, Nx, Ny, Nz, Tu, Tv;
            public const int StrideSize = 32;
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
        }

        public struct TransformedColoredTextured
        {
            public float X, Y, Z, Rhw;
            public int Color;
            public float Tu, Tv;
            public const int StrideSize = 28;
            public const VertexFormats Format = VertexFormats.PositionRhw | VertexFormats.Diffuse | VertexFormats.Texture1;
        }
    }

    // D3DFVF_TEXCOORDSIZEn(index) bits.
    public static class VertexTextureCoordinate
    {
        public static VertexFormats Size1(int index) => (VertexFormats)(3 << (index * 2 + 16));
        public static VertexFormats Size2(int index) => 0;
        public static VertexFormats Size3(int index) => (VertexFormats)(1 << (index * 2 + 16));
        public static VertexFormats Size4(int index) => (VertexFormats)(2 << (index * 2 + 16));
    }

    public static class VertexInformation
    {
        static readonly int[] typeSizes = { 4, 8, 12, 16, 4, 4, 4, 8, 4, 4, 8, 4, 8, 4, 4, 4, 8, 0 };

        public static int GetDeclarationVertexSize(VertexElement[] declaration, int stream)
        {
            int size = 0;
            foreach (VertexElement e in declaration)
                if (e.Stream == stream)
                    size = Math.Max(size, e.Offset + typeSizes[(int)e.DeclarationType]);
            return size;
        }

        // D3DXFVFFromDeclarator: elements without an FVF equivalent make the call fail.
        public static VertexFormats FormatFromDeclarator(VertexElement[] declaration)
        {
            VertexFormats f = 0;
            int textures = 0;
            foreach (VertexElement e in declaration)
            {
                if (e.Stream == 0xFF)
                    break;
                DeclarationType t = e.DeclarationType;
                switch (e.DeclarationUsage)
                {
                    case DeclarationUsage.Position when t == DeclarationType.Float3:
                        f |= VertexFormats.Position;
                        break;
                    case DeclarationUsage.PositionTransformed when t == DeclarationType.Float4:
                        f |= VertexFormats.PositionRhw;
                        break;
                    case DeclarationUsage.BlendWeight when t <= DeclarationType.Float4 && (f & VertexFormats.PositionMask) == VertexFormats.Position:
                        f += 2 * ((int)t + 2);
                        break;
                    case DeclarationUsage.Normal when t == DeclarationType.Float3:
                        f |= VertexFormats.Normal;
                        break;
                    case DeclarationUsage.PointSize when t == DeclarationType.Float1:
                        f |= VertexFormats.PointSize;
                        break;
                    case DeclarationUsage.Color when t == DeclarationType.Color && e.UsageIndex < 2:
                        f |= e.UsageIndex == 0 ? VertexFormats.Diffuse : VertexFormats.Specular;
                        break;
                    case DeclarationUsage.TextureCoordinate when t <= DeclarationType.Float4 && e.UsageIndex < 8:
                        f |= t == DeclarationType.Float1 ? VertexTextureCoordinate.Size1(e.UsageIndex) : t == DeclarationType.Float3
                            ? VertexTextureCoordinate.Size3(e.UsageIndex) : t == DeclarationType.Float4 ? VertexTextureCoordinate.Size4(e.UsageIndex) : 0;
                        textures = Math.Max(textures, e.UsageIndex + 1);
                        break;
                    default:
                        throw new DirectXException("The vertex declaration has no FVF equivalent.");
                }
            }
            return f | (VertexFormats)(textures << 8);
        }

        // D3DXGetFVFVertexSize.
        public static int GetFormatSize(VertexFormats format)
        {
            int f = (int)format, size;
            switch (f & (int)VertexFormats.PositionMask)
            {
                case 0: size = 0; break;
                case (int)VertexFormats.Position: size = 12; break;
                case (int)VertexFormats.PositionRhw:
                case (int)VertexFormats.PositionW: size = 16; break;
                default: size = 12 + 4 * (((f & 0xE) - 4) / 2); break;
            }
            if ((f & (int)VertexFormats.Normal) != 0) size += 12;
            if ((f & (int)VertexFormats.PointSize) != 0) size += 4;
            if ((f & (int)VertexFormats.Diffuse) != 0) size += 4;
            if ((f & (int)VertexFormats.Specular) != 0) size += 4;
            int count = (f & (int)VertexFormats.TextureCountMask) >> 8;
            for (int i = 0; i < count; i++)
                size += new[] { 8, 12, 16, 4 }[(f >> (16 + 2 * i)) & 3];
            return size;
        }
    }

    public static partial class Geometry
    {
        public static float DegreeToRadian(float degree) => degree * (float)(Math.PI / 180);
        public static float RadianToDegree(float radian) => radian * (float)(180 / Math.PI);
    }
}
