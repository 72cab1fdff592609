using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// This class is used to store 3D entity bounding data
    /// </summary>
    public class NovaBoundingInfo
    {
        #region Members
        //Local box datas
        /// <summary>Object space minimum values for box enclosing this instance.</summary>
        public Vector3 MinBox;
        /// <summary>Object space maximum values for box enclosing this instance.</summary>
        public Vector3 MaxBox;
        /// <summary>Object space center of sphere enclosing this instance.</summary>
        public Vector3 SphereCenter;

        //World datas
        /// <summary>World space minimum values for box enclosing this instance.</summary>
        public Vector3 MinBoxWorld;
        /// <summary>World space maximum values for box enclosing this instance.</summary>
        public Vector3 MaxBoxWorld;
        /// <summary>World space center of sphere enclosing this instance.</summary>
        public Vector3 SphereCenterWorld;

        //Local box corners
        /// <summary>
        /// 8 corners of the local box. Construct fills them from MinBox and MaxBox.
        /// </summary>
        internal Vector3[] BoundingBox = new Vector3[8];
        /// <summary>Object space radius of sphere enclosing this instance.</summary>
        public float SphereRadius = 0;
        internal float lastDist = 0;
        /// <summary>World space radius of sphere enclosing this instance.</summary>
        public float SphereRadiusWorld = 0;

        #endregion

        #region Constructors & Destructor
        /// <summary>
        /// Default constructor.
        /// </summary>
        public NovaBoundingInfo() { }

        /// <summary>
        /// This constructor creates an information object using the data of another.
        /// </summary>
        /// <param name="source">Specifies a NovaBoundingInfo object from which to construct the new instance.</param>
        internal NovaBoundingInfo(NovaBoundingInfo source)
        {
            // The corner array is shared with the source, not copied; Construct on either instance
            // changes both. World data is not copied.
            this.BoundingBox = source.BoundingBox;
            this.MinBox = source.MinBox;
            this.MaxBox = source.MaxBox;
            this.SphereCenter = source.SphereCenter;
            this.SphereRadius = source.SphereRadius;
        }
        #endregion

        #region Convenient functions
        internal void Construct()
        {
            // Indices 0 and 1 are the min and max corners; 2 to 4 are min with one axis taken from
            // max; 5 to 7 are max with one axis taken from min.
            this.BoundingBox[0] = this.MinBox;
            this.BoundingBox[1] = this.MaxBox;
            this.BoundingBox[2] = this.MinBox; this.BoundingBox[2].X = this.MaxBox.X;
            this.BoundingBox[3] = this.MinBox; this.BoundingBox[3].Y = this.MaxBox.Y;
            this.BoundingBox[4] = this.MinBox; this.BoundingBox[4].Z = this.MaxBox.Z;
            this.BoundingBox[5] = this.MaxBox; this.BoundingBox[5].Z = this.MinBox.Z;
            this.BoundingBox[6] = this.MaxBox; this.BoundingBox[6].X = this.MinBox.X;
            this.BoundingBox[7] = this.MaxBox; this.BoundingBox[7].Y = this.MinBox.Y;
        }

        internal void UpdateWorldDatas(Matrix world, float scale)
        {
            // All eight corners are transformed, so that under rotation the world min and max are
            // still the per-axis minimum and maximum.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = Vector3.TransformCoordinate(new Vector3((i & 1) != 0 ? MaxBox.X : MinBox.X, (i & 2) != 0 ? MaxBox.Y : MinBox.Y, (i & 4) != 0 ? MaxBox.Z : MinBox.Z), world);
                MinBoxWorld = i == 0 ? corner : Vector3.Minimize(MinBoxWorld, corner);
                MaxBoxWorld = i == 0 ? corner : Vector3.Maximize(MaxBoxWorld, corner);
            }
            SphereCenterWorld = Vector3.TransformCoordinate(SphereCenter, world);
            // The radius scales by a single factor, so this only fits uniform scale.
            SphereRadiusWorld = this.SphereRadius * scale;
        }

        internal bool CheckCollision(NovaCollider collider)
        {
            return collider.CanDoCollision(this.SphereCenterWorld, this.SphereRadiusWorld, MinBoxWorld, MaxBoxWorld);
        }

        /// <summary>
        /// Compute bounding boxes coordinates from object bounds.
        /// <para>Use it after you modified a bounding box coordinates from your code.</para>
        /// </summary>
        public void RefreshInternalDatas()
        {
            this.Construct();
        }
        /// <summary>
        /// Builds vertex and index buffers of a filled box matching the object space bounds.
        /// </summary>
        public void GenerateFillBoxObject(ref VertexBuffer vb, ref IndexBuffer ib)
        {
            // 8 corners, 36 indices: 6 faces, 2 triangles each, 3 indices each.
            vb = new VertexBuffer(typeof(Vector3), 8, DranoLiaCore.D3DDevice, Usage.WriteOnly, VertexFormats.Position, Pool.Managed);
            ib = new IndexBuffer(typeof(short), 36, DranoLiaCore.D3DDevice, Usage.WriteOnly, Pool.Managed);

            // The vertex order here matches the corner indices of Construct, and the index list
            // below depends on that order.
            GraphicsStream vStream = vb.Lock(0, 0, LockFlags.None);
            vStream.Write(new Vector3(this.MinBox.X, MinBox.Y, MinBox.Z));
            vStream.Write(new Vector3(this.MaxBox.X, this.MaxBox.Y, this.MaxBox.Z));
            vStream.Write(new Vector3(this.MaxBox.X, this.MinBox.Y, this.MinBox.Z));
            vStream.Write(new Vector3(this.MinBox.X, this.MaxBox.Y, this.MinBox.Z));
            vStream.Write(new Vector3(this.MinBox.X, this.MinBox.Y, this.MaxBox.Z));
            vStream.Write(new Vector3(this.MaxBox.X, this.MaxBox.Y, this.MinBox.Z));
            vStream.Write(new Vector3(this.MinBox.X, this.MaxBox.Y, this.MaxBox.Z));
            vStream.Write(new Vector3(this.MaxBox.X, this.MinBox.Y, this.MaxBox.Z));
            vb.Unlock();

            GraphicsStream iStream = ib.Lock(0, 0, LockFlags.None);
            iStream.Write((Int16)(5)); iStream.Write((Int16)2); iStream.Write((Int16)0); //Trait 1
            iStream.Write((Int16)0); iStream.Write((Int16)3); iStream.Write((Int16)5);
            iStream.Write((Int16)2); iStream.Write((Int16)5); iStream.Write((Int16)7); //Trait 2
            iStream.Write((Int16)1); iStream.Write((Int16)7); iStream.Write((Int16)5);
            iStream.Write((Int16)7); iStream.Write((Int16)1); iStream.Write((Int16)4); //Trait 3
            iStream.Write((Int16)1); iStream.Write((Int16)6); iStream.Write((Int16)4);
            iStream.Write((Int16)0); iStream.Write((Int16)4); iStream.Write((Int16)6); //Trait 4
            iStream.Write((Int16)3); iStream.Write((Int16)0); iStream.Write((Int16)6);
            iStream.Write((Int16)1); iStream.Write((Int16)5); iStream.Write((Int16)3); //Trait 5
            iStream.Write((Int16)6); iStream.Write((Int16)1); iStream.Write((Int16)3);
            iStream.Write((Int16)0); iStream.Write((Int16)2); iStream.Write((Int16)7); //Trait 6
            iStream.Write((Int16)7); iStream.Write((Int16)4); iStream.Write((Int16)0);
            ib.Unlock();
        }
        #endregion
    }
    /// <summary>
    /// Particule vertexes
    /// </summary>
    public struct NovaVertexBillboard
    {
        /// <summary>Vertex position</summary>
        public float x, y, z;
        /// <summary>Vertex UV texture coordinates</summary>
        public float tu, tv;
        /// <summary>Vertex stride FVF specification</summary>
        public static VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
        /// <summary>
        /// Three position floats plus two texture floats: 5 * 4 = 20 bytes.
        /// </summary>
        public static int Stride = 20;
    };
}
