/*
 * NovaCamera is a scene entity that turns a position, plus either a target entity or a
 * yaw/pitch/roll rotation, into a view matrix, then culls objects against six frustum planes taken
 * from that view matrix times Projection. CanRender can also hide or fade parts of an object by
 * their distance from the camera. LoadMXB and SaveMXB read and write the same binary field
 * sequence, apart from a leading byte that only SaveMXB writes. ComputeRenderTarget renders the
 * scene into the camera's own texture, optionally through a post process, while this camera is
 * temporarily the scene's active camera. MoveAndCollide and TryToMoveAndCollide send movement
 * through the scene's collision resolution using the camera's ellipsoid.
 */
namespace EvleDex
{
    using System;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using System.Windows.Forms;
    using EvleDex;
    using EvleDex.UI;

    /// <summary>
    /// Represents a camera
    /// used to render a <see cref="NovaScene"/>.
    /// </summary>
    public class NovaCamera : NovaEntity, IDisposable
    {
        #region Internal fields
        /// <summary>
        /// Holds the projection half of the view × projection product used by ComputeFrustumPlanes
        /// and by the Vector3.Project call in FrustrumClipping; nothing in this class assigns it.
        /// </summary>
        internal Matrix Projection;

        /// <summary>
        /// Defaults to π/4 (45 degrees). LoadMXB overwrites it, and so does Animate whenever the
        /// FOV interpolator is ready; Animate writes the field directly and so is not blocked by
        /// CanUpdateFOV.
        /// </summary>
        private float fov = (float)Math.PI / 4.0f;

        // Clipping planes.
        private float nearPlane = 0.0f;
        private float farPlane = 10000.0f;

        // Clipping distances.
        private float nearClip = 0.1f;
        private float farClip = 10000.0f;

        private float speed = 0.1f;

        private float inerty = 0.0f;
        private float power = 10.0f;

        private float jump = 0.0f;
        private float precision = 100.0f;
        private float targetManipulationPrecision = 200.0f;

        /// <summary>
        /// The camera owns these layouts: CreateLayout appends to the list, Invalidate and Validate
        /// walk it, and Dispose disposes every entry. LoadMXB appends to it without clearing it
        /// first.
        /// </summary>
        private List<NovaLayout> layouts = new List<NovaLayout>();

        /// <summary>
        /// LoadMXB reads checkCollisions from bit 0x8 of the settings word, applyGravity from 0x2
        /// and notControlable from 0x4, and SaveMXB writes them back to the same bits.
        /// </summary>
        private bool checkCollisions = false;
        /// <summary>
        /// A single collider is reused for every move. Its Radius is reset to Ellipsoid before each
        /// query, and its last results are exposed through LastCollidedSubObject and
        /// LastCollidedFaceID.
        /// </summary>
        private NovaCollider collider = new NovaCollider();

        /// <summary>
        /// Sort key used by Compare; cameras with lower numbers sort first.
        /// </summary>
        private int number = 0;
        private bool applyGravity = false;
        private bool notControlable = false;

        /// <summary>
        /// Stays null until CreateRenderTarget is called. While it is null, ComputeRenderTarget
        /// returns at once. Dispose unloads it.
        /// </summary>
        private NovaLoadedTexture renderTarget = null;

        /// <summary>
        /// A rotation-only look-at matrix built in LoadMXB (identity when there is no target). It
        /// is pre-multiplied into worldHierarchyMatrix each time that matrix is rebuilt.
        /// </summary>
        private Matrix initialMatrix = Matrix.Identity;
        /// <summary>
        /// Order: 0 and 1 come from the depth column, 2 and 3 from the x column, 4 and 5 from the y
        /// column. CanRender reads them as they stand, so ComputeFrustumPlanes must run after
        /// worldMatrix and Projection are current for the frame.
        /// </summary>
        private Plane[] frustumPlanes = new Plane[6];

        private NovaPostProcess postProcess = null;
        #endregion

        #region Public fields
        /// <summary>
        /// Gets or sets the ellipsoid associated with this camera.
        /// </summary>
        public Vector3 Ellipsoid = Vector3.Empty;
        /// <summary>
        /// Gets or sets the ellipsoid offset related position.
        /// </summary>
        public Vector3 EllipsoidOffset = Vector3.Empty;
        #endregion

        #region Constructors
        protected internal NovaCamera(string name, NovaScene parent) : base(name, parent)
        {
        }
        #endregion

        #region Layout management
        /// <summary>
        /// Create a <see cref="NovaLayout"/> 
        /// and add it to the camera
        /// </summary>
        public NovaLayout CreateLayout()
        {
            // The layout is built against the camera's scene and stays in the camera's list, so
            // the caller does not need to dispose it.
            NovaLayout layout = new NovaLayout(ParentScene);
            layouts.Add(layout);
            return layout;
        }

        /// <summary>
        /// Calls Clean on each layout. It is the counterpart of Validate, which calls Create on the
        /// same layouts in the same order.
        /// </summary>
        internal void Invalidate()
        {
            foreach (NovaLayout layout in layouts)
            {
                layout.Clean();
            }
        }

        internal void Validate()
        {
            foreach (NovaLayout layout in layouts)
            {
                layout.Create();
            }
        }
        #endregion

