/*
 * Checks two helpers. The first is the Adler32 checksum, against known values and across different
 * ways of feeding it the same bytes. The second is NovaFormatConverter.ContainsAlpha, run on a
 * hand-built image header whose channel count decides the answer.
 */
using EvleDex;
using EvleDex.Tools;
using Xunit;

namespace EvleDex.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void Adler32MatchesZlibWholeAndInPieces()
        {
            byte[] ff = new byte[100000];
            for (int i = 0; i < ff.Length; i++)
                ff[i] = 0xFF;
            Adler32 whole = new Adler32();
            whole.Update(ff);
            Assert.Equal(345649196L, whole.Value);

            // Pieces, single bytes and an offset slice give the same value as one call.
            Adler32 pieces = new Adler32();
            // 3799 bytes, then one 0xFF byte in place of index 3799, then the remaining 96200
            // bytes: the same 100000 bytes in all.
            pieces.Update(ff, 0, 3799);
            pieces.Update(ff[0]);
            pieces.Update(ff, 3800, ff.Length - 3800);
            Assert.Equal(whole.Value, pieces.Value);

            pieces.Reset();
            // After Reset the value is 1, the Adler-32 start with sum a = 1 and sum b = 0.
            Assert.Equal(1L, pieces.Value);
            pieces.Update(System.Text.Encoding.ASCII.GetBytes("Wikipedia"));
            Assert.Equal(0x11E60398L, pieces.Value);
        }

        static unsafe bool SgiContainsAlpha(ushort channels, ushort magic = 474)
        {
            // A 512-byte header followed by 4 * 4 * channels data bytes.
            byte[] image = new byte[512 + 4 * 4 * channels];
            ushort[] header = { magic, 0x0001, 3, 4, 4, channels };
            for (int i = 0; i < header.Length; i++)
            {
                // Each 16-bit header field is stored big-endian, high byte first, with the channel
                // count last.
                image[2 * i] = (byte)(header[i] >> 8);
                image[2 * i + 1] = (byte)header[i];
            }
            image[2] = 0;
            image[3] = 1;
            // The array is pinned so ContainsAlpha can read it through a pointer.
            fixed (byte* p = image)
                return NovaFormatConverter.ContainsAlpha(p, image.Length);
        }

        [Fact]
        public void SgiImageWithFourChannelsContainsAlpha()
        {
            Assert.True(SgiContainsAlpha(4));
            Assert.False(SgiContainsAlpha(3));
        }
    }
}
