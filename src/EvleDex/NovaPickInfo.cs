namespace EvleDex 
{
  using System;
  using System.Windows.Forms;
  using System.Drawing.Imaging;
  using Microsoft.DirectX;
  using Microsoft.DirectX.DirectInput;
  using Microsoft.DirectX.Direct3D;
  using System.Collections.Generic;

  /// <summary>
  /// Used with Picking operation. Contains information about the impact point of the ray
  /// with the triangle that the ray has been intersecting. This is returned with the 
  /// IntersectionTest function of the NovaObject class.
  /// </summary>
  public class NovaPickInfo
  {
    /// <summary>
    /// Used internally.
    /// </summary>
    public List<NovaPickInfo> MultipleInfos { get { return multipleInfos; } }
    /// <summary>
    /// Used internally.
    /// </summary>
    public bool HasMultipleInfos { get { return multipleInfos.Count > 1; } }
    /// <summary>
    /// The distance between Novashot’s camera and the impact point.
    /// </summary>
    public float Distance { get { return distance; } set { distance = value; } }
    /// <summary>
    /// The picked Nova Object class, at the impact point.
    /// </summary>
    public NovaObject Object { set { pickedObject = value; } get { return pickedObject; } }
    /// <summary>
    /// Whether the pick operation resulted in an hit on an object or not.
    /// </summary>
    public bool Hit { 
      get 
      { 
        // After a multiple pick the first hit is copied into the top-level fields, so pickedObject
        // is set whenever the list is non-empty.
        if (pickedObject!=null) return true;
        else if (multipleInfos.Count>0) return true;
        else return false; 
      } 
    }
    /// <summary>
    /// The normal at the impact point.
    /// </summary>
    public Vector3 Normal 
    { 
      get 
      { 
        if (!Hit) return Vector3.Empty; 
        else
        {
          NovaVertexGlobalVector3 v1, v2, v3;
          Vector3 norm;
          GetFaceVertices(out v1, out v2, out v3);
          // Standard barycentric blend: with U=0.25 and V=0.5 the result is 0.25*n1 + 0.25*n2 +
          // 0.5*n3, since v1's weight is 1-U-V.
          norm = v1.normal+(barycentricU*(v2.normal-v1.normal))+(barycentricV*(v3.normal-v1.normal));
          // The blended normal is in object space, so the object's world matrix moves it into
          // world space. It is not renormalized after blending or transforming.
          norm.TransformNormal(pickedObject.worldMatrix);
          return norm;
        }
      } 
    }
    /// <summary>
    /// The texture coordinates at the impact point, on the first texture stage.
    /// </summary>
    public Vector2 TextureCoordinates
    { 
      get 
      {
        if (!Hit) return Vector2.Empty; 
        else
        {
          Vector2 uvs = Vector2.Empty;
          NovaVertexGlobalVector3 v1, v2, v3;
          GetFaceVertices(out v1, out v2, out v3);          
          // The first texture stage is interpolated with the same U and V weights as the normal.
          uvs.X = v1.tu+(barycentricU*(v2.tu-v1.tu))+(barycentricV*(v3.tu-v1.tu));
          uvs.Y = v1.tv+(barycentricU*(v2.tv-v1.tv))+(barycentricV*(v3.tv-v1.tv));
          return uvs;
        }
      } 
    }
    /// <summary>
    /// The texture coordinates at the impact point, on the second texture stage.
    /// </summary>
    public Vector2 TextureCoordinates2
    { 
      get 
      {
        if (!Hit) return Vector2.Empty; 
        else
        {
          Vector2 uvs = Vector2.Empty;
          NovaVertexGlobalVector3 v1, v2, v3;
          GetFaceVertices(out v1, out v2, out v3);          
          uvs.X = v1.tu2+(barycentricU*(v2.tu2-v1.tu2))+(barycentricV*(v3.tu2-v1.tu2));
          uvs.Y = v1.tv2+(barycentricU*(v2.tv2-v1.tv2))+(barycentricV*(v3.tv2-v1.tv2));
          return uvs;
        }
      } 
    }
    /// <summary>
    /// The Nova SubObject that has been picked. Null if none has been hit.
    /// </summary>
    public NovaSubObject SubObject { 
      get
      {
        if (!Hit) return null;
        else
        {
          foreach (NovaSubObject sub in pickedObject.SubObjects)
          {
            // Faces belong to a subobject when they fall in the half-open range [FaceStart,
            // FaceStart+FaceCount). A face outside every range yields null.
            if (sub.AttributeRange.FaceStart<=faceIndex && 
               (sub.AttributeRange.FaceStart+sub.AttributeRange.FaceCount)>faceIndex)  
              return sub;          
          }
          return null;
        }
      }
    }

    /// <summary>
    /// Retrieve the package of vertices corresponding to the impact point.
    /// </summary>
    /// <param name="v1">First vertex.</param>
    /// <param name="v2">Second vertex.</param>
    /// <param name="v3">Third vertex.</param>
    private void GetFaceVertices(out NovaVertexGlobalVector3 v1,out NovaVertexGlobalVector3 v2,out NovaVertexGlobalVector3 v3)
    {
      // The lock is read-only and is released right after the three vertices are copied, so the
      // mesh is never left locked between pick queries.
      NovaVertexGlobalVector3[] vertices = 
        (NovaVertexGlobalVector3[])pickedObject.InternalMesh.LockVertexBuffer(
              typeof(NovaVertexGlobalVector3),LockFlags.ReadOnly,pickedObject.VerticesCount);
      // The index list is chosen by the mesh's index width. Face N uses index entries 3N, 3N+1 and
      // 3N+2, so face 4 reads entries 12 to 14.
      if (pickedObject.Is32bits) 
      {
        v1 = vertices[pickedObject.Indices32[faceIndex*3+0]];
			  v2 = vertices[pickedObject.Indices32[faceIndex*3+1]];
			  v3 = vertices[pickedObject.Indices32[faceIndex*3+2]];
      }
      else 
      {
        v1 = vertices[pickedObject.Indices[faceIndex*3+0]];
			  v2 = vertices[pickedObject.Indices[faceIndex*3+1]];
			  v3 = vertices[pickedObject.Indices[faceIndex*3+2]];
      }
      pickedObject.InternalMesh.UnlockVertexBuffer();
    }

    /// <summary>
    /// This is used internally for Novashot to construct an intersection information package
    /// about the occurred hit.
    /// </summary>
    /// <param name="obj">The hit Nova object.</param>
    /// <param name="distance">The distance with the impact point.</param>
    /// <param name="pickedPoint">The 3d impact point.</param>
    /// <param name="faceIndex">The hit face index in the raw Direct3D mesh.</param>
    /// <param name="bu">The Barycentric u coordinates of the impact point in the triangle.</param>
    /// <param name="bv">The Barycentric v coordinates of the impact point in the triangle.</param>
    /// <param name="multiple">Whether all the intersections found by Novashot must be returned,
    /// or just the closest hit.</param>
    internal void AddInfo(NovaObject obj,float distance,Vector3 pickedPoint,int faceIndex,
      float bu,float bv,bool multiple)
    {
      // In multiple mode only the first hit fills the top-level fields, which keeps them on that
      // first hit rather than the nearest. In single mode every call overwrites them.
      if (!multiple || multipleInfos.Count==0)
      {
        this.pickedObject = obj;
        this.distance = distance;
        this.ImpactPoint = pickedPoint;
        this.faceIndex = faceIndex;
        this.barycentricU = bu;
        this.barycentricV = bv;
      }
      if (multiple)
      {
        // Each hit is stored as its own package so its normal and texture coordinates can be
        // queried on their own.
        NovaPickInfo info = new NovaPickInfo();
        info.Object = obj;
        info.Distance = distance;
        info.ImpactPoint = pickedPoint;
        info.faceIndex = faceIndex;
        info.barycentricU = bu;
        info.barycentricV = bv;
        multipleInfos.Add(info);
      }
      else multipleInfos.Clear();
    }

    private NovaObject pickedObject=null;
    /// <summary>
    /// Distance stays -1 and faceIndex stays -1 until AddInfo records a hit.
    /// </summary>
    private float distance=-1;
    /// <summary>
    /// The 3d impact point.
    /// </summary>
		public Vector3 ImpactPoint = Vector3.Empty;
    private List<NovaPickInfo> multipleInfos = new List<NovaPickInfo>();
    private int faceIndex=-1;
    private float barycentricU=0;
    private float barycentricV=0;
  }
}
