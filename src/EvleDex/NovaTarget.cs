using System;
using Microsoft.DirectX;

namespace EvleDex
{
    /// <summary>
    /// It's a target in 3d space. An humble point... isn't necessary a NovaObject, but anything that can be a target in 3d space
    /// </summary>
    public class NovaTarget
    {
        private object tag = null;
        /// <summary>
        /// Global Space Position
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(EvleDex.UI.NovaVector3TypeConverter))]
        [System.ComponentModel.Category("Geometry")]
        [System.ComponentModel.Editor(typeof(EvleDex.UI.NovaVector3Designer), typeof(System.Drawing.Design.UITypeEditor))]
        public virtual Vector3 GlobalPosition { get { return globalPosition; } set { globalPosition = value; } }
        /// <summary>
        /// User defined Tag
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public object Tag { get { return tag; } set { tag = value; } }

        /// <summary>
        /// NovaTarget Global Position Computed
        /// </summary>
        protected Vector3 globalPosition = Vector3.Empty;
        /// <summary>
        /// Object Frame ID, if != of the DranoLia.Frame the object world matrix will be computed
        /// </summary>
        protected int frameID = -2;

        /// <summary>
        /// Space Position
        /// </summary>
        public Vector3 Position = Vector3.Empty;

        /// <summary>
        /// New NovaTarget
        /// </summary>
        public NovaTarget() { }
        /// <summary>
        /// New NovaTarget
        /// </summary>
        /// <param name="pos">Global Space Position</param>
        public NovaTarget(Vector3 pos) { globalPosition = pos; Position = pos; }

        /// <summary>
        /// Force the next UpdateWorldMatrix to recalculate the object World Matrix
        /// </summary>
        public void ForceComputeWorldMatrix() { ComputeWorldMatrix(frameID - 1); }
        /// <summary>
        /// Compute the World Matrix
        /// </summary>
        /// <param name="frameID">Called object Frame ID</param>
        protected internal virtual void ComputeWorldMatrix(int frameID) { globalPosition = Position; }

    }
}
