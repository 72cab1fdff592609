/*
 * Declares the native entry points used for Direct3D surface I/O, DirectShow renderer
 * construction, AVI file writing, GDI copies and Newton physics, plus helpers that read DirectShow
 * structures at fixed byte offsets. The offset helpers assume the 32-bit AM_MEDIA_TYPE layout with
 * 4-byte pointers, and SetVideoMediaType must run before GetVideoWidth or GetVideoHeight return a
 * real size. Newton calls back into the static Callback methods through the delegates held in the
 * fields below. Each callback casts the body or joint pointer to int and forwards it to
 * DelegateHelper, which must know the object under that same int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using EvleDex;

internal partial class NativeMethods
{
    // The native side keeps these function pointers for as long as bodies and joints exist: the delegates
    // behind them live in static fields so they are never collected.
    internal static readonly unsafe NewtonApplyForceAndTorque ApplyForcesHandler = ApplyForcesCallback;
    /// <summary>
    /// Kept apart from ApplyForcesHandler so a body can be bound to the animated force path instead
    /// of the plain one; the NewtonBodySetForceAndTorqueCallback call that installs it decides
    /// which handler a body uses.
    /// </summary>
    internal static readonly unsafe NewtonApplyForceAndTorque ApplyForcesAnimatedHandler = ApplyForcesAnimatedCallback;
    /// <summary>
    /// Installed with NewtonBodySetTransformCallback; it converts the engine's float matrix before
    /// the managed handler sees it.
    /// </summary>
    internal static readonly unsafe NewtonSetTransform SetTransformHandler = SetTransformCallback;
    /// <summary>
    /// Installed with NewtonHingeSetUserCallback; its return value tells the engine whether a limit
    /// is active for the current step.
    /// </summary>
    internal static readonly unsafe NewtonHingeCallBack HingeLimitHandler = HingeLimitCallback;

    /// <summary>
    /// Takes the destination file name as an ANSI, null-terminated sbyte* string and returns an
    /// HRESULT.
    /// </summary>
    [DllImport("d3dx9_30.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXSaveSurfaceToFileA(sbyte* pDestFile, _D3DXIMAGE_FILEFORMAT DestFormat, IDirect3DSurface9* pSrcSurface, tagPALETTEENTRY* pSrcPalette, tagRECT* pSrcRect);

    /// <summary>
    /// SrcPitch is the byte distance between the starts of two source rows in pSrcMemory; Filter
    /// and ColorKey are passed through as raw D3DX values.
    /// </summary>
    [DllImport("d3dx9_30.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int D3DXLoadSurfaceFromMemory(IDirect3DSurface9* pDestSurface, tagPALETTEENTRY* pDestPalette, tagRECT* pDestRect, void* pSrcMemory, _D3DFORMAT SrcFormat, uint SrcPitch, tagPALETTEENTRY* pSrcPalette, tagRECT* pSrcRect, uint Filter, uint ColorKey);

    /// <summary>
    /// Id is a UTF-16 pin name because the import uses char*; on success ppPin receives an
    /// interface pointer.
    /// </summary>
    [DllImport(Dll.path, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BaseRendererFindPin(CBaseRenderer* renderer, char* Id, IPin** ppPin);

    /// <summary>
    /// ThisCall passes renderer as the C++ this pointer, matching a member function of the native
    /// class.
    /// </summary>
    [DllImport(Dll.path, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void BaseVideoRendererDestruct(CBaseVideoRenderer* renderer);

    /// <summary>
    /// Builds the object in the memory that renderer points to and returns that same address; the
    /// construction HRESULT is written to *phr, so callers check phr rather than the returned
    /// pointer.
    /// </summary>
    [DllImport(Dll.path, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe CBaseVideoRenderer* BaseVideoRendererConstruct(CBaseVideoRenderer* renderer, _GUID* RenderClass, sbyte* pName, IUnknown* pUnk, int* phr);

    /// <summary>
    /// Backs abs below; with a 32-bit C long, the int signature matches.
    /// </summary>
    [DllImport("msvcrt.dll", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int labs(int n);

    /// <summary>
    /// On success *ppv holds a new interface reference that the caller must release.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CoCreateInstance(_GUID* rclsid, IUnknown* pUnkOuter, uint dwClsContext, _GUID* riid, void** ppv);

    /// <summary>
    /// Converts code-page text to UTF-16; passing cchWideChar as 0 returns the required buffer
    /// length instead of converting.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MultiByteToWideChar(uint CodePage, uint dwFlags, sbyte* lpMultiByteStr, int cbMultiByte, char* lpWideCharStr, int cchWideChar);

    /// <summary>
    /// The renderer is destroyed purely as its CBaseVideoRenderer base through the native
    /// destructor.
    /// </summary>
    internal static unsafe void DestroyTextureVideoRenderer(NovaTextureVideoRenderer* renderer)
    {
        BaseVideoRendererDestruct((CBaseVideoRenderer*)renderer);
    }

    internal static unsafe int GetVideoWidth(NovaTextureVideoRenderer* renderer)
    {
        // Width cached at offset 400 by SetVideoMediaType. It is zero or stale until a media type
        // has been set.
        return *(int*)((nint)renderer + 400);
    }

    internal static unsafe int GetVideoHeight(NovaTextureVideoRenderer* renderer)
    {
        // Height cached at offset 404 by SetVideoMediaType. It is always non-negative because abs
        // is applied when it is stored.
        return *(int*)((nint)renderer + 404);
    }

    internal static unsafe int SetVideoMediaType(NovaTextureVideoRenderer* renderer, CMediaType* pmt)
    {
        // Reads the VIDEOINFO header of the negotiated type: offset 52 is the bitmap width and 56
        // the height. Height is stored as its absolute value because a negative height only marks
        // a top-down bitmap, not a size. The stride rounds 3 bytes per pixel up to a multiple of
        // 4. For example, a width of 101 gives 303 bytes, and (303 + 3) & -4 makes a stride of
        // 304.
        tagVIDEOINFO* videoInfo = (tagVIDEOINFO*)GetFormatBuffer(pmt);
        *(int*)((nint)renderer + 400) = *(int*)((nint)videoInfo + 52);
        *(int*)((nint)renderer + 404) = abs(*(int*)((nint)videoInfo + 56));
        *(int*)((nint)renderer + 408) = *(int*)((nint)renderer + 400) * 3 + 3 & -4;
        // Always reports 0 (S_OK), whatever the format type of pmt.
        return 0;
    }

    /// <summary>
    /// Reads the raw pointer that the CComPtr holds at its start without changing its reference
    /// count, so the result stays valid only while the CComPtr keeps it.
    /// </summary>
    internal static unsafe IPin* GetPin(ATL.CComPtrIPin* pinPtr)
    {
        return *(IPin**)pinPtr;
    }

    /// <summary>
    /// Backs IsEqualGUID, which compares all 16 bytes of two GUIDs.
    /// </summary>
    [DllImport("msvcrt.dll", ExactSpelling=false, CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int memcmp(void* buffer1, void* buffer2, uint count);

    /// <summary>
    /// Pairs with AVIFileInit; call it after every AVI file and stream handle has been released.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileExit();

    /// <summary>
    /// Returns the remaining reference count; the handle must not be used once it has been released
    /// for the last time.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIFileRelease(IAVIFile* pfile);

    /// <summary>
    /// Returns the remaining reference count of the stream, like AVIFileRelease does for files.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint AVIStreamRelease(IAVIStream* pavi);

    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamSetFormat(IAVIStream* pavi, int lPos, void* lpFormat, int cbFormat);

    /// <summary>
    /// Wraps psSource in a compressing stream described by lpOptions; the new stream is written to
    /// *ppsCompressed and needs its own AVIStreamRelease.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIMakeCompressedStream(IAVIStream** ppsCompressed, IAVIStream* psSource, AVICOMPRESSOPTIONS* lpOptions, _GUID* pclsidHandler);

    /// <summary>
    /// Shows the compression options dialog; plpOptions is an array of nStreams option pointers,
    /// one per stream in ppavi.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVISaveOptions(HWND__* hwnd, uint uiFlags, int nStreams, IAVIStream** ppavi, AVICOMPRESSOPTIONS** plpOptions);

    /// <summary>
    /// The A suffix marks the ANSI form of the stream info structure.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileCreateStreamA(IAVIFile* pfile, IAVIStream** ppavi, _AVISTREAMINFOA* psi);

    /// <summary>
    /// Fills a RECT from its four edges; in GDI the right and bottom edges are exclusive.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetRect(tagRECT* lprc, int xLeft, int yTop, int xRight, int yBottom);

    /// <summary>
    /// szFile is an ANSI path; uMode takes the OF_ open flags.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIFileOpenA(IAVIFile** ppfile, sbyte* szFile, uint uMode, _GUID* lpHandler);

    /// <summary>
    /// Must be called before any other AVIFile function.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AVIFileInit();

    [DllImport("msvfw32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint VideoForWindowsVersion();

    /// <summary>
    /// lStart is the first sample index and lSamples the count; the numbers of samples and bytes
    /// written come back through the last two pointers.
    /// </summary>
    [DllImport("avifil32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AVIStreamWrite(IAVIStream* pavi, int lStart, int lSamples, void* lpBuffer, int cbBuffer, uint dwFlags, int* plSampWritten, int* plBytesWritten);

    /// <summary>
    /// rop is the raster operation applied while copying a cx by cy block from hdcSrc at (x1, y1)
    /// to hdc at (x, y).
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling=false, CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BitBlt(HDC__* hdc, int x, int y, int cx, int cy, HDC__* hdcSrc, int x1, int y1, uint rop);

    /// <summary>
    /// The Newton imports use Cdecl, unlike the StdCall Win32 imports above; the world returned
    /// here is the handle every other world call takes and is freed with NewtonDestroy.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonWorld* NewtonCreate(void* malloc, void* mfree);

    /// <summary>
    /// A tree collision is filled by NewtonTreeCollisionBeginBuild, then one
    /// NewtonTreeCollisionAddFace per face, then NewtonTreeCollisionEndBuild.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateTreeCollision(NewtonWorld* newtonWorld, void* userCallback);

    /// <summary>
    /// The delegate must stay reachable for the body's whole lifetime, which is why the static
    /// handler fields are passed here rather than new delegates.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetForceAndTorqueCallback(NewtonBody* body, NewtonApplyForceAndTorque callback);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetTransformCallback(NewtonBody* body, NewtonSetTransform callback);

    /// <summary>
    /// The hinge callback receives the joint and an update descriptor; see HingeLimitCallback for
    /// the meaning of its return value.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonHingeSetUserCallback(NewtonJoint* hinge, NewtonHingeCallBack callback);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyJoint(NewtonWorld* newtonWorld, NewtonJoint* joint);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBallSetConeLimits(NewtonJoint* ball, float* pin, float maxConeAngle, float maxTwistAngle);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateBall(NewtonWorld* newtonWorld, float* pivotPoint, NewtonBody* childBody, NewtonBody* parentBody);

    /// <summary>
    /// pinDir is three floats giving the hinge axis; the angle that NewtonHingeGetJointAngle
    /// reports is measured about it.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonJoint* NewtonConstraintCreateHinge(NewtonWorld* newtonWorld, float* pivotPoint, float* pinDir, NewtonBody* childBody, NewtonBody* parentBody);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetJointRecursiveCollision(NewtonBody* body, uint state);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonJointSetStiffness(NewtonJoint* joint, float state);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonAddBodyImpulse(NewtonBody* body, float* pointDeltaVeloc, float* pointPosit);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonReleaseCollision(NewtonWorld* newtonWorld, NewtonCollision* collision);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionEndBuild(NewtonCollision* treeCollision, int optimize);

    /// <summary>
    /// vertexPtr holds vertexCount points with strideInBytes between their starts, e.g. 12 for
    /// tightly packed float triples.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionAddFace(NewtonCollision* treeCollision, int vertexCount, float* vertexPtr, int strideInBytes, int faceAttribute);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonTreeCollisionBeginBuild(NewtonCollision* treeCollision);

    /// <summary>
    /// Combines count existing collision primitives from the array into a single shape.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCompoundCollision(NewtonWorld* newtonWorld, int count, NewtonCollision** collisionPrimitiveArray);

    /// <summary>
    /// offsetMatrix points to 16 floats that place the shape in body space; the sphere and box
    /// creators take the same kind of matrix.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateCylinder(NewtonWorld* newtonWorld, float radius, float height, float* offsetMatrix);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateSphere(NewtonWorld* newtonWorld, float radiusX, float radiusY, float radiusZ, float* offsetMatrix);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonCollision* NewtonCreateBox(NewtonWorld* newtonWorld, float dx, float dy, float dz, float* offsetMatrix);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultElasticity(NewtonWorld* newtonWorld, int id0, int id1, float elasticCoef);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonMaterialSetDefaultFriction(NewtonWorld* newtonWorld, int id0, int id1, float staticFriction, float kineticFriction);

    /// <summary>
    /// The group IDs returned here are what NewtonBodySetMaterialGroupID and the default elasticity
    /// and friction setters take as id and id0 or id1.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int NewtonMaterialCreateGroupID(NewtonWorld* newtonWorld);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMaterialGroupID(NewtonBody* body, int id);

    /// <summary>
    /// Angular damping takes three floats, one per axis, while linear damping takes a single value.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAngularDamping(NewtonBody* body, float* angularDamp);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetLinearDamping(NewtonBody* body, float linearDamp);

    /// <summary>
    /// The body starts from the given collision shape; its mass is set separately with
    /// NewtonBodySetMassMatrix, and a mass of 0 leaves it static.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe NewtonBody* NewtonCreateBody(NewtonWorld* newtonWorld, NewtonCollision* collision);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetOmega(NewtonBody* body, float* omega);

    /// <summary>
    /// AddForce accumulates onto the current force while SetForce replaces it; both are meant to be
    /// called inside the force and torque callback.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyAddForce(NewtonBody* body, float* force);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetForce(NewtonBody* body, float* force);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonWorldUnfreezeBody(NewtonWorld* newtonWorld, NewtonBody* body);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetAutoFreeze(NewtonBody* body, int state);

    /// <summary>
    /// Writes the mass and the three inertia terms through four pointers, each of which must point
    /// at writable storage.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMassMatrix(NewtonBody* body, float* mass, float* Ixx, float* Iyy, float* Izz);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMassMatrix(NewtonBody* body, float mass, float Ixx, float Iyy, float Izz);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyBody(NewtonWorld* newtonWorld, NewtonBody* body);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetVelocity(NewtonBody* body, float* vector);

    /// <summary>
    /// matrix is 16 floats in the same row order that SetTransformCallback reads.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodyGetMatrix(NewtonBody* body, float* matrix);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonBodySetMatrix(NewtonBody* body, float* matrix);

    /// <summary>
    /// Advances the simulation by timestep seconds; the force, transform and hinge callbacks run
    /// during this call.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonUpdate(NewtonWorld* newtonWorld, float timestep);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroy(NewtonWorld* newtonWorld);

    /// <summary>
    /// Destroys every body in the world while leaving the world itself alive.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonDestroyAllBodies(NewtonWorld* newtonWorld);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetFrictionModel(NewtonWorld* newtonWorld, int model);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetSolverModel(NewtonWorld* newtonWorld, int model);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NewtonSetMinimumFrameRate(NewtonWorld* newtonWorld, float frameRate);

    internal static unsafe int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        // GUIDs are compared bytewise over all 16 bytes, returning 1 or 0 in the Win32 BOOL style.
        return memcmp(rguid1, rguid2, 16u) == 0 ? 1 : 0;
    }

    internal static unsafe int GuidEquals(_GUID* guidOne, _GUID* guidOther)
    {
        return IsEqualGUID(guidOne, guidOther);
    }

    /// <summary>
    /// Negates GuidEquals: two identical GUIDs give 1 from GuidEquals and so 0 here.
    /// </summary>
    internal static unsafe int GuidNotEquals(_GUID* guidOne, _GUID* guidOther)
    {
        return GuidEquals(guidOne, guidOther) == 0 ? 1 : 0;
    }

    /// <summary>
    /// Reads the pointer-sized field 8 bytes into the CUnknown object and returns it as the outer
    /// IUnknown, without adding a reference.
    /// </summary>
    internal static unsafe IUnknown* GetOwnerUnknown(CUnknown* unknown)
    {
        return *(IUnknown**)((nint)unknown + 8);
    }

    /// <summary>
    /// The major type GUID sits at offset 0, so the object's own address serves as a pointer to it.
    /// </summary>
    internal static unsafe _GUID* GetMajorType(CMediaType* mediaType)
    {
        return (_GUID*)mediaType;
    }

    /// <summary>
    /// The subtype GUID directly follows the 16-byte major type.
    /// </summary>
    internal static unsafe _GUID* GetSubtype(CMediaType* mediaType)
    {
        return (_GUID*)((nint)mediaType + 16);
    }

    /// <summary>
    /// Offset 68 holds the format block pointer in the 32-bit AM_MEDIA_TYPE layout: two 16-byte
    /// GUIDs, three 4-byte fields, the 16-byte format type at 44, then two 4-byte fields before the
    /// pointer. The pointer itself is returned, not a copy of the block.
    /// </summary>
    internal static unsafe byte* GetFormatBuffer(CMediaType* mediaType)
    {
        return *(byte**)((nint)mediaType + 68);
    }

    /// <summary>
    /// The format type GUID starts at offset 44, after the major type, the subtype and three 4-byte
    /// fields.
    /// </summary>
    internal static unsafe _GUID* GetFormatType(CMediaType* mediaType)
    {
        return (_GUID*)((nint)mediaType + 44);
    }

    internal static unsafe _AMOVIESETUP_FILTER* GetSetupData(CBaseFilter* filter)
    {
        // Returns null, so this filter provides no registration setup data.
        return null;
    }

    /// <summary>
    /// Intentionally does nothing: the renderer needs no action on the first sample.
    /// </summary>
    internal static unsafe void OnReceiveFirstSample(CBaseRenderer* renderer, IMediaSample* pMediaSample)
    {
    }

    /// <summary>
    /// Empty as well: nothing is released or reset when rendering ends.
    /// </summary>
    internal static unsafe void OnRenderEnd(CBaseRenderer* renderer)
    {
    }

    /// <summary>
    /// Routes through msvcrt labs; for example abs(-480) gives 480, which is how SetVideoMediaType
    /// turns a top-down height into a size.
    /// </summary>
    internal static int abs(int _X)
    {
        return labs(_X);
    }

    /// <summary>
    /// Computes the acceleration that stops the hinge at the given angle; HingeLimitCallback stores
    /// its result in desc.
    /// </summary>
    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe float NewtonHingeCalculateStopAlpha(NewtonJoint* hinge, NewtonHingeSliderUpdateDescTag* desc, float angle);

    [DllImport("Newton.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe float NewtonHingeGetJointAngle(NewtonJoint* hinge);

    /// <summary>
    /// Hinge limit callback for the physics engine. It returns 1 when it has written a stop
    /// acceleration into desc and 0 when the joint is free. The upper limit is checked first, so if
    /// the managed handlers return lower &gt; upper, an angle above upper is clamped to upper.
    /// </summary>
    internal static unsafe uint HingeLimitCallback(NewtonJoint* hinge, NewtonHingeSliderUpdateDescTag* desc)
    {
        // Both limits are fetched from managed handlers on every call, so they can change between
        // simulation steps.
        float upper = DelegateHelper.CallBackHingeUpper((int)hinge);
        float lower = DelegateHelper.CallBackHingeLower((int)hinge);
        float angle = NewtonHingeGetJointAngle(hinge);
        uint result;
        // The comparisons are strict, so an angle exactly equal to a limit is treated as free and
        // leaves desc untouched.
        if (angle > upper)
        {
            *(float*)desc = NewtonHingeCalculateStopAlpha(hinge, desc, upper);
            // With upper 0.5, lower -0.5 and angle 0.7, the stop acceleration for 0.5 goes into
            // the first float of desc and the callback reports an active limit.
            result = 1u;
        }
        else if (angle < lower)
        {
            *(float*)desc = NewtonHingeCalculateStopAlpha(hinge, desc, lower);
            // With the same limits and an angle of -0.6, the stop acceleration is computed for
            // -0.5 instead.
            result = 1u;
        }
        else
        {
            // With those limits, angles from -0.5 to 0.5 inclusive land here and the joint moves
            // freely.
            result = 0u;
        }
        return result;
    }

    internal static unsafe void ApplyForcesCallback(NewtonBody* body)
    {
        // The body address cast to int is the only identity passed on, so DelegateHelper must look
        // bodies up by that same value.
        DelegateHelper.CallBackApplyForces((int)body);
    }

    internal static unsafe void ApplyForcesAnimatedCallback(NewtonBody* body)
    {
        // Same routing as ApplyForcesCallback but to the animated handler; which one runs depends
        // on the delegate the body was given.
        DelegateHelper.CallBackApplyForcesAnimated((int)body);
    }

    /// <summary>
    /// Copies the 16 floats the engine passes, in row order at 4-byte steps, into a managed matrix
    /// before calling the managed handler. The native buffer is not kept after this call.
    /// </summary>
    internal static unsafe void SetTransformCallback(NewtonBody* body, float* fmatrix)
    {
        // Starts from zero, and every element is then set explicitly from the native buffer.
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
        // The fourth row holds the translation in the Direct3D row-vector convention.
        matrix.M41 = *(float*)((nint)fmatrix + 48);
        matrix.M42 = *(float*)((nint)fmatrix + 52);
        matrix.M43 = *(float*)((nint)fmatrix + 56);
        matrix.M44 = *(float*)((nint)fmatrix + 60);
        // The matrix is passed by value, so the handler can keep it after the native buffer is
        // reused.
        DelegateHelper.CallBackSetTransform((int)body, matrix);
    }
}
