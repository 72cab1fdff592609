/*
 * Wraps a Newton physics world for managed callers. Bodies, collision shapes (here called
 * avatars), joints and materials are native pointers passed around as Int32 and cast back in each
 * method. Init creates the world that every other method uses through nWorld, and Clean destroys
 * its bodies and then the world. Managed callbacks for forces, transforms and hinge limits are
 * kept in static DelegateHelper fields, one slot per kind, while Newton is given
 * ApplyForcesHandler and the other named handlers. TransferMatrix copies Direct3D matrices into
 * Newton's sixteen-float form.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using static NativeMethods;

namespace EvleDex
{
    public delegate void ApplyForcesDelegate(int body);
    public delegate void SetTransformDelegate(int body, Matrix mat);
    public delegate float HingeDelegate(int joint);

    /// <summary>
    /// One static slot per callback kind: each registration overwrites the delegate stored before,
    /// whichever body or joint it was meant for.
    /// </summary>
    class DelegateHelper
    {
        public static ApplyForcesDelegate CallBackApplyForces;
        public static ApplyForcesDelegate CallBackApplyForcesAnimated;
        public static SetTransformDelegate CallBackSetTransform;
        public static HingeDelegate CallBackHingeUpper;
        public static HingeDelegate CallBackHingeLower;
    }

    public partial class NovaVortexInternal
    {
        unsafe NewtonWorld* nWorld;
        float timeStep, accumlativeTimeSlice;

        /// <summary>
        /// Must run before any other method, since each of them uses nWorld.
        /// </summary>
        public unsafe void Init()
        {
            nWorld = NewtonCreate(null, null);
            NewtonSetMinimumFrameRate(nWorld, 0);
            NewtonSetSolverModel(nWorld, 0);
            
            NewtonSetFrictionModel(nWorld, 0);
        }

        public unsafe void Clean()
        {
            if (nWorld != null)
            {
                // Bodies are destroyed before the world, and nWorld is then nulled so that a
                // second Clean does nothing.
                NewtonDestroyAllBodies(nWorld);
                NewtonDestroy(nWorld);

                nWorld = null;
            }
        }

        public unsafe void Update(float minSlice)
        {
            // Advances the simulation by minSlice; Newton invokes the force and transform
            // callbacks during this call.
            NewtonUpdate(nWorld, minSlice);
        }

        public unsafe void GetVelocity(Int32 rigidBody, Vector3* veloc)
        {
            // Vector3 is three consecutive floats X, Y, Z, so Newton writes the velocity straight
            // into veloc.
            float* tVelo = (float*)veloc;
            NewtonBodyGetVelocity((NewtonBody*)rigidBody, tVelo);
        }
        public unsafe void DestroyItem(Int32 rigidBody)
        {
            NewtonDestroyBody(nWorld, (NewtonBody*)rigidBody);
        }

        public unsafe void SetMass(Int32 rigidBody, float mass, float ix, float iy, float iz)
        {
            NewtonBodySetMassMatrix((NewtonBody*)rigidBody, mass, ix, iy, iz);
        }

        public unsafe void GetMass(Int32 rigidBody, float* mass, float* ix, float* iy, float* iz)
        {
            NewtonBodyGetMassMatrix((NewtonBody*)rigidBody, mass, ix, iy, iz);
        }
        public unsafe void SetTracker(Int32 rigidBody, [MarshalAs(UnmanagedType.U1)] Boolean state)
        {
            // Newton takes an int flag, so the bool becomes 1 or 0.
            NewtonBodySetAutoFreeze((NewtonBody*)rigidBody, state ? 1 : 0);
        }

        public unsafe void TickObject(Int32 rigidBody)
        {
            // Unfreezes a body that auto-freeze has stopped, so it moves again on the next Update.
            NewtonWorldUnfreezeBody(nWorld, (NewtonBody*)rigidBody);
        }

        public unsafe Int32 CreateRigidBody(Int32 avatar)
        {
            // avatar is a collision handle from one of the CreateAvatar methods; the result is the
            // new body's handle.
            return (Int32)NewtonCreateBody(nWorld, (NewtonCollision*)avatar);
        }

        public unsafe void SetMaterialID(Int32 rigidBody, Int32 materialID)
        {
            NewtonBodySetMaterialGroupID((NewtonBody*)rigidBody, materialID);
        }

        public unsafe Int32 CreateVortexMaterial()
        {
            return NewtonMaterialCreateGroupID(nWorld);
        }

        public unsafe void PrepareVortexMaterial(Int32 source, Int32 dest,
                                                float sourceStaticFriction, float destStaticFriction,
                                                float sourceKineticFriction, float destKinecticFriction,
                                                float sourceRestitution, float destRestitution)
        {
            // Each coefficient is the mean of the two groups' values, so static friction 0.6 and
            // 0.4 gives 0.5; restitution is averaged the same way.
            NewtonMaterialSetDefaultFriction(nWorld, source, dest, (sourceStaticFriction + destStaticFriction) / 2, (sourceKineticFriction + destKinecticFriction) / 2);
            NewtonMaterialSetDefaultElasticity(nWorld, source, dest, (sourceRestitution + destRestitution) / 2);
        }

        public unsafe Int32 CreateAvatarCompound(Int32[] avatars)
        {
            Int32 tAvatar = 0;
            NewtonCollision** tCollisionBody;

            // Builds an unmanaged array of avatars.Length × IntPtr.Size bytes, for example 3 × 4 =
            // 12 in a 32-bit process, and frees it right after the call, so the array serves only
            // the call.
            tCollisionBody = (NewtonCollision**)Marshal.AllocHGlobal(avatars.Length * IntPtr.Size);
            for (int i = 0; i < avatars.Length; i++)
            { tCollisionBody[i] = (NewtonCollision*)avatars[i]; }

            tAvatar = (Int32)NewtonCreateCompoundCollision(nWorld, avatars.Length, tCollisionBody);
            Marshal.FreeHGlobal((IntPtr)tCollisionBody);

            return tAvatar;
        }

        public unsafe Int32 CreateAvatarCustom()
        {
            NewtonCollision* tCollision;

            // Starts an empty tree collision. Faces are then added with AddAvatarCustomFace, and
            // the build is closed with CloseAvatarCustom, in that order.
            tCollision = NewtonCreateTreeCollision(nWorld, null);
            NewtonTreeCollisionBeginBuild(tCollision);

            return (Int32)tCollision;
        }
        public unsafe void CloseAvatarCustom(Int32 avatar)
        {
            NewtonCollision* tCollision = (NewtonCollision*)avatar;
            NewtonTreeCollisionEndBuild(tCollision, 0);
        }

        public unsafe void CleanAvatar(Int32 avatar)
        {
            NewtonReleaseCollision(nWorld, (NewtonCollision*)avatar);
        }

        public unsafe void PrepareJoint(Int32 joint, Int32 parentBody, Int32 childBody)
        {
            // The joint's stiffness is set to 0.95, and both connected bodies get recursive joint
            // collision set to 1.
            NewtonJointSetStiffness((NewtonJoint*)joint, 0.95f);
            NewtonBodySetJointRecursiveCollision((NewtonBody*)parentBody, 1);
            NewtonBodySetJointRecursiveCollision((NewtonBody*)childBody, 1);
        }

        public unsafe void DestroyJoint(Int32 joint)
        {
            NewtonDestroyJoint(nWorld, (NewtonJoint*)joint);
        }

        public unsafe void GetMatrix(Int32 rigidBody, Matrix* mat)
        {
            // Matrix is sixteen floats, M11 to M44 in row order, the same order TransferMatrix
            // writes, so Newton fills it directly.
            NewtonBodyGetMatrix((NewtonBody*)rigidBody, (float*)mat);
        }

        public unsafe void SetMatrix(Int32 rigidBody, Matrix mat)
        {
            // The sixteen floats live on the stack only for this call.
            float* tMatrix = stackalloc float[16];
            TransferMatrix(mat, tMatrix);
            NewtonBodySetMatrix((NewtonBody*)rigidBody, tMatrix);
        }

        /// <summary>
        /// SetForce and AddForce act only from inside a force callback, on the step about to run.
        /// </summary>
        public unsafe void SetForce(Int32 rigidBody, Vector3 force)
        {
            // force is a by-value copy, so its address is valid only during the call.
            NewtonBodySetForce((NewtonBody*)rigidBody, (float*)&force);
        }

        public unsafe void AddForce(Int32 rigidBody, Vector3 force)
        {
            NewtonBodyAddForce((NewtonBody*)rigidBody, (float*)&force);
        }

        /// <summary>
        /// Sets the body's global angular velocity.
        /// </summary>
        public unsafe void SetRotation(Int32 rigidBody, Vector3 omega)
        {
            NewtonBodySetOmega((NewtonBody*)rigidBody, (float*)&omega);
        }

        public unsafe void SetDamping(Int32 rigidBody, float damping)
        {
            // The same damping is used for linear motion and for each of the three angular axes.
            float* tAngular = stackalloc float[3] { damping, damping, damping };
            NewtonBodySetLinearDamping((NewtonBody*)rigidBody, damping);
            NewtonBodySetAngularDamping((NewtonBody*)rigidBody, tAngular);
        }

        /// <summary>
        /// The change of velocity given to the body at point, both in global space.
        /// </summary>
        public unsafe void ApplyImpulse(Int32 rigidBody, Vector3 velocity, Vector3 point)
        {
            NewtonAddBodyImpulse((NewtonBody*)rigidBody, (float*)&velocity, (float*)&point);
        }

        /// <summary>
        /// Box of full sizes dx, dy, dz placed by offset in the body's frame.
        /// </summary>
        public unsafe Int32 CreateAvatarBox(float dx, float dy, float dz, Matrix offset)
        {
            float* tMatrix = stackalloc float[16];
            TransferMatrix(offset, tMatrix);
            return (Int32)NewtonCreateBox(nWorld, dx, dy, dz, tMatrix);
        }

        public unsafe Int32 CreateAvatarSphere(float rx, float ry, float rz, Matrix offset)
        {
            float* tMatrix = stackalloc float[16];
            TransferMatrix(offset, tMatrix);
            return (Int32)NewtonCreateSphere(nWorld, rx, ry, rz, tMatrix);
        }

        /// <summary>
        /// The cylinder's axis is the local X axis of offset.
        /// </summary>
        public unsafe Int32 CreateAvatarCylinder(float radius, float height, Matrix offset)
        {
            float* tMatrix = stackalloc float[16];
            TransferMatrix(offset, tMatrix);
            return (Int32)NewtonCreateCylinder(nWorld, radius, height, tMatrix);
        }

        public unsafe void AddAvatarCustomFace(Int32 avatar, Vector3[] face, Int32 faceIndex)
        {
            // fixed pins the array while Newton reads it. The vertices are read as packed x, y, z
            // floats with a stride of sizeof(Vector3), 12 bytes, and faceIndex is passed as the
            // face's attribute.
            fixed (Vector3* tFace = face)
            {
                NewtonTreeCollisionAddFace((NewtonCollision*)avatar, face.Length, (float*)tFace, sizeof(Vector3), faceIndex);
            }
        }

        /// <summary>
        /// The handler is shared by every body; a body without gravity gets no force callback.
        /// </summary>
        public unsafe void EnableGravity(Int32 rigidBody, [MarshalAs(UnmanagedType.U1)] Boolean hasGravity, ApplyForcesDelegate fn)
        {
            DelegateHelper.CallBackApplyForces = fn;
            // Passing null clears the body's force callback; fn is stored in the slot even then.
            NewtonBodySetForceAndTorqueCallback((NewtonBody*)rigidBody, hasGravity ? ApplyForcesHandler : null);
        }

        public unsafe void EnableGravityAnimated(Int32 rigidBody, [MarshalAs(UnmanagedType.U1)] Boolean hasGravity, ApplyForcesDelegate fn)
        {
            DelegateHelper.CallBackApplyForcesAnimated = fn;
            NewtonBodySetForceAndTorqueCallback((NewtonBody*)rigidBody, hasGravity ? ApplyForcesAnimatedHandler : null);
        }

        public unsafe void SetTransformCallBack(Int32 rigidBody, SetTransformDelegate fn)
        {
            DelegateHelper.CallBackSetTransform = fn;
            // Every call sets the same handler for the body and overwrites the stored delegate.
            NewtonBodySetTransformCallback((NewtonBody*)rigidBody, SetTransformHandler);
        }

        /// <summary>
        /// The first body is the parent (it may be planted: mass 0), the second the moving child.
        /// </summary>
        public unsafe Int32 CreateHingeJoint(Vector3 pivot, Vector3 pin, Int32 parentBody, Int32 childBody)
        {
            // Newton receives the child body first and the parent second.
            return (Int32)NewtonConstraintCreateHinge(nWorld, (float*)&pivot, (float*)&pin, (NewtonBody*)childBody, (NewtonBody*)parentBody);
        }

        /// <summary>
        /// The limits are asked from upper and lower at every step, so changes take effect at once.
        /// </summary>
        public unsafe void AffectHingeController(Int32 joint, HingeDelegate upper, HingeDelegate lower)
        {
            DelegateHelper.CallBackHingeUpper = upper;
            DelegateHelper.CallBackHingeLower = lower;
            // Both limits are kept in single static slots, so a later call replaces the pair
            // stored by an earlier one.
            NewtonHingeSetUserCallback((NewtonJoint*)joint, HingeLimitHandler);
        }

        public unsafe Int32 CreateBallJoint(Vector3 pivot, Int32 parentBody, Int32 childBody)
        {
            // As with hinges, the child goes first and the parent second.
            return (Int32)NewtonConstraintCreateBall(nWorld, (float*)&pivot, (NewtonBody*)childBody, (NewtonBody*)parentBody);
        }

        /// <summary>
        /// The child may swing at most maxCone radians away from pin and twist maxTwist about it.
        /// </summary>
        public unsafe void AffectBallLimits(Int32 joint, Vector3 pin, float maxCone, float maxTwist)
        {
            NewtonBallSetConeLimits((NewtonJoint*)joint, (float*)&pin, maxCone, maxTwist);
        }

        /// <summary>
        /// Copies row by row, so element (row, column) lands at index (row − 1) × 4 + (column − 1):
        /// M32 goes to 9 and M41 to 12.
        /// </summary>
        private unsafe void TransferMatrix(Matrix mat, float* fmatrix)
        {
            *fmatrix = mat.M11; *(fmatrix + 1) = mat.M12; *(fmatrix + 2) = mat.M13; *(fmatrix + 3) = mat.M14;
            *(fmatrix + 4) = mat.M21; *(fmatrix + 5) = mat.M22; *(fmatrix + 6) = mat.M23; *(fmatrix + 7) = mat.M24;
            *(fmatrix + 8) = mat.M31; *(fmatrix + 9) = mat.M32; *(fmatrix + 10) = mat.M33; *(fmatrix + 11) = mat.M34;
            *(fmatrix + 12) = mat.M41; *(fmatrix + 13) = mat.M42; *(fmatrix + 14) = mat.M43; *(fmatrix + 15) = mat.M44;
        }
    }
}
