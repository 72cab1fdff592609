/*
 * Holds a joint between two scene objects: its type, angle limits, and a world-space position and
 * axis. Position and axis are also kept in the first object's local space, so InternalPosition and
 * InternalAxis follow that object as it moves. LoadMXB reads a binary record, turns degree limits
 * into radians, resolves object IDs through the scene and links the joint to its objects. SaveMXB
 * writes the same layout back.
 */
using System;

using Microsoft.DirectX;

namespace EvleDex
{
	public class NovaVortexJoint
	{
		#region Private Members

		private NovaScene parentScene;

		private string name=""; // Name!

		private JointsType type=JointsType.Ball; // The type

		private NovaObject firstObject=null; // The first joint object

		private NovaObject secondObject=null; // The second joint object (can be null)

		private bool enableLimits=false; // Limits enabled?

		private float upperLimit=1.0f; // Upper Limit

		private float lowerLimit=0.0f; // Lower Limit

		private int vortexJoint=0;

		private NovaVortex vortexEngine=null;

		private Vector3 position=Vector3.Empty; // Position of joint

		private Vector3 axis=new Vector3(0,1,0); // Joint axis

		/// <summary>
		/// Local-space copy of position, relative to firstObject; it is updated only while
		/// firstObject is non-null.
		/// </summary>
		private Vector3 internalPosition=Vector3.Empty; // Internal position of joint

		private Vector3 internalAxis=new Vector3(0,1,0); // Internal joint axis

		#endregion

		#region Private Properties

		internal Vector3 InternalPosition
		{
			// Maps the stored local point through the first object's current world matrix, so
			// firstObject must be set before this is read.
			get { return Vector3.TransformCoordinate(internalPosition,firstObject.WorldMatrix); }
		}

		internal Vector3 InternalAxis
		{
			// TransformNormal drops translation, so only the object's rotation and scale turn the
			// axis.
			get { return Vector3.TransformNormal(internalAxis,firstObject.WorldMatrix); }
		}

		#endregion

		#region Public Properties

		public Vector3 Position
		{
			get { return position; }
			set
			{
				position=value;
				if (firstObject!=null)
				{
					// The world matrix is refreshed first so WorldInverse matches where the object
					// is now.
					firstObject.ForceComputeWorldMatrix();
					internalPosition=Vector3.TransformCoordinate(position,firstObject.WorldInverse);
				}
			}
		}

		public Vector3 Axis
		{
			get { return axis; }
			set
			{
				axis=value;
				if (firstObject!=null)
				{
					firstObject.ForceComputeWorldMatrix();
					internalAxis=Vector3.TransformNormal(axis,firstObject.WorldInverse);
				}
			}
		}

		internal NovaVortex VortexEngine
		{
			get { return vortexEngine; }
			set { vortexEngine=value; }
		}

		internal int VortexJoint
		{
			get { return vortexJoint; }
			set { vortexJoint=value; }
		}

		public string Name
		{
			get { return name; }
			set { name=value; }
		}

		public float LowerLimit
		{
			get { return lowerLimit; }
			set { lowerLimit=value; }
		}

		public float UpperLimit
		{
			get { return upperLimit; }
			set { upperLimit=value; }
		}

		public bool EnableLimits
		{
			get { return enableLimits; }
			set { enableLimits=value; }
		}

		public NovaObject FirstObject
		{
			get { return firstObject; }
			internal set
			{
				firstObject=value;
				if (firstObject!=null)
				{
					// Position and Axis set before any first object existed were kept only in
					// world form; here both are re-expressed relative to the new object.
					firstObject.ForceComputeWorldMatrix();
					internalPosition=Vector3.TransformCoordinate(position,firstObject.WorldInverse);
					internalAxis=Vector3.TransformNormal(axis,firstObject.WorldInverse);
				}
			}
		}

		public NovaObject SecondObject
		{
			get { return secondObject; }
			internal set { secondObject=value; }
		}

		public JointsType Type
		{
			get { return type; }
			set { type=value; }
		}

		#endregion

		#region Construction

		internal NovaVortexJoint(string name,NovaScene scene)
		{
			this.name=name;
			parentScene=scene;
		}

		internal void LoadMXB(System.IO.BinaryReader reader)
		{
			name=NovaResourceManager.ReadString(reader);
			type=(JointsType)reader.ReadInt16();
			enableLimits=(reader.ReadInt16()==0)?false:true;
			// Limits are stored as whole degrees, so 90 in the file becomes about 1.5708 radians.
			lowerLimit=reader.ReadInt32()*(float)Math.PI/180.0f;
			upperLimit=reader.ReadInt32()*(float)Math.PI/180.0f;
			// IDs in the file are shifted by the scene's InternalIDDecal before lookup.
			NovaObject firstObj=parentScene.GetObject(reader.ReadInt32()+parentScene.InternalIDDecal);
			NovaObject secondObj=parentScene.GetObject(reader.ReadInt32()+parentScene.InternalIDDecal);
			// The Position setter fills the local copy only if a first object is already assigned.
			Position=NovaResourceManager.ReadVector3(reader);
			Quaternion quad=NovaResourceManager.ReadQuaternion(reader);
			Matrix rot=Matrix.RotationQuaternion(quad);
			// Ball starts from the Y axis and Hinge from the X axis; the file's rotation then
			// turns that base axis.
			switch(type)
			{
				case JointsType.Ball :
					Axis=new Vector3(0,1,0);
					break;
				case JointsType.Hinge :
					Axis=new Vector3(1,0,0);
					break;
			}
			Axis=Vector3.TransformCoordinate(Axis,rot);

			// The joint is linked only when both IDs resolve to objects.
			if (firstObj!=null && secondObj!=null) firstObj.AddJoint(this,secondObj); // Link both objects
		}

		internal void SaveMXB(System.IO.BinaryWriter writer)
		{
			NovaResourceManager.Write(writer,name);
			writer.Write((short)type);
			writer.Write((short)(enableLimits?1:0));
			// The cast truncates toward zero, so 45.7 degrees is saved as 45.
			writer.Write((int)(lowerLimit*180.0f/(float)Math.PI));
			writer.Write((int)(upperLimit*180.0f/(float)Math.PI));
			writer.Write(firstObject.ID);
			writer.Write(secondObject.ID);
			NovaResourceManager.Write(writer,Position);
			// An identity rotation is written, so on reload the axis comes back as the type's base
			// axis.
			NovaResourceManager.Write(writer,Quaternion.Identity);
		}

		#endregion

		#region Types

		public enum JointsType
		{
			Hinge=0,

			Ball=1
		}

		#endregion
	}
}
