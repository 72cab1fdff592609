using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// Shared data of the shader shadow volumes.
    /// </summary>
    public static class NovaShadowShaderHelper
    {
        /// <summary>
        /// Declaration of NovaVertexShadow: position, then normal.
        /// </summary>
        public static readonly VertexElement[] NovaShadowDeclaration = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
            VertexElement.VertexDeclarationEnd,
        };
    }
}
