using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using EvleDex;

internal partial class Module1
{
    // The native side keeps these function pointers for as long as bodies and joints exist: the delegates
    // behind them live in static fields so they are never collected.
    internal static readonly unsafe NewtonApplyForceAndTorque ApplyForcesHandler = ApplyForcesCallback;
    internal static readonly unsafe NewtonApplyForceAndTorque ApplyForcesAnimatedHandler = ApplyForcesAnimatedCallback;
    internal static readonly unsafe NewtonSetTransform SetTransformHandler = SetTransformCallback;
    internal static readonly unsafe NewtonHingeCallBack HingeLimitHandler = HingeLimitCallback;

    [DllImport("d3dx9_30.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXSaveSurfaceToFileA(sbyte* p0, _D3DXIMAGE_FILEFORMAT p1, IDirect3DSurface9* p2, tagPALETTEENTRY* p3, tagRECT* p4);

    [DllImport("d3dx9_30.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXLoadSurfaceFromMemory(IDirect3DSurface9* p0, tagPALETTEENTRY* p1, tagRECT* p2, void* p3, _D3DFORMAT p4, uint p5, tagPALETTEENTRY* p6, tagRECT* p7, uint p8, uint p9);

    [DllImport(Dll.path, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BaseRendererFindPin(CBaseRenderer* p0, char* p1, IPin** p2);

    [DllImport(Dll.path, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void BaseVideoRendererDestruct(CBaseVideoRenderer* p0);

    [DllImport(Dll.path, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CBaseVideoRenderer* BaseVideoRendererConstruct(CBaseVideoRenderer* p0, _GUID* p1, sbyte* p2, IUnknown* p3, int* p4);

    [DllImport("msvcrt.dll", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int labs(int p0);

    [DllImport("ole32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [DllImport("kernel32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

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

    internal static unsafe IPin* GetPin(ATL.lh* a)
    {
        IPin* result = *(IPin**)a;
        return result;
    }

    [DllImport("msvcrt.dll", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int memcmp(void* p0, void* p1, uint p2);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileExit();

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIFileRelease(IAVIFile* p0);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIStreamRelease(IAVIStream* p0);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamSetFormat(IAVIStream* p0, int p1, void* p2, int p3);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIMakeCompressedStream(IAVIStream** p0, IAVIStream* p1, AVICOMPRESSOPTIONS* p2, _GUID* p3);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVISaveOptions(HWND__* p0, uint p1, int p2, IAVIStream** p3, AVICOMPRESSOPTIONS** p4);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileCreateStreamA(IAVIFile* p0, IAVIStream** p1, _AVISTREAMINFOA* p2);

    [DllImport("user32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetRect(tagRECT* p0, int p1, int p2, int p3, int p4);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileOpenA(IAVIFile** p0, sbyte* p1, uint p2, _GUID* p3);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileInit();

    [DllImport("msvfw32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint VideoForWindowsVersion();

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamWrite(IAVIStream* p0, int p1, int p2, void* p3, int p4, uint p5, int* p6, int* p7);

    [DllImport("gdi32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BitBlt(HDC__* p0, int p1, int p2, int p3, int p4, HDC__* p5, int p6, int p7, uint p8);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonWorld* NewtonCreate(void* p0, void* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateTreeCollision(NewtonWorld* p0, void* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetForceAndTorqueCallback(NewtonBody* p0, NewtonApplyForceAndTorque p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetTransformCallback(NewtonBody* p0, NewtonSetTransform p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonHingeSetUserCallback(NewtonJoint* p0, NewtonHingeCallBack p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyJoint(NewtonWorld* p0, NewtonJoint* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBallSetConeLimits(NewtonJoint* p0, float* p1, float p2, float p3);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateBall(NewtonWorld* p0, float* p1, NewtonBody* p2, NewtonBody* p3);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateHinge(NewtonWorld* p0, float* p1, float* p2, NewtonBody* p3, NewtonBody* p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetJointRecursiveCollision(NewtonBody* p0, uint p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonJointSetStiffness(NewtonJoint* p0, float p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonAddBodyImpulse(NewtonBody* p0, float* p1, float* p2);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonReleaseCollision(NewtonWorld* p0, NewtonCollision* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionEndBuild(NewtonCollision* p0, int p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionAddFace(NewtonCollision* p0, int p1, float* p2, int p3, int p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionBeginBuild(NewtonCollision* p0);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCompoundCollision(NewtonWorld* p0, int p1, NewtonCollision** p2);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCylinder(NewtonWorld* p0, float p1, float p2, float* p3);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateSphere(NewtonWorld* p0, float p1, float p2, float p3, float* p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateBox(NewtonWorld* p0, float p1, float p2, float p3, float* p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultElasticity(NewtonWorld* p0, int p1, int p2, float p3);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultFriction(NewtonWorld* p0, int p1, int p2, float p3, float p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int NewtonMaterialCreateGroupID(NewtonWorld* p0);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMaterialGroupID(NewtonBody* p0, int p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAngularDamping(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetLinearDamping(NewtonBody* p0, float p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonBody* NewtonCreateBody(NewtonWorld* p0, NewtonCollision* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetOmega(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyAddForce(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetForce(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonWorldUnfreezeBody(NewtonWorld* p0, NewtonBody* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAutoFreeze(NewtonBody* p0, int p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMassMatrix(NewtonBody* p0, float* p1, float* p2, float* p3, float* p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMassMatrix(NewtonBody* p0, float p1, float p2, float p3, float p4);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyBody(NewtonWorld* p0, NewtonBody* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetVelocity(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMatrix(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMatrix(NewtonBody* p0, float* p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonUpdate(NewtonWorld* p0, float p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroy(NewtonWorld* p0);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyAllBodies(NewtonWorld* p0);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetFrictionModel(NewtonWorld* p0, int p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetSolverModel(NewtonWorld* p0, int p1);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetMinimumFrameRate(NewtonWorld* p0, float p1);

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

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe float NewtonHingeCalculateStopAlpha(NewtonJoint* p0, NewtonHingeSliderUpdateDescTag* p1, float p2);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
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
        float num = DelegateHelper.CallBackHingeUpper((int)hinge);
        float num2 = DelegateHelper.CallBackHingeLower((int)hinge);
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

    internal static unsafe void ApplyForcesCallback(NewtonBody* body)
    {
        DelegateHelper.CallBackApplyForces((int)body);
    }

    internal static unsafe void ApplyForcesAnimatedCallback(NewtonBody* body)
    {
        DelegateHelper.CallBackApplyForcesAnimated((int)body);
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
        DelegateHelper.CallBackSetTransform((int)body, matrix);
    }
}
