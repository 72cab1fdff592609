using System;
using System.IO;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// A single layout in a scene.
    /// </summary>
    public class NovaLayout : IDisposable
    {
        /// <summary>
        /// Typesafe object to associate extra information with this Layout.
        /// This property is not used by the engine for anything.
        /// </summary>
        public object Tag { get { return tag; } set { tag = value; } }

        NovaScene parent = null;
        LayoutEffects effect = LayoutEffects.None;
        NovaTexture texture = null;
        VertexBuffer vertexBuffer = null;
        /// <summary>
        /// Opaque white in ARGB, so the texture is drawn untinted by default; unchecked is needed
        /// because the value exceeds int.MaxValue.
        /// </summary>
        int color = unchecked((int)0xFFFFFFFF);
        bool enabled = true;
        /// <summary>
        /// Fractions of the parent viewport, not pixels: Prepare() scales them by its width and
        /// height, so 0 to 1 spans the whole viewport.
        /// </summary>
        float minx, miny, maxx, maxy;
        object tag = null;
        
        protected internal NovaLayout(NovaScene p)
        {
            parent = p;
            Create();
        }
        ~NovaLayout()
        {
            Clean();
        }
        
        internal void Create()
        {
            // Four vertices are enough for one quad drawn as a two-triangle strip. Pool.Default
            // resources must be released before a device reset, which is why Create and Clean are
            // separate from construction and disposal.
            vertexBuffer = new VertexBuffer(typeof(NovaVertexTL), 4, DranoLiaCore.D3DDevice,
                Usage.WriteOnly | Usage.Dynamic, NovaVertexTL.Format, Pool.Default);
        }
        internal void Clean()
        {
            // Safe to call more than once; the finalizer also calls it.
            if (vertexBuffer == null) return;
            vertexBuffer.Dispose(); vertexBuffer = null;
        }
        
        /// <summary>
        /// Technique for displaying this layout on the screen.
        /// </summary>
        public LayoutEffects Effect { get { return effect; } set { effect = value; } }
        /// <summary>
        /// The texture which this layout is using.
        /// </summary>
        public NovaTexture Texture { get { return texture; } set { texture = value; } }
        /// <summary>
        /// Name of the texture which this layout is using.
        /// </summary>
        public string TextureName { internal get { return Path.GetFileName(texture.LoadedTexture.Filename); } set { texture = new NovaTexture(value); } }
        /// <summary>
        /// Minimum X coordinate of this layout.
        /// </summary>
        public float MinX { get { return minx; } set { minx = value; } }
        /// <summary>
        /// Maximum X coordinate of this layout.
        /// </summary>
        public float MaxX { get { return maxx; } set { maxx = value; } }
        /// <summary>
        /// Minimum Y coordinate of this layout.
        /// </summary>
        public float MinY { get { return miny; } set { miny = value; } }
        /// <summary>
        /// Maximum Y coordinate of this layout.
        /// </summary>
        public float MaxY { get { return maxy; } set { maxy = value; } }
        /// <summary>
        /// Color which the image should be tinted.
        /// </summary>
        public int Color { get { return color; } set { color = value; } }
        
        /// <summary>
        /// Renders this layout.
        /// </summary>
        internal void Render()
        {
            int tex = 0; // just use stage 0 here
            // A disabled layout returns before touching any device state.
            if (!enabled) return;
            // None has no case, so the blend type set by the previous draw stays in effect.
            switch (effect)
            {
                case LayoutEffects.Negative:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Negative;
                    break;
                case LayoutEffects.Bright:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Bright;
                    break;
                case LayoutEffects.Dark:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Darker;
                    break;
                case LayoutEffects.SourceOne:
                    DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.SourceOne;
                    break;
            }
            DranoLiaCore.SetVertexBuffer(vertexBuffer, NovaVertexTL.Stride);
            // Both calls share tex by reference, so the second call works on whatever stage index
            // the first one leaves in it.
            DranoLiaCore.SetTexture(ref tex, texture, DranoLiaCore.NovaTextureOperations.DiffuseWithAlpha);
            DranoLiaCore.SetTexture(ref tex, null, DranoLiaCore.NovaTextureOperations.None);
            // Two triangles from the four vertices, in the strip order written by Prepare.
            DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
        /// <summary>
        /// Prepares the vertex buffer to render this layout.
        /// </summary>
        internal bool Prepare()
        {
            float x, y, x2, y2;
            
            // With viewport X 0 and width 800, minx 0.25 and maxx 0.75 give x 200 and x2 600.
            x = parent.Viewport.X + minx * parent.Viewport.Width;
            x2 = parent.Viewport.X + maxx * parent.Viewport.Width;
            y = parent.Viewport.Y + miny * parent.Viewport.Height;
            y2 = parent.Viewport.Y + maxy * parent.Viewport.Height;
            
            // The full texture, from 0 to 1 on both axes.
            return Prepare(x, y, x2, y2, 0, 0, 1, 1);
        }
        /// <summary>
        /// Prepares the vertex buffer to render this layout at the specified
        /// coordinate and size of a square.
        /// </summary>
        internal bool Prepare(float x, float y, float size)
        {
            // With x 100 and size 20, the square spans 90 to 110.
            float halfSize = size / 2; // half size

            float x1 = x - halfSize;
            float x2 = x + halfSize;
            float y1 = y - halfSize;
            float y2 = y + halfSize;
            
            return Prepare(x1, y1, x2, y2, 0, 0, 1, 1);
        }
        /// <summary>
        /// Prepares the vertex buffer to render this layout at the specified
        /// coordinates.
        /// </summary>
        internal bool Prepare(float x, float y, float x2, float y2,
                                float tu, float tv, float tu2, float tv2)
        {   // find vertices
            // Discard gives no previous contents, so all four vertices must be rewritten on every
            // call.
            NovaVertexTL[] verts = (NovaVertexTL[])vertexBuffer.Lock(0, LockFlags.Discard);
            
            // Converts pixels into units of whole screens on a TotalX by TotalY grid. This screen
            // covers one unit cell at DecomposeX, with DecomposeY counted from the bottom row.
            if (DranoLiaCore.DecomposeRender)
            {
                // find decompose rect on uv
                // finale coordinates
                float cdx = x / parent.Viewport.Width * DranoLiaCore.TotalX;
                float cdy = y / parent.Viewport.Height * DranoLiaCore.TotalY;
                float cdx2 = x2 / parent.Viewport.Width * DranoLiaCore.TotalX;
                float cdy2 = y2 / parent.Viewport.Height * DranoLiaCore.TotalY;
                // parent rect
                float pdx = DranoLiaCore.DecomposeX;
                float pdx2 = DranoLiaCore.DecomposeX + 1;
                // With TotalY 3 and DecomposeY 0, this cell spans 2 to 3, the bottom row.
                float pdy = DranoLiaCore.TotalY - 1f - DranoLiaCore.DecomposeY;
                float pdy2 = DranoLiaCore.TotalY - 1f - DranoLiaCore.DecomposeY + 1;
                // Strict comparisons, so a quad that only touches this screen's edge counts as
                // outside.
                if (!(
                    cdx < pdx2 &&
                    cdy < pdy2 &&
                    cdx2 > pdx &&
                    cdy2 > pdy))
                {
                    vertexBuffer.Unlock();
                    return false; // rendering this texture will result into nothing (and crashes in some cases)
                }
                // Texture coordinates shrink by the clipped fraction. With cdx 0.5, cdx2 1.5 and
                // pdx 1, tu grows by 0.5 of the width.
                tu += (Math.Max(cdx, pdx) - cdx) / (cdx2 - cdx);
                tu2 -= (cdx2 - Math.Min(cdx2, pdx2)) / (cdx2 - cdx);
                tv += (Math.Max(cdy, pdy) - cdy) / (cdy2 - cdy);
                tv2 -= (cdy2 - Math.Min(cdy2, pdy2)) / (cdy2 - cdy);
                // Clamp the quad to this screen's cell after the texture coordinates have used the
                // unclamped values.
                cdx = Math.Max(cdx, pdx);
                cdx2 = Math.Min(cdx2, pdx2);
                cdy = Math.Max(cdy, pdy);
                cdy2 = Math.Min(cdy2, pdy2);
                // Subtracts whole screens until the left edge is local to this screen, in the
                // range 0 to 1.
                while (cdx >= 1)
                {
                    cdx -= 1f;
                    cdx2 -= 1f;
                }
                while (cdy >= 1)
                {
                    cdy -= 1f;
                    cdy2 -= 1f;
                }
                x = cdx * parent.Viewport.Width;
                y = cdy * parent.Viewport.Height;
                x2 = cdx2 * parent.Viewport.Width;
                y2 = cdy2 * parent.Viewport.Height;
            }
            
            // Strip order 0 (x,y), 1 (x,y2), 2 (x2,y), 3 (x2,y2) gives triangles 0-1-2 and 1-2-3.
            // Reordering breaks the quad.
            verts[0].x = x; verts[0].y = y;
            verts[0].tu = tu; verts[0].tv = tv;
            verts[1].x = x; verts[1].y = y2;
            verts[1].tu = tu; verts[1].tv = tv2;
            verts[2].x = x2; verts[2].y = y;
            verts[2].tu = tu2; verts[2].tv = tv;
            verts[3].x = x2; verts[3].y = y2;
            verts[3].tu = tu2; verts[3].tv = tv2;
            for (int i = 0; i < 4; i++)
            {
                // rhw 1 marks the vertices as pre-transformed, so x and y are screen pixels.
                verts[i].rhw = 1;
                // Every corner gets the same color, so the tint is uniform.
                verts[i].diffuse = color;
            }
            vertexBuffer.Unlock();
            return true;
        }
        
        /// <summary>
        /// Release the resources used by this layout.
        /// </summary>
        public void Dispose()
        {
            Clean();
            // The layout disposes its texture, including one assigned through Texture.
            if (texture != null) texture.Dispose();
        }
        
        
        /// <summary>
        /// The values look like flags, but Render matches only single values, so combined values
        /// pick no blend type.
        /// </summary>
        public enum LayoutEffects
        {
            None=0,
            Negative=1,
            Bright=2,
            Dark=4,
            SourceOne=8, // same with AlphaBlendTypes.SourceOne
        }
    }
}
