/*
 * Abstract base for a deformation applied to a NovaObject's mesh. The constructor clones the
 * parent's mesh into system memory with the parent's vertex format and builds adjacency data for
 * the copy. Update advances time by speed times sync, and subclasses supply Process. Speed and
 * decay persist in MXB data.
 */
using Microsoft.DirectX; 
using Microsoft.DirectX.Direct3D;
using System.IO;

namespace EvleDex
{
	public abstract class NovaSpaceWarp
	{
		/// <summary>
		/// With the default 0.01, Update(100) adds 1 to time.
		/// </summary>
		protected float speed = 0.01f;
		protected float decay = 0;
		protected float time = 0;
		protected Matrix matrix;
		protected Matrix inverseMatrix;
		protected NovaObject parentObject = null; 
		/// <summary>
		/// Starts true and is set back to true on every Matrix assignment.
		/// </summary>
		protected bool once = true;
		protected int[] adj = null;
		protected Mesh mesh = null;

		private object tag = null;

		public NovaSpaceWarp(NovaObject parent)
		{
			this.parentObject = parent; 
			this.mesh = this.parentObject.InternalMesh.Clone(MeshFlags.SystemMemory, 
				this.parentObject.FVF, DranoLiaCore.D3DDevice); 
			// Adjacency takes three entries per face, one per edge: a 12-face mesh needs 36.
			this.adj = new int[this.mesh.NumberFaces * 3]; 
			this.mesh.GenerateAdjacency(0, this.adj); 
		}

		#region Properties 

		public object Tag 
		{
			get
			{
				return this.tag; 
			}

			set
			{
				this.tag = value; 
			}
		}

		public float Speed
		{
			get
			{
				return this.speed; 
			}
			
			set
			{
				this.speed = value; 
			} 
		}

		public float Decay
		{
			get
			{
				return this.decay; 
			}
			
			set
			{
				this.decay = value; 
			} 
		}

		public Matrix Matrix
		{
			get
			{
				return this.matrix; 
			}

			set
			{
				this.matrix = value;
				this.once = true; 
			}
		}

		#endregion

		/// <summary>
		/// Reads speed, then decay, the same order SaveMXB writes them.
		/// </summary>
		internal virtual void LoadMXB(BinaryReader reader)
		{
			this.speed = reader.ReadSingle(); 
			this.decay = reader.ReadSingle(); 
		}

		internal virtual void SaveMXB(BinaryWriter writer)
		{
			writer.Write(this.speed);
			writer.Write(this.decay); 
		}

		internal void Update(float sync)
		{
			this.time += this.speed * sync; 
		}

		internal abstract void Process(); 
	}
}
