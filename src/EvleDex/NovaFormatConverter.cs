/*
 * Reads the header of an SGI image held in memory, and unpacks separate channel planes into
 * interleaved four-byte pixels. ImageOpen copies the first twelve bytes into a zeroed ImageRec
 * from calloc and puts them in machine order with ConvertShort. ContainsAlpha reads the channel
 * count from that record and hands it to ImageClose, which frees it with the matching free. Each
 * of the four *torgba helpers advances one byte per source plane and four destination bytes per
 * pixel, for n pixels.
 */
using System;
using System.Runtime.InteropServices;

namespace EvleDex
{
    public partial class NovaFormatConverter
    {
        /// <summary>
        /// free and calloc come from the same C runtime, so a record allocated by ImageOpen is
        /// released by the allocator that made it.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern void free(void* memory);

        [DllImport("msvcrt.dll", EntryPoint = "calloc", CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern void* calloc(UIntPtr count, UIntPtr size);

        /// <summary>
        /// The one grey byte fills the first three output bytes, and the fourth is 255, fully
        /// opaque; l must have room for 4 × n bytes.
        /// </summary>
        private static unsafe void bwtorgba(byte* b, byte* l, int n)
        {
            while (n-- != 0)
            {
                l[0] = b[0];
                l[1] = b[0];
                l[2] = b[0];
                l[3] = 255;

                l = l + 4;
                b = b + 1;
            }
        }

        /// <summary>
        /// Same as bwtorgba, but the fourth byte comes from the a plane instead of 255.
        /// </summary>
        private static unsafe void latorgba(byte* b, byte* a, byte* l, int n)
        {
            while (n-- != 0)
            {
                l[0] = b[0];
                l[1] = b[0];
                l[2] = b[0];
                l[3] = a[0];

                l = l + 4;
                b = b + 1;
                a = a + 1;
            }
        }

        /// <summary>
        /// Output order is blue, green, red, then 255: the b plane goes first and r third, so r=10,
        /// g=20, b=30 gives 30, 20, 10, 255.
        /// </summary>
        private static unsafe void rgbtorgba(byte* r, byte* g, byte* b, byte* l, int n)
        {
            while (n-- != 0)
            {
                l[0] = b[0];
                l[1] = g[0];
                l[2] = r[0];
                l[3] = 255;

                l = l + 4;
                r = r + 1;
                g = g + 1;
                b = b + 1;
            }
        }

        /// <summary>
        /// As rgbtorgba, with the fourth byte taken from a instead of 255.
        /// </summary>
        private static unsafe void rgbatorgba(byte* r, byte* g, byte* b, byte* a, byte* l, int n)
        {
            while (n-- != 0)
            {
                l[0] = b[0];
                l[1] = g[0];
                l[2] = r[0];
                l[3] = a[0];

                l = l + 4;
                r = r + 1;
                g = g + 1;
                b = b + 1;
                a = a + 1;
            }
        }

        /// <summary>
        /// Reads each pair of bytes as a big-endian 16-bit value and writes it back in place in the
        /// machine's own order. The read and write pointers advance two bytes together, so no byte
        /// is overwritten before it is read; bytes 0x01 0xDA become 474.
        /// </summary>
        private static unsafe void ConvertShort(ushort* array, int length)
        {
            Byte* b, c;

            b = (byte*)array;
            c = (byte*)array;

            while (length-- != 0)
            {
                uint value1 = c[0];
                c = c + 1;

                uint value2 = c[0];
                c = c + 1;

                *(ushort*)b = (ushort)((value1 << 8) | value2);
                b = b + 2;
            }
        }

        /// <summary>
        /// The same in-place conversion for 32-bit values: bytes 0x00 0x00 0x01 0x00 become 256.
        /// </summary>
        private static unsafe void ConvertLong(uint* array, int length)
        {
            Byte* b, c;

            b = (byte*)array;
            c = (byte*)array;
            while (length-- != 0)
            {
                uint value1 = c[0];
                c = c + 1;

                uint value2 = c[0];
                c = c + 1;

                uint value3 = c[0];
                c = c + 1;

                uint value4 = c[0];
                c = c + 1;

                *(uint*)b = (value1 << 24) | (value2 << 16) | (value3 << 8) | value4;
                b = b + 4;
            }
        }

        /// <summary>
        /// Frees the six pointers stored at these byte offsets of the record, then the record
        /// itself. For a record from ImageOpen they are still zero from calloc, and free ignores
        /// null.
        /// </summary>
        private static unsafe void ImageClose(ImageRec* image)
        {
            free(*(void**)((byte*)image + 120));
            free(*(void**)((byte*)image + 124));
            free(*(void**)((byte*)image + 128));
            free(*(void**)((byte*)image + 132));
            free(*(void**)((byte*)image + 144));
            free(*(void**)((byte*)image + 140));

            free(image);
        }

        /// <summary>
        /// Opens an SGI image held in memory: reads its big-endian header into a zeroed record from
        /// the C heap, so that ImageClose can free it. Returns null when the magic number is wrong.
        /// </summary>
        private static unsafe ImageRec* ImageOpen(byte* buffer, uint bufferSize)
        {
            // Fewer than twelve bytes cannot hold the six 16-bit header fields.
            if (bufferSize < 12)
                return null;

            ImageRec* image = (ImageRec*)calloc((UIntPtr)1, (UIntPtr)sizeof(ImageRec));
            Buffer.MemoryCopy(buffer, image, 12, 12);
            // The six fields from imagic through zsize are put in machine order before any of them
            // is read.
            ConvertShort((ushort*)image, 6);
            // 474 is the SGI magic number; any other value frees the record at once, so it never
            // reaches the caller.
            if (image->imagic != 474)
            {
                free(image);
                return null;
            }
            return image;
        }

        /// <summary>
        /// The bool goes back to native callers as a single byte.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public static unsafe bool ContainsAlpha(byte* buffer, int bufferSize)
        {
            ImageRec* image;
            bool containsAlpha = false;

            image = ImageOpen(buffer, (uint)bufferSize);
            // zsize counts channels: 4 gives true, 3 or fewer give false.
            if (image->zsize > 3)
                containsAlpha = true;

            ImageClose(image);
            return containsAlpha;
        }
    }

    /// <summary>
    /// SGI image record: the header fields, then the reader state and the row buffers that
    /// ImageClose frees at their fixed offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 152)]
    internal struct ImageRec
    {
        [FieldOffset(0)] public ushort imagic;
        [FieldOffset(2)] public ushort type;
        [FieldOffset(4)] public ushort dim;
        [FieldOffset(6)] public ushort xsize;
        [FieldOffset(8)] public ushort ysize;
        [FieldOffset(10)] public ushort zsize;
    }
}
