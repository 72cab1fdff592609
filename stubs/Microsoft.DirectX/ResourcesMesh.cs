// Stand-in for Managed DirectX 9: D3DX meshes (BaseMesh, Mesh) over in-memory vertex, index and attribute data,
// with real adjacency, layout-converting Clone and Geometry.ComputeTangentFrame.
using System;
using System.Collections.Generic;

namespace Microsoft.DirectX.Direct3D
{
    public struct MeshOptions
    {
        internal MeshFlags flags;
        /// <summary>
        /// The other MeshFlags bits are stored in flags but have no property here. Only Use32Bit
        /// can be read back.
        /// </summary>
        public bool Use32Bit => (flags & MeshFlags.Use32Bit) != 0;
    }

    public abstract unsafe class BaseMesh : IDisposable
    {
        static readonly int[] typeSizes = { 4, 8, 12, 16, 4, 4, 4, 8, 4, 4, 8, 4, 8, 4, 4, 4, 8, 0 };
        internal readonly VertexElement[] declaration;
        internal readonly MeshFlags flags;
        internal int[] attributes;
        internal AttributeRange[] attributeTable = new AttributeRange[0];

        internal BaseMesh(int numFaces, int numVertices, MeshFlags options, VertexElement[] declaration, VertexFormats fvf, Device device)
        {
            this.declaration = declaration;
            flags = options;
            VertexFormat = fvf;
            Device = device;
            NumberFaces = numFaces;
            NumberVertices = numVertices;
            NumberBytesPerVertex = VertexInformation.GetDeclarationVertexSize(declaration, 0);
            VertexBuffer = new VertexBuffer(device, numVertices * NumberBytesPerVertex, Usage.None, fvf, Pool.Managed);
            IndexBuffer = new IndexBuffer(device, numFaces * 3 * (Options.Use32Bit ? 4 : 2), !Options.Use32Bit);
            attributes = new int[numFaces];
        }

        public Device Device { get; }
        public VertexBuffer VertexBuffer { get; }
        public IndexBuffer IndexBuffer { get; }
        public int NumberFaces { get; }
        public int NumberVertices { get; }
        public int NumberBytesPerVertex { get; }
        public VertexFormats VertexFormat { get; }
        public MeshOptions Options => new MeshOptions { flags = flags };
        public bool Disposed { get; private set; }
        public AttributeRange[] GetAttributeTable() => (AttributeRange[])attributeTable.Clone();

        public GraphicsStream LockVertexBuffer(LockFlags flags) => VertexBuffer.Lock(0, 0, flags);
        public Array LockVertexBuffer(Type typeVertex, LockFlags flags, params int[] ranks) => VertexBuffer.Lock(0, typeVertex, flags, ranks);
        public void UnlockVertexBuffer() => VertexBuffer.Unlock();
        public GraphicsStream LockIndexBuffer(LockFlags flags) => IndexBuffer.Lock(0, 0, flags);
        public Array LockIndexBuffer(Type typeIndex, LockFlags flags, params int[] ranks) => IndexBuffer.Lock(0, typeIndex, flags, ranks);
        public void UnlockIndexBuffer() => IndexBuffer.Unlock();

        internal static int TypeSize(DeclarationType t) => typeSizes[(int)t];

        // The first element with that usage and index, or null.
        internal VertexElement? Element(DeclarationUsage usage, int index)
        {
            foreach (VertexElement e in declaration)
                if (e.Stream == 0 && e.DeclarationUsage == usage && e.UsageIndex == index)
                    return e;
            return null;
        }

        internal float* Vertex(int v, int offset) => (float*)(VertexBuffer.data + v * NumberBytesPerVertex + offset);

        // D3DXDeclaratorFromFVF.
        internal static VertexElement[] FvfDeclaration(VertexFormats fvf)
        {
            var list = new List<VertexElement>();
            short offset = 0;
            void Add(DeclarationType t, DeclarationUsage u, int index)
            {
                list.Add(new VertexElement(0, offset, t, DeclarationMethod.Default, u, (byte)index));
                offset += (short)TypeSize(t);
            }
            int f = (int)fvf, position = f & (int)VertexFormats.PositionMask;
            if (position == (int)VertexFormats.PositionRhw)
                Add(DeclarationType.Float4, DeclarationUsage.PositionTransformed, 0);
            else if (position == (int)VertexFormats.PositionW)
                Add(DeclarationType.Float4, DeclarationUsage.Position, 0);
            else if (position != 0)
            {
                Add(DeclarationType.Float3, DeclarationUsage.Position, 0);
                int betas = Math.Max(0, (position - 4) / 2);
                bool indices = betas > 0 && (fvf & (VertexFormats.LastBetaUByte4 | VertexFormats.LastBetaD3DColor)) != 0;
                if (betas > (indices ? 1 : 0))
                    Add((DeclarationType)(betas - (indices ? 2 : 1)), DeclarationUsage.BlendWeight, 0);
                if (indices)
                    Add((fvf & VertexFormats.LastBetaUByte4) != 0 ? DeclarationType.Ubyte4 : DeclarationType.Color, DeclarationUsage.BlendIndices, 0);
            }
            if ((fvf & VertexFormats.Normal) != 0)
                Add(DeclarationType.Float3, DeclarationUsage.Normal, 0);
            if ((fvf & VertexFormats.PointSize) != 0)
                Add(DeclarationType.Float1, DeclarationUsage.PointSize, 0);
            if ((fvf & VertexFormats.Diffuse) != 0)
                Add(DeclarationType.Color, DeclarationUsage.Color, 0);
            if ((fvf & VertexFormats.Specular) != 0)
                Add(DeclarationType.Color, DeclarationUsage.Color, 1);
            for (int i = 0; i < (f >> 8 & 15); i++)
                Add((DeclarationType)new[] { 1, 2, 3, 0 }[f >> (16 + 2 * i) & 3], DeclarationUsage.TextureCoordinate, i);
            list.Add(VertexElement.VertexDeclarationEnd);
            return list.ToArray();
        }

