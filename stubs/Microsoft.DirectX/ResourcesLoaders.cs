// Stand-in for Managed DirectX 9: D3DX loaders (TextureLoader, SurfaceLoader) and pixel format conversion. Image
// files are decoded through System.Drawing into A8R8G8B8 (alpha kept) or, without alpha, X8R8G8B8.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public delegate Vector4 Fill2DTextureCallback(Vector2 texCoord, Vector2 texelSize);

    // Pixel reading and writing as packed A8R8G8B8. Formats without a conversion here (DXT stored as 4 bytes a pixel,
    // floating point, signed) move their raw little-endian bytes.
    internal static unsafe class Pixels
    {
        public static int Size(Format f)
        {
            switch (f)
            {
                case Format.R8G8B8:
                    return 3;
                case Format.R3G3B2: case Format.A8: case Format.P8: case Format.L8: case Format.A4L4:
                    return 1;
                case Format.R5G6B5: case Format.X1R5G5B5: case Format.A1R5G5B5: case Format.A4R4G4B4: case Format.A8R3G3B2:
                case Format.X4R4G4B4: case Format.A8P8: case Format.A8L8: case Format.V8U8: case Format.L6V5U5:
                case Format.D16Lockable: case Format.D15S1: case Format.D16: case Format.L16: case Format.R16F:
                    return 2;
                case Format.A16B16G16R16: case Format.Q16W16V16U16: case Format.A16B16G16R16F: case Format.G32R32F:
                    return 8;
                case Format.A32B32G32R32F:
                    return 16;
                default:
                    return 4;
            }
        }

        static int Expand(int v, int bits) => v * 255 / ((1 << bits) - 1);
        static int Pack(int c, int shift, int bits) => ((c >> shift & 255) * ((1 << bits) - 1) + 127) / 255;
        static int Argb(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;

        public static int Read(IntPtr p, Format f)
        {
            byte* b = (byte*)p;
            int v = *b;
            switch (f)
            {
                case Format.A8R8G8B8:
                    return *(int*)b;
                case Format.X8R8G8B8:
                    return *(int*)b | unchecked((int)0xFF000000);
                case Format.A8B8G8R8:
                case Format.X8B8G8R8:
                    return Argb(f == Format.A8B8G8R8 ? b[3] : 255, b[0], b[1], b[2]);
                case Format.R8G8B8:
                    return Argb(255, b[2], b[1], b[0]);
                case Format.R5G6B5:
                    v = *(ushort*)b;
                    return Argb(255, Expand(v >> 11, 5), Expand(v >> 5 & 63, 6), Expand(v & 31, 5));
                case Format.X1R5G5B5:
                case Format.A1R5G5B5:
                    v = *(ushort*)b;
                    return Argb(f == Format.X1R5G5B5 ? 255 : (v >> 15) * 255, Expand(v >> 10 & 31, 5), Expand(v >> 5 & 31, 5), Expand(v & 31, 5));
                case Format.A4R4G4B4:
                    v = *(ushort*)b;
                    return Argb(Expand(v >> 12, 4), Expand(v >> 8 & 15, 4), Expand(v >> 4 & 15, 4), Expand(v & 15, 4));
                case Format.R3G3B2:
                    return Argb(255, Expand(v >> 5, 3), Expand(v >> 2 & 7, 3), Expand(v & 3, 2));
                case Format.A8:
                    return v << 24;
                case Format.L8:
                    return Argb(255, v, v, v);
                case Format.A8L8:
                    return Argb(b[1], v, v, v);
                case Format.L16:
                    return Argb(255, b[1], b[1], b[1]);
            }
            int raw = 0;
            for (int i = Math.Min(Size(f), 4) - 1; i >= 0; i--)
                raw = raw << 8 | b[i];
            return raw;
        }

        public static void Write(IntPtr p, Format f, int c)
        {
            byte* b = (byte*)p;
            int a = c >> 24 & 255, r = c >> 16 & 255, g = c >> 8 & 255, bl = c & 255;
            int lum = (r * 299 + g * 587 + bl * 114) / 1000;
            switch (f)
            {
                case Format.A8R8G8B8:
                    *(int*)b = c;
                    return;
                case Format.X8R8G8B8:
                    *(int*)b = c | unchecked((int)0xFF000000);
                    return;
                case Format.A8B8G8R8:
                case Format.X8B8G8R8:
                    *(int*)b = Argb(f == Format.A8B8G8R8 ? a : 255, bl, g, r);
                    return;
                case Format.R8G8B8:
                    b[0] = (byte)bl;
                    b[1] = (byte)g;
                    b[2] = (byte)r;
                    return;
                case Format.R5G6B5:
                    *(ushort*)b = (ushort)(Pack(c, 16, 5) << 11 | Pack(c, 8, 6) << 5 | Pack(c, 0, 5));
                    return;
                case Format.X1R5G5B5:
                case Format.A1R5G5B5:
                    *(ushort*)b = (ushort)((f == Format.X1R5G5B5 || a >= 128 ? 0x8000 : 0) | Pack(c, 16, 5) << 10 | Pack(c, 8, 5) << 5 | Pack(c, 0, 5));
                    return;
                case Format.A4R4G4B4:
                    *(ushort*)b = (ushort)(Pack(c, 24, 4) << 12 | Pack(c, 16, 4) << 8 | Pack(c, 8, 4) << 4 | Pack(c, 0, 4));
                    return;
                case Format.R3G3B2:
                    *b = (byte)(Pack(c, 16, 3) << 5 | Pack(c, 8, 3) << 2 | Pack(c, 0, 2));
                    return;
                case Format.A8:
                    *b = (byte)a;
                    return;
                case Format.L8:
                    *b = (byte)lum;
                    return;
                case Format.A8L8:
                    b[0] = (byte)lum;
                    b[1] = (byte)a;
                    return;
                case Format.L16:
                    *(ushort*)b = (ushort)(lum * 257);
                    return;
            }
            for (int i = 0; i < Math.Min(Size(f), 4); i++, c >>= 8)
                b[i] = (byte)c;
        }

        // Each destination texel is the average of the 2x2 source texels it covers (clamped at odd edges).
        public static void Downsample(Surface src, Surface dst)
        {
            for (int y = 0; y < dst.Height; y++)
                for (int x = 0; x < dst.Width; x++)
                {
                    int a = 0, r = 0, g = 0, b = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int c = Read(src.Texel(Math.Min(2 * x + (i & 1), src.Width - 1), Math.Min(2 * y + (i >> 1), src.Height - 1)), src.Format);
                        a += c >> 24 & 255;
                        r += c >> 16 & 255;
                        g += c >> 8 & 255;
                        b += c & 255;
                    }
                    Write(dst.Texel(x, y), dst.Format, Argb((a + 2) / 4, (r + 2) / 4, (g + 2) / 4, (b + 2) / 4));
                }
        }
    }

    public static class SurfaceLoader
    {
        // Point-samples the source when the sizes differ; texels equal to a non-zero colour key become transparent black.
        public static void FromSurface(Surface destSurface, Surface sourceSurface, Filter filter, int colorKey)
        {
            // The filter argument is ignored, so a size change always takes the nearest texel,
            // whereas D3DX interpolates for filters such as Filter.Linear or Filter.Triangle.
            Surface d = destSurface, s = sourceSurface;
            for (int y = 0; y < d.Height; y++)
                for (int x = 0; x < d.Width; x++)
                {
                    int c = Pixels.Read(s.Texel(x * s.Width / d.Width, y * s.Height / d.Height), s.Format);
                    Pixels.Write(d.Texel(x, y), d.Format, colorKey != 0 && c == colorKey ? 0 : c);
                }
        }
    }

    public struct ImageInformation
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public static class TextureLoader
    {
        // Level 0 of every face from the image (scaled to the face size), the other levels box-filtered from it. The
        // format is A8R8G8B8 for an image with alpha, X8R8G8B8 for one without, as D3DX picks from the file.
        static T Load<T>(Stream stream, Func<int, int, Format, T> create) where T : BaseTexture
        {
            using (var image = new Bitmap(stream))
            {
                T texture = create(image.Width, image.Height, Image.IsAlphaPixelFormat(image.PixelFormat) ? Format.A8R8G8B8 : Format.X8R8G8B8);
                Surface top = texture.Level(0);
                Bitmap bitmap = top.Width == image.Width && top.Height == image.Height ? image : new Bitmap(image, top.Width, top.Height);
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, top.Width, top.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int f = 0; f < texture.faces; f++)
                    for (int y = 0; y < top.Height; y++)
                        for (int x = 0; x < top.Width; x++)
                            Pixels.Write(texture.Level(0, f).Texel(x, y), top.Format, Marshal.ReadInt32(bits.Scan0, y * bits.Stride + 4 * x));
                bitmap.UnlockBits(bits);
                if (bitmap != image)
                    bitmap.Dispose();
                texture.GenerateMips();
                return texture;
            }
        }

        public static Texture FromStream(Device device, Stream stream) =>
            Load(stream, (w, h, f) => new Texture(device, w, h, 0, Usage.None, f, Pool.Managed));

        // Sizes of 0 and Format.Unknown take the file's; 0 levels make a full chain; texels equal to a non-zero colour
        // key become transparent black; srcInformation gets the file's size. The filters are not modelled: the image is
        // scaled by System.Drawing.
        public static Texture FromStream(Device device, Stream stream, int width, int height, int mipLevels, Usage usage, Format format,
            Pool pool, Filter filter, Filter mipFilter, int colorKey, ref ImageInformation srcInformation)
        {
            var file = new ImageInformation();
            Texture texture = Load(stream, (w, h, f) =>
            {
                file.Width = w;
                file.Height = h;
                return new Texture(device, width > 0 ? width : w, height > 0 ? height : h, mipLevels, usage, format == Format.Unknown ? f : format, pool);
            });
            srcInformation = file;
            if (colorKey == 0)
                return texture;
            Surface top = texture.Level(0);
            for (int y = 0; y < top.Height; y++)
                for (int x = 0; x < top.Width; x++)
                    if (Pixels.Read(top.Texel(x, y), top.Format) == colorKey)
                        Pixels.Write(top.Texel(x, y), top.Format, 0);
            texture.GenerateMips();
            return texture;
        }

        // Stand-in: the six faces all hold the image, scaled to a square of its width.
        public static CubeTexture FromCubeStream(Device device, Stream stream) =>
            Load(stream, (w, h, f) => new CubeTexture(device, w, 0, Usage.None, f, Pool.Managed));

        // Stand-in: a volume of depth 1 holding the image.
        public static VolumeTexture FromVolumeStream(Device device, Stream stream) =>
            Load(stream, (w, h, f) => new VolumeTexture(device, w, h, 1, 0, Usage.None, f, Pool.Managed));

        // Every texel of every level gets the callback's colour (x, y, z, w = red, green, blue, alpha) for its centre.
        public static void FillTexture(Texture texture, Fill2DTextureCallback callback)
        {
            for (int l = 0; l < texture.LevelCount; l++)
            {
                Surface s = texture.Level(l);
                var size = new Vector2(1f / s.Width, 1f / s.Height);
                for (int y = 0; y < s.Height; y++)
                    for (int x = 0; x < s.Width; x++)
                    {
                        Vector4 c = callback(new Vector2((x + 0.5f) * size.X, (y + 0.5f) * size.Y), size);
                        Pixels.Write(s.Texel(x, y), s.Format, new ColorValue(c.X, c.Y, c.Z, c.W).ToArgb());
                    }
            }
        }

        // The stand-in compiles no HLSL, so texture shaders leave the texture as it is.
        public static void FillTexture(Texture texture, TextureShader textureShader) { }
        public static void FillTexture(CubeTexture texture, TextureShader textureShader) { }
        public static void FillTexture(VolumeTexture texture, TextureShader textureShader) { }

        // Heights from the chosen channels of the source's level 0 (averaged; luminance weighted), wrapping at the
        // edges. Normal = normalize((h[x-1] - h[x+1]) * amplitude, (h[y-1] - h[y+1]) * amplitude, 1), packed as
        // 127.5 * (n + 1) in red, green, blue with alpha 255. The lower levels are box-filtered from level 0.
        public static void ComputeNormalMap(Texture texture, Texture srcTexture, NormalMap flags, Channel channel, float amplitude)
        {
            // The flags argument is ignored, so edges always wrap and the sign is never flipped,
            // whereas D3DX's NormalMap flags can mirror the edges instead of wrapping them, invert
            // the sign or compute occlusion into alpha.
            Surface src = srcTexture.Level(0), dst = texture.Level(0);
            int w = src.Width, h = src.Height;
            var height = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int c = Pixels.Read(src.Texel(x, y), src.Format), n = 0;
                    float sum = 0;
                    if ((channel & Channel.Red) != 0) { sum += c >> 16 & 255; n++; }
                    if ((channel & Channel.Green) != 0) { sum += c >> 8 & 255; n++; }
                    if ((channel & Channel.Blue) != 0) { sum += c & 255; n++; }
                    if ((channel & Channel.Alpha) != 0) { sum += c >> 24 & 255; n++; }
                    if ((channel & Channel.Luminance) != 0) { sum += 0.299f * (c >> 16 & 255) + 0.587f * (c >> 8 & 255) + 0.114f * (c & 255); n++; }
                    height[y * w + x] = n == 0 ? 0 : sum / (255f * n);
                }
            float H(int x, int y) => height[(y + h) % h * w + (x + w) % w];
            for (int y = 0; y < dst.Height; y++)
                for (int x = 0; x < dst.Width; x++)
                {
                    int sx = x * w / dst.Width, sy = y * h / dst.Height;
                    float nx = (H(sx - 1, sy) - H(sx + 1, sy)) * amplitude, ny = (H(sx, sy - 1) - H(sx, sy + 1)) * amplitude;
                    float len = (float)Math.Sqrt(nx * nx + ny * ny + 1);
                    int Pack(float v) => (int)(127.5f * (v / len + 1));
                    Pixels.Write(dst.Texel(x, y), dst.Format, unchecked((int)0xFF000000) | Pack(nx) << 16 | Pack(ny) << 8 | Pack(1));
                }
            texture.GenerateMips();
        }
    }
}
