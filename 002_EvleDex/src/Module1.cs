#define DEBUG
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using d;
using EvleDex;

#pragma warning disable CS0626
internal partial class Module1
{
    [FixedAddressValueType]
    internal static int uninitializeStarted;

    [FixedAddressValueType]
    internal static d.Progress.State nativeInitState;

    [FixedAddressValueType]
    internal static bool startupFlag;

    [FixedAddressValueType]
    internal static d.Progress.State processInitState;

    [FixedAddressValueType]
    internal static int isInitialized;

    [FixedAddressValueType]
    internal static d.Progress.State appDomainInitState;

    [FixedAddressValueType]
    internal static d.Progress.State vtablesInitState;

    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static d.nr moduleHandleBox;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXSaveSurfaceToFileA(sbyte* p0, _D3DXIMAGE_FILEFORMAT p1, IDirect3DSurface9* p2, tagPALETTEENTRY* p3, tagRECT* p4);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXLoadSurfaceFromMemory(IDirect3DSurface9* p0, tagPALETTEENTRY* p1, tagRECT* p2, void* p3, _D3DFORMAT p4, uint p5, tagPALETTEENTRY* p6, tagRECT* p7, uint p8, uint p9);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SysAllocStringByteLen(sbyte* p0, uint p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SysStringByteLen(char* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* p0, int p1, uint p2);

    [SpecialName]
    internal static unsafe D3DXFLOAT16* AssignFloat16(D3DXFLOAT16* a, D3DXFLOAT16* b)
    {
        *(ushort*)a = *(ushort*)b;
        return a;
    }

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void AtlTraceVA(uint p0, sbyte* p1, int p2, uint p3, uint p4, sbyte* p5, sbyte* p6);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint p0);

    internal static unsafe void TraceV(ATL.CTrace* a, sbyte* pszFileName, int nLine, uint dwCategory, uint nLevel, sbyte* pszFmt, sbyte* args)
    {
        // The trace object's category is read from offset 4 and passed through as the first
        // argument.
        AtlTraceVA((uint)(*(int*)((nint)a + 4)), pszFileName, nLine, dwCategory, nLevel, pszFmt, args);
    }

    internal static unsafe ATL.CTraceFileAndLineInfo* InitTraceFileAndLineInfo(ATL.CTraceFileAndLineInfo* a, sbyte* pszFileName, int nLineNo)
    {
        *(sbyte**)a = pszFileName;
        *(int*)((nint)a + 4) = nLineNo;
        return a;
    }

    internal static unsafe uint GetTraceCategoryId(ATL.CTraceCategory* a)
    {
        uint result = (uint)(*(int*)a);
        return result;
    }

