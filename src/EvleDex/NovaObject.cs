/*
 * Holds one drawable mesh entity. SetMesh, which LoadMXB also reaches, converts incoming geometry
 * to the NovaVertexGlobalVector3 layout, copies its indices, splits it into one NovaSubObject per
 * attribute range, computes bounds, and clones a render vertex buffer in whatever layout the
 * current material asks for. Each frame, ComputeWorldMatrix builds the world transform from the
 * physics orientation, rotation, position, parent and tweening, then blends morph targets and
 * refreshes world-space bounds. The index copies and position array filled by SetMesh are shared
 * by bounds, morphing, picking, shadow welding and saving, so they must exist before those run.
 * SaveMXB and LoadMXB read and write the same field order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Rebuilt from Rotation on every new frame in ComputeWorldMatrix; the getter returns the
        /// value of the last computed frame.
        /// </summary>
        private Matrix rotationMatrix = Matrix.Identity;
        /// <summary>
        /// Applied only to worldMatrix, after the hierarchy matrix, so children never inherit it.
        /// </summary>
        private Vector3 scaling = new Vector3(1, 1, 1);
        /// <summary>
        /// Global position captured by CaptureTweeningDatas; ComputeWorldMatrix blends from it
        /// while tweeningFactor is below 1.
        /// </summary>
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
            // Inverted on each access from the world matrix of the last computed frame;
            // IntersectionTest uses it to bring rays into object space.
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
        /// <summary>
        /// Blended by UpdateMorph in list order, each morpher adding its own offset from this
        /// object's base positions.
        /// </summary>
        private List<NovaMorpher> morphers = new List<NovaMorpher>();

        [Browsable(false)]
        public List<NovaMorpher> Morphers
        {
            get { return morphers; }
        }
        #endregion

        #region Geometry
        private Mesh internalMesh = null;
        private VertexBuffer vertexBuffer = null;
        private IndexBuffer indexBuffer = null;
        private int strideSize = 0;
        /// <summary>
        /// Holds the material's FVF even when a shader declaration chose the buffer layout.
        /// </summary>
        private VertexFormats fvf = 0;
        /// <summary>
        /// After SetMesh only one of indices and indices32 is non-null, matching the mesh's index
        /// size; Index reads whichever is set.
        /// </summary>
        private short[] indices = null;
        private int[] indices32 = null;
        /// <summary>
        /// Object-space positions read back from internalMesh; after a morph they hold the blended
        /// positions, not the originals.
        /// </summary>
        private Vector3[] positionOnlyVertices = null;
        private List<NovaSubObject> subObjects = new List<NovaSubObject>();
        private NovaBoundingInfo boundingInfo = new NovaBoundingInfo();

        /// <summary>
        /// The geometry, in the NovaVertexGlobalVector3 layout; picking, shadows and deformers read it.
        /// </summary>
        [Browsable(false)]
        public Mesh InternalMesh
        {
            get { return internalMesh; }
        }

        /// <summary>
        /// Vertices in the layout the material draws (its GetFVF), shared by all sub-objects.
        /// </summary>
        [Browsable(false)]
        public VertexBuffer VertexBuffer
        {
            get { return vertexBuffer; }
        }

        [Browsable(false)]
        public int StrideSize
        {
            get { return strideSize; }
        }

        [Browsable(false)]
        public VertexFormats FVF
        {
            get { return fvf; }
        }

        [Browsable(false)]
        public bool Is32bits
        {
            // False while no mesh is set.
            get { return internalMesh != null && internalMesh.Options.Use32Bit; }
        }

        /// <summary>
        /// Copy of the 16-bit indices, three per face.
        /// </summary>
        [Browsable(false)]
        public short[] Indices
        {
            get { return indices; }
        }

        /// <summary>
        /// Copy of the 32-bit indices, three per face.
        /// </summary>
        [Browsable(false)]
        public int[] Indices32
        {
            get { return indices32; }
        }

        [Browsable(false)]
        public Vector3[] PositionOnlyVertices
        {
            get { return positionOnlyVertices; }
        }

        [Category("Infos")]
        public int VerticesCount
        {
            get { return internalMesh == null ? 0 : internalMesh.NumberVertices; }
        }

        [Category("Infos")]
        public int FacesCount
        {
            get { return internalMesh == null ? 0 : internalMesh.NumberFaces; }
        }

        /// <summary>
        /// One sub-object per attribute range of the mesh.
        /// </summary>
        [Browsable(false)]
        public List<NovaSubObject> SubObjects
        {
            get { return subObjects; }
        }

        [Browsable(false)]
        public NovaBoundingInfo BoundingInfo
        {
            get { return boundingInfo; }
        }

        /// <summary>
        /// Takes the geometry: converted to the NovaVertexGlobalVector3 layout, its indices copied,
        /// one sub-object per attribute range (a single one when the mesh has no table), and the
        /// bounds computed from the vertices.
        /// </summary>
        internal void SetMesh(Mesh mesh)
        {
            // Managed keeps the mesh in the managed pool, and the source's index size is carried
            // over to any clone.
            MeshFlags flags = (mesh.Options.Use32Bit ? MeshFlags.Use32Bit : 0) | MeshFlags.Managed;
            // A mesh already in the NovaVertexGlobalVector3 layout is kept as it is; any other
            // layout is cloned into it.
            internalMesh = mesh.VertexFormat == NovaVertexGlobalVector3.Format ? mesh : mesh.Clone(flags, NovaVertexGlobalVector3.Format, DranoLiaCore.D3DDevice);
            if (Is32bits)
            {
                // The locked array is kept after unlocking, three entries per face, so 12 faces
                // give 36 indices.
                indices32 = (int[])internalMesh.LockIndexBuffer(typeof(int), LockFlags.ReadOnly, FacesCount * 3);
                indices = null;
            }
            else
            {
                indices = (short[])internalMesh.LockIndexBuffer(typeof(short), LockFlags.ReadOnly, FacesCount * 3);
                indices32 = null;
            }
            internalMesh.UnlockIndexBuffer();
            indexBuffer = internalMesh.IndexBuffer;

            // Sub-objects come from the attribute table, so each range's faces can take their own
            // material.
            AttributeRange[] ranges = internalMesh.GetAttributeTable();
            if (ranges == null || ranges.Length == 0)
            {
                // A fresh AttributeRange starts at face 0, vertex 0 and attribute 0, so this
                // single range covers the whole mesh.
                AttributeRange all = new AttributeRange();
                all.FaceCount = FacesCount;
                all.VertexCount = VerticesCount;
                ranges = new AttributeRange[] { all };
            }
            // Old sub-objects are dropped, so a second SetMesh replaces them rather than adding to
            // them.
            subObjects.Clear();
            foreach (AttributeRange range in ranges)
            {
                NovaSubObject sub = new NovaSubObject(this);
                sub.AttributeRange = range;
                sub.InitialAttributeID = range.AttributeId;
                // Every sub-object draws from the same index buffer, selecting its faces through
                // its attribute range.
                sub.IndexBuffer = indexBuffer;
                sub.UseStrips = false;
                subObjects.Add(sub);
            }
            // Clearing the morph base makes the next blend start from the new vertices instead of
            // the previous mesh's.
            morphBase = null;
            // Order matters: bounds need the indices and sub-object ranges set above, and the
            // render clone is taken last from the finished mesh.
            UpdateGeometry();
            BuildRenderBuffer();
        }

        /// <summary>
        /// i counts index entries, not faces: face f spans entries f*3 to f*3+2.
        /// </summary>
        private int Index(int i)
        {
            return indices32 != null ? indices32[i] : indices[i];
        }

        /// <summary>
        /// Positions and bounds (of the object and of each sub-object) from the current vertices.
        /// </summary>
        private void UpdateGeometry()
        {
            // Read-only lock; the returned array is used after unlocking.
            NovaVertexGlobalVector3[] vertices = (NovaVertexGlobalVector3[])internalMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.ReadOnly, VerticesCount);
            internalMesh.UnlockVertexBuffer();
            positionOnlyVertices = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                positionOnlyVertices[i] = vertices[i].position;

            // The object's box spans every vertex, while each sub-object's box covers only the
            // vertices its faces reference, so a vertex shared by two ranges counts in both.
            ComputeBounds(boundingInfo, positionOnlyVertices, 0, FacesCount, true);
            foreach (NovaSubObject sub in subObjects)
                ComputeBounds(sub.BoundingInfo, positionOnlyVertices, sub.AttributeRange.FaceStart, sub.AttributeRange.FaceCount, false);
        }

        /// <summary>
        /// Box from the per-axis minimum and maximum. The sphere is centred on the box centre, with
        /// the radius of the farthest point: for points (0,0,0) and (2,4,0), the centre is (1,2,0)
        /// and the radius √5 ≈ 2.24. With no point to visit, the box keeps its previous corners and
        /// the radius is 0.
        /// </summary>
        private void ComputeBounds(NovaBoundingInfo info, Vector3[] positions, int faceStart, int faceCount, bool allVertices)
        {
            bool first = true;
            // In face mode a vertex is visited once per face corner, so the count is three per
            // face.
            int count = allVertices ? positions.Length : faceCount * 3;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = allVertices ? positions[i] : positions[Index(faceStart * 3 + i)];
                // The first point seeds both corners instead of being compared against values left
                // from an earlier call.
                info.MinBox = first ? p : Vector3.Minimize(info.MinBox, p);
                info.MaxBox = first ? p : Vector3.Maximize(info.MaxBox, p);
                first = false;
            }
            info.SphereCenter = (info.MinBox + info.MaxBox) * 0.5f;
            info.SphereRadius = 0;
            // A second pass is needed because the centre is known only once the box is complete.
            for (int i = 0; i < count; i++)
            {
                Vector3 p = allVertices ? positions[i] : positions[Index(faceStart * 3 + i)];
                info.SphereRadius = Math.Max(info.SphereRadius, (p - info.SphereCenter).Length());
            }
            info.Construct();
        }

        /// <summary>
        /// Rebuilds the vertex buffer in the layout the material asks for: a shader material's
        /// vertex declaration (its stride is the one it draws), else its FVF; a material that
        /// needs it then completes the vertices (tangents).
        /// </summary>
        private void BuildRenderBuffer()
        {
            // The Material setter can run before any mesh exists; the buffer is then built later
            // by SetMesh.
            if (internalMesh == null)
                return;
            // Without a material, the empty FVF material decides the layout.
            NovaMaterial drawing = material ?? NovaFVFMaterial.EmptyMaterial;
            // All sub-objects share one vertex buffer, so a multi-material's first material
            // decides its layout for every sub-object.
            if (material is NovaMultiMaterial && (material as NovaMultiMaterial).Materials.Count > 0)
                drawing = (material as NovaMultiMaterial).GetMaterial(0);
            int stride = 0;
            // stride is passed to GetFVF, but the stored stride comes from the cloned mesh below.
            VertexFormats format = drawing.GetFVF(ref stride);
            VertexElement[] declaration = drawing is NovaShaderMaterial ? (drawing as NovaShaderMaterial).VertexElements : null;
            // A shader material with a declaration gets a clone in that declaration, otherwise the
            // clone uses the FVF. The clone keeps the index size of internalMesh, which stays in
            // its own layout.
            Mesh render = declaration != null ? internalMesh.Clone(Is32bits ? MeshFlags.Use32Bit : 0, declaration, DranoLiaCore.D3DDevice)
                : internalMesh.Clone(Is32bits ? MeshFlags.Use32Bit : 0, format, DranoLiaCore.D3DDevice);
            // Runs on the clone after the layout change, so data it computes, such as tangents,
            // lands in the render vertices.
            if (drawing.NeedConstruct)
                drawing.ConstructMesh(render, UserDatas);
            // Only the clone's vertex buffer is kept; sub-objects keep drawing with the index
            // buffer of internalMesh.
            vertexBuffer = render.VertexBuffer;
            strideSize = render.NumberBytesPerVertex;
            fvf = format;
        }
        #endregion

        #region Materials
        private NovaMaterial material = null;
        private float visibility = 1.0f;
        private List<NovaLight> additionnalsLights = new List<NovaLight>();

        /// <summary>
        /// Material of the object; a multi-material gives each sub-object its own by index.
        /// </summary>
        [TypeConverter(typeof(EvleDex.UI.NovaMaterialTypeConverter))]
        [Category("Materials")]
        public NovaMaterial Material
        {
            get { return material; }
            set
            {
                material = value;
                // Every material change re-clones the render buffer, since the new material may
                // need another layout.
                BuildRenderBuffer();
            }
        }

        /// <summary>
        /// Opacity from 0 to 1, inherited by sub-objects that set none.
        /// </summary>
        [Category("Options")]
        public float Visibility
        {
            get { return visibility; }
            // Clamped: 1.5 becomes 1, and -0.2 becomes 0.
            set { visibility = Math.Max(0, Math.Min(1, value)); }
        }

        /// <summary>
        /// Number of additionnal materials the object may be given.
        /// </summary>
        [Browsable(false)]
        public int AdditionnalsMaterialsCount { get; set; }

        /// <summary>
        /// Lights switched on for this object only.
        /// </summary>
        [Browsable(false)]
        public List<NovaLight> AdditionnalsLights
        {
            get { return additionnalsLights; }
        }

        /// <summary>
        /// Defers bump, ambient and reflection to the material's additionnal passes.
        /// </summary>
        [Category("Materials")]
        public bool NeedAdditionnalsPasses { get; set; }

        [Browsable(false)]
        public NovaTexture RenderTexture { get; set; }

        [Browsable(false)]
        public NovaTexture RefractionTexture { get; set; }

        [Category("Reflections")]
        public bool UseTrueReflection { get; set; }

        [Category("Reflections")]
        public bool Mirror { get; set; }
        #endregion

        #region Render options
        /// <summary>
        /// Whether the object may be drawn now: it has geometry and is enabled.
        /// </summary>
        [Browsable(false)]
        public bool Renderable
        {
            // vertexBuffer is set only by BuildRenderBuffer, so the object stays unrenderable
            // until it has a mesh.
            get { return vertexBuffer != null && Enabled; }
        }

        /// <summary>
        /// True during the first pass of the two-pass opacity rendering.
        /// </summary>
        [Browsable(false)]
        public bool FirstRender { get; internal set; }

        [Category("Render")] public bool MultiPass { get; set; }
        [Category("Render")] public bool Mate { get; set; }
        [Category("Render")] public bool ReverseCulling { get; set; }
        [Category("Render")] public bool DisableDepthWrite { get; set; }
        [Category("Render")] public bool DisableDepthTest { get; set; }
        [Category("Render")] public bool DisableFog { get; set; }
        [Category("Render")] public bool DisableEMBM { get; set; }
        [Category("Render")] public int AlphaTestValue { get; set; }
        [Category("Render")] public bool VertexPaint { get; set; }
        [Category("Render")] public bool ShadeAndPaint { get; set; }
        [Category("Shadows")] public bool CastShadows { get; set; }
        [Category("Shadows")] public bool ReceiveShadows { get; set; }

        /// <summary>
        /// Distance from the camera beyond which the object is not drawn (0: no limit).
        /// </summary>
        [Category("Culling")] public float RenderSphereRadius { get; set; }

        /// <summary>
        /// Share of the render sphere where the object starts to fade (1: no fading).
        /// </summary>
        [Category("Culling")] public float RenderFallOff { get; set; } = 1.0f;

        /// <summary>
        /// Hides the object when near instead of far.
        /// </summary>
        [Category("Culling")] public bool InverseFalloff { get; set; }

        /// <summary>
        /// Sky-like object: drawn around the camera, never culled by distance.
        /// </summary>
        [Category("Culling")] public bool InfiniteDistance { get; set; }

        /// <summary>
        /// Another object whose bounds the cull test uses instead of this one's.
        /// </summary>
        [Browsable(false)] public NovaObject BoundingObject { get; set; }
        #endregion

        #region Bones
        private List<NovaObject> bones = new List<NovaObject>();
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        internal Matrix[] bonesMatrices = new Matrix[0];

        [Browsable(false)]
        public List<NovaObject> Bones
        {
            get { return bones; }
        }

        [Browsable(false)]
        public bool HasBones
        {
            get { return bones.Count > 0; }
        }

        [Browsable(false)]
        public int MaxBonesInfluences { get; set; }
        #endregion

        #region Shadows
        private Mesh simplifiedMesh = null;

        /// <summary>
        /// Welded copy of the geometry from which shadow volumes are built; null until ComputeSimplifiedMesh.
        /// </summary>
        [Browsable(false)]
        public Mesh SimplifiedMesh
        {
            get { return simplifiedMesh; }
        }

        [Browsable(false)] public VertexBuffer ShadowVB { get; private set; }
        [Browsable(false)] public IndexBuffer ShadowIB { get; private set; }
        [Browsable(false)] public int ShadowVertices { get; private set; }
        [Browsable(false)] public int ShadowFaces { get; private set; }

        /// <summary>
        /// Builds SimplifiedMesh: vertices at the same position are merged, so that faces share
        /// their edges.
        /// </summary>
        public void ComputeSimplifiedMesh()
        {
            if (internalMesh == null)
                return;
            // Welding works on the current positions, so a morphed object is welded in its blended
            // shape.
            NovaVertexGlobalVector3[] vertices = (NovaVertexGlobalVector3[])internalMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.ReadOnly, VerticesCount);
            internalMesh.UnlockVertexBuffer();
            List<NovaVertexGlobalVector3> welded = new List<NovaVertexGlobalVector3>();
            // Keyed by exact position, so only equal positions merge: a cube with 24 vertices (4
            // per side) welds to 8 corners. The first vertex met at a position keeps its normal,
            // weights and texture coordinates.
            Dictionary<Vector3, int> byPosition = new Dictionary<Vector3, int>();
            int[] remap = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                int index;
                if (!byPosition.TryGetValue(vertices[i].position, out index))
                {
                    index = welded.Count;
                    byPosition[vertices[i].position] = index;
                    welded.Add(vertices[i]);
                }
                // remap[i] is the welded index of original vertex i, used to rewrite the faces
                // below.
                remap[i] = index;
            }
            // The welded faces are stored as 16-bit indices, and the mesh below is created without
            // Use32Bit to match.
            short[] weldedIndices = new short[FacesCount * 3];
            for (int i = 0; i < weldedIndices.Length; i++)
                weldedIndices[i] = (short)remap[Index(i)];

            Mesh mesh = new Mesh(FacesCount, welded.Count, MeshFlags.Managed, NovaVertexGlobalVector3.Format, DranoLiaCore.D3DDevice);
            mesh.SetVertexBufferData(welded.ToArray(), LockFlags.None);
            mesh.SetIndexBufferData(weldedIndices, LockFlags.None);
            // With bones the welded mesh keeps the full layout, including weights and matrix
            // indices; otherwise it is reduced to positions only.
            simplifiedMesh = HasBones ? mesh : mesh.Clone(MeshFlags.Managed, VertexFormats.Position, DranoLiaCore.D3DDevice);
        }

        /// <summary>
        /// Builds the shadow volume mesh of the shader path: every face gets its own three vertices
        /// with the face normal, and every edge a quad of two degenerate faces, which the vertex
        /// shader extrudes where the normals face away from the light.
        /// </summary>
        public void ComputeShaderShadowsObject()
        {
            // The volume depends only on the simplified mesh, computed once: it is built once too,
            // though the shadow generator asks for it every frame.
            if (ShadowVB != null)
                return;
            if (simplifiedMesh == null)
                ComputeSimplifiedMesh();
            // The volume is built with 16-bit indices only, so a 32-bit object gets none and
            // ShadowVB stays null.
            if (simplifiedMesh == null || Is32bits)
                return;
            // Read as bare positions, matching the position-only layout of the welded mesh.
            Vector3[] positions = (Vector3[])simplifiedMesh.LockVertexBuffer(typeof(Vector3), LockFlags.ReadOnly, simplifiedMesh.NumberVertices);
            simplifiedMesh.UnlockVertexBuffer();
            short[] faces = (short[])simplifiedMesh.LockIndexBuffer(typeof(short), LockFlags.ReadOnly, simplifiedMesh.NumberFaces * 3);
            simplifiedMesh.UnlockIndexBuffer();

            int faceCount = faces.Length / 3;
            // Three vertices per face, not shared with neighbours, so each vertex carries its own
            // face normal.
            NovaVertexShadow[] vertices = new NovaVertexShadow[faceCount * 3];
            List<short> volume = new List<short>();
            // Maps an edge to the vertices slot of its start corner in the first face that used
            // it. The edge is encoded with its start vertex in the high 32 bits and its end vertex
            // in the low 32 bits.
            Dictionary<long, int> edges = new Dictionary<long, int>();
            for (int f = 0; f < faceCount; f++)
            {
                Vector3 a = positions[faces[f * 3]], b = positions[faces[f * 3 + 1]], c = positions[faces[f * 3 + 2]];
                // Normal from the face winding, (b - a) × (c - a).
                Vector3 normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                for (int k = 0; k < 3; k++)
                {
                    vertices[f * 3 + k].position = positions[faces[f * 3 + k]];
                    vertices[f * 3 + k].normal = normal;
                    // The face itself is drawn from its own three slots, in its original order.
                    volume.Add((short)(f * 3 + k));
                }
                for (int k = 0; k < 3; k++)
                {
                    int v0 = faces[f * 3 + k], v1 = faces[f * 3 + (k + 1) % 3];
                    int other;
                    // Looks for the reversed edge, v1 to v0, because a neighbour with the same
                    // winding runs a shared edge in the opposite direction. Only such opposite
                    // pairs become quads; an edge seen once, as on an open border, gets none.
                    if (edges.TryGetValue(((long)v1 << 32) | (uint)v0, out other))
                    {
                        // The shared edge, seen from the other face in the opposite direction.
                        int o0 = other / 3 * 3 + (other % 3 + 1) % 3, o1 = other;
                        // The quad joins this face's copies of the edge with the neighbour's: s0
                        // and o0 sit at v0, and s1 and o1 sit at v1. For example, other = 7 (face
                        // 2, corner 1) gives o0 = 8 and o1 = 7. Both triangles have zero area
                        // until the shader moves one face's copies.
                        short s0 = (short)(f * 3 + k), s1 = (short)(f * 3 + (k + 1) % 3);
                        volume.AddRange(new short[] { s0, (short)o0, s1, s1, (short)o0, (short)o1 });
                        // Removed once paired, so a third face on the same edge starts a new entry
                        // instead of reusing this one.
                        edges.Remove(((long)v1 << 32) | (uint)v0);
                    }
                    else
                        edges[((long)v0 << 32) | (uint)v1] = f * 3 + k;
                }
            }

            // For a closed 12-triangle cube: 36 vertices and 18 shared edges, so 36 + 18 × 6 = 144
            // indices and ShadowFaces becomes 48.
            ShadowVB = new VertexBuffer(typeof(NovaVertexShadow), vertices.Length, DranoLiaCore.D3DDevice, Usage.WriteOnly, 0, Pool.Managed);
            GraphicsStream stream = ShadowVB.Lock(0, 0, LockFlags.None);
            stream.Write(vertices);
            ShadowVB.Unlock();
            ShadowIB = new IndexBuffer(typeof(short), volume.Count, DranoLiaCore.D3DDevice, Usage.WriteOnly, Pool.Managed);
            stream = ShadowIB.Lock(0, 0, LockFlags.None);
            stream.Write(volume.ToArray());
            ShadowIB.Unlock();
            ShadowVertices = vertices.Length;
            ShadowFaces = volume.Count / 3;
        }
        #endregion

        #region Physics
        /// <summary>
        /// Shape of the physics body.
        /// </summary>
        public enum PhysicGeometryTypes
        {
            Box,
            Sphere,
            Cylinder,
            Ground,
        }

        /// <summary>
        /// Parallel to compoundBoxes and compoundMatrices: entry i of each describes compound part
        /// i, and SaveMXB relies on equal lengths.
        /// </summary>
        private List<PhysicGeometryTypes> boxAvatars = new List<PhysicGeometryTypes>();
        private List<Vector3> compoundBoxes = new List<Vector3>();
        private List<Matrix> compoundMatrices = new List<Matrix>();
        /// <summary>
        /// Each joint maps to the object at its other end; AddJoint writes the same joint into both
        /// objects' tables.
        /// </summary>
        private Dictionary<NovaVortexJoint, NovaObject> joints = new Dictionary<NovaVortexJoint, NovaObject>();
        private NovaVortex vortexEngine = null;

        [Category("Physics")] public PhysicGeometryTypes PhysicGeometryType { get; set; }

        /// <summary>
        /// Mass of the body; 0 keeps it planted.
        /// </summary>
        [Category("Physics")] public float Mass { get; set; }
        [Category("Physics")] public float Damping { get; set; } = 0.1f;
        [Category("Physics")] public bool HasPhysicsGravity { get; set; } = true;

        /// <summary>
        /// Launch speed, given to the body once and then cleared.
        /// </summary>
        [Category("Physics")] public Vector3 InitialSpeed { get; set; }

        /// <summary>
        /// Shapes of the parts of a compound body (none: a single shape).
        /// </summary>
        [Browsable(false)]
        public List<PhysicGeometryTypes> BoxAvatars
        {
            get { return boxAvatars; }
        }

        /// <summary>
        /// Sizes of the compound parts.
        /// </summary>
        [Browsable(false)]
        public List<Vector3> CompoundBoxes
        {
            get { return compoundBoxes; }
        }

        /// <summary>
        /// Placements of the compound parts in the object.
        /// </summary>
        [Browsable(false)]
        public List<Matrix> CompoundMatrices
        {
            get { return compoundMatrices; }
        }

        internal NovaVortexItem VortexItem { get; set; }

        [Browsable(false)]
        public NovaVortex VortexEngine
        {
            get { return vortexEngine; }
            internal set { vortexEngine = value; }
        }

        /// <summary>
        /// Links a joint to this object and to the other one it joins.
        /// </summary>
        public void AddJoint(NovaVortexJoint joint, NovaObject other)
        {
            joint.FirstObject = this;
            joint.SecondObject = other;
            // Adding the same joint again overwrites its entry rather than duplicating it.
            joints[joint] = other;
            other.joints[joint] = this;
        }

        internal IEnumerable<NovaVortexJoint> Joints
        {
            get { return joints.Keys; }
        }

        /// <summary>
        /// Activates the joints whose bodies both exist.
        /// </summary>
        public void PrepareJoints()
        {
            if (vortexEngine == null)
                return;
            // VortexJoint 0 marks a joint not active in the engine. Only joints whose two objects
            // both have a VortexItem are activated, so the call can be repeated as bodies appear.
            foreach (NovaVortexJoint joint in joints.Keys)
                if (joint.VortexJoint == 0 && joint.FirstObject != null && joint.SecondObject != null
                    && joint.FirstObject.VortexItem != null && joint.SecondObject.VortexItem != null)
                    vortexEngine.ActiveJoint(joint);
        }

        /// <summary>
        /// Deactivates the joints while the body is out of the simulation.
        /// </summary>
        public void DisableAllJoints()
        {
            if (vortexEngine == null)
                return;
            foreach (NovaVortexJoint joint in joints.Keys)
                if (joint.VortexJoint != 0)
                {
                    vortexEngine.DesactiveJoint(joint);
                    // Reset to 0 so that PrepareJoints can activate the joint again later.
                    joint.VortexJoint = 0;
                }
        }

        /// <summary>
        /// Deactivates and forgets the joints, on both sides.
        /// </summary>
        public void RemoveAllJoints()
        {
            // Deactivated first, while the table still lists the joints.
            DisableAllJoints();
            foreach (KeyValuePair<NovaVortexJoint, NovaObject> pair in joints)
                pair.Value.joints.Remove(pair.Key);
            joints.Clear();
        }

        /// <summary>
        /// Disabling takes the body out of the physics world; enabling puts it back where the object is.
        /// </summary>
        public override bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                // Compared before the base setter runs, since afterwards enabled already equals
                // value; setting the same value leaves the engine untouched.
                bool changed = value != enabled;
                base.Enabled = value;
                if (changed && vortexEngine != null)
                {
                    if (value)
                        vortexEngine.EnableObject(this);
                    else
                        vortexEngine.DisableObject(this);
                }
            }
        }

        /// <summary>
        /// Linear velocity of the body.
        /// </summary>
        [Browsable(false)]
        public Vector3 Velocity
        {
            // Asks the engine the object was given to, so VortexEngine must be set before this is
            // read.
            get { return vortexEngine.GetVelocity(this); }
        }

        /// <summary>
        /// Changes the velocity of the body's point (global space) by velocity.
        /// </summary>
        public void ApplyImpulse(Vector3 velocity, Vector3 point)
        {
            // Passes straight to the engine; the same VortexEngine requirement holds.
            vortexEngine.ApplyImpulse(this, velocity, point);
        }
        #endregion

        #region Morphing
        /// <summary>
        /// The object's own positions, saved at the first blend. Offsets are measured from these;
        /// null means no blend has happened since the last SetMesh.
        /// </summary>
        private Vector3[] morphBase = null;
        /// <summary>
        /// Amounts used for the last blend, kept to skip re-blending when nothing changed.
        /// </summary>
        private float[] morphAmounts = null;

        /// <summary>
        /// Blends the vertex positions toward each morpher's target by its amount, when an amount
        /// changed since the last blend.
        /// </summary>
        private void UpdateMorph()
        {
            // An object whose morphers were all removed still has morphBase, so it passes this
            // check and is blended back to its base.
            if (internalMesh == null || (morphers.Count == 0 && morphBase == null))
                return;
            // A morpher without a target counts as amount 0, so it moves nothing.
            float[] amounts = morphers.ConvertAll(m => m.Target != null ? m.Amount : 0).ToArray();
            // Same amounts as last time means the vertex buffer and bounds are still current. On
            // the first call morphAmounts is null, so a blend always happens.
            if (morphAmounts != null && morphAmounts.SequenceEqual(amounts))
                return;
            morphAmounts = amounts;
            if (morphBase == null)
                morphBase = (Vector3[])positionOnlyVertices.Clone();

            NovaVertexGlobalVector3[] vertices = (NovaVertexGlobalVector3[])internalMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.None, VerticesCount);
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 position = morphBase[i];
                for (int m = 0; m < morphers.Count; m++)
                {
                    NovaObject target = morphers[m].Target;
                    // A target that is itself morphed lends its base shape, not its current blend.
                    Vector3[] goal = target == null ? null : target.morphBase ?? target.positionOnlyVertices;
                    if (goal != null && i < goal.Length)
                        position += (goal[i] - morphBase[i]) * amounts[m];
                }
                vertices[i].position = position;
            }
            internalMesh.UnlockVertexBuffer();
            // After writing, positions, bounds and the render clone are refreshed from the blended
            // vertices.
            UpdateGeometry();
            BuildRenderBuffer();
        }
        #endregion

        #region Picking
        /// <summary>
        /// Casts a ray (world space) against the object's faces. The result holds the nearest hit,
        /// or, when multiple is asked, every hit from the nearest on (NovaPickInfo.MultipleInfos).
        /// </summary>
        public NovaPickInfo IntersectionTest(Vector3 rayOrigin, Vector3 rayDirection, bool multiple)
        {
            NovaPickInfo info = new NovaPickInfo();
            if (internalMesh == null)
                return info;

            // The ray is brought into object space, so faces are tested on the stored positions
            // without transforming every vertex.
            Matrix inverse = WorldInverse;
            Vector3 origin = Vector3.TransformCoordinate(rayOrigin, inverse);
            // TransformNormal applies no translation. The direction need not be unit length, since
            // s is only compared against 0 and hit points are rebuilt in world space.
            Vector3 direction = Vector3.TransformNormal(rayDirection, inverse);
            List<Tuple<float, int, float, float, Vector3>> hits = new List<Tuple<float, int, float, float, Vector3>>();
            // Ray–triangle test in the Möller–Trumbore form: u and v are the barycentric weights
            // of v1 and v2, and s is the ray parameter.
            for (int f = 0; f < FacesCount; f++)
            {
                Vector3 v0 = positionOnlyVertices[Index(f * 3)], v1 = positionOnlyVertices[Index(f * 3 + 1)], v2 = positionOnlyVertices[Index(f * 3 + 2)];
                Vector3 e1 = v1 - v0, e2 = v2 - v0;
                Vector3 p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                // A ray parallel to the face plane gives a near-zero determinant; taking the
                // absolute value lets both front and back faces count.
                if (Math.Abs(det) < 1e-10f)
                    continue;
                Vector3 t = origin - v0;
                float u = Vector3.Dot(t, p) / det;
                if (u < 0 || u > 1)
                    continue;
                Vector3 q = Vector3.Cross(t, e1);
                float v = Vector3.Dot(direction, q) / det;
                if (v < 0 || u + v > 1)
                    continue;
                float s = Vector3.Dot(e2, q) / det;
                // Hits behind the ray origin are dropped.
                if (s < 0)
                    continue;
                // The distance is measured in world space from the original origin, so it is in
                // the same units as rayOrigin whatever the object's scaling.
                Vector3 world = Vector3.TransformCoordinate(origin + direction * s, worldMatrix);
                hits.Add(Tuple.Create((world - rayOrigin).Length(), f, u, v, world));
            }
            // Sorted nearest first; without multiple, only the first entry goes into the result.
            hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            foreach (Tuple<float, int, float, float, Vector3> hit in hits)
            {
                info.AddInfo(this, hit.Item1, hit.Item5, hit.Item2, hit.Item3, hit.Item4, multiple);
                if (!multiple)
                    break;
            }
            return info;
        }
        #endregion

        #region MXB
        /// <summary>
        /// The object's record: name, ID, parent, animation options, transform, position
        /// animation, options, material ID, geometry (NovaVertexGlobalVector3 vertices, indices,
        /// attribute table), compound physics parts and morphers. The caller writes no type byte.
        /// </summary>
        protected internal override void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
        {
            // The field order here must match LoadMXB exactly, since no tags or lengths mark these
            // fields.
            NovaResourceManager.Write(writer, name);
            writer.Write(ID);
            SaveParentToMXB(writer);
            base.SaveMXB(writer, options);
            NovaResourceManager.Write(writer, Position);
            NovaResourceManager.Write(writer, Rotation);
            NovaResourceManager.Write(writer, scaling);
            SaveAnimationsPositionToMXB(writer);

            // Flags are packed into one int, bit i for Flags()[i], so enabled and CastShadows
            // alone give 3. The 18 flags use bits 0 to 17; inserting one in the middle would shift
            // every later bit.
            bool[] flags = Flags();
            int bits = 0;
            for (int i = 0; i < flags.Length; i++)
                bits |= flags[i] ? 1 << i : 0;
            writer.Write(bits);
            // Visibility is written from the field, already clamped by its setter.
            foreach (float value in new float[] { visibility, RenderSphereRadius, RenderFallOff, Mass, Damping })
                writer.Write(value);
            writer.Write(AlphaTestValue);
            writer.Write((int)PhysicGeometryType);
            // 0 stands for no material.
            writer.Write(material == null ? 0 : material.ID);

            // A vertex count of 0 means no geometry data follows.
            writer.Write(internalMesh == null ? 0 : VerticesCount);
            if (internalMesh != null)
            {
                writer.Write(FacesCount);
                writer.Write(Is32bits);
                NovaVertexGlobalVector3[] vertices = (NovaVertexGlobalVector3[])internalMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.ReadOnly, VerticesCount);
                internalMesh.UnlockVertexBuffer();
                // Each vertex is 13 floats followed by the int matrixIndices, 56 bytes, in the
                // order LoadMXB reads them back.
                for (int i = 0; i < vertices.Length; i++)
                {
                    // A morphed object saves its own vertices, not the blend.
                    NovaVertexGlobalVector3 v = vertices[i];
                    if (morphBase != null)
                        v.position = morphBase[i];
                    foreach (float value in new float[] { v.position.X, v.position.Y, v.position.Z, v.weight0, v.weight1, v.weight2, v.normal.X, v.normal.Y, v.normal.Z, v.tu, v.tv, v.tu2, v.tv2 })
                        writer.Write(value);
                    writer.Write(v.matrixIndices);
                }
                // Each index is 2 or 4 bytes depending on the Is32bits value written just before.
                for (int i = 0; i < FacesCount * 3; i++)
                    if (Is32bits)
                        writer.Write(indices32[i]);
                    else
                        writer.Write(indices[i]);
                // Five ints per range, in the order LoadMXB puts them back into the attribute
                // table.
                writer.Write(subObjects.Count);
                foreach (NovaSubObject sub in subObjects)
                    foreach (int value in new int[] { sub.AttributeRange.AttributeId, sub.AttributeRange.FaceStart, sub.AttributeRange.FaceCount, sub.AttributeRange.VertexStart, sub.AttributeRange.VertexCount })
                        writer.Write(value);
            }

            writer.Write(compoundBoxes.Count);
            // Iterates by compoundBoxes.Count, reading boxAvatars and compoundMatrices at the same
            // index.
            for (int i = 0; i < compoundBoxes.Count; i++)
            {
                writer.Write((int)boxAvatars[i]);
                NovaResourceManager.Write(writer, compoundBoxes[i]);
                Matrix m = compoundMatrices[i];
                // Row by row, M11 to M44, the order LoadMXB rebuilds.
                foreach (float value in new float[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
                    writer.Write(value);
            }

            writer.Write(morphers.Count);
            foreach (NovaMorpher morpher in morphers)
                morpher.SaveMXB(writer);
        }

        protected internal override void LoadMXB(BinaryReader reader)
        {
            name = NovaResourceManager.ReadString(reader);
            // IDs are shifted by the scene's InternalIDDecal, and the material ID below gets the
            // same shift, so references within the loaded data stay consistent.
            ID = reader.ReadInt32() + ParentScene.InternalIDDecal;
            LoadParentFromMXB(reader);
            base.LoadMXB(reader);
            Position = NovaResourceManager.ReadVector3(reader);
            Rotation = NovaResourceManager.ReadVector3(reader);
            scaling = NovaResourceManager.ReadVector3(reader);
            LoadAnimationsPositionFromMXB(reader);

            int bits = reader.ReadInt32();
            // The bit count is taken from Flags(), so reading and writing agree; SetFlags assigns
            // by the same positions.
            bool[] flags = new bool[Flags().Length];
            for (int i = 0; i < flags.Length; i++)
                flags[i] = (bits & (1 << i)) != 0;
            SetFlags(flags);
            // Written straight into the field, so the stored value is not clamped again.
            visibility = reader.ReadSingle();
            RenderSphereRadius = reader.ReadSingle();
            RenderFallOff = reader.ReadSingle();
            Mass = reader.ReadSingle();
            Damping = reader.ReadSingle();
            AlphaTestValue = reader.ReadInt32();
            PhysicGeometryType = (PhysicGeometryTypes)reader.ReadInt32();
            // Assigned to the field, not the property, so no render buffer is built yet; SetMesh
            // below builds it with this material.
            material = ParentScene.GetMaterial(reader.ReadInt32() + ParentScene.InternalIDDecal);

            int vertexCount = reader.ReadInt32();
            if (vertexCount > 0)
            {
                int faceCount = reader.ReadInt32();
                // ReadBoolean matches the one-byte bool written by SaveMXB and picks the index
                // size read below.
                bool use32Bit = reader.ReadBoolean();
                NovaVertexGlobalVector3[] vertices = new NovaVertexGlobalVector3[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    float[] f = new float[13];
                    for (int i = 0; i < f.Length; i++)
                        f[i] = reader.ReadSingle();
                    vertices[v].position = new Vector3(f[0], f[1], f[2]);
                    vertices[v].weight0 = f[3];
                    vertices[v].weight1 = f[4];
                    vertices[v].weight2 = f[5];
                    vertices[v].normal = new Vector3(f[6], f[7], f[8]);
                    vertices[v].tu = f[9];
                    vertices[v].tv = f[10];
                    vertices[v].tu2 = f[11];
                    vertices[v].tv2 = f[12];
                    vertices[v].matrixIndices = reader.ReadInt32();
                }
                // Created directly in the NovaVertexGlobalVector3 layout, so SetMesh keeps it
                // without cloning.
                Mesh mesh = new Mesh(faceCount, vertexCount, (use32Bit ? MeshFlags.Use32Bit : 0) | MeshFlags.Managed, NovaVertexGlobalVector3.Format, DranoLiaCore.D3DDevice);
                mesh.SetVertexBufferData(vertices, LockFlags.None);
                if (use32Bit)
                {
                    int[] meshIndices = new int[faceCount * 3];
                    for (int i = 0; i < meshIndices.Length; i++)
                        meshIndices[i] = reader.ReadInt32();
                    mesh.SetIndexBufferData(meshIndices, LockFlags.None);
                }
                else
                {
                    short[] meshIndices = new short[faceCount * 3];
                    for (int i = 0; i < meshIndices.Length; i++)
                        meshIndices[i] = reader.ReadInt16();
                    mesh.SetIndexBufferData(meshIndices, LockFlags.None);
                }
                AttributeRange[] ranges = new AttributeRange[reader.ReadInt32()];
                for (int i = 0; i < ranges.Length; i++)
                {
                    ranges[i].AttributeId = reader.ReadInt32();
                    ranges[i].FaceStart = reader.ReadInt32();
                    ranges[i].FaceCount = reader.ReadInt32();
                    ranges[i].VertexStart = reader.ReadInt32();
                    ranges[i].VertexCount = reader.ReadInt32();
                }
                // The saved ranges become the attribute table, from which SetMesh rebuilds the
                // sub-objects.
                mesh.SetAttributeTable(ranges);
                SetMesh(mesh);
            }

            int compounds = reader.ReadInt32();
            for (int i = 0; i < compounds; i++)
            {
                // Compound parts are appended to the lists, which are not cleared first.
                boxAvatars.Add((PhysicGeometryTypes)reader.ReadInt32());
                compoundBoxes.Add(NovaResourceManager.ReadVector3(reader));
                float[] m = new float[16];
                for (int k = 0; k < 16; k++)
                    m[k] = reader.ReadSingle();
                compoundMatrices.Add(new Matrix { M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3], M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7], M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11], M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15] });
            }

            int morpherCount = reader.ReadInt32();
            for (int i = 0; i < morpherCount; i++)
                new NovaMorpher(this).LoadMXB(reader);
        }

        /// <summary>
        /// Bit order of the saved flags: index i is bit i in SaveMXB and f[i] in SetFlags, so the
        /// two lists must stay in step.
        /// </summary>
        private bool[] Flags()
        {
            return new bool[] { enabled, CastShadows, ReceiveShadows, Mirror, UseTrueReflection, Mate, ReverseCulling, DisableDepthWrite, DisableDepthTest, DisableFog, DisableEMBM,
                VertexPaint, ShadeAndPaint, InfiniteDistance, InverseFalloff, MultiPass, NeedAdditionnalsPasses, HasPhysicsGravity };
        }

        /// <summary>
        /// Expects at least 18 entries, as LoadMXB provides.
        /// </summary>
        private void SetFlags(bool[] f)
        {
            enabled = f[0]; CastShadows = f[1]; ReceiveShadows = f[2]; Mirror = f[3]; UseTrueReflection = f[4]; Mate = f[5]; ReverseCulling = f[6]; DisableDepthWrite = f[7]; DisableDepthTest = f[8];
            DisableFog = f[9]; DisableEMBM = f[10]; VertexPaint = f[11]; ShadeAndPaint = f[12]; InfiniteDistance = f[13]; InverseFalloff = f[14]; MultiPass = f[15]; NeedAdditionnalsPasses = f[16]; HasPhysicsGravity = f[17];
        }
        #endregion

        /// <summary>
        /// Starts without geometry; SetMesh or LoadMXB supplies it.
        /// </summary>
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
            // Computed once per frame ID; repeated calls in the same frame return early and leave
            // the matrices as they are.
            if (this.frameID == frameID) return;
            base.ComputeWorldMatrix(frameID);

            // Rebuilt on every new frame ID, so changes to Rotation take effect at the next frame.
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

            // Row-vector order, applied left to right: physics orientation, rotation, translation
            // to Position, then the parent's hierarchy matrix.
            worldHierarchyMatrix = localMatrix * rotationMatrix * Matrix.Translation(Position) * parentMatrix;
            globalPosition = new Vector3(worldHierarchyMatrix.M41, worldHierarchyMatrix.M42, worldHierarchyMatrix.M43);
            // While tweening, the global position is blended from the captured one: factor 0.25,
            // captured (0,0,0) and computed (8,0,0) give (2,0,0). Only the translation row is
            // replaced; the rotation stays as computed.
            if (tweeningFactor < 1.0f)
            {
                globalPosition = globalPosition * tweeningFactor + tweeningVector * (1.0f - tweeningFactor);
                worldHierarchyMatrix.M41 = globalPosition.X;
                worldHierarchyMatrix.M42 = globalPosition.Y;
                worldHierarchyMatrix.M43 = globalPosition.Z;
            }
            // Scaling is left out of worldHierarchyMatrix, so children inherit position and
            // orientation but not size.
            worldMatrix = Matrix.Scaling(scaling) * worldHierarchyMatrix;

            // Morphing runs here, before the bounds update, so world bounds follow the blended
            // shape.
            UpdateMorph();
            // The largest absolute axis scale, 3 for (1, -3, 2), is passed to the bounds as a
            // single factor.
            float scale = Math.Max(Math.Abs(scaling.X), Math.Max(Math.Abs(scaling.Y), Math.Abs(scaling.Z)));
            boundingInfo.UpdateWorldDatas(worldMatrix, scale);
            foreach (NovaSubObject sub in subObjects)
                sub.BoundingInfo.UpdateWorldDatas(worldMatrix, scale);
        }
        #endregion

        #region Animation
        /// <summary>
        /// Animates the entity, then its morphers at the same key.
        /// </summary>
        public override bool Animate(int level, int step)
        {
            // A false from the base skips the morphers as well.
            if (!base.Animate(level, step)) return false;

            // Morphers take the entity's current key, so they stay in step with its animation.
            foreach (NovaMorpher morpher in morphers)
                morpher.Animate(AnimationActualKey);

            return true;
        }

        public override void ResetInterpolators()
        {
            // Morphers are reset together with the entity's own interpolators.
            base.ResetInterpolators();
            foreach (NovaMorpher morpher in morphers)
                morpher.ResetInterpolators();
        }

        internal override void CaptureTweeningDatas()
        {
            // Starting at 0, the next ComputeWorldMatrix puts the object exactly at the captured
            // position; as tweeningFactor rises toward 1, it moves to the computed one.
            tweeningFactor = 0.0f;
            tweeningVector = globalPosition;
        }
        #endregion
    }
}
