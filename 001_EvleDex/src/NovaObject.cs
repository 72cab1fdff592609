using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// A mesh entity of the scene: its transform, geometry, materials, render flags and physics.
    /// </summary>
    public class NovaObject : NovaEntity
    {
        #region Transform
        /// <summary>
        /// Orientation set by physics, applied before Rotation; translation stays zero.
        /// </summary>
        internal Matrix localMatrix = Matrix.Identity;
        private Matrix rotationMatrix = Matrix.Identity;
        private Vector3 scaling = new Vector3(1, 1, 1);
        private Vector3 tweeningVector = Vector3.Empty;

        [Browsable(false)]
        public Matrix LocalMatrix
        {
            get { return localMatrix; }
        }

        /// <summary>
        /// Rotation part of the world transform, from Rotation (yaw Y, pitch X, roll Z).
        /// </summary>
        [Browsable(false)]
        public Matrix RotationMatrix
        {
            get { return rotationMatrix; }
        }

        [Browsable(false)]
        public Matrix WorldInverse
        {
            get { return Matrix.Invert(worldMatrix); }
        }

        [Category("Geometry")]
        public Vector3 Scaling
        {
            get { return scaling; }
            set { scaling = value; }
        }
        #endregion

        #region Morphers
        private List<NovaMorpher> morphers = new List<NovaMorpher>();

        [Browsable(false)]
        public List<NovaMorpher> Morphers
        {
            get { return morphers; }
        }
        #endregion

        protected internal NovaObject(string name, NovaScene parent)
            : base(name, parent)
        {
        }

        #region Matrix computation
        /// <summary>
        /// World = scaling, physics orientation, rotation, then the translation to the global
        /// position; children inherit the unscaled part (WorldHierarchyMatrix), or only its
        /// translation with OnlyPosition.
        /// </summary>
        protected internal override void ComputeWorldMatrix(int frameID)
        {
            if (this.frameID == frameID) return;
            base.ComputeWorldMatrix(frameID);

            rotationMatrix = Matrix.RotationYawPitchRoll(Rotation.Y, Rotation.X, Rotation.Z);
            Matrix parentMatrix = Matrix.Identity;
            if (ParentEntity != null)
            {
                if (InheritType == InheritTypes.All)
                    parentMatrix = ParentEntity.WorldHierarchyMatrix;
                else
                {
                    parentMatrix.M41 = ParentEntity.WorldHierarchyMatrix.M41;
                    parentMatrix.M42 = ParentEntity.WorldHierarchyMatrix.M42;
                    parentMatrix.M43 = ParentEntity.WorldHierarchyMatrix.M43;
                }
            }

            worldHierarchyMatrix = localMatrix * rotationMatrix * Matrix.Translation(Position) * parentMatrix;
            globalPosition = new Vector3(worldHierarchyMatrix.M41, worldHierarchyMatrix.M42, worldHierarchyMatrix.M43);
            if (tweeningFactor < 1.0f)
            {
                globalPosition = globalPosition * tweeningFactor + tweeningVector * (1.0f - tweeningFactor);
                worldHierarchyMatrix.M41 = globalPosition.X;
                worldHierarchyMatrix.M42 = globalPosition.Y;
                worldHierarchyMatrix.M43 = globalPosition.Z;
            }
            worldMatrix = Matrix.Scaling(scaling) * worldHierarchyMatrix;
        }
        #endregion

        #region Animation
        /// <summary>
        /// Animates the entity, then its morphers at the same key.
        /// </summary>
        public override bool Animate(int level, int step)
        {
            if (!base.Animate(level, step)) return false;

            foreach (NovaMorpher morpher in morphers)
                morpher.Animate(AnimationActualKey);

            return true;
        }

        public override void ResetInterpolators()
        {
            base.ResetInterpolators();
            foreach (NovaMorpher morpher in morphers)
                morpher.ResetInterpolators();
        }

        internal override void CaptureTweeningDatas()
        {
            tweeningFactor = 0.0f;
            tweeningVector = globalPosition;
        }
        #endregion
    }
}
