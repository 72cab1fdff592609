/*
 * Records a window's client area as the frames of an AVI file through the Video for Windows API.
 * StartVideo opens the file, creates a video stream, lets the user choose compression, wraps the
 * stream in a compressed one and sets a 24-bit bitmap format. AddVideoFrame copies the window into
 * a bitmap and writes it as the next frame, and EndVideo releases everything. All state is static,
 * so only one recording exists at a time, and StartVideo ends any earlier one first. The ready and
 * started flags are only reported; StartVideo, Pause, Restart and EndVideo set them.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Forms;

namespace EvleDex
{
    /// <summary>
    /// AVI and GDI imports used alongside NativeMethods.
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
        public static extern int BitBlt(IntPtr hDestDC, int x, int y, int nWidth, int nHeight,
                                  IntPtr hSrcDC, int xSrc, int ySrc, uint dwRop);
    };

    /// <summary>
    /// The Windows BITMAPINFOHEADER: the format of the captured frames.
    /// </summary>
    struct tagBITMAPINFOHEADER
    {
        /// <summary>
        /// With the default sequential layout the struct is 40 bytes, the value StartVideo puts
        /// into biSize.
        /// </summary>
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    public class NovaVideoCapture
    {
        /// <summary>
        /// Native handles of the recording in progress, null when there is none; AddVideoFrame
        /// tests videoStreamCompressed and EndVideo tests videoStream.
        /// </summary>
        unsafe static IAVIFile* videoFile;
        unsafe static IAVIStream* videoStream;
        unsafe static IAVIStream* videoStreamCompressed;
        /// <summary>
        /// Index of the next frame to write; StartVideo resets it to 0.
        /// </summary>
        static int nVideoFrame = 0;
        unsafe static HWND__* hWnd;

        static Graphics sourceGfx;
        static Graphics destinationGfx;
        static Bitmap destinationBitmap;

        static int width = 0;
        static int height = 0;
        static bool ready = false;
        static bool started = false;

        /// <summary>
        /// Starts recording the window's client area into an uncompressed AVI file at the given frame rate;
        /// each AddVideoFrame then adds one frame. False when no recording could be started.
        /// </summary>
        public unsafe static bool StartVideo(Control window, string fileName, int framesPerSecond)
        {
            IAVIFile* file = null;
            IAVIStream* stream = null;
            IAVIStream* compressedStream = null;
            _AVISTREAMINFOA streamInfo = new _AVISTREAMINFOA();
            AVICOMPRESSOPTIONS options = new AVICOMPRESSOPTIONS();
            AVICOMPRESSOPTIONS* optionsList = &options;
            tagBITMAPINFOHEADER format = new tagBITMAPINFOHEADER();

            // Releases any earlier recording first, so its handles are not lost when the fields
            // below are overwritten.
            EndVideo();

            // Video for Windows 1.1 or later is needed (version in the high word).
            if ((NativeMethods.VideoForWindowsVersion() >> 16) < 0x010A)
                return false;

            NativeMethods.AVIFileInit();
            hWnd = (HWND__*)window.Handle.ToPointer();
            width = window.ClientSize.Width;
            height = window.ClientSize.Height;
            // Each 24-bit row is padded to a multiple of four bytes: width 101 gives 303 bytes,
            // rounded up to 304, so a height of 100 makes 30400.
            int frameSize = ((width * 3 + 3) & ~3) * height;

            // 0x1001 is OF_WRITE | OF_CREATE.
            IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
            // result stays 0 while every step succeeds; each later step runs only in that case, so
            // the first failure's code reaches the check below.
            int result = NativeMethods.AVIFileOpenA(&file, (sbyte*)name.ToPointer(), 0x1001, null);
            Marshal.FreeHGlobal(name);

            // One video stream ('vids'), framesPerSecond frames a second, one frame of the window's size.
            streamInfo.fccType = 0x73646976;
            streamInfo.dwScale = 1;
            streamInfo.dwRate = (uint)framesPerSecond;
            streamInfo.dwSuggestedBufferSize = (uint)frameSize;
            NativeMethods.SetRect(&streamInfo.rcFrame, 0, 0, width, height);
            if (result == 0)
                result = NativeMethods.AVIFileCreateStreamA(file, &stream, &streamInfo);

            // AVISaveOptions asks for the compressor and returns FALSE when its dialog is cancelled.
            if (result == 0 && NativeMethods.AVISaveOptions(hWnd, 0, 1, &stream, &optionsList) == 0)
                result = -1;
            // The choices made in the dialog were written into options through optionsList, and
            // the compressed stream is built from them.
            if (result == 0)
                result = NativeMethods.AVIMakeCompressedStream(&compressedStream, stream, &options, null);

            // The frames are bottom-up 24-bit DIBs of the window's size.
            format.biSize = sizeof(tagBITMAPINFOHEADER);
            format.biWidth = width;
            format.biHeight = height;
            format.biPlanes = 1;
            format.biBitCount = 24;
            format.biSizeImage = frameSize;
            // Fields left unset stay zero; biCompression 0 is BI_RGB, so raw pixels are handed to
            // the compressed stream, which does the encoding.
            if (result == 0)
                result = NativeMethods.AVIStreamSetFormat(compressedStream, 0, &format, sizeof(tagBITMAPINFOHEADER));

            // The fields are set even on failure, so that EndVideo can release whatever was
            // created.
            videoFile = file;
            videoStream = stream;
            videoStreamCompressed = compressedStream;
            if (result != 0)
            {
                // EndVideo releases nothing without a stream.
                if (stream == null)
                {
                    if (file != null)
                        NativeCode.AVIFileRelease(file);
                    // Balances the AVIFileInit above, as EndVideo does when a stream exists.
                    NativeCode.AVIFileExit();
                    videoFile = null;
                }
                EndVideo();
                return false;
            }

            // The GDI+ objects are made only after success; AddVideoFrame uses them without
            // further checks once its stream test passes.
            sourceGfx = Graphics.FromHwnd(window.Handle);
            destinationBitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            destinationGfx = Graphics.FromImage(destinationBitmap);
            nVideoFrame = 0;
            ready = true;
            started = true;
            return true;
        }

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
            // 0x00CC0020 is SRCCOPY: the window's pixels are copied unchanged into the bitmap's
            // 24-bit surface.
            NativeCode.BitBlt(destinationHDC, 0, 0, width, height, sourceHDC, 0, 0, 0x00CC0020);
            // Both HDCs are released before the bitmap is flipped or locked, since GDI+ allows no
            // other use of a Graphics while its HDC is held.
            sourceGfx.ReleaseHdc(sourceHDC);
            destinationGfx.ReleaseHdc(destinationHDC);

            // Lock the bitmap bits
            lockRect = new Rectangle(0, 0, width, height);
            // Rotate180FlipX amounts to a vertical flip, so the window's top row ends up last,
            // matching the bottom-up DIB with a positive biHeight.
            destinationBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            bmData = destinationBitmap.LockBits(lockRect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            IntPtr dataPointer = bmData.Scan0;

            // The frame is the whole DIB: rows of 3 bytes per pixel padded to 4 bytes, as Scan0 holds them
            // (Stride). Flag 16 is AVIIF_KEYFRAME, so every frame is written as a key frame.
            NativeCode.AVIStreamWrite(videoStreamCompressed, nVideoFrame++, 1, dataPointer.ToPointer(), bmData.Stride * height, 16, null, null);
            // Unlocked only after the write, because AVIStreamWrite reads straight from Scan0.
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
        /// Only clears the flag that IsReady reports; AddVideoFrame still writes frames while the
        /// stream exists.
        /// </summary>
        public static void Pause()
        {
            ready = false;
        }

        public static void Restart()
        {
            ready = true;
        }

        /// <summary>
        /// Without a video stream there is nothing to release, so repeated calls are harmless.
        /// </summary>
        public unsafe static void EndVideo()
        {
            if (videoStream == null)
                return;

            // The streams are released before the file that holds them.
            NativeCode.AVIStreamRelease(videoStream);

            if (videoStreamCompressed != null)
                NativeCode.AVIStreamRelease(videoStreamCompressed);

            if (videoFile != null)
                NativeCode.AVIFileRelease(videoFile);

            // Balances the AVIFileInit made in StartVideo.
            NativeCode.AVIFileExit();

            // Nulling the handles turns later AddVideoFrame and EndVideo calls into no-ops.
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