        // For each edge k (vertices k, k+1) of each face, a face sharing that edge by positions within epsilon, else -1.
        public void GenerateAdjacency(float epsilon, int[] adjacency)
        {
            int n = NumberVertices, posOffset = Element(DeclarationUsage.Position, 0)?.Offset ?? 0;
            var order = new int[n];
            var same = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                same[i] = -1;
            }
            Array.Sort(order, (a, b) => Vertex(a, posOffset)[0].CompareTo(Vertex(b, posOffset)[0]));
            for (int i = 0; i < n; i++)
            {
                int a = order[i];
                if (same[a] >= 0)
                    continue;
                same[a] = a;
                float* p = Vertex(a, posOffset);
                for (int j = i + 1; j < n && Vertex(order[j], posOffset)[0] - p[0] <= epsilon; j++)
                {
                    float* q = Vertex(order[j], posOffset);
                    if (same[order[j]] < 0 && Math.Abs(q[1] - p[1]) <= epsilon && Math.Abs(q[2] - p[2]) <= epsilon)
                        same[order[j]] = a;
                }
            }
            var edges = new Dictionary<long, List<int>>();
            long Key(int e)
            {
                int a = same[IndexBuffer[e]], b = same[IndexBuffer[e - e % 3 + (e % 3 + 1) % 3]];
                return (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
            }
            for (int e = 0; e < NumberFaces * 3; e++)
            {
                if (!edges.TryGetValue(Key(e), out List<int> list))
                    edges[Key(e)] = list = new List<int>();
                list.Add(e);
            }
            for (int e = 0; e < NumberFaces * 3; e++)
            {
                adjacency[e] = -1;
                foreach (int other in edges[Key(e)])
                    if (other / 3 != e / 3)
                    {
                        adjacency[e] = other / 3;
                        break;
                    }
            }
        }

        // Copies the data into a mesh of the given layout: elements of the same usage and index are copied (the shorter
        // size), the others left zero.
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device) =>
            CopyInto(new Mesh(NumberFaces, NumberVertices, options, vertexFormat, device));

        public Mesh Clone(MeshFlags options, VertexElement[] declaration, Device device) =>
            CopyInto(new Mesh(NumberFaces, NumberVertices, options, declaration, device));

        Mesh CopyInto(Mesh mesh)
        {
            foreach (VertexElement d in mesh.declaration)
            {
                VertexElement? s = d.Stream == 0 ? Element(d.DeclarationUsage, d.UsageIndex) : null;
                if (s == null)
                    continue;
                int bytes = Math.Min(TypeSize(d.DeclarationType), TypeSize(s.Value.DeclarationType));
                for (int v = 0; v < NumberVertices; v++)
                    Buffer.MemoryCopy(Vertex(v, s.Value.Offset), mesh.Vertex(v, d.Offset), bytes, bytes);
            }
            for (int i = 0; i < NumberFaces * 3; i++)
                mesh.IndexBuffer[i] = IndexBuffer[i];
            mesh.attributes = (int[])attributes.Clone();
            mesh.attributeTable = GetAttributeTable();
            return mesh;
        }

