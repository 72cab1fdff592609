// Stand-in for Managed DirectX 9: Direct3D resources (surfaces, textures, vertex and index buffers, vertex
// declarations, queries, RenderToSurface). Their data lives in unmanaged memory, so what the engine writes reads back.
// Typed locks return an array copied from the raw bytes and copy it back on the matching Unlock.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    internal static unsafe class RawMemory
    {
        public static IntPtr Alloc(int bytes)
        {
            IntPtr p = Marshal.AllocHGlobal(Math.Max(bytes, 1));
            for (byte* b = (byte*)p, end = b + bytes; b < end; b++)
                *b = 0;
            return p;
        }

        // Copies the raw bytes of a blittable array from (toArray) or to memory, at most maxBytes.
        public static void Copy(IntPtr memory, Array array, int maxBytes, bool toArray)
        {
            long bytes = Math.Min(maxBytes, (long)array.Length * Marshal.SizeOf(array.GetType().GetElementType()));
            GCHandle h = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                if (toArray)
                    Buffer.MemoryCopy((void*)memory, (void*)h.AddrOfPinnedObject(), bytes, bytes);
                else
                    Buffer.MemoryCopy((void*)h.AddrOfPinnedObject(), (void*)memory, bytes, bytes);
            }
            finally
            {
                h.Free();
            }
        }
    }

    public abstract class Resource : IDisposable
    {
        internal IntPtr data;
        internal readonly int size;
        Array lockedArray;
        int lockedOffset;
        bool lockedReadOnly;

        internal Resource(Device device, int bytes)
        {
            Device = device;
            size = Math.Max(bytes, 0);
            if (size > 0)
                data = RawMemory.Alloc(size);
        }

        ~Resource() { Free(); }

        public Device Device { get; }
        public bool Disposed { get; private set; }

        internal GraphicsStream LockStream(int offset, int bytes, LockFlags flags)
        {
            if (bytes <= 0 || bytes > size - offset)
                bytes = size - offset;
            return new GraphicsStream(data + offset, bytes, true, (flags & LockFlags.ReadOnly) == 0);
        }

        internal Array LockArray(int offset, Type type, LockFlags flags, int[] ranks)
        {
            if (ranks == null || ranks.Length == 0)
                ranks = new[] { (size - offset) / Marshal.SizeOf(type) };
            lockedArray = Array.CreateInstance(type, ranks);
            lockedOffset = offset;
            lockedReadOnly = (flags & LockFlags.ReadOnly) != 0;
            RawMemory.Copy(data + offset, lockedArray, size - offset, true);
            return lockedArray;
        }

        internal void UnlockMemory()
        {
            if (lockedArray != null && !lockedReadOnly)
                RawMemory.Copy(data + lockedOffset, lockedArray, size - lockedOffset, false);
            lockedArray = null;
        }

        void Free()
        {
            if (data != IntPtr.Zero)
                Marshal.FreeHGlobal(data);
            data = IntPtr.Zero;
        }

        internal void Release()
        {
            Free();
            Disposed = true;
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose() => Release();
    }

    public sealed class Surface : Resource
    {
        internal readonly int Width, Height, Pitch, BytesPerPixel;
        internal readonly Format Format;
        readonly Usage usage;
        readonly Pool pool;
        readonly BaseTexture container;

        internal Surface(Device device, int width, int height, Format format, Usage usage, Pool pool, BaseTexture container = null)
            : base(device, width * height * Pixels.Size(format))
        {
            Width = width;
            Height = height;
            Format = format;
            BytesPerPixel = Pixels.Size(format);
            // Rows are packed with no padding in this stub, so the pitch is always width times
            // bytes per pixel, while Direct3D may return a larger pitch.
            Pitch = width * BytesPerPixel;
            this.usage = usage;
            this.pool = pool;
            this.container = container;
        }

        internal IntPtr Texel(int x, int y) => data + y * Pitch + x * BytesPerPixel;

        public SurfaceDescription Description => new SurfaceDescription
        {
            Width = Width, Height = Height, Format = Format, Usage = usage, Pool = pool, Type = ResourceType.Surface
        };

        public GraphicsStream LockRectangle(LockFlags flags, out int pitch)
        {
            pitch = Pitch;
            return LockStream(0, 0, flags);
        }

        public void UnlockRectangle() => UnlockMemory();

        // A texture level belongs to its texture, and the device keeps its own back buffer and depth surface and what
        // is bound to it: disposing those only drops the caller's reference (GetRenderTarget...), as in Direct3D.
        public override void Dispose()
        {
            if (container == null && !Device.Holds(this))
                Release();
        }
    }

    // Levels are kept level-major, each level holding its faces (cube) or its depth slices stacked in height (volume).
    public abstract class BaseTexture : Resource
    {
        internal Surface[] surfaces;
        internal int faces = 1;

        internal BaseTexture(Device device, int width, int height, int depth, int levels, int faces, Usage usage, Format format, Pool pool)
            : base(device, 0)
        {
            if (levels <= 0)
                for (int s = Math.Max(width, Math.Max(height, depth)); s > 0; s >>= 1)
                    levels++;
            this.faces = faces;
            surfaces = new Surface[levels * faces];
            for (int i = 0; i < surfaces.Length; i++)
            {
                int l = i / faces;
                surfaces[i] = new Surface(device, Math.Max(1, width >> l), Math.Max(1, height >> l) * Math.Max(1, depth >> l),
                    format, usage, pool, this);
            }
        }

        public int LevelCount => surfaces.Length / faces;

        internal Surface Level(int level, int face = 0) => surfaces[level * faces + face];

        // Box-filters every level from the one above it.
        internal void GenerateMips()
        {
            for (int i = faces; i < surfaces.Length; i++)
                Pixels.Downsample(surfaces[i - faces], surfaces[i]);
        }

        public override void Dispose()
        {
            foreach (Surface s in surfaces)
                s.Release();
            Release();
        }
    }

    public sealed class Texture : BaseTexture
    {
        public Texture(Device device, int width, int height, int numLevels, Usage usage, Format format, Pool pool)
            : base(device, width, height, 1, numLevels, 1, usage, format, pool) { }

        // In this stand-in: the address of level 0's pixels (rows of pitch = width * bytes per pixel, 4 bytes per pixel
        // for A8R8G8B8/X8R8G8B8); the native video renderer writes its frames there.
        public IntPtr UnmanagedComPointer => Level(0).data;

        public SurfaceDescription GetLevelDescription(int level) => Level(level).Description;
        public Surface GetSurfaceLevel(int level) => Level(level);
        public GraphicsStream LockRectangle(int level, LockFlags flags, out int pitch) => Level(level).LockRectangle(flags, out pitch);
        public Array LockRectangle(Type typeLock, int level, LockFlags flags, params int[] ranks) => Level(level).LockArray(0, typeLock, flags, ranks);
        public void UnlockRectangle(int level) => Level(level).UnlockMemory();

        public Array LockRectangle(Type typeLock, int level, LockFlags flags, out int pitch, params int[] ranks)
        {
            pitch = Level(level).Pitch;
            return Level(level).LockArray(0, typeLock, flags, ranks);
        }
    }

    public sealed class CubeTexture : BaseTexture
    {
        public CubeTexture(Device device, int edgeLength, int levels, Usage usage, Format format, Pool pool)
            : base(device, edgeLength, edgeLength, 1, levels, 6, usage, format, pool) { }

        public Surface GetCubeMapSurface(CubeMapFace faceType, int level) => Level(level, (int)faceType);
        public SurfaceDescription GetLevelDescription(int level) => Level(level).Description;
    }

    public sealed class VolumeTexture : BaseTexture
    {
        public VolumeTexture(Device device, int width, int height, int depth, int levels, Usage usage, Format format, Pool pool)
            : base(device, width, height, depth, levels, 1, usage, format, pool) { }
    }

    public sealed class VertexBuffer : Resource
    {
        readonly Type vertexType;

        /// <summary>
        /// Usage, vertex format and pool are ignored in this stub, and every buffer is plain zeroed
        /// memory that the CPU reads and writes, while in Direct3D they decide where the buffer
        /// lives and how it may be locked.
        /// </summary>
        public VertexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, VertexFormats vertexFormat, Pool pool)
            : base(device, sizeOfBufferInBytes) { }

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
            : this(device, numVerts * Marshal.SizeOf(typeVertexType), usage, vertexFormat, pool)
        {
            vertexType = typeVertexType;
        }

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) => LockStream(offsetToLock, sizeToLock, flags);
        public Array Lock(int offsetToLock, LockFlags flags) => LockArray(offsetToLock, vertexType, flags, null);
        public Array Lock(int offsetToLock, Type typeVertex, LockFlags flags, params int[] ranks) => LockArray(offsetToLock, typeVertex, flags, ranks);
        public void Unlock() => UnlockMemory();
    }

    public sealed class IndexBuffer : Resource
    {
        public IndexBuffer(Type typeIndexType, int numberIndices, Device device, Usage usage, Pool pool)
            : this(device, numberIndices * Marshal.SizeOf(typeIndexType), Marshal.SizeOf(typeIndexType) == 2) { }

        internal IndexBuffer(Device device, int sizeOfBufferInBytes, bool sixteenBitIndices) : base(device, sizeOfBufferInBytes)
        {
            SixteenBit = sixteenBitIndices;
        }

        internal bool SixteenBit { get; }

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) => LockStream(offsetToLock, sizeToLock, flags);
        public Array Lock(int offsetToLock, Type typeIndex, LockFlags flags, params int[] ranks) => LockArray(offsetToLock, typeIndex, flags, ranks);
        public void Unlock() => UnlockMemory();

        internal unsafe int this[int i]
        {
            get => SixteenBit ? ((ushort*)data)[i] : ((int*)data)[i];
            set
            {
                if (SixteenBit)
                    ((ushort*)data)[i] = (ushort)value;
                else
                    ((int*)data)[i] = value;
            }
        }
    }

    public sealed class VertexDeclaration : Resource
    {
        public VertexDeclaration(Device device, VertexElement[] declaration) : base(device, 0)
        {
            Declaration = (VertexElement[])declaration.Clone();
        }

        public VertexElement[] Declaration { get; }
    }

    // The stand-in draws nothing: an occlusion query reports the primitives drawn between Begin and End as its
    // visible pixel count, so whatever was drawn counts as visible.
    public sealed class Query : Resource
    {
        int begin, result;
        bool done;

        /// <summary>
        /// The query type is ignored, so every query in this stub counts primitives as an occlusion
        /// query would, while Direct3D answers each query type with its own kind of data.
        /// </summary>
        public Query(Device device, QueryType type) : base(device, 0) { }

        public void Issue(IssueFlags flags)
        {
            if ((flags & IssueFlags.Begin) != 0)
            {
                begin = Device.DrawCalls.Count;
                done = false;
            }
            if ((flags & IssueFlags.End) != 0)
            {
                result = 0;
                for (int i = begin; i < Device.DrawCalls.Count; i++)
                    result += Device.DrawCalls[i].PrimitiveCount;
                done = true;
            }
        }

        /// <summary>
        /// flush is ignored, and the result is ready as soon as End has been issued, while Direct3D
        /// may report no data until the GPU has finished.
        /// </summary>
        public object GetData(Type type, bool flush, out bool dataReturned)
        {
            dataReturned = done;
            return Convert.ChangeType(result, type);
        }
    }

    // BeginScene begins the device's scene and makes the given surface its render target (with this object's depth
    // buffer and a viewport covering it); EndScene restores the previous target, depth buffer and viewport and ends
    // the device's scene.
    public sealed class RenderToSurface : Resource
    {
        readonly Surface depth;
        Surface savedTarget, savedDepth;
        Viewport savedViewport;

        public RenderToSurface(Device device, int width, int height, Format format, bool depthStencil, DepthFormat depthStencilFormat)
            : base(device, 0)
        {
            Description = new SurfaceDescription
            {
                Width = width, Height = height, Format = format, Usage = Usage.RenderTarget, Type = ResourceType.Surface
            };
            if (depthStencil)
                depth = new Surface(device, width, height, (Format)depthStencilFormat, Usage.DepthStencil, Pool.Default);
        }

        public SurfaceDescription Description { get; }

        public void BeginScene(Surface surface)
        {
            Device.BeginScene();
            savedTarget = Device.GetRenderTarget(0);
            savedDepth = Device.DepthStencilSurface;
            savedViewport = Device.Viewport;
            Device.SetRenderTarget(0, surface);
            if (depth != null)
                Device.DepthStencilSurface = depth;
        }

        /// <summary>
        /// mipFilter is ignored in this stub, so no lower levels are filled from the surface, while
        /// Direct3D uses it to generate mipmaps for the texture the surface belongs to.
        /// </summary>
        public void EndScene(Filter mipFilter)
        {
            Device.SetRenderTarget(0, savedTarget);
            Device.DepthStencilSurface = savedDepth;
            Device.Viewport = savedViewport;
            Device.EndScene();
        }

        public override void Dispose()
        {
            depth?.Dispose();
            Release();
        }
    }
}
