/*
 * Exposes native texture video renderer functions to managed callers. Each renderer is a native
 * pointer passed around as an int and cast back by every wrapper. A handle from
 * CreateTextureVideoRender is passed to the validate, invalidate, status, width and height calls,
 * and finally to DisposeTextureVideoRender. CheckTextureVideoRenderStatus pairs the private
 * prepare call with a status check against a Direct3D texture. Two memcpy helpers copy raw bytes
 * between graphics streams or unmanaged buffers.
 */
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace EvleDex
{
    public class NovaInteropTools
    {
        /// <summary>
        /// The entry points are C++ decorated names, so they must match the DLL's exports exactly;
        /// fileName goes out as an ANSI string, DllImport's default.
        /// </summary>
        [DllImport(Dll.path, EntryPoint="?CreateTextureVideoRender@@YAPAUNovaTextureVideoRenderer@@PBD@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern NovaTextureVideoRenderer* CreateTextureVideoRenderer(string fileName);
        /// <summary>
        /// Opens the video file for playing into a texture; 0 when it holds no video.
        /// </summary>
        public unsafe static int CreateTextureVideoRender(string fileName)
        {
            return (int)CreateTextureVideoRenderer(fileName);
        }

        [DllImport(Dll.path, EntryPoint="?ValidateTextureVideoRender@@YAXPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern void ValidateTextureVideoRender(NovaTextureVideoRenderer* renderer);
        /// <summary>
        /// Validate and Invalidate take only the handle; no renderer state is kept on the managed
        /// side.
        /// </summary>
        public unsafe static void ValidateTextureVideoRender(int renderer)
        {
            ValidateTextureVideoRender((NovaTextureVideoRenderer*)renderer);
        }

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        private unsafe static extern void* memcpy(void* dest, void* source, uint size);
        /// <summary>
        /// count is in bytes, and both streams' data must be at least that long, because memcpy
        /// checks no bounds.
        /// </summary>
        public unsafe static void CopyGraphicsStream(GraphicsStream destination, GraphicsStream source, int count)
        {
            memcpy(destination.InternalDataPointer, source.InternalDataPointer, (uint)count);
        }

        [DllImport(Dll.path, EntryPoint="?InvalidateTextureVideoRender@@YAXPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern void InvalidateTextureVideoRender(NovaTextureVideoRenderer* renderer);
        public unsafe static void InvalidateTextureVideoRender(int renderer)
        {
            InvalidateTextureVideoRender((NovaTextureVideoRenderer*)renderer);
        }

        [DllImport(Dll.path, EntryPoint="?DisposeTextureVideoRender@@YAXPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern void DisposeTextureVideoRender(NovaTextureVideoRenderer* renderer);
        public unsafe static void DisposeTextureVideoRender(int renderer)
        {
            DisposeTextureVideoRender((NovaTextureVideoRenderer*)renderer);
        }

        [DllImport(Dll.path, EntryPoint="?PrepareTextureVideoRender@@YAXPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern void PrepareTextureVideoRender(NovaTextureVideoRenderer* renderer);

        [DllImport(Dll.path, EntryPoint="?CheckTextureVideoRenderStatus@@YAXPAUNovaTextureVideoRenderer@@PAUIDirect3DBaseTexture9@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern void CheckTextureVideoRenderStatus(NovaTextureVideoRenderer* renderer, void* texture);
        public unsafe static void CheckTextureVideoRenderStatus(int renderer, Texture texture)
        {
            NovaTextureVideoRenderer* tVid = (NovaTextureVideoRenderer*)renderer;
            // Prepare runs before every status check; it has no public wrapper, so this is its
            // only caller.
            PrepareTextureVideoRender(tVid);
            // The texture's raw COM pointer is passed, so the managed Texture must stay alive for
            // the length of the call.
            CheckTextureVideoRenderStatus(tVid, (void*)texture.UnmanagedComPointer);
        }

        [DllImport(Dll.path, EntryPoint="?GetTextureVideoRenderWidth@@YAHPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern int GetTextureVideoRenderWidth(NovaTextureVideoRenderer* renderer);
        /// <summary>
        /// Width and height are read from the native renderer on each call; nothing is cached here.
        /// </summary>
        public unsafe static int GetTextureVideoRenderWidth(int renderer)
        {
            return GetTextureVideoRenderWidth((NovaTextureVideoRenderer*)renderer);
        }

        [DllImport(Dll.path, EntryPoint="?GetTextureVideoRenderHeight@@YAHPAUNovaTextureVideoRenderer@@@Z", CallingConvention=CallingConvention.Cdecl)]
        private unsafe static extern int GetTextureVideoRenderHeight(NovaTextureVideoRenderer* renderer);
        public unsafe static int GetTextureVideoRenderHeight(int renderer)
        {
            return GetTextureVideoRenderHeight((NovaTextureVideoRenderer*)renderer);
        }

        /// <summary>
        /// Takes the source first, unlike memcpy. dec is a byte offset into destination, so dec 16
        /// with size 64 fills destination bytes 16 through 79.
        /// </summary>
        public unsafe static void Memcopy(void* source, void* destination, int dec, int size)
        {
            memcpy((byte*)destination + dec, source, (uint)size);
        }
    }
}