    internal static unsafe ATL.CAtlException* InitAtlException(ATL.CAtlException* a, int hr)
    {
        *(int*)a = hr;
        return a;
    }

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BaseRendererFindPin(CBaseRenderer* p0, char* p1, IPin** p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void BaseVideoRendererDestruct(CBaseVideoRenderer* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CBaseVideoRenderer* BaseVideoRendererConstruct(CBaseVideoRenderer* p0, _GUID* p1, sbyte* p2, IUnknown* p3, int* p4);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int labs(int p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void FreeNativeBlock(void* p0);

    internal static unsafe void ReleaseComPtrLd(ATL.ld* a)
    {
        aft((ATL.lf*)a);
    }

    internal static unsafe void ReleaseComPtrLe(ATL.le* a)
    {
        afx((ATL.lh*)a);
    }

    internal static unsafe void DestroyTextureVideoRenderer(NovaTextureVideoRenderer* a)
    {
        BaseVideoRendererDestruct((CBaseVideoRenderer*)a);
    }

    internal static unsafe int GetVideoWidth(NovaTextureVideoRenderer* a)
    {
        // Width cached at offset 400 by SetVideoMediaType. It is zero or stale until a media type
        // has been set.
        int num = *(int*)((nint)a + 400);
        return num;
    }

    internal static unsafe int GetVideoHeight(NovaTextureVideoRenderer* a)
    {
        // Height cached at offset 404 by SetVideoMediaType. It is always non-negative because abs
        // is applied when it is stored.
        int num = *(int*)((nint)a + 404);
        return num;
    }

    internal static unsafe int SetVideoMediaType(NovaTextureVideoRenderer* a, CMediaType* pmt)
    {
        // Reads the VIDEOINFO header of the negotiated type: offset 52 is the bitmap width and 56
        // the height. Height is stored as its absolute value because a negative height only marks
        // a top-down bitmap, not a size. The stride rounds 3 bytes per pixel up to a multiple of
        // 4. For example, a width of 101 gives 303 bytes, and (303 + 3) & -4 makes a stride of
        // 304.
        tagVIDEOINFO* ptr = (tagVIDEOINFO*)GetFormatBuffer(pmt);
        *(int*)((nint)a + 400) = *(int*)((nint)ptr + 52);
        *(int*)((nint)a + 404) = abs(*(int*)((nint)ptr + 56));
        *(int*)((nint)a + 408) = *(int*)((nint)a + 400) * 3 + 3 & -4;
        return 0;
    }

    internal static unsafe ATL.ld* InitComPtrLd(ATL.ld* a)
    {
        ClearComPtrLf((ATL.lf*)a);
        return a;
    }

    internal static unsafe ATL.le* InitComPtrLe(ATL.le* a)
    {
        ClearComPtrLh((ATL.lh*)a);
        return a;
    }

    internal static unsafe IPin* GetPin(ATL.lh* a)
    {
        IPin* result = *(IPin**)a;
        return result;
    }

    internal static unsafe ATL.lf* ClearComPtrLf(ATL.lf* a)
    {
        *(int*)a = 0;
        return a;
    }

    internal static unsafe ATL.lh* ClearComPtrLh(ATL.lh* a)
    {
        *(int*)a = 0;
        return a;
    }

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int memcmp(void* p0, void* p1, uint p2);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileExit();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIFileRelease(IAVIFile* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIStreamRelease(IAVIStream* p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamSetFormat(IAVIStream* p0, int p1, void* p2, int p3);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIMakeCompressedStream(IAVIStream** p0, IAVIStream* p1, AVICOMPRESSOPTIONS* p2, _GUID* p3);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVISaveOptions(HWND__* p0, uint p1, int p2, IAVIStream** p3, AVICOMPRESSOPTIONS** p4);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileCreateStreamA(IAVIFile* p0, IAVIStream** p1, _AVISTREAMINFOA* p2);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetRect(tagRECT* p0, int p1, int p2, int p3, int p4);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileOpenA(IAVIFile** p0, sbyte* p1, uint p2, _GUID* p3);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileInit();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint VideoForWindowsVersion();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamWrite(IAVIStream* p0, int p1, int p2, void* p3, int p4, uint p5, int* p6, int* p7);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BitBlt(HDC__* p0, int p1, int p2, int p3, int p4, HDC__* p5, int p6, int p7, uint p8);

    [SpecialName]
    internal static unsafe ATL.CComBSTR* CopyBstr(ATL.CComBSTR* a, ATL.CComBSTR* src)
    {
        *(char**)a = DuplicateBstr(src);
        // Copying a non-empty string and getting an empty result means the allocation failed. That
        // is raised as an out-of-memory HRESULT.
        if (!IsBstrEmpty(src) && IsBstrEmpty(a))
        {
            aax(-2147024882);
        }
        return a;
    }

    internal static unsafe char* DuplicateBstr(ATL.CComBSTR* a)
    {
        // An empty source gives null instead of allocating. The byte-length copy keeps embedded
        // zeros and the exact length.
        return IsBstrEmpty(a) ? null : SysAllocStringByteLen(*(sbyte**)a, SysStringByteLen(*(char**)a));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBstrEmpty(ATL.CComBSTR* a)
    {
        return *(int*)a == 0;
    }

    internal static unsafe int TermCriticalSection(ATL.CComCriticalSection* a)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)a);
        return 0;
    }

    [SpecialName]
    internal static unsafe ATL.CComVariant* CopyVariant(ATL.CComVariant* a, ATL.CComVariant* varSrc)
    {
        *(short*)a = 0;
        CopyVariantOrThrow(a, (tagVARIANT*)varSrc);
        return a;
    }

    internal static unsafe int InternalCopyVariant(ATL.CComVariant* a, tagVARIANT* pSrc)
    {
        int result = VariantCopy((tagVARIANT*)a, pSrc);
        return result;
    }

    internal static unsafe void CopyVariantOrThrow(ATL.CComVariant* a, tagVARIANT* pSrc)
    {
        int num = InternalCopyVariant(a, pSrc);
        if (num >= 0)
        {
            return;
        }
        *(short*)a = 10;
        *(int*)((nint)a + 8) = num;
        aax(num);
    }

    [SpecialName]
    internal static unsafe ATL.CRegKey* MoveRegKey(ATL.CRegKey* a, ATL.CRegKey* key)
    {
        *(int*)a = 0;
        acz(a, DetachRegKey(key));
        return a;
    }

    internal static unsafe HKEY__* DetachRegKey(ATL.CRegKey* a)
    {
        HKEY__* result = *(HKEY__**)a;
        *(int*)a = 0;
        return result;
    }

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyJoint(NewtonWorld* p0, NewtonJoint* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBallSetConeLimits(NewtonJoint* p0, float* p1, float p2, float p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateBall(NewtonWorld* p0, float* p1, NewtonBody* p2, NewtonBody* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateHinge(NewtonWorld* p0, float* p1, float* p2, NewtonBody* p3, NewtonBody* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetJointRecursiveCollision(NewtonBody* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonJointSetStiffness(NewtonJoint* p0, float p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonAddBodyImpulse(NewtonBody* p0, float* p1, float* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonReleaseCollision(NewtonWorld* p0, NewtonCollision* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionEndBuild(NewtonCollision* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionAddFace(NewtonCollision* p0, int p1, float* p2, int p3, int p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionBeginBuild(NewtonCollision* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCompoundCollision(NewtonWorld* p0, int p1, NewtonCollision** p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCylinder(NewtonWorld* p0, float p1, float p2, float* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateSphere(NewtonWorld* p0, float p1, float p2, float p3, float* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateBox(NewtonWorld* p0, float p1, float p2, float p3, float* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultElasticity(NewtonWorld* p0, int p1, int p2, float p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultFriction(NewtonWorld* p0, int p1, int p2, float p3, float p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int NewtonMaterialCreateGroupID(NewtonWorld* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMaterialGroupID(NewtonBody* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAngularDamping(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetLinearDamping(NewtonBody* p0, float p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonBody* NewtonCreateBody(NewtonWorld* p0, NewtonCollision* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetOmega(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyAddForce(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetForce(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonWorldUnfreezeBody(NewtonWorld* p0, NewtonBody* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAutoFreeze(NewtonBody* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMassMatrix(NewtonBody* p0, float* p1, float* p2, float* p3, float* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMassMatrix(NewtonBody* p0, float p1, float p2, float p3, float p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyBody(NewtonWorld* p0, NewtonBody* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetVelocity(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMatrix(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMatrix(NewtonBody* p0, float* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonUpdate(NewtonWorld* p0, float p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroy(NewtonWorld* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyAllBodies(NewtonWorld* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetFrictionModel(NewtonWorld* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetSolverModel(NewtonWorld* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetMinimumFrameRate(NewtonWorld* p0, float p1);

    [SpecialName]
    internal static unsafe ATL.ed* CopyComPtrEd(ATL.ed* a, ATL.ed* lp)
    {
        AssignComPtrEe((ATL.ee*)a, *(IUnknown**)lp);
        return a;
    }

    [SpecialName]
    internal static unsafe ATL.CHandle* MoveHandle(ATL.CHandle* a, ATL.CHandle* h)
    {
        *(int*)a = 0;
        acq(a, DetachHandle(h));
        return a;
    }

    internal static unsafe void* DetachHandle(ATL.CHandle* a)
    {
        void* result = *(void**)a;
        *(int*)a = 0;
        return result;
    }

    internal static unsafe ATL.CAtlReleaseManagedClassFactories* InitReleaseManagedClassFactories(ATL.CAtlReleaseManagedClassFactories* a)
    {
        return a;
    }

    [SpecialName]
    internal static unsafe ATL.dy* CopyComPtrDy(ATL.dy* a, ATL.dy* lp)
    {
        ada((ATL.ek*)a, *(IUnknown**)lp);
        return a;
    }

    internal static unsafe void ReleaseComPtrEe(ATL.ee* a)
    {
        ade((ATL.el*)a);
    }

    internal static unsafe ATL.ee* AssignComPtrEe(ATL.ee* a, IUnknown* lp)
    {
        adf((ATL.el*)a, lp);
        return a;
    }

    internal static unsafe int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        // GUIDs are compared bytewise over all 16 bytes, returning 1 or 0 in the Win32 BOOL style.
        return memcmp(rguid1, rguid2, 16u) == 0 ? 1 : 0;
    }

    internal static unsafe int GuidEquals(_GUID* guidOne, _GUID* guidOther)
    {
        return IsEqualGUID(guidOne, guidOther);
    }

    internal static unsafe int GuidNotEquals(_GUID* guidOne, _GUID* guidOther)
    {
        return GuidEquals(guidOne, guidOther) == 0 ? 1 : 0;
    }

    internal static unsafe IUnknown* GetOwnerUnknown(CUnknown* a)
    {
        IUnknown* result = *(IUnknown**)((nint)a + 8);
        return result;
    }

    internal static unsafe _GUID* GetMajorType(CMediaType* a)
    {
        return (_GUID*)a;
    }

    internal static unsafe _GUID* GetSubtype(CMediaType* a)
    {
        return (_GUID*)((nint)a + 16);
    }

    internal static unsafe byte* GetFormatBuffer(CMediaType* a)
    {
        byte* result = *(byte**)((nint)a + 68);
        return result;
    }

    internal static unsafe _GUID* GetFormatType(CMediaType* a)
    {
        return (_GUID*)((nint)a + 44);
    }

    internal static unsafe _AMOVIESETUP_FILTER* GetSetupData(CBaseFilter* a)
    {
        // Returns null, so this filter provides no registration setup data.
        return null;
    }

    /// <summary>
    /// Intentionally does nothing: the renderer needs no action on the first sample.
    /// </summary>
    internal static unsafe void OnReceiveFirstSample(CBaseRenderer* a, IMediaSample* pMediaSample)
    {
    }

    internal static unsafe void OnRenderEnd(CBaseRenderer* a)
    {
    }

    internal static int abs(int _X)
    {
        return labs(_X);
    }

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe float NewtonHingeCalculateStopAlpha(NewtonJoint* p0, NewtonHingeSliderUpdateDescTag* p1, float p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe float NewtonHingeGetJointAngle(NewtonJoint* p0);

    /// <summary>
    /// Hinge limit callback for the physics engine. It returns 1 when it has written a stop
    /// acceleration into desc and 0 when the joint is free. The upper limit is checked first, so if
    /// the managed handlers return lower &gt; upper, an angle above upper is clamped to upper.
    /// </summary>
    internal static unsafe uint HingeLimitCallback(NewtonJoint* hinge, NewtonHingeSliderUpdateDescTag* desc)
    {
        // Both limits are fetched from managed handlers on every call, so they can change between
        // simulation steps.
        float num = DelegateHelper.CallBackHingeUpper(hinge);
        float num2 = DelegateHelper.CallBackHingeLower(hinge);
        float num3 = NewtonHingeGetJointAngle(hinge);
        uint result;
        // The comparisons are strict, so an angle exactly equal to a limit is treated as free and
        // leaves desc untouched.
        if (num3 > num)
        {
            *(float*)desc = NewtonHingeCalculateStopAlpha(hinge, desc, num);
            result = 1u;
        }
        else if (num3 < num2)
        {
            *(float*)desc = NewtonHingeCalculateStopAlpha(hinge, desc, num2);
            result = 1u;
        }
        else
        {
            result = 0u;
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    internal static unsafe void ApplyForcesCallback(NewtonBody* body)
    {
        DelegateHelper.CallBackApplyForces(body);
    }

    internal static unsafe void ApplyForcesAnimatedCallback(NewtonBody* body)
    {
        DelegateHelper.CallBackApplyForcesAnimated(body);
    }

    /// <summary>
    /// Copies the 16 floats the engine passes, in row order at 4-byte steps, into a managed matrix
    /// before calling the managed handler. The native buffer is not kept after this call.
    /// </summary>
    internal static unsafe void SetTransformCallback(NewtonBody* body, float* fmatrix)
    {
        Microsoft.DirectX.Matrix matrix = default(Microsoft.DirectX.Matrix);
        matrix.M11 = *fmatrix;
        matrix.M12 = *(float*)((nint)fmatrix + 4);
        matrix.M13 = *(float*)((nint)fmatrix + 8);
        matrix.M14 = *(float*)((nint)fmatrix + 12);
        matrix.M21 = *(float*)((nint)fmatrix + 16);
        matrix.M22 = *(float*)((nint)fmatrix + 20);
        matrix.M23 = *(float*)((nint)fmatrix + 24);
        matrix.M24 = *(float*)((nint)fmatrix + 28);
        matrix.M31 = *(float*)((nint)fmatrix + 32);
        matrix.M32 = *(float*)((nint)fmatrix + 36);
        matrix.M33 = *(float*)((nint)fmatrix + 40);
        matrix.M34 = *(float*)((nint)fmatrix + 44);
        matrix.M41 = *(float*)((nint)fmatrix + 48);
        matrix.M42 = *(float*)((nint)fmatrix + 52);
        matrix.M43 = *(float*)((nint)fmatrix + 56);
        matrix.M44 = *(float*)((nint)fmatrix + 60);
        DelegateHelper.CallBackSetTransform(body, matrix);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeDllMainReason()
    {
        return __native_dllmain_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessAttachReason()
    {
        return __native_dllmain_reason == 1u;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessDetachReason()
    {
        return __native_dllmain_reason == 0u;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasVcclritReason()
    {
        return __native_vcclrit_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationSafe()
    {
        // Initialisation is refused only while native code is inside DllMain attach or detach and
        // no vcclrit reason is set. The value uint.MaxValue marks "no reason recorded".
        return !HasNativeDllMainReason() || HasVcclritReason() || (!IsProcessAttachReason() && !IsProcessDetachReason());
    }

    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        // Keeps this method reachable for the runtime. It has no effect on state.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsNativeStartup()
    {
        // Native startup is needed when either flag check is pending and the matching native start
        // has not already been done.
        return !((!agv() || zs) && (!agw() || zu || __native_startup_state != __enative_startup_state.__uninitialized));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetNativeStartedFlag()
    {
        return zt;
    }

    internal static void ResetInitialized()
    {
        isInitialized = 0;
    }

    internal static void ResetUninitializeStarted()
    {
        uninitializeStarted = 0;
    }

    internal static void ResetStartupFlag()
    {
        startupFlag = false;
    }

    internal static void ResetAppDomainInitState()
    {
        appDomainInitState = Progress.State.NotStarted;
    }

    internal static void ResetProcessInitState()
    {
        processInitState = Progress.State.NotStarted;
    }

    internal static void ResetVtablesInitState()
    {
        vtablesInitState = Progress.State.NotStarted;
    }

    internal static void ResetNativeInitState()
    {
        nativeInitState = Progress.State.NotStarted;
    }

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0, Exception p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RaiseModuleFailure();

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegisterModuleUninitializer(EventHandler p0);

    internal static unsafe void InitializeDefaultAppDomain(d.LanguageSupport* a)
    {
        SetStringRoot((nl*)a, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        agz();
    }

    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(d.LanguageSupport* a)
    {
        SetStringRoot((nl*)a, "The C++ module failed to load during registration for the unload events.\n");
        EventHandler eventHandler = OnDomainUnload;
        RegisterModuleUninitializer(eventHandler);
    }

    internal static unsafe void InvokeAppExitCallback()
    {
        _app_exit_callback();
    }

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    internal static unsafe int DefaultDomainExitCallback(void* cookie)
    {
        // Must run in the default domain because it tears down process-wide native state.
        Debug.Assert(AppDomain.CurrentDomain.IsDefaultAppDomain(), "This function must be called in the default domain");
        _exit_callback();
        zs = false;
        // The C runtime shutdown runs only if this path set its flag. The startup state is then
        // reset so a later load can initialise again.
        if (aad)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            aad = false;
        }
        zu = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // The exchange makes the unload work run only once even if several unload events arrive.
        // It is skipped entirely when the module never finished initialising.
        if (isInitialized != 0 && Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
        {
            // The decrement pairs with the increment in LoadModule. Only the last domain to leave
            // runs the final shutdown step after the exit callbacks.
            bool num = Interlocked.Decrement(ref zv) == 0;
            InvokeAppExitCallback();
            if (num)
            {
                ahq();
            }
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void CleanupAfterLoadFailure(d.LanguageSupport* a, Exception innerException)
    {
        Exception ex = null;
        try
        {
            // Undoes the increment made in LoadModule so that a failed load does not keep the
            // shared count raised.
            bool num = Interlocked.Decrement(ref zv) == 0;
            InvokeAppExitCallback();
            if (num)
            {
                ahq();
            }
        }
        catch (Exception ex4)
        {
            ex = ex4;
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void LoadModule(d.LanguageSupport* a)
    {
        bool flag = false;
        Exception ex = null;
        // Prepares the constrained regions so that the increment and the flag set in the finally
        // block cannot be split by an asynchronous abort. This lets the catch blocks know reliably
        // whether the count must be undone.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Each load stage stores its own message in the string root, so the message passed to
            // ThrowModuleLoadException names the stage that failed.
            SetStringRoot((nl*)a, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref zv);
                flag = true;
            }
            ahn(a);
        }
        catch (Exception ex4)
        {
            ex = ex4;
            // Cleanup runs only if the count was actually incremented. Otherwise the decrement
            // would unbalance it.
            if (flag)
            {
                CleanupAfterLoadFailure(a, ex);
            }
            ThrowModuleLoadException(GetStringRoot((nl*)a), ex);
        }
        catch
        {
            if (flag)
            {
                CleanupAfterLoadFailure(a, null);
            }
            ThrowModuleLoadException(GetStringRoot((nl*)a), null);
        }
    }

    internal static unsafe d.LanguageSupport* ConstructLanguageSupport(d.LanguageSupport* a)
    {
        ConstructStringRoot((nl*)a);
        return a;
    }

    internal static unsafe void DestructLanguageSupport(d.LanguageSupport* a)
    {
        DestructStringRoot((nl*)a);
    }

    [DebuggerStepThrough]
    internal static unsafe nl* ConstructStringRoot(nl* a)
    {
        // The handle is allocated empty. Its target is filled later by SetStringRoot, so
        // GetStringRoot returns null until then.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(void**)a = intPtr.ToPointer();
        return a;
    }

    [DebuggerStepThrough]
    internal static unsafe void DestructStringRoot(nl* a)
    {
        // The slot holds a GCHandle created in ConstructStringRoot. It is freed once and then
        // zeroed, so a repeat call finds no live handle.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
        handle.Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    internal static unsafe nl* SetStringRoot(nl* a, string t)
    {
        nl* result = a;
        GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
        // Replaces the message the string root holds. The handle itself stays the same, so earlier
        // pointers to the root remain valid.
        handle.Target = t;
        return result;
    }

    internal static unsafe string GetStringRoot(nl* a)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
        string result = (string)handle.Target;
        return result;
    }

    internal static unsafe void RegisterAppDomainExit()
    {
        _atexit_m_appdomain((delegate*<void>)(&aif));
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool RunInitializerIfReady()
    {
        bool result = false;
        if (aib())
        {
            aic();
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool RunFinalizerIfReady()
    {
        bool result = false;
        if (aib())
        {
            aid();
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureReady()
    {
        if (!aib())
        {
            aia();
        }
        return aib();
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool flag = true;
        Debug.Assert(AppDomain.CurrentDomain.IsDefaultAppDomain(), "This function must be called in the default domain");
        int result = 0;
        if (EnsureReady() == flag)
        {
            // Allocates 128 bytes as the initial exit list, which holds 32 four-byte function
            // pointers, matching the size recorded below. The begin and end pointers start equal,
            // meaning the list is empty.
            aal = (delegate*<void>*)Marshal.AllocHGlobal(128).ToPointer();
            aak = aal;
            aaj = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        bool flag = true;
        int result;
        // Unlike _initatexit_m, this always reports success, even when the readiness check fails
        // and no list is allocated.
        if (EnsureReady() == flag)
        {
            __onexitbegin_app_domain = (delegate*<void>*)Marshal.AllocHGlobal(128).ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        result = 1;
        return result;
    }

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe int TerminateOnCxxException(_EXCEPTION_POINTERS* pExPtrs)
    {
        EHExceptionRecord* ptr = *(EHExceptionRecord**)pExPtrs;
        // Only exceptions carrying the C++ exception code end the process. Every other exception
        // returns 0, so the search continues to other handlers.
        if (*(int*)ptr != -529697949)
        {
            return 0;
        }
        terminate();
        return 0;
    }

    [DllImport("", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [DebuggerStepThrough]
    internal static unsafe void InitBoxedHandle(d.nr* a, object value)
    {
        *(int*)a = 0;
        ain(a, value);
    }

    [DebuggerStepThrough]
    internal static unsafe ValueType GetBoxedHandle(d.nr* a)
    {
        // A zero slot means no handle was stored, and in that case null is returned instead of
        // resolving handle 0.
        ValueType result = ((*(int*)a != 0) ? ((ValueType)GCHandle.FromIntPtr(new IntPtr(*(int*)a))) : null);
        return result;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        ModuleHandle result = typeof(ThisModule).Module.ModuleHandle;
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The value passed in is a metadata method token, not a callable pointer. It is resolved
        // against this module to obtain the real entry point.
        delegate*<void*> ptr = (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
        return ptr;
    }
}
#pragma warning restore CS0626
