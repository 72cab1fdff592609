using System.Runtime.InteropServices;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
	/// <summary>
    /// Represent a Nova vertex with all data which are pre-transformed and pre-lit in one vertex
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NovaVertexTL
    {
        /// <summary>
        /// Vertex position in screen width
        /// </summary>
        public float x;

		/// <summary>
        /// Vertex position in screen height
        /// </summary>
        public float y;

		/// <summary>
        /// Vertex Z position
        /// </summary>
        public float z;

		/// <summary>
        /// Factor for perspective calculation
        /// </summary>
        public float rhw;

		/// <summary>
        /// Pre-calculated diffuse color
        /// </summary>
        public int diffuse;

		/// <summary>
        /// Texture coordinate
        /// </summary>
        public float tu;

		/// <summary>
        /// Texture coordinate
        /// </summary>
        public float tv;

        /// <summary>
        /// The vertex format
        /// </summary>
        public static VertexFormats Format = (VertexFormats.Diffuse | VertexFormats.Texture1 | VertexFormats.PositionRhw);

        /// <summary>
        /// The complete structure size in byte
        /// </summary>
        public static int Stride = 7 * sizeof(float);
    }

	/// <summary>
	/// Represent a vertex which contain particle position with diffuse and texture coordinate
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
    public struct NovaVertexParticlesExtended
    {
        /// <summary>
        /// Vertex Position
        /// </summary>
        public Vector3 position;

        /// <summary>
        /// diffuse color
        /// </summary>
        public int diffuse;

        /// <summary>
        /// texture coord
        /// </summary>
        public float tu;

        /// <summary>
        /// texture coord
        /// </summary>
        public float tv;

        /// <summary>
        /// The vertex format
        /// </summary>
        public static VertexFormats Format = (VertexFormats.Diffuse | VertexFormats.Texture1 | VertexFormats.Position);

        /// <summary>
        /// The complete structure size in byte
        /// </summary>
        public static int Stride = 24;
    }

    /// <summary>
    /// Transformed, coloured vertex without texture (the coloured-shadow quad).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NovaVertexTLNoTexture
    {
        public float x;

        public float y;

        public float z;

        public float rhw;

        public int diffuse;

        public static VertexFormats Format = (VertexFormats.Diffuse | VertexFormats.PositionRhw);

        public static int Stride = 5 * sizeof(float);
    }

    /// <summary>
    /// Vertex of the shader shadow volumes: position and face normal (NovaShadowShaderHelper.NovaShadowDeclaration).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NovaVertexShadow
    {
        public Vector3 position;

        public Vector3 normal;

        public static int Stride = 6 * sizeof(float);
    }
}
