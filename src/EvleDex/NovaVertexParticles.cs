/*
 * Describes a particle vertex for Direct3D as a 3D position plus a packed diffuse color.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    #region VertexFormat definitions
    public struct NovaVertexParticles
    {
        public Vector3 position;
        public int    diffuse;
        public static VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
        /// <summary>
        /// Three floats plus one int gives 12 + 4 = 16 bytes per vertex.
        /// </summary>
        public static int Stride = sizeof(float)*3+sizeof(int);
    }
    #endregion
}