        public void Dispose()
        {
            VertexBuffer.Dispose();
            IndexBuffer.Dispose();
            Disposed = true;
        }
    }

    public sealed class Mesh : BaseMesh
    {
        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexFormats vertexFormat, Device device)
            : base(numFaces, numVertices, options, FvfDeclaration(vertexFormat), vertexFormat, device) { }

        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexElement[] declaration, Device device)
            : base(numFaces, numVertices, options, (VertexElement[])declaration.Clone(), Fvf(declaration), device) { }

        // D3DX gives no FVF (0) for a declaration without an FVF equivalent.
        static VertexFormats Fvf(VertexElement[] declaration)
        {
            try
            {
                return VertexInformation.FormatFromDeclarator(declaration);
            }
            catch (DirectXException)
            {
                return VertexFormats.None;
            }
        }

        public void SetVertexBufferData(object data, LockFlags flags) => SetData(VertexBuffer, data);
        public void SetIndexBufferData(object data, LockFlags flags) => SetData(IndexBuffer, data);

        static void SetData(Resource r, object data)
        {
            Array a = data as Array;
            if (a == null)
            {
                a = Array.CreateInstance(data.GetType(), 1);
                a.SetValue(data, 0);
            }
            RawMemory.Copy(r.data, a, r.size, false);
        }

        public int[] LockAttributeBuffer(LockFlags flags) => (int[])attributes.Clone();
        public void UnlockAttributeBuffer(int[] dataAttribute) => Array.Copy(dataAttribute, attributes, Math.Min(dataAttribute.Length, attributes.Length));
        public void SetAttributeTable(AttributeRange[] table) => attributeTable = (AttributeRange[])table.Clone();
    }

    public static partial class Geometry
    {
        // Area-weighted per-vertex frames from positions and the input texture coordinates: dP/du, dP/dv and the face
        // normal summed over the faces of each vertex, the partials orthogonalized against the normal and normalized,
        // then written to the elements named by semantic/index (-1 = not wanted). In place, so no vertex is split:
        // adjacency and thresholds are not needed and no vertex mapping is returned (null).
        public static unsafe void ComputeTangentFrame(Mesh mesh, int textureInSemantic, int textureInIndex, int partialOutSemanticU,
            int partialOutIndexU, int partialOutSemanticV, int partialOutIndexV, int normalOutSemantic, int normalOutIndex,
            TangentOptions options, GraphicsStream adjacency, float partialEdgeThreshold, float singularPointThreshold,
            float normalEdgeThreshold, out GraphicsStream vertexMapping)
        {
            // The options argument is ignored, so the frames are always area weighted, wrapping is
            // never applied and U and V are each orthogonalized only against the normal. D3DX's
            // TangentOptions can select wrapping in U and V, other weightings and other
            // orthogonalization orders.
            int n = mesh.NumberVertices;
            int pos = mesh.Element(DeclarationUsage.Position, 0)?.Offset ?? 0;
            int tex = mesh.Element((DeclarationUsage)textureInSemantic, textureInIndex)?.Offset ?? -1;
            var frame = new float[3, n, 3];
            for (int f = 0; f < mesh.NumberFaces; f++)
            {
                int i0 = mesh.IndexBuffer[3 * f], i1 = mesh.IndexBuffer[3 * f + 1], i2 = mesh.IndexBuffer[3 * f + 2];
                float* p0 = mesh.Vertex(i0, pos), p1 = mesh.Vertex(i1, pos), p2 = mesh.Vertex(i2, pos);
                var e1 = new[] { p1[0] - p0[0], p1[1] - p0[1], p1[2] - p0[2] };
                var e2 = new[] { p2[0] - p0[0], p2[1] - p0[1], p2[2] - p0[2] };
                float du1 = 0, dv1 = 0, du2 = 0, dv2 = 0;
                if (tex >= 0)
                {
                    float* t0 = mesh.Vertex(i0, tex), t1 = mesh.Vertex(i1, tex), t2 = mesh.Vertex(i2, tex);
                    du1 = t1[0] - t0[0];
                    dv1 = t1[1] - t0[1];
                    du2 = t2[0] - t0[0];
                    dv2 = t2[1] - t0[1];
                }
                float det = du1 * dv2 - du2 * dv1, r = det == 0 ? 0 : 1 / det;
                for (int k = 0; k < 3; k++)
                {
                    float u = (e1[k] * dv2 - e2[k] * dv1) * r, v = (e2[k] * du1 - e1[k] * du2) * r;
                    float nk = e1[(k + 1) % 3] * e2[(k + 2) % 3] - e1[(k + 2) % 3] * e2[(k + 1) % 3];
                    foreach (int i in new[] { i0, i1, i2 })
                    {
                        frame[0, i, k] += u;
                        frame[1, i, k] += v;
                        frame[2, i, k] += nk;
                    }
                }
            }
            int[] semantics = { partialOutSemanticU, partialOutSemanticV, normalOutSemantic };
            int[] indices = { partialOutIndexU, partialOutIndexV, normalOutIndex };
            for (int i = 0; i < n; i++)
                for (int w = 2; w >= 0; w--)
                {
                    if (w < 2)
                    {
                        float d = frame[w, i, 0] * frame[2, i, 0] + frame[w, i, 1] * frame[2, i, 1] + frame[w, i, 2] * frame[2, i, 2];
                        for (int k = 0; k < 3; k++)
                            frame[w, i, k] -= d * frame[2, i, k];
                    }
                    float len = (float)Math.Sqrt(frame[w, i, 0] * frame[w, i, 0] + frame[w, i, 1] * frame[w, i, 1] + frame[w, i, 2] * frame[w, i, 2]);
                    VertexElement? e = semantics[w] < 0 ? null : mesh.Element((DeclarationUsage)semantics[w], indices[w]);
                    for (int k = 0; k < 3; k++)
                    {
                        if (len > 0)
                            frame[w, i, k] /= len;
                        if (e != null && BaseMesh.TypeSize(e.Value.DeclarationType) >= 12)
                            mesh.Vertex(i, e.Value.Offset)[k] = frame[w, i, k];
                    }
                }
            vertexMapping = null;
        }
    }
}
