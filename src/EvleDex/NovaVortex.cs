/*
 * Connects scene objects to a rigid-body physics engine held in internalVortex. AddObject builds a
 * collision shape from an object's bounding box, bounding sphere, mesh or compound boxes and
 * computes matching inertia. It then creates a body, registers it and sets its mass, motion mode,
 * damping, pose and material before preparing its joints. The engine calls back through delegates
 * that carry only a body or joint handle, and rigidBodiesUserData and jointsUserData turn those
 * handles back into items and joints. Process advances the engine in fixed 0.05 ticks, and Dispose
 * releases it.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    public class NovaVortex : IDisposable
    {
        /// <summary>
        /// Scales the caller's step in Process: with 1.0, a step of 1 adds exactly one 0.05 tick of
        /// time to the accumulator.
        /// </summary>
        private float timeStep = 1.0f;
        /// <summary>
        /// Simulated time not yet run. After a moving Process call it is at most one tick (0.05),
        /// carried into the next call.
        /// </summary>
        private float accumlativeTimeSlice = 0;

        /// <summary>
        /// Gravity as an acceleration. ApplyGravityFn multiplies it by body mass on each callback,
        /// so a change is seen on the next callback.
        /// </summary>
        public Vector3 Gravity;


        public float TimeStep
        {
            get { return timeStep; }
            set { timeStep = value; }
        }

        /// <summary>
        /// Items that currently own a body. Process does nothing while this is empty, and
        /// DisableObject and RemoveObject take items out.
        /// </summary>
        private List<NovaVortexItem> VortexItems = new List<NovaVortexItem>();
        /// <summary>
        /// Materials already created in the engine, with Id holding the engine's material index;
        /// AddMaterial searches this list to reuse one.
        /// </summary>
        private List<NovaVortexMaterial> materials = new List<NovaVortexMaterial>();
        /// <summary>
        /// Turns a body handle from an engine callback back into its item and object. The indexer
        /// throws KeyNotFoundException for a handle never added or already removed.
        /// </summary>
        private Dictionary<int, NovaVortexItem> rigidBodiesUserData = new Dictionary<int, NovaVortexItem>();
        /// <summary>
        /// Holds only hinge joints with limits enabled, keyed by joint handle, for the two
        /// hinge-limit callbacks.
        /// </summary>
        private Dictionary<int, NovaVortexJoint> jointsUserData = new Dictionary<int, NovaVortexJoint>();
        /// <summary>
        /// Highest level Process has accepted; it only grows. Starting at -1 makes the first public
        /// Process call use level 0.
        /// </summary>
        private int animLevel = -1;

        NovaVortexInternal internalVortex = new NovaVortexInternal();

        /// <summary>
        /// Hinge upper-limit callback. It reads the joint's UpperLimit on every call, so changing
        /// the limit on a live joint takes effect without recreating it.
        /// </summary>
        private float ComputeHingeUpper(int hinge)
        {
            NovaVortexJoint joint;
            joint = jointsUserData[hinge];
            return joint.UpperLimit;

        }

        private float ComputeHingeLower(int hinge)
        {
            NovaVortexJoint joint;
            joint = jointsUserData[hinge];
            return joint.LowerLimit;
        }


        /// <summary>
        /// Force callback for simulated bodies: mass times Gravity plus any pending InitialSpeed.
        /// Example: mass 2, Gravity (0,-9.8,0), no InitialSpeed gives (0,-19.6,0).
        /// </summary>
        unsafe private void ApplyGravityFn(int body)
        {
            float ix, iy, iz, mass;
            NovaVortexItem item;

            item = rigidBodiesUserData[body];
            // GetMass writes into the locals through pointers, hence unsafe; the inertia values
            // are read but not used here.
            internalVortex.GetMass(body, &mass, &ix, &iy, &iz);
            Vector3 linearForce = new Vector3(mass * Gravity.X, mass * Gravity.Y, mass * Gravity.Z);
            linearForce += item.Obj.InitialSpeed;
            
            internalVortex.SetForce(body, linearForce);
            // Clearing InitialSpeed means a value set on the object enters only the next force
            // callback.
            item.Obj.InitialSpeed = Vector3.Empty;
        }

        
        /// <summary>
        /// Force callback for animated bodies: a spring toward the object's GlobalPosition, damped
        /// by the body's velocity. Example: mass 1, target 1 unit above, velocity (0,2,0) gives f =
        /// (0,400,0) - (0,20,0) = (0,380,0).
        /// </summary>
        unsafe private void ApplyMovementFn(int body)
        {
            float ix,iy,iz,mass;
            Vector3 speed;
            Matrix mat;
            NovaVortexItem item;


            item = rigidBodiesUserData[body];
            internalVortex.GetMatrix(body, &mat);
            internalVortex.GetVelocity(body, &speed);
            internalVortex.GetMass(body, &mass, &ix, &iy, &iz);

            Vector3 d = item.Obj.GlobalPosition;

            // M41..M43 is the translation row of a Direct3D matrix, so d becomes target minus
            // current body position.
            d.X -= mat.M41; d.Y -= mat.M42; d.Z -= mat.M43;
            Vector3 f = d * mass * 400.0f;
            Vector3 slow = speed * 10.0f * mass;

            f -= slow;

            internalVortex.AddForce(body, f);

            // Rotation is scaled by mass/50 and sent to the body. UpdateNovaMatrixFn zeroes
            // Rotation, so a value lasts only until the next transform callback.
            f = Vector3.Multiply(item.Obj.Rotation, mass / 50.0f);
            internalVortex.SetRotation(body, f);
        }






        /// <summary>
        /// Transform callback: splits the engine's matrix into an orientation-only localMatrix and
        /// a GlobalPosition. The translation row is zeroed so the two are not applied twice.
        /// </summary>
        private void UpdateNovaMatrixFn(int body, Matrix mat)
        {
            NovaVortexItem item;
            item = rigidBodiesUserData[body];

            item.Obj.localMatrix = mat;
            Vector3 gPosition;
            gPosition.X = item.Obj.localMatrix.M41;
            gPosition.Y = item.Obj.localMatrix.M42;
            gPosition.Z = item.Obj.localMatrix.M43;
            item.Obj.localMatrix.M41 = item.Obj.localMatrix.M42 = item.Obj.localMatrix.M43 = 0;
            item.Obj.Rotation.X = item.Obj.Rotation.Y = item.Obj.Rotation.Z = 0;
            item.Obj.GlobalPosition = gPosition;
        }




        internal NovaVortex(Vector3 gravity, float t)
        {
            this.Gravity = gravity;
            this.timeStep = t;
            // Init runs before any other engine call; every later method relies on it.
            internalVortex.Init();
        }
        
        ///<summary>
        ///<para>When <see cref="Constants.EngineFeature.Physic">Physic Engine</see> is activated with updating world animation its mandatory to regulary call this method.</para>
        ///</summary>
        public void Process(float step)
        {
            // Passing one above the last accepted level means this call always passes the level
            // check below.
            Process(true, animLevel+1,step);
        }

        internal void Process(bool move, int level, float step)
        {
            
            if (!DranoLiaCore.Physics) return;
            // Calls whose level is not above the last accepted one are dropped. animLevel is
            // updated before the empty check, so a level is used up even when no items exist.
            if (!(level > animLevel)) return;
            animLevel = level;       
            if (VortexItems.Count == 0) return;

            // With move false, only the level is recorded and the engine does not advance.
            if (move)
            {
                float TICK_VALUE = 0.05f;
                // Example: step 2 with timeStep 1 adds 0.1, which runs one tick and leaves 0.05
                // pending.
                float realStep = step * timeStep * TICK_VALUE;
                accumlativeTimeSlice += realStep;
                // The test is strict, so exactly 0.05 pending does not tick. With step 1, the
                // first call runs nothing and the second runs one tick.
                while (accumlativeTimeSlice > TICK_VALUE)
                {
                    internalVortex.Update(TICK_VALUE);
                    accumlativeTimeSlice -= TICK_VALUE;
                }
            }

        }



        /// <summary>
        /// Reuses an existing material when all three values match exactly (float equality).
        /// Friction maps to static friction and SlidingFriction to kinetic friction.
        /// </summary>
        private void AddMaterial(NovaMaterial mat)
        {
            foreach (NovaVortexMaterial m in materials)
            {
                if (m.StaticFriction == mat.Friction && m.Restitution == mat.Restitution && m.KineticFriction == mat.SlidingFriction)
                {
                    mat.VortexIndex = m.Id;
                    return;
                }
            }

            mat.VortexIndex = internalVortex.CreateVortexMaterial();
            NovaVortexMaterial newMaterial = new NovaVortexMaterial();
            newMaterial.StaticFriction = mat.Friction;
            newMaterial.Restitution = mat.Restitution;
            newMaterial.KineticFriction = mat.SlidingFriction;
            newMaterial.Id = mat.VortexIndex;
            materials.Add(newMaterial);
            // Runs after the Add, so the new material is also paired with itself.
            PrepareMaterials(newMaterial);
        }

        /// <summary>
        /// Sends the friction and restitution pair of the given material with every registered
        /// material. When the nth material is created, this makes n calls.
        /// </summary>
        private void PrepareMaterials(NovaVortexMaterial material)
        {
            foreach (NovaVortexMaterial m in materials)
            {
                internalVortex.PrepareVortexMaterial(material.Id, m.Id, material.StaticFriction, m.StaticFriction,
                                    material.KineticFriction, m.KineticFriction, material.Restitution, m.Restitution);
            }

        }

        /// <summary>
        /// Creates the collision avatar for obj and returns its handle, writing inertia into the
        /// ref values. Sizes come from the bounding box times Scaling. A single shape of an
        /// unhandled type returns 0 and leaves the refs as passed.
        /// </summary>
        private int RetrieveGeometryInfo(NovaObject obj, ref float ixx, ref float iyy, ref float izz)
        {
            float x, y, z;
            Vector3 minBox = obj.BoundingInfo.MinBox;
            Vector3 maxBox = obj.BoundingInfo.MaxBox;
            float dimY = Math.Abs(maxBox.Y - minBox.Y) * obj.Scaling.Y;
            float dimZ = Math.Abs(maxBox.Z - minBox.Z) * obj.Scaling.Z;
            float dimX = Math.Abs(maxBox.X - minBox.X) * obj.Scaling.X;


            if (obj.BoxAvatars.Count == 0)
            {
                switch (obj.PhysicGeometryType)
                {
                    case NovaObject.PhysicGeometryTypes.Box:
                        // Box inertia is mass times the sum of the two other squared sides over 3.
                        // Example: mass 3 with dimY = dimZ = 2 gives ixx = 3*(4+4)/3 = 8.
                        ixx = obj.Mass * ((dimY * dimY) + (dimZ * dimZ)) / 3.0f;
                        iyy = obj.Mass * ((dimX * dimX) + (dimZ * dimZ)) / 3.0f;
                        izz = obj.Mass * ((dimY * dimY) + (dimX * dimX)) / 3.0f;
                        // Box center, scaled, used as the avatar's offset from the body origin.
                        x = (maxBox.X + minBox.X) * obj.Scaling.X / 2.0f;
                        y = (maxBox.Y + minBox.Y) * obj.Scaling.Y / 2.0f;
                        z = (maxBox.Z + minBox.Z) * obj.Scaling.Z / 2.0f;

                        Matrix gr = Matrix.Translation(x, y, z);
                        return internalVortex.CreateAvatarBox(dimX, dimY, dimZ, gr);

                    case NovaObject.PhysicGeometryTypes.Sphere:
                        // The bounding-sphere radius is scaled per axis, so non-uniform scaling
                        // gives an ellipsoid with three radii.
                        float rayonX = obj.BoundingInfo.SphereRadius * obj.Scaling.X;
                        float rayonY = obj.BoundingInfo.SphereRadius * obj.Scaling.Y;
                        float rayonZ = obj.BoundingInfo.SphereRadius * obj.Scaling.Z;

                        // 0.4 is 2/5. Example: mass 5 with rayonY = rayonZ = 1 gives ixx = 2.
                        ixx = obj.Mass * (rayonY * rayonZ) * 0.4f;
                        iyy = obj.Mass * (rayonX * rayonZ) * 0.4f;
                        izz = obj.Mass * (rayonY * rayonX) * 0.4f;
                        x = (obj.BoundingInfo.SphereCenter.X) * obj.Scaling.X;
                        y = (obj.BoundingInfo.SphereCenter.Y) * obj.Scaling.Y;
                        z = (obj.BoundingInfo.SphereCenter.Z) * obj.Scaling.Z;
                        Matrix sphere = Matrix.Translation(x, y, z);
                        return internalVortex.CreateAvatarSphere(rayonX, rayonY, rayonZ, sphere); 
                    case NovaObject.PhysicGeometryTypes.Cylinder:
                        // Defaults to a diameter from X and a height from Y. If two dimensions are
                        // equal, they are taken as the round cross-section and the third as the
                        // height. Example: 2, 2, 5 gives radius 1 and height 5.
                        float radius = dimX / 2.0f;
                        float height = dimY;
                        //guess of shape
                        if (dimX == dimY)
                        {
                            radius = dimY / 2.0f;
                            height = dimZ;
                        }
                        else if (dimX == dimZ) { radius = dimX / 2.0f; height = dimY; }
                        else if (dimY == dimZ) { radius = dimY / 2.0f; height = dimX; }

                        ixx = obj.Mass * (height * height) / 12.0f + obj.Mass * (radius * radius) / 4.0f;
                        iyy = obj.Mass * (height * height) / 12.0f + obj.Mass * (radius * radius) / 4.0f;
                        izz = 0.5f * (obj.Mass * (radius * radius));

                        x = (maxBox.X + minBox.X) * obj.Scaling.X / 2.0f;
                        y = (maxBox.Y + minBox.Y) * obj.Scaling.Y / 2.0f;
                        z = (maxBox.Z + minBox.Z) * obj.Scaling.Z / 2.0f;
                        Matrix cy = Matrix.Translation(x, y, z);
                        // With Direct3D row vectors, rotZ * cy turns the cylinder 90 degrees about
                        // Z around its own origin, then moves it to the box center.
                        Matrix rotZ = Matrix.RotationZ((float)(Math.PI / 2.0f));
                        cy = rotZ * cy;
                        return internalVortex.CreateAvatarCylinder(radius, height, cy);
                    case NovaObject.PhysicGeometryTypes.Ground:
                        // A ground becomes a triangle mesh, three indices per face. Its inertia is
                        // left at zero, so AddObject skips SetMass for it.
                        Vector3[] vertices = obj.PositionOnlyVertices;
                        int customAvatar = internalVortex.CreateAvatarCustom();
                        ixx = 0;
                        iyy = 0;
                        izz = 0;

                        for (int i = 0; i < obj.FacesCount; i++)
                        {
                            Vector3[] face = new Vector3[3];

                            // Is32bits selects the 32-bit or 16-bit index buffer; both are read
                            // three entries per face.
                            if (obj.Is32bits)
                            {
                                face[0] = vertices[obj.Indices32[i * 3]];
                                face[1] = vertices[obj.Indices32[(i * 3) + 1]];
                                face[2] = vertices[obj.Indices32[(i * 3) + 2]];
                            }
                            else
                            {
                                face[0] = vertices[obj.Indices[i * 3]];
                                face[1] = vertices[obj.Indices[(i * 3) + 1]];
                                face[2] = vertices[obj.Indices[(i * 3) + 2]];

                            }
                            internalVortex.AddAvatarCustomFace(customAvatar, face, i);
                        }
                        internalVortex.CloseAvatarCustom(customAvatar);
                        return customAvatar;
                    default:
                        break;
                }
            }
            else
            {
                // Compound case: each child box size and offset is scaled, while the rotation part
                // of each CompoundMatrices entry is kept.
                ixx = 0f;
                iyy = 0f;
                izz = 0f;
                int[] avatars = new int[obj.BoxAvatars.Count];

                for (int i = 0; i < avatars.Length; i++)
                {
                    
                    dimX = obj.CompoundBoxes[i].X * obj.Scaling.X;
                    dimY = obj.CompoundBoxes[i].Y * obj.Scaling.Y;
                    dimZ = obj.CompoundBoxes[i].Z * obj.Scaling.Z;
                    Matrix currentMatrix = obj.CompoundMatrices[i];
                    currentMatrix.M41 *= obj.Scaling.X;
                    currentMatrix.M42 *= obj.Scaling.Y;
                    currentMatrix.M43 *= obj.Scaling.Z;

                    switch (obj.BoxAvatars[i])
                    {
                        case NovaObject.PhysicGeometryTypes.Box:
                        // Inside a compound, a ground child is built as a box.
                        case NovaObject.PhysicGeometryTypes.Ground:
                            ixx += obj.Mass * ((dimY * dimY) + (dimZ * dimZ)) / 3.0f;
                            iyy += obj.Mass * ((dimX * dimX) + (dimZ * dimZ)) / 3.0f;
                            izz += obj.Mass * ((dimY * dimY) + (dimX * dimX)) / 3.0f;
                            avatars[i] = internalVortex.CreateAvatarBox(dimX, dimY, dimZ, currentMatrix);
                            break;
                        case NovaObject.PhysicGeometryTypes.Sphere:
                            // Sphere radii here are half the child box sides, not the
                            // bounding-sphere radius used for a single sphere.
                            float rayonX = dimX / 2.0f;
                            float rayonY = dimY / 2.0f;
                            float rayonZ = dimZ / 2.0f;

                            ixx += obj.Mass * (rayonY * rayonZ) * 0.4f;
                            iyy += obj.Mass * (rayonX * rayonZ) * 0.4f;
                            izz += obj.Mass * (rayonY * rayonX) * 0.4f;
                            avatars[i] = internalVortex.CreateAvatarSphere(rayonX, rayonY, rayonZ, currentMatrix);
                            break;
                        case NovaObject.PhysicGeometryTypes.Cylinder:

                            float radius = dimX / 2.0f;
                            float height = dimY;


                            ixx += obj.Mass * (height * height) / 12.0f + obj.Mass * (radius * radius) / 4.0f;
                            iyy += obj.Mass * (height * height) / 12.0f + obj.Mass * (radius * radius) / 4.0f;
                            izz += 0.5f * (obj.Mass * (radius * radius));

                            avatars[i] = internalVortex.CreateAvatarCylinder(radius, height, currentMatrix);
                            break;
                        default:
                            break;
                    }
                }

                // Inertia is averaged over the child count. A child of an unhandled type adds
                // nothing but still counts, and its avatars entry stays 0.
                ixx /= avatars.Length;
                iyy /= avatars.Length;
                izz /= avatars.Length;

                // The compound is built from the child avatars, which are then cleaned; only the
                // compound handle is returned.
                int avatar = internalVortex.CreateAvatarCompound(avatars);
                for (int i = 0; i < avatars.Length; i++)
                    internalVortex.CleanAvatar(avatars[i]);
                return avatar;
            }

            return 0;

        }

        /// <summary>
        /// Pushes the object's pose to its body: orientation from LocalMatrix times RotationMatrix,
        /// with the translation replaced by GlobalPosition.
        /// </summary>
        private void TransferPosition(NovaObject obj)
        {
            Matrix temp = obj.LocalMatrix * obj.RotationMatrix;
            temp.M41 = obj.GlobalPosition.X;
            temp.M42 = obj.GlobalPosition.Y;
            temp.M43 = obj.GlobalPosition.Z;
            internalVortex.SetMatrix(obj.VortexItem.RigidBody, temp);
        }

        /// <summary>
        /// false: the gravity callback and the object's own mass. true: the movement callback and a
        /// fixed mass. Both modes install the transform callback, set the tracker to the opposite
        /// of state and tick the body once.
        /// </summary>
        internal void SetAnimated(NovaObject obj, bool state)
        {

            if (!state)
            {
                internalVortex.EnableGravity(obj.VortexItem.RigidBody, obj.HasPhysicsGravity, new ApplyForcesDelegate(ApplyGravityFn));
                // As in AddObject, a body with zero mass or zero inertia keeps the mass it was created with.
                if (obj.Mass > 0 && (obj.VortexItem.Ix != 0 || obj.VortexItem.Iy != 0 || obj.VortexItem.Iz != 0))
                    internalVortex.SetMass(obj.VortexItem.RigidBody, obj.Mass, obj.VortexItem.Ix, obj.VortexItem.Iy, obj.VortexItem.Iz);
            }
            else
            {
                internalVortex.EnableGravityAnimated(obj.VortexItem.RigidBody, true, new ApplyForcesDelegate(ApplyMovementFn));

                // Animated bodies get mass 10000 whatever obj.Mass is, while keeping the stored
                // inertia; ApplyMovementFn scales its forces by this mass.
                internalVortex.SetMass(obj.VortexItem.RigidBody, 10000.0f, obj.VortexItem.Ix, obj.VortexItem.Iy, obj.VortexItem.Iz);
            }
            internalVortex.SetTransformCallBack(obj.VortexItem.RigidBody, new SetTransformDelegate(UpdateNovaMatrixFn));
            internalVortex.SetTracker(obj.VortexItem.RigidBody, !state);
            internalVortex.TickObject(obj.VortexItem.RigidBody);
            // Stored so EnableObject can rebuild the body in the same mode.
            obj.VortexItem.IsAnimated = state;
        }


        /// <summary>
        /// The world matrix is computed first so TransferPosition sends a current pose. The item is
        /// registered in rigidBodiesUserData before SetAnimated installs the callbacks that look it
        /// up.
        /// </summary>
        internal void AddObject(NovaObject obj, bool isAnimated)
        {
            NovaVortexItem item = new NovaVortexItem();

            obj.ComputeWorldMatrix(-1);
            obj.VortexItem = item;
            obj.VortexEngine = this;
            item.Obj = obj;
            
            float ix=0,iy=0,iz=0;
            int geom = RetrieveGeometryInfo(obj, ref ix, ref iy, ref iz);


            //create a new item in Vortex with the specified geometry info
            item.RigidBody = internalVortex.CreateRigidBody(geom);

            // Dictionary.Add throws ArgumentException if this handle is already registered.
            rigidBodiesUserData.Add(item.RigidBody, item);

            //avatars no longer useful

            internalVortex.CleanAvatar(geom);

            // Only a positive mass with some nonzero inertia is applied, so ground meshes and
            // zero-mass objects skip this call.
            if (obj.Mass > 0 && (ix!=0 || iy!=0 || iz!=0)) internalVortex.SetMass(item.RigidBody, obj.Mass,ix,iy,iz);
            // Kept on the item so SetAnimated can restore the real mass after the object leaves
            // animated mode.
            item.Ix = ix; item.Iy = iy; item.Iz = iz;

            SetAnimated(obj, isAnimated);

            //set the damping
            internalVortex.SetDamping(item.RigidBody, obj.Damping);

            //transfer the position from Nova to Vortex

            TransferPosition(obj);

            
            //set material out

            if (obj.Material != null)
            {
                // AddMaterial sets VortexIndex, reusing an equal material if one exists, before it
                // is assigned to the body.
                AddMaterial(obj.Material);
                internalVortex.SetMaterialID(item.RigidBody, obj.Material.VortexIndex);
            }


            VortexItems.Add(item);

            // Joints are prepared last, once RigidBody is set, because ActiveJoint refuses objects
            // whose body handle is 0.
            obj.PrepareJoints();

        }


        /// <summary>
        /// Builds a fresh item and body through AddObject, keeping the old animated mode. It does
        /// nothing for objects never added or already removed.
        /// </summary>
        internal void EnableObject(NovaObject obj)
        {
            if (obj.VortexItem == null) return;
            AddObject(obj, obj.VortexItem.IsAnimated);

        }

        
        /// <summary>
        /// Keeps obj.VortexItem, with its IsAnimated flag, so EnableObject can rebuild it. Joints
        /// are disabled before the body is destroyed.
        /// </summary>
        internal void DisableObject(NovaObject obj)
        {
            if (obj.VortexItem == null) return;

            obj.DisableAllJoints();

            internalVortex.DestroyItem(obj.VortexItem.RigidBody);
            rigidBodiesUserData.Remove(obj.VortexItem.RigidBody);
            // 0 marks an item with no body; ActiveJoint returns false for such items.
            obj.VortexItem.RigidBody = 0;

            VortexItems.Remove(obj.VortexItem);
        }


        /// <summary>
        /// Unlike DisableObject, this clears VortexItem, so a later EnableObject does nothing.
        /// </summary>
        internal void RemoveObject(NovaObject obj)
        {
            if (obj.VortexItem == null) return;

            rigidBodiesUserData.Remove(obj.VortexItem.RigidBody);

            // The joints go before the body, as in DisableObject: destroying a body frees its joints.
            obj.RemoveAllJoints();
            internalVortex.DestroyItem(obj.VortexItem.RigidBody);
            VortexItems.Remove(obj.VortexItem);

            obj.VortexItem = null;
        }


        /// <summary>
        /// obj must have been added: a null VortexItem throws NullReferenceException here.
        /// </summary>
        internal Vector3 GetVelocity(NovaObject obj)
        {
            Vector3 velocity;

            unsafe
            {
                internalVortex.GetVelocity(obj.VortexItem.RigidBody, &velocity);
            }
            return velocity;
        }

        internal void ApplyImpulse(NovaObject obj, Vector3 force, Vector3 point)
        {
            internalVortex.ApplyImpulse(obj.VortexItem.RigidBody, force, point);
        }



        internal bool ActiveJoint(NovaVortexJoint joint)
        {
            // Returns true without creating a joint when both objects have zero mass. Otherwise a
            // zero-mass object is always passed as the first body.
            if (joint.FirstObject.Mass == 0 && joint.SecondObject.Mass == 0) return true;
            //Objects planted in space cannot have joints
            
            NovaVortexItem firstItem;
            NovaVortexItem secondItem;

            if (joint.FirstObject.Mass == 0)
            {
                firstItem = joint.FirstObject.VortexItem;
                secondItem = joint.SecondObject.VortexItem; 
            }
            else if (joint.SecondObject.Mass == 0)
            {
                firstItem = joint.SecondObject.VortexItem;
                secondItem = joint.FirstObject.VortexItem;
            }
            else
            {
                firstItem = joint.FirstObject.VortexItem;
                secondItem = joint.SecondObject.VortexItem;
            }
            
            if (firstItem.RigidBody == 0 || secondItem.RigidBody == 0) return false;
            //both objects must have a physic representation

            joint.VortexEngine = this;

            switch (joint.Type)
            {
                case NovaVortexJoint.JointsType.Hinge:
                    joint.VortexJoint = internalVortex.CreateHingeJoint(joint.InternalPosition, joint.InternalAxis ,firstItem.RigidBody,secondItem.RigidBody);
                    if (joint.EnableLimits) //enable angle limitation
                    {
                        // Only limited hinges use the callbacks, so only they are registered for
                        // ComputeHingeUpper and ComputeHingeLower.
                        internalVortex.AffectHingeController(joint.VortexJoint, new HingeDelegate(ComputeHingeUpper), new HingeDelegate(ComputeHingeLower));
                        jointsUserData.Add(joint.VortexJoint, joint);
                    }
                    break;
                case NovaVortexJoint.JointsType.Ball:
                    joint.VortexJoint = internalVortex.CreateBallJoint(joint.InternalPosition,firstItem.RigidBody,secondItem.RigidBody);
                    if (joint.EnableLimits) //enable angle limitation
                    {
                        // Ball limits are passed once as values, unlike hinge limits, which are
                        // read on each callback.
                        internalVortex.AffectBallLimits(joint.VortexJoint,joint.InternalAxis,joint.UpperLimit,joint.LowerLimit);
                    }
                    break;
                default:
                    break;
            }

            internalVortex.PrepareJoint(joint.VortexJoint, firstItem.RigidBody, secondItem.RigidBody);
            return true;
        }

        internal void DesactiveJoint(NovaVortexJoint joint)
        {
            // Dictionary.Remove on a missing key returns false without throwing, so ball joints
            // and unlimited hinges also pass through here.
            jointsUserData.Remove(joint.VortexJoint);
            internalVortex.DestroyJoint(joint.VortexJoint);
        }
#region IDisposable Members

public void Dispose()
{
    // Only the engine is cleaned; the item and material lists are left as they are.
    internalVortex.Clean();
}

#endregion
}
}