        #region Matrix computation
        /// <summary>
        /// worldMatrix ends up holding the view matrix (world to camera), and worldHierarchyMatrix
        /// holds its inverse (the camera's placement in the world) pre-multiplied by initialMatrix.
        /// Both are rebuilt at most once per frame ID.
        /// </summary>
        protected internal override void ComputeWorldMatrix(int frameID)
        {
            Vector3 vUp = DranoLiaCore.UpVector;

            // Returns early when this frame ID was already handled, so repeated calls within one
            // frame cost nothing. The up vector above is read before this check.
            if (this.frameID == frameID) return;
            base.ComputeWorldMatrix(frameID);
            if (ParentEntity != null)
            {
                Matrix parentMatrix = Matrix.Identity;
                // InheritTypes.All takes the parent's full world matrix. OnlyPosition copies just
                // the translation row of the parent's hierarchy matrix onto identity. Any other
                // value leaves identity, so the parent has no effect.
                switch (InheritType)
                {
                    case InheritTypes.All:
                        parentMatrix = ParentEntity.WorldMatrix;
                        break;
                    case InheritTypes.OnlyPosition:
                        parentMatrix.M41 = ParentEntity.WorldHierarchyMatrix.M41;
                        parentMatrix.M42 = ParentEntity.WorldHierarchyMatrix.M42;
                        parentMatrix.M43 = ParentEntity.WorldHierarchyMatrix.M43;
                        break;
                }
                // When a Path is set, the parent's translation is removed, so only the parent's
                // rotation and scale reach the position and the up vector.
                if (Path != null)
                {
                    parentMatrix.M41 = 0.0f;
                    parentMatrix.M42 = 0.0f;
                    parentMatrix.M43 = 0.0f;
                }
                // The up vector is rotated with the parent, so a rolled parent also rolls the
                // camera.
                vUp.TransformNormal(parentMatrix);
                globalPosition = Vector3.TransformCoordinate(Position, parentMatrix);
            }
            else
                globalPosition = Position;
            // Blends toward the position captured by CaptureTweeningDatas. For example, a factor
            // of 0.25 gives 25% of the freshly computed position plus 75% of the captured one; at
            // 1 or above the blend is skipped.
            if (tweeningFactor < 1.0f)
                globalPosition = globalPosition * tweeningFactor + tweeningVector * (1.0f - tweeningFactor);
            if (Target != null)
                worldMatrix = Matrix.LookAtLH(globalPosition, Target.GlobalPosition, vUp);
            else
            {
                // Rotation.Y is used as yaw, X as pitch and Z as roll. The affine transform places
                // the camera in the world, and inverting it gives the view matrix that the target
                // branch gets directly from LookAtLH.
                Quaternion q = Quaternion.RotationYawPitchRoll(Rotation.Y, Rotation.X, Rotation.Z);
                worldMatrix.AffineTransformation(1.0f, Vector3.Empty, q, globalPosition);
                worldMatrix.Invert();
            }

            // Inverting the view gives back the camera-to-world transform. initialMatrix is
            // multiplied on the left, so it is applied before that transform.
            worldHierarchyMatrix = Matrix.Invert(worldMatrix);
            worldHierarchyMatrix = initialMatrix * worldHierarchyMatrix;
        }

        /// <summary>
        /// Each plane is the fourth column of view × projection plus or minus another column: the
        /// third for 0 and 1, the first for 2 and 3, the second for 4 and 5. Normalizing makes
        /// Plane.Dot return a signed distance in world units, which CanRender compares with a
        /// sphere radius.
        /// </summary>
        internal void ComputeFrustumPlanes()
        {
            Matrix matrix = worldMatrix * Projection;

            frustumPlanes[0] = new Plane(matrix.M14 + matrix.M13, matrix.M24 + matrix.M23, matrix.M34 + matrix.M33, matrix.M44 + matrix.M43);
            frustumPlanes[0].Normalize();
            frustumPlanes[1] = new Plane(matrix.M14 - matrix.M13, matrix.M24 - matrix.M23, matrix.M34 - matrix.M33, matrix.M44 - matrix.M43);
            frustumPlanes[1].Normalize();
            frustumPlanes[2] = new Plane(matrix.M14 + matrix.M11, matrix.M24 + matrix.M21, matrix.M34 + matrix.M31, matrix.M44 + matrix.M41);
            frustumPlanes[2].Normalize();
            frustumPlanes[3] = new Plane(matrix.M14 - matrix.M11, matrix.M24 - matrix.M21, matrix.M34 - matrix.M31, matrix.M44 - matrix.M41);
            frustumPlanes[3].Normalize();
            frustumPlanes[4] = new Plane(matrix.M14 - matrix.M12, matrix.M24 - matrix.M22, matrix.M34 - matrix.M32, matrix.M44 - matrix.M42);
            frustumPlanes[4].Normalize();
            frustumPlanes[5] = new Plane(matrix.M14 + matrix.M12, matrix.M24 + matrix.M22, matrix.M34 + matrix.M32, matrix.M44 + matrix.M42);
            frustumPlanes[5].Normalize();
        }

        /// <summary>
        /// Same formula as the end of ComputeWorldMatrix, but with no frame-ID check, so it always
        /// refreshes from the current worldMatrix.
        /// </summary>
        internal void ComputeHierarchyMatrices()
        {
            worldHierarchyMatrix = initialMatrix * Matrix.Invert(worldMatrix);
        }

