using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;

namespace EvleDex
{
    /// <summary>
    /// Raw Video for Windows and GDI calls used to write captured frames into an AVI stream.
    /// </summary>
    static class NativeCode
    {
        [DllImport("avifil32.dll", EntryPoint = "AVIStreamRelease")]
        public unsafe static extern int AVIStreamRelease(IAVIStream* pstream);

        [DllImport("avifil32.dll", EntryPoint = "AVIFileRelease")]
        public unsafe static extern int AVIFileRelease(IAVIFile* pfile);

        [DllImport("avifil32.dll", EntryPoint = "AVIFileExit")]
        public unsafe static extern void AVIFileExit();

        [DllImport("avifil32.dll", EntryPoint = "AVIStreamWrite")]
        public unsafe static extern int AVIStreamWrite(IAVIStream* pavi, Int32 lStart, Int32 lSamples, void* lpBuffer, int cbBuffer, uint dwFlags, uint* plSampWritten, uint* plBytesWritten);

        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        public static extern int BitBlt(int hDestDC, int x, int y, int nWidth, int nHeight,
                                  int hSrcDC, int xSrc, int ySrc, uint dwRop);
    };

    /// <summary>
    /// Screen recorder built on static state, so only one recording can exist per process.
    /// </summary>
    public class NovaVideoCapture
    {
        unsafe static IAVIFile* videoFile;
        unsafe static IAVIStream* videoStream;
        unsafe static IAVIStream* videoStreamCompressed;
        static int nVideoFrame = 0;
        unsafe static HWND__* hWnd;

        static Graphics sourceGfx;
        static Graphics destinationGfx;
        static Bitmap destinationBitmap;

        static int width = 0;
        static int height = 0;
        static bool ready = false;
        static bool started = false;

        public unsafe static void AddVideoFrame()
        {
            BitmapData bmData = null;
            IntPtr sourceHDC;
            IntPtr destinationHDC;
            Rectangle lockRect;

            // Is there being video recorded?
            if (videoStreamCompressed == null)
                return;


            // Copy the current screen
            sourceHDC = sourceGfx.GetHdc();
            destinationHDC = destinationGfx.GetHdc();
            // 0x00CC0020 is SRCCOPY: a straight copy of the source pixels into the capture bitmap.
            NativeCode.BitBlt(destinationHDC.ToInt32(), 0, 0, width, height, sourceHDC.ToInt32(), 0, 0, 0x00CC0020);
            // Both device contexts are released before LockBits, since the bitmap cannot be locked
            // while a Graphics holds its HDC.
            sourceGfx.ReleaseHdc(sourceHDC);
            destinationGfx.ReleaseHdc(destinationHDC);

            // Lock the bitmap bits
            lockRect = new Rectangle(0, 0, width, height);
            // AVI frames are stored bottom-up, so the bitmap is flipped vertically before its rows
            // are read.
            destinationBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            bmData = destinationBitmap.LockBits(lockRect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            IntPtr dataPointer = bmData.Scan0;

            // Frame size assumes 3 bytes per pixel with no row padding, which only matches Scan0
            // when width * 3 is a multiple of 4. Flag 16 is AVIIF_KEYFRAME, so every frame is
            // written as a key frame.
            NativeCode.AVIStreamWrite(videoStreamCompressed, nVideoFrame++, 1, dataPointer.ToPointer(), width * height * 3, 16, null, null);
            destinationBitmap.UnlockBits(bmData);
        }

        [return:MarshalAs(UnmanagedType.U1)]
        public static bool IsReady()
        {
            return ready;
        }

        [return:MarshalAs(UnmanagedType.U1)]
        public static bool IsStarted()
        {
            return started;
        }

        /// <summary>
        /// Pause and Restart only toggle the ready flag; the AVI stream stays open.
        /// </summary>
        public static void Pause()
        {
            ready = false;
        }

        public static void Restart()
        {
            ready = true;
        }

        public unsafe static void EndVideo()
        {
            // With no uncompressed stream there is nothing to release, and the call is skipped.
            if (videoStream == null)
                return;

            NativeCode.AVIStreamRelease(videoStream);

            if (videoStreamCompressed != null)
                NativeCode.AVIStreamRelease(videoStreamCompressed);

            if (videoFile != null)
                NativeCode.AVIFileRelease(videoFile);

            // AVIFileExit is called only after every stream and the file have been released.
            NativeCode.AVIFileExit();

            videoStream = null;
            videoStreamCompressed = null;
            videoFile = null;

            if (sourceGfx != null)
                sourceGfx.Dispose();

            if (destinationGfx != null)
                destinationGfx.Dispose();

            if (destinationBitmap != null)
                destinationBitmap.Dispose();

            ready = false;
            started = false;
        }
    }
}
