using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// Vertex of the object meshes: position, three blend weights, four bone indices (low byte
    /// first), normal and two texture coordinate sets, in FVF order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NovaVertexGlobalVector3
    {
        public Vector3 position;
        public float weight0, weight1, weight2;
        public int matrixIndices;
        public Vector3 normal;
        public float tu, tv;
        public float tu2, tv2;

        public static readonly VertexFormats Format = VertexFormats.PositionBlend4 | VertexFormats.LastBetaUByte4 | VertexFormats.Normal | VertexFormats.Texture2;

        public static readonly int StrideSize = Marshal.SizeOf(typeof(NovaVertexGlobalVector3));
    }
}