        /// <summary>
        /// Hands this camera to DranoLiaCore.SetCamera.
        /// </summary>
        internal void TransferToPipeline()
        {
            DranoLiaCore.SetCamera(this);
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Position animations come first, then the FOV interpolator, which reads an Int32 from the
        /// stream together with the scene's AnimationKeyMax. SaveAnimationsToMXB writes them in the
        /// same order.
        /// </summary>
        internal void LoadAnimationsFromMXB(BinaryReader reader)
        {
            LoadAnimationsPositionFromMXB(reader);
            itpFOV.Init(reader.ReadInt32(), ParentScene.AnimationKeyMax, reader);
        }
        internal void SaveAnimationsToMXB(BinaryWriter writer)
        {
            // Animations
            SaveAnimationsPositionToMXB(writer);
            // Written after the position animations, matching the read order in
            // LoadAnimationsFromMXB.
            itpFOV.SaveMXB(writer);
        }

        /// <summary>
        /// Reads fields in exactly the order SaveMXB writes them, after SaveMXB's leading byte. Any
        /// field added to one method must be added at the same place in the other.
        /// </summary>
        protected internal override void LoadMXB(BinaryReader reader)
        {
            bool swapTarget = false;
            name = NovaResourceManager.ReadString(reader);
            // Stored IDs are shifted by the scene's InternalIDDecal. The target ID below is
            // shifted by the same amount, so a stored zero maps back to InternalIDDecal and means
            // "no target".
            ID = reader.ReadInt32() + ParentScene.InternalIDDecal;

            LoadParentFromMXB(reader);

            // Load cam settings
            int intSettings = reader.ReadInt32();
            // Bit 0x1 does not mark a camera property: it only asks for SwapTarget at the end of
            // loading. SaveMXB sets it when the camera has no Target.
            if ((intSettings & 0x1) != 0) swapTarget = true;
            applyGravity = (intSettings & 0x2) != 0;
            notControlable = (intSettings & 0x4) != 0;
            checkCollisions = (intSettings & 0x8) != 0;

            number = reader.ReadInt32();

            Ellipsoid = NovaResourceManager.ReadVector3(reader);
            jump = reader.ReadSingle();
            speed = reader.ReadSingle();
            precision = reader.ReadSingle();
            targetManipulationPrecision = reader.ReadSingle();
            inerty = reader.ReadSingle();
            power = reader.ReadSingle();

            // Each set bit adds one effect layout: 0x1 Negative, 0x2 Bright, 0x4 Dark. A value of
            // 0x5, for example, creates a Negative and a Dark layout.
            short layoutFXSum = reader.ReadInt16();
            NovaLayout layoutFX;
            if ((layoutFXSum & 0x1) != 0)
            {
                layoutFX = CreateLayout();
                layoutFX.Effect = NovaLayout.LayoutEffects.Negative;
            }
            if ((layoutFXSum & 0x2) != 0)
            {
                layoutFX = CreateLayout();
                layoutFX.Effect = NovaLayout.LayoutEffects.Bright;
            }
            if ((layoutFXSum & 0x4) != 0)
            {
                layoutFX = CreateLayout();
                layoutFX.Effect = NovaLayout.LayoutEffects.Dark;
            }

            // 0 means no post process, 1 to 3 are the built-in kinds, and anything above 3 is
            // followed by a type name to resolve with Type.GetType.
            short postProcessType = reader.ReadInt16();

            if (postProcessType == 1)
                postProcess = ParentScene.CreateBlacknWhitePostProcess();
            if (postProcessType == 2)
                postProcess = ParentScene.CreateBloomPostProcess();
            if (postProcessType == 3)
                postProcess = ParentScene.CreateCartoonPostProcess();
            if (postProcessType > 3)
            {
                string customType = NovaResourceManager.ReadString(reader);
                Type postProcessClass = Type.GetType(customType);
                // A resolved type that does not derive from NovaPostProcess stops the load with
                // InvalidDataException.
                if (postProcessClass != null && !typeof(NovaPostProcess).IsAssignableFrom(postProcessClass))
                    throw new InvalidDataException("Post process type is not a NovaPostProcess: " + customType);
                postProcess = ParentScene.CreateCustomPostProcess(postProcessClass);
            }
            // The post process's own data comes right after its type code. It is read before the
            // support check, so an unsupported post process still consumes its bytes, keeping the
            // stream aligned before it is removed from the scene.
            if (postProcess != null)
            {
                postProcess.LoadMXB(reader);
                if (!postProcess.IsSupported)
                {
                    ParentScene.RemovePostProcess(postProcess, true);
                    postProcess = null;
                }
            }

            // Plain textured layouts: a texture name followed by MinX, MinY, MaxX and MaxY each.
            int lyCount = reader.ReadInt32();
            for (int i = 0; i < lyCount; i++)
            {
                layoutFX = CreateLayout();
                layoutFX.TextureName = NovaResourceManager.ReadString(reader);
                layoutFX.MinX = reader.ReadSingle();
                layoutFX.MinY = reader.ReadSingle();
                layoutFX.MaxX = reader.ReadSingle();
                layoutFX.MaxY = reader.ReadSingle();
            }

            // The base entity data sits between the layouts and the position in the stream.
            base.LoadMXB(reader);

            Position = NovaResourceManager.ReadVector3(reader);

            nearPlane = reader.ReadSingle();
            farPlane = reader.ReadSingle();
            fov = reader.ReadSingle();
            nearClip = reader.ReadSingle();
            farClip = reader.ReadSingle();

            // A stored zero means no target, and then a Rotation vector follows. With a target
            // there is no rotation in the stream.
            int targetID = reader.ReadInt32() + ParentScene.InternalIDDecal;
            if (targetID != ParentScene.InternalIDDecal)
                Target = ParentScene.GetObject(targetID);
            else
                Rotation = NovaResourceManager.ReadVector3(reader);

            // Animations are read only after the target is known, because LoadAnimationsFromMXB
            // follows the rotation or target data in the stream.
            LoadAnimationsFromMXB(reader);

            // Camera configuration
            if (Target == null)
                initialMatrix = Matrix.Identity;
            else
            {
                (Target as NovaEntity).ForceComputeWorldMatrix();
                // The target's world matrix is forced first so that GlobalPosition is current. The
                // look-at uses the loaded local Position.
                initialMatrix = Matrix.LookAtLH(Position, Target.GlobalPosition, DranoLiaCore.UpVector);
            }
            // Translation is cleared so initialMatrix only rotates when it is pre-multiplied into
            // worldHierarchyMatrix.
            initialMatrix.M41 = initialMatrix.M42 = initialMatrix.M43 = 0.0f;

            // SwapTarget runs last, after the position, target and animations are all loaded.
            if (swapTarget) SwapTarget();
        }

        /// <summary>
        /// Writes the same field sequence that LoadMXB reads, preceded by a zero byte that LoadMXB
        /// does not read itself.
        /// </summary>
        protected internal override void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
        {
            writer.Write((byte)0);
            NovaResourceManager.Write(writer, name);
            writer.Write(ID);

            SaveParentToMXB(writer);

            // Save cam settings
            int intSettings = 0;
            // Bit 0x1 is set exactly when there is no Target. On reload it makes LoadMXB call
            // SwapTarget.
            intSettings += (Target == null) ? 1 : 0;
            intSettings += (applyGravity) ? 2 : 0;
            intSettings += (notControlable) ? 4 : 0;
            intSettings += (checkCollisions) ? 8 : 0;
            writer.Write(intSettings);

            writer.Write(number);
            NovaResourceManager.Write(writer, Ellipsoid);
            writer.Write(jump);
            writer.Write(speed);
            writer.Write(precision);
            writer.Write(targetManipulationPrecision);
            writer.Write(inerty);
            writer.Write(power);

            // Custom layouts
            short layoutFXSum = 0;
            // Effect layouts only add their Effect value to layoutFXSum. Layouts without an effect
            // are counted here and written in full further down.
            int layoutCount = 0;
            foreach (NovaLayout layout in Layouts)
            {
                if (layout.Effect != NovaLayout.LayoutEffects.None)
                {
                    layoutFXSum += (short)layout.Effect;
                }
                else
                    layoutCount++;
            }
            writer.Write(layoutFXSum);

            // The type code must match the values LoadMXB switches on. Any other subclass is
            // written as 4 followed by its type name.
            if (postProcess == null)
                writer.Write((short)0);
            else if (postProcess is NovaBlacknWhitePostProcess)
                writer.Write((short)1);
            else if (postProcess is NovaBloomPostProcess)
                writer.Write((short)2);
            else if (postProcess is NovaCartoonPostProcess)
                writer.Write((short)3);
            else
            {
                writer.Write((short)4);
                // The assembly-qualified name lets Type.GetType resolve the class on load, even
                // from another assembly.
                NovaResourceManager.Write(writer, postProcess.GetType().AssemblyQualifiedName);
            }

            if (postProcess != null)
                postProcess.SaveMXB(writer);

            // This count must equal the number of records the following loop writes, which holds
            // because both use the same Effect == None test.
            writer.Write(layoutCount);

            foreach (NovaLayout layout in Layouts)
            {
                if (layout.Effect == NovaLayout.LayoutEffects.None)
                {
                    // An empty name is written when there is no texture, so every record keeps the
                    // same shape that LoadMXB expects.
                    if (layout.Texture != null)
                        layout.Texture.SaveBitmapTextureFileName(writer, options, ParentScene);
                    else
                        NovaResourceManager.Write(writer, "");
                    writer.Write(layout.MinX);
                    writer.Write(layout.MinY);
                    writer.Write(layout.MaxX);
                    writer.Write(layout.MaxY);
                }
            }

            // The base entity data goes between the layouts and the position, as LoadMXB expects.
            base.SaveMXB(writer, options);

            NovaResourceManager.Write(writer, Position);

            writer.Write(nearPlane);
            writer.Write(farPlane);
            writer.Write(fov);
            writer.Write(nearClip);
            writer.Write(farClip);

            // A zero ID tells LoadMXB that there is no target and that the Rotation vector
            // follows.
            if (Target != null)
                writer.Write((Target as NovaEntity).ID);
            else
            {
                writer.Write(0);
                NovaResourceManager.Write(writer, Rotation);
            }
            SaveAnimationsToMXB(writer);
        }
        #endregion

        #region Clipping
        /// <summary>
        /// A separate bounding object, when set, is tested in place of the object itself, using the
        /// same overload recursively. Otherwise the object's own bounds are used with no subobject,
        /// so no falloff is applied.
        /// </summary>
        internal bool CanRender(NovaObject obj)
        {
            if (obj.BoundingObject != null) return CanRender(obj.BoundingObject);
            return CanRender(obj.BoundingInfo, obj, null);
        }

        /// <summary>
        /// Returns false when the object lies outside the render-sphere range or wholly behind any
        /// frustum plane. When a subobject is given and falloff applies, it also sets that
        /// subobject's Visibility from the camera distance.
        /// </summary>
        internal bool CanRender(NovaBoundingInfo boundingInfo, NovaObject obj, NovaSubObject subobject)
        {
            float vpX = ParentScene.Viewport.X;
            float vpY = ParentScene.Viewport.Y;
            float vpWidth = ParentScene.Viewport.Width;
            float vpHeight = ParentScene.Viewport.Height;
            float zFar = ParentScene.Viewport.MaxZ;
            float zNear = ParentScene.Viewport.MinZ;
            float squareLength = 0;
            Matrix transformedWorldMatrix = Matrix.Zero;
            // Objects at infinite distance are moved to the camera's position, and an active
            // mirror matrix is applied. In either case the precomputed world-space bounds no
            // longer hold, so the bounds are transformed again below.
            bool needToTransform = (obj.InfiniteDistance) || DranoLiaCore.MirrorMatrixActivated;

            // Objects with bones are never culled.
            if (obj.HasBones) return true;

            if (needToTransform)
            {
                transformedWorldMatrix = obj.WorldMatrix;
                if (obj.InfiniteDistance)
                {
                    transformedWorldMatrix.M41 = globalPosition.X;
                    transformedWorldMatrix.M42 = globalPosition.Y;
                    transformedWorldMatrix.M43 = globalPosition.Z;
                }
                if (DranoLiaCore.MirrorMatrixActivated)
                    transformedWorldMatrix *= DranoLiaCore.MirrorMatrix;
            }

            // The render sphere limits drawing to boxes that touch a sphere of that radius around
            // the camera; InverseFalloff reverses this, keeping only boxes outside it. Without a
            // subobject, the inverse test is skipped.
            if (obj.RenderSphereRadius > 0.0f && (!obj.InverseFalloff || subobject != null))
            {
                if (needToTransform)
                {
                    // All eight corners are transformed, as for the precomputed world bounds.
                    NovaBoundingInfo transformed = new NovaBoundingInfo(boundingInfo);
                    // Transforms a copy, so the object's stored bounds are left unchanged.
                    transformed.UpdateWorldDatas(transformedWorldMatrix, 1);
                    Vector3 vmin = transformed.MinBoxWorld;
                    Vector3 vmax = transformed.MaxBoxWorld;
                    if (NovaCollider.IntersectBoxSphere(vmin, vmax, this.globalPosition, obj.RenderSphereRadius, out squareLength) == obj.InverseFalloff)
                        return false;
                }
                else
                {
                    if (NovaCollider.IntersectBoxSphere(boundingInfo.MinBoxWorld, boundingInfo.MaxBoxWorld, this.globalPosition, obj.RenderSphereRadius, out squareLength) == obj.InverseFalloff)
                        return false;
                }
            }

            // The world-space radius is used even when the center is transformed again.
            float radius = boundingInfo.SphereRadiusWorld;
            Vector3 sphereCenter;
            if (needToTransform)
            {
                sphereCenter = Vector3.TransformCoordinate(boundingInfo.SphereCenter, transformedWorldMatrix);
            }
            else
            {
                sphereCenter = boundingInfo.SphereCenterWorld;
            }

            // If the signed distance from the center to any plane is at most −radius, the sphere
            // lies fully outside. For example, with radius 2 a distance of −3 culls the object,
            // while −1.5 keeps it.
            for (int i = 0; i < frustumPlanes.Length; i++)
            {
                if (frustumPlanes[i].Dot(sphereCenter) <= -radius)
                    return false;
            }

            // Falloff
            if (subobject != null && obj.RenderSphereRadius > 0 && obj.RenderFallOff != 1 && !obj.HasBones)
            {
                // IntersectBoxSphere gave a squared distance, and its square root is the camera
                // distance. Non-inverse example: radius 100 and falloff 0.8 give 80, so at
                // distance 90 visibility drops by (90−80)/100 = 0.1. Inverse example: falloff 0.5
                // gives 150, so at 120 visibility drops by (150−120)/50 = 0.6.
                squareLength = (float)Math.Sqrt(squareLength);
                float value;
                if (obj.InverseFalloff)
                {
                    value = obj.RenderSphereRadius * (1 + obj.RenderFallOff);
                    if (squareLength > value)
                        subobject.Visibility = obj.Visibility;
                    else
                        subobject.Visibility = obj.Visibility - (value - squareLength) / (obj.RenderSphereRadius * obj.RenderFallOff);
                }
                else
                {
                    value = obj.RenderSphereRadius * obj.RenderFallOff;
                    if (squareLength > value)
                        subobject.Visibility = obj.Visibility - (squareLength - value) / obj.RenderSphereRadius;
                    else
                        subobject.Visibility = obj.Visibility;
                }
            }

            return true;
        }
        #endregion

        #region Virtual methods
        /// <summary>
        /// Animate the node
        /// </summary>
        /// <param name="level">Animations tree level</param>
        /// <param name="step">Moving reference</param>
        /// <returns>True if time has changed</returns>
        public override bool Animate(int level, int step)
        {
            // The base returns false when the animation time did not change, and then the FOV is
            // left as it is.
            if (!base.Animate(level, step)) return false;

            // FOV Animation
            if (itpFOV.Ready)
                fov = itpFOV.GetValue(AnimationActualKey);

            return true;
        }

        /// <summary>
        /// Reset all the interpolators.
        /// </summary>
        public override void ResetInterpolators()
        {
            // The FOV interpolator is reset along with the base interpolators.
            base.ResetInterpolators();
            itpFOV.Reset();
        }

        internal override void CaptureTweeningDatas()
        {
            // A factor of zero makes ComputeWorldMatrix use the captured position entirely until
            // tweeningFactor reaches 1.
            tweeningFactor = 0.0f;
            tweeningVector = globalPosition;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Compute camera rendertarget.
        /// </summary>
        public void ComputeRenderTarget()
        {
            // Renders the scene from this camera into its texture. The previous active camera is
            // restored at the end, but RenderWidth and RenderHeight keep the texture's size.
            if (renderTarget == null) return;

            NovaCamera previousCamera = ParentScene.ActiveCamera;
            ParentScene.ActiveCamera = this;

            // Cleared before rendering, so the target counts as computed even though the render
            // happens afterwards.
            renderTarget.NeedCompute = false;

            // AspectRatio reads these values, so the projection for this render follows the
            // texture's shape.
            DranoLiaCore.RenderWidth = renderTarget.TrueMapSizeX;
            DranoLiaCore.RenderHeight = renderTarget.TrueMapSizeY;

            // With a post process, the post process opens the render instead of the render target,
            // and its last pass opens the render target, so EndRender always goes to the render target.
            if (postProcess != null)
                postProcess.BeginRender();
            else
                renderTarget.BeginRender();

            // Renders with this camera as ParentScene.ActiveCamera.
            ParentScene.Render(NovaScene.RenderTypes.RenderTarget);

            if (postProcess != null)
            {
                // Closes the post process's own render. If the post process does not switch
                // targets itself, the render target is opened before its passes run. The viewport
                // is then recomputed, and renderTarget.BeginRender is handed over as the callback
                // for its passes.
                postProcess.EndRender();
                if (!postProcess.NeedRenderTargetChanges)
                    renderTarget.BeginRender();
                ParentScene.ComputeViewport();
                postProcess.Render(renderTarget.BeginRender);
            }

            renderTarget.EndRender();

            ParentScene.ActiveCamera = previousCamera;
        }

        public void CreateRenderTarget(int mapSizeX, int mapSizeY, Format textureFormat)
        {
            // The texture takes the camera's name and uses no texture conversion; Dispose unloads
            // it.
            renderTarget = DranoLiaCore.LoadTexture(name, NovaTexture.NovaConvertTextureType.None, 0, mapSizeX, mapSizeY, false, textureFormat);
        }

        [Browsable(false)]
        public NovaFloatInterpolator FOVInterpolator
        {
            // Animate reads FOV values from this interpolator, and ResetInterpolators resets it.
            get { return itpFOV; }
            set { itpFOV = value; }
        }
        #endregion

        #region Disposing
        /// <summary>
        /// Dispose the camera
        /// and all associated layouts.
        /// </summary>
        public void Dispose()
        {
            // Disposes every layout and unloads the render target. The layout list itself is left
            // unchanged.
            foreach (NovaLayout layout in layouts)
            {
                layout.Dispose();
            }
            if (renderTarget != null)
            {
                DranoLiaCore.UnloadTexture(renderTarget);
                renderTarget = null;
            }
        }
        #endregion

        #region RenderTarget
        /// <summary>
        /// Gets the rendertarget texture.
        /// </summary>
        [Browsable(false)]
        public NovaLoadedTexture RenderTarget
        {
            get { return renderTarget;}
            internal set { renderTarget = value; }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the <see cref="NovaPostProcess"/> applyed
        /// to the camera.
        /// </summary>
        [TypeConverter(typeof(NovaPostProcessTypeConverter))]
        public NovaPostProcess PostProcess
        {
            get { return postProcess; }
            set { postProcess = value;}
        }

        /// <summary>
        /// Gets or sets whether camera is static or managed by <see cref="NovaScene.ManageCameras()"/>.
        /// </summary>
        [Category("Options")]
        public bool NotControlable
        {
            get { return notControlable; }
            set { notControlable = value; }
        }

        /// <summary>
        /// Gets or sets whether camera is subject to gravity.
        /// </summary>
        [Category("Collisions")]
        public bool ApplyGravity
        {
            get { return applyGravity; }
            set { applyGravity = value; }
        }

        /// <summary>
        /// Gets or sets whether camera use collisions.
        /// </summary>
        [Category("Collisions")]
        public bool CheckCollisions
        {
            get { return checkCollisions; }
            set { checkCollisions = value; }
        }

        /// <summary>
        /// Gets or sets the intensity of the inerty.
        /// </summary>
        [Category("Collisions")]
        public float Inerty
        {
            get { return inerty; }
            set { inerty = value; }
        }

        /// <summary>
        /// Gets or sets the intensity of the gravity.
        /// </summary>
        [Category("Options")]
        public float Power
        {
            get { return power; }
            set { power = value; }
        }

        /// <summary>
        /// Gets or sets the camera number.
        /// </summary>
        [Category("Infos")]
        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        /// <summary>
        /// Gets the display aspect ratio.
        /// </summary>
        [Category("Infos")]
        public float AspectRatio
        {
            // Computed in floating point. For example, 1280 by 720 gives 1.78. A zero height gives
            // infinity or NaN rather than an exception.
            get { return (float)DranoLiaCore.RenderWidth / (float)DranoLiaCore.RenderHeight; }
        }

        /// <summary>
        /// Gets or sets the intensity of the camera speed.
        /// </summary>
        [Category("Collisions")]
        public float Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        /// <summary>
        /// Gets or sets the intensity of the camera jump.
        /// </summary>
        [Category("Options")]
        public float Jump
        {
            get { return jump; }
            set { jump = value; }
        }

        /// <summary>
        /// Gets or sets the camera rotation precision.
        /// </summary>
        [Category("Options")]
        public float Precision
        {
            get { return precision; }
            set { precision = value; }
        }

        /// <summary>
        /// Gets or sets the camera target rotation precision.
        /// </summary>
        /// <remarks>
        /// This is only relevant when using <see cref="NovaTargetManipulation"/>.
        /// </remarks>
        [Category("Options")]
        public float TargetManipulationPrecision
        {
            get { return targetManipulationPrecision; }
            set { targetManipulationPrecision = value; }
        }

        /// <summary>
        /// Gets or sets the camera near plane.
        /// </summary>
        [Category("Options")]
        public float NearPlane
        {
            get { return nearPlane; }
            set { nearPlane = value; }
        }

        /// <summary>
        /// Gets or sets the camera far plane.
        /// </summary>
        [Category("Options")]
        public float FarPlane
        {
            get { return farPlane; }
            set { farPlane = value; }
        }

        /// <summary>
        /// Gets or sets the camera near clip.
        /// </summary>
        [Category("Options")]
        public float NearClip
        {
            get { return nearClip; }
            set { nearClip = value; }
        }

        /// <summary>
        /// Gets or sets the camera far clip.
        /// </summary>
        [Category("Options")]
        public float FarClip
        {
            get { return farClip; }
            set { farClip = value; }
        }

        /// <summary>
        /// Gets or sets the camera FOV (Field of View).
        /// </summary>
        [Category("Options")]
        public float FOV
        {
            get { return fov; }
            // When CanUpdateFOV is false, assignments are silently ignored.
            set { if (CanUpdateFOV) fov = value; }
        }

        /// <summary>
        /// Gets the target position.
        /// </summary>
        [Category("Geometry"), TypeConverter(typeof(NovaVector3TypeConverter))]
        [Editor(typeof(NovaVector3Designer), typeof(System.Drawing.Design.UITypeEditor))]
        public Vector3 TargetPosition
        {
            get
            {
                // Without a target, returns the point one unit ahead of the camera: +Z rotated by
                // yaw (Y), pitch (X) and roll (Z). A zero rotation gives GlobalPosition + (0, 0,
                // 1).
                if (Target != null) return Target.GlobalPosition;
                Vector3 vDir = new Vector3(0.0f, 0.0f, 1.0f);
                vDir.TransformCoordinate(Matrix.RotationYawPitchRoll(Rotation.Y, Rotation.X, Rotation.Z));
                return GlobalPosition + vDir;
            }
        }

        /// <summary>
        /// Gets the associated <see cref="NovaLayout"/>s.
        /// </summary>
        [Browsable(false)]
        public List<NovaLayout> Layouts
        {
            get { return layouts; }
        }

        /// <summary>
        /// Gets the last collided subobject.
        /// </summary>
        [Browsable(false)]
        public NovaSubObject LastCollidedSubObject
        {
            // Reflects whatever the shared collider last recorded, from any move or trial move.
            get { return collider.CollidedSubObject; }
        }

        /// <summary>
        /// Gets the last collided face id.
        /// </summary>
        [Browsable(false)]
        public int LastCollidedFaceID
        {
            get { return collider.CollidedFaceID; }
        }

        /// <summary>
        /// Passed to ParentScene.GetNewPosition as the retry limit on every collision query.
        /// </summary>
        public int MaximumCollisionsRetry
        {
            get { return maximumCollisionsRetry; }
            set { maximumCollisionsRetry = value; }
        }

        [Category("Collisions")]
        public float CollisionsEpsilon
        {
            // A resolved move no longer than this is discarded by MoveAndCollide.
            get { return collisionsEpsilon; }
            set { collisionsEpsilon = value; }
        }

        #endregion
        #region Collison dectection
        /// <summary>
        /// Moves and collides using collisions on armed objects.
        /// </summary>
        /// <param name="velocity">The vector mouvement offset.</param>
        /// <param name="friction">Enables or disables friction.</param>
        /// <returns>True if collisions.</returns>
        public bool MoveAndCollide(Vector3 velocity, bool friction)
        {
            // Whether the whole scene is used comes from DranoLiaCore.SimulationMode.
            return MoveAndCollide(velocity, friction, DranoLiaCore.SimulationMode);
        }

        /// <summary>
        /// Moves and collides using collisions on armed objects.
        /// </summary>
        /// <param name="velocity">The vector mouvement offset.</param>
        /// <param name="friction">Enables or disables friction.</param>
        /// <param name="fullScene">Enables or not cross objects collisions on full scene.</param>
        /// <returns>True if collisions.</returns>
        public bool MoveAndCollide(Vector3 velocity, bool friction, bool fullScene)
        {
            bool collisions = false;

            // Collisions run only when both the camera and the scene enable them. Otherwise the
            // full velocity is applied and the method returns false.
            if (checkCollisions && ParentScene.CheckCollisions)
            {
                Vector3 ellipsoidCenter = GlobalPosition + EllipsoidOffset;
                collider.Radius = Ellipsoid;
                Vector3 realNewPosition = ParentScene.GetNewPosition(ellipsoidCenter, velocity, collider, ref collisions, friction, fullScene, false, maximumCollisionsRetry);
                // Only the difference between the resolved and the starting center is applied, and
                // it is added to the local Position. For example, with the default epsilon of
                // 0.01, a resolved move of length 0.005 leaves the camera where it is.
                Vector3 resolvedMove = realNewPosition - ellipsoidCenter;
                if (resolvedMove.Length() > collisionsEpsilon)
                    Position += resolvedMove;
            }
            else
            {
                Position += velocity;
            }

            return collisions;
        }

        /// <summary>
        /// Try a potential move using collisions on armed objects.
        /// </summary>
        /// <param name="velocity">The vector mouvement offset.</param>
        /// <param name="friction">Enables or disables friction.</param>
        /// <returns>True if collisions.</returns>
        public bool TryToMoveAndCollide(Vector3 velocity, bool friction)
        {
            // Whether the whole scene is used comes from DranoLiaCore.SimulationMode.
            return TryToMoveAndCollide(velocity, friction, DranoLiaCore.SimulationMode);
        }

        /// <summary>
        /// Try a potential move using collisions on armed objects.
        /// </summary>
        /// <param name="velocity">The vector mouvement offset.</param>
        /// <param name="friction">Enables or disables friction.</param>
        /// <param name="fullScene">Enables or not cross objects collisions on full scene.</param>
        /// <returns>True if collisions.</returns>
        public bool TryToMoveAndCollide(Vector3 velocity, bool friction, bool fullScene)
        {
            bool collisions = false;

            // Runs the same query as MoveAndCollide, but passes true for the trial flag and
            // discards the returned position, so Position never changes. Without collisions
            // enabled it returns false.
            if (checkCollisions && ParentScene.CheckCollisions)
            {
                collider.Radius = Ellipsoid;
                if (fullScene)
                {
                    // Brings GlobalPosition up to date before a whole-scene query.
                    ForceComputeWorldMatrix();
                }
                Vector3 ellipsoidCenter = GlobalPosition + EllipsoidOffset;
                ParentScene.GetNewPosition(ellipsoidCenter, velocity, collider, ref collisions, friction, fullScene, true, maximumCollisionsRetry);
            }

            return collisions;
        }
        #endregion
        #region Frustrum Clipping
        /// <summary>
        /// Projects the eight corners of box, so box must hold at least eight points, through
        /// Projection, the view matrix and either the mirror matrix or identity. It grows a screen
        /// rectangle clamped to minX..maxX and minY..maxY, and returns true unless one clip side
        /// excludes every corner.
        /// </summary>
        internal bool FrustrumClipping(Vector3[] box, float minX, float minY, float maxX, float maxY,
                                      out float outMinX, out float outMinY, out float outMaxX, out float outMaxY)
        {
            ClipStatus status = new ClipStatus();
            ClipStatusFlags clipFlags;
            Matrix newWorldMatrix;
            if (DranoLiaCore.MirrorMatrixActivated)
                newWorldMatrix = DranoLiaCore.MirrorMatrix;
            else
                newWorldMatrix = Matrix.Identity;

            // The outputs start inverted (minimum at max, maximum at min), so the first corner
            // sets each edge.
            outMinX = maxX;
            outMinY = maxY;
            outMaxX = minX;
            outMaxY = minY;

            // Starts from all flags and is ANDed with each corner, leaving only the sides that
            // every corner fails. For example, if all eight corners are Left, the result is Left
            // and the box is rejected.
            status.ClipUnion = ClipStatusFlags.All;

            Vector3 vp;
            for (int i = 0; i < 8; i++)
            {
                clipFlags = 0;
                vp = Vector3.Project(box[i], ParentScene.Viewport, Projection, worldMatrix, newWorldMatrix);

                if (vp.Z > ParentScene.Viewport.MaxZ)
                {
                    clipFlags |= ClipStatusFlags.Back;
                    // Corners beyond MaxZ are mirrored through the viewport center. For example,
                    // with a width of 800, x = 100 becomes (100 − 400) × −1 + 400 = 700.
                    vp.X = ((vp.X - ParentScene.Viewport.Width * 0.5f) * -1f) + ParentScene.Viewport.Width * 0.5f;
                    vp.Y = ((vp.Y - ParentScene.Viewport.Height * 0.5f) * -1f) + ParentScene.Viewport.Height * 0.5f;
                }

                if (vp.X < outMinX) outMinX = Math.Max(vp.X, minX);
                if (vp.X > outMaxX) outMaxX = Math.Min(vp.X, maxX);
                if (vp.Y < outMinY) outMinY = Math.Max(vp.Y, minY);
                if (vp.Y > outMaxY) outMaxY = Math.Min(vp.Y, maxY);

                // The clip tests below use coordinates relative to the clip rectangle's origin.
                vp.X -= minX;
                vp.Y -= minY;

                if (vp.Z < ParentScene.Viewport.MinZ) clipFlags |= ClipStatusFlags.Front;
                if (vp.X < 0.0f) clipFlags |= ClipStatusFlags.Left;
                if (vp.X > (maxX - minX)) clipFlags |= ClipStatusFlags.Right;
                if (vp.Y < 0.0f) clipFlags |= ClipStatusFlags.Bottom;
                if (vp.Y > (maxY - minY)) clipFlags |= ClipStatusFlags.Top;

                status.ClipUnion &= clipFlags;
            }

            return status.ClipUnion == 0;
        }
        #endregion

        /// <summary>
        /// Orders cameras by ascending number and returns 0 for equal numbers, fitting a
        /// Comparison&lt;NovaCamera&gt; for List.Sort.
        /// </summary>
        internal static int Compare(NovaCamera a, NovaCamera b)
        {
            if (a.number < b.number) return -1;
            else if (a.number > b.number) return 1;
            return 0;
        }

        /// <summary>
        /// Used by MoveAndCollide as the minimum resolved move length that is actually applied.
        /// </summary>
        private float collisionsEpsilon = 0.01f;

        private int maximumCollisionsRetry = 3;

        /// <summary>
        /// Controls only the FOV property setter; Animate and LoadMXB still write fov.
        /// </summary>
        private bool canUpdateFOV = true;
        public bool CanUpdateFOV
        {
            get { return canUpdateFOV; }
            set { canUpdateFOV = value; }
        }

        private NovaFloatInterpolator itpFOV = new NovaFloatInterpolator();

        /// <summary>
        /// The position a tween starts from, captured by CaptureTweeningDatas and blended in by
        /// ComputeWorldMatrix.
        /// </summary>
        private Vector3 tweeningVector = Vector3.Empty;
    }
}
