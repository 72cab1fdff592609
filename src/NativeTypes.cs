// Native types that NativeMethods and the EvleDex interop classes name through pointers: Newton 1.5x, Win32/COM, D3DX, DirectShow
// base classes, Video for Windows. Layouts only where the code reads fields (x86 offsets); the rest are opaque.
using System.Runtime.InteropServices;

/// <summary>
/// Each empty struct gives one native handle its own pointer type, so a NewtonBody* cannot be
/// passed where a NewtonJoint* is expected; these structs are never dereferenced.
/// </summary>
internal struct NewtonWorld { }
internal struct NewtonBody { }
internal struct NewtonJoint { }
internal struct NewtonCollision { }

/// <summary>
/// Sequential layout keeps the four floats in this order, 16 bytes in all, as they are read through
/// the desc pointer.
/// </summary>
internal struct NewtonHingeSliderUpdateDescTag
{
    public float m_accel, m_minFriction, m_maxFriction, m_timestep;
}

/// <summary>
/// Cdecl makes the delegate's native thunk match the callback convention, and a delegate handed to
/// native code must stay referenced from managed code for as long as it may be called.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void NewtonApplyForceAndTorque(NewtonBody* body);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void NewtonSetTransform(NewtonBody* body, float* matrix);

/// <summary>
/// The uint result is handed back to native code unchanged.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate uint NewtonHingeCallBack(NewtonJoint* hinge, NewtonHingeSliderUpdateDescTag* desc);

/// <summary>
/// The fixed buffer keeps Data4 inline, so the struct is 16 bytes, which is why subtype follows
/// majortype at offset 16 in CMediaType.
/// </summary>
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2, Data3;
    public fixed byte Data4[8];
}

internal struct tagRECT
{
    public int left, top, right, bottom;
}

internal struct tagPALETTEENTRY
{
    public byte peRed, peGreen, peBlue, peFlags;
}

/// <summary>
/// The single int gives these handle types a nonzero size.
/// </summary>
internal struct HWND__ { public int unused; }
internal struct HDC__ { public int unused; }

internal struct IUnknown { }
internal struct IPin { }
internal struct IMediaSample { }
internal struct IDirect3DSurface9 { }
internal struct IAVIFile { }
internal struct IAVIStream { }
internal struct _AMOVIESETUP_FILTER { }
internal struct CBaseFilter { }
internal struct CBaseRenderer { }

/// <summary>
/// szName holds 64 inline sbytes, so the struct can be copied as one block.
/// </summary>
internal unsafe struct _AVISTREAMINFOA
{
    public uint fccType, fccHandler, dwFlags, dwCaps;
    public ushort wPriority, wLanguage;
    public uint dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
    public tagRECT rcFrame;
    public uint dwEditCount, dwFormatChangeCount;
    public fixed sbyte szName[64];
}

internal unsafe struct AVICOMPRESSOPTIONS
{
    public uint fccType, fccHandler, dwKeyFrameEvery, dwQuality, dwBytesPerSecond, dwFlags;
    public void* lpFormat;
    public uint cbFormat;
    public void* lpParms;
    public uint cbParms, dwInterleaveEvery;
}

/// <summary>
/// An empty enum still has int as its underlying type, so any native value passes through by cast.
/// </summary>
internal enum _D3DFORMAT { }
internal enum _D3DXIMAGE_FILEFORMAT { }

// AM_MEDIA_TYPE
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct CMediaType
{
    [FieldOffset(0)] public _GUID majortype;
    [FieldOffset(16)] public _GUID subtype;
    /// <summary>
    /// Offsets 32 to 43 are not mapped here, so reads of this struct never touch those bytes.
    /// </summary>
    [FieldOffset(44)] public _GUID formattype;
    [FieldOffset(68)] public byte* pbFormat;
}

// VIDEOINFO: its BITMAPINFOHEADER starts at 48
[StructLayout(LayoutKind.Explicit)]
internal struct tagVIDEOINFO
{
    /// <summary>
    /// biWidth and biHeight sit 4 and 8 bytes into the header that starts at 48.
    /// </summary>
    [FieldOffset(52)] public int biWidth;
    [FieldOffset(56)] public int biHeight;
}

[StructLayout(LayoutKind.Explicit)]
internal unsafe struct CUnknown
{
    [FieldOffset(8)] public IUnknown* m_pUnknown;
}

/// <summary>
/// Size 400 reserves the base class's bytes, so NovaTextureVideoRenderer's own fields can start
/// right after them at 400.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 400)]
internal struct CBaseVideoRenderer { }

// The engine's renderer, a CBaseVideoRenderer subclass
[StructLayout(LayoutKind.Explicit, Size = 412)]
internal struct NovaTextureVideoRenderer
{
    /// <summary>
    /// width, height and pitch fill the last 12 bytes up to Size 412.
    /// </summary>
    [FieldOffset(400)] public int width;
    [FieldOffset(404)] public int height;
    [FieldOffset(408)] public int pitch;
}

namespace ATL
{
    // CComPtr<IPin>
    internal unsafe struct CComPtrIPin
    {
        /// <summary>
        /// Only the raw pointer is stored, so copying this struct copies p without any reference
        /// counting.
        /// </summary>
        public IPin* p;
    }
}
