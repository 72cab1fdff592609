/*
 * Keeps the render state of one submesh of a parent NovaObject: an attribute range whose id picks
 * the material, its index buffers, a camera distance used by two sort comparers, the flags for
 * each pass, and a visibility that falls back to the parent's value. Occlusion testing runs in
 * order: BeginOcclusionQuery creates the query and a filled bounding box on first use,
 * EndOcclusionQuery closes the test, and GetOcclusionQueryResult reads the visible pixel count,
 * either waiting for it or not. Invalidate drops only the query. Clone shares the index buffers
 * with its source but copies the bounding info. Dispose releases every buffer the instance holds.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// Descriptor about a submesh of an object
    /// </summary>
    public class NovaSubObject : ICloneable, IDisposable
    {
        /// <summary>
        /// Gets the bounding box vertices buffer
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public VertexBuffer BoundingBoxVB
        {
            get { return boundingBoxVB; }
        }
        /// <summary>
        /// Gets the bounding box indices buffer
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public IndexBuffer BoundingBoxIB
        {
            get { return boundingBoxIB; }
        }
        /// <summary>
        /// Use strips when rendering
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool UseStrips
        {
            get { return useStrips; }
            set { useStrips = value; }
        }
        /// <summary>
        /// The subobject attribute range
        /// </summary>
        AttributeRange attributeRange;
        /// <summary>
        /// The subobject attribute Id
        /// </summary>
        internal int MaterialIndex { get { return attributeRange.AttributeId; } set { attributeRange.AttributeId = value; } }
        /// <summary>
        /// Number of instanced objects
        /// </summary>
        internal int CumulateCount { get { return cumulateCount; } set { cumulateCount = value; } }
        /// <summary>
        /// Instanced objects cumulate buffer
        /// </summary>
        internal IndexBuffer IBCumulate { get { return ibCumulate; } set { ibCumulate = value; } }
        /// <summary>
        /// System memory index buffer (can be NULL)
        /// </summary>
        internal IndexBuffer IBSystem { get { return ibSystem; } set { ibSystem = value; } }

        /// <summary>
        /// Sorts by ascending camera distance, nearest first; a at 2.0 and b at 5.0 gives -1, so a
        /// comes first. Its signature fits Comparison&lt;NovaSubObject&gt; for List.Sort.
        /// </summary>
        internal static int FrontToBackCompare(NovaSubObject a, NovaSubObject b)
        {
            if (a.DistanceToCamera < b.DistanceToCamera) return -1;
            else if (a.DistanceToCamera > b.DistanceToCamera) return 1;
            else return 0;
        }

        /// <summary>
        /// The same test with the signs swapped, so the farthest submesh sorts first; a at 2.0 and
        /// b at 5.0 gives 1.
        /// </summary>
        internal static int BackToFrontCompare(NovaSubObject a, NovaSubObject b)
        {
            if (a.DistanceToCamera > b.DistanceToCamera) return -1;
            else if (a.DistanceToCamera < b.DistanceToCamera) return 1;
            else return 0;
        }

        internal bool NeedBumpPass { get { return needBumpPass; } set { needBumpPass = value; } }
        internal bool NeedAmbientPass { get { return needAmbientPass; } set { needAmbientPass = value; } }
        internal bool NeedReflectionPass { get { return needReflectionPass; } set { needReflectionPass = value; } }

        internal NovaBoundingInfo BoundingInfo { get { return boundingInfo; } set { boundingInfo = value; } }
        internal float DistanceToCamera { get { return distanceToCamera; } set { distanceToCamera = value; } }
        internal AttributeRange AttributeRange { get { return attributeRange; } set { attributeRange = value; } }
        internal int InitialAttributeID { get { return initialAttributeID; } set { initialAttributeID = value; } }

        NovaObject parentObject = null;
        int initialAttributeID = 0;
        int stripsCount = 0;

        NovaBoundingInfo boundingInfo = new NovaBoundingInfo();
        IndexBuffer ib = null;
        IndexBuffer ibCumulate = null;
        IndexBuffer ibSystem = null;

        float distanceToCamera = 0.0f;

        bool needBumpPass = false;
        bool needAmbientPass = false;
        bool needReflectionPass = false;

        /// <summary>
        /// -1 is the marker for using the parent's visibility; the Visibility setter keeps exactly
        /// -1 and clamps every other value.
        /// </summary>
        float visibility = -1.0f;
        int cumulateCount = 0;
        bool useStrips = true;

        internal Vector3[] WorldVertices = null;
        internal Matrix CachedWorldMatrix = Matrix.Zero;

        /// <remarks>For occlusion testing</remarks>
        Query query = null;
        VertexBuffer boundingBoxVB = null;
        IndexBuffer boundingBoxIB = null;

        /// <summary>
        /// The parent is stored as given; Material, IsFirstRender and an inherited Visibility all
        /// read through it, so it must be non-null before they are used.
        /// </summary>
        internal NovaSubObject(NovaObject parent) { this.parentObject = parent; }

        /// <summary>
        /// The object material
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(EvleDex.UI.NovaMaterialTypeConverter))]
        [System.ComponentModel.Category("Infos")]
        public NovaMaterial Material
        {
            get
            {
                // With no parent material the shared empty material is returned. A multi-material
                // is indexed by the attribute id, so setting MaterialIndex changes which material
                // this submesh reports.
                NovaMaterial mat = parentObject.Material;

                if (mat == null) return NovaFVFMaterial.EmptyMaterial;

                if (mat is NovaMultiMaterial)
                {
                    return (mat as NovaMultiMaterial).GetMaterial(AttributeRange.AttributeId);
                }
                else
                {
                    return mat;
                }
            }
        }

        internal int StripsCount { get { return stripsCount; } set { stripsCount = value; } }

        /// <summary>
        /// The parent object
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public NovaObject Parent { get { return parentObject; } set { parentObject = value; } }
        [System.ComponentModel.Category("Infos")]
        /// <summary>
        /// True if the material is transparent
        /// </summary>
        public bool IsTransparent { get { if (Material == null) return false; else return Material.IsTransparent; } }
        /// <summary>
        /// Get True if the object is in the first render
        /// </summary>
        [System.ComponentModel.Category("Infos")]
        public bool IsFirstRender { get { return parentObject.FirstRender; } }
        /// <summary>
        /// True if the material is Opacity
        /// </summary>
        [System.ComponentModel.Category("Infos")]
        public bool IsOpacity { get { if (Material == null) return false; else return Material.IsOpacity; } }

        /// <summary>
        /// Mesh index buffer
        /// </summary>
        internal IndexBuffer IndexBuffer { get { return ib; } set { ib = value; } }

        /// <summary>
        /// Local object visibility. Default -1 to use the parent object visibility
        /// </summary>
        [System.ComponentModel.Category("Options")]
        public float Visibility
        {
            get
            {
                // Any own value of 0 or more wins; a negative value defers to the parent.
                if (visibility >= 0.0f) return visibility;
                else return parentObject.Visibility;
            }
            set
            {
                visibility = value;
                
                // Only exact -1 escapes clamping: -0.5 becomes 0.0 and 1.7 becomes 1.0. Passing
                // -0.5 therefore does not restore inheritance.
                if (visibility != -1)
                {
                    if (visibility < 0.0f) visibility = 0.0f;
                    else if (visibility > 1.0f) visibility = 1.0f;
                }
            }
        }

        internal void Invalidate()
        {
            // Only the query is released; the bounding box buffers stay, so the next
            // BeginOcclusionQuery builds a new query without generating the box again.
            if (query != null)
            {
                query.Dispose();
                query = null;
            }
        }
        internal void BeginOcclusionQuery()
        {
            // The query is built lazily on the first Begin. The box is generated only when its
            // vertex buffer is still null, which keeps it across Invalidate calls.
            if (query == null)
            {
                // Query object Initialization
                query = new Query(DranoLiaCore.D3DDevice, QueryType.Occlusion);

                // Bounding Box initialization
                if (boundingBoxVB == null)
                {
                    boundingInfo.GenerateFillBoxObject(ref boundingBoxVB, ref boundingBoxIB);
                }
            }

            // Begin is issued on every call, so each Begin must be paired with EndOcclusionQuery
            // before the result is read.
            query.Issue(IssueFlags.Begin);
        }
        internal void EndOcclusionQuery()
        {
            // Calling End without a prior Begin does nothing instead of failing.
            if (query == null) return;
            query.Issue(IssueFlags.End);
        }
        internal int GetOcclusionQueryResult(bool poll)
        {
            // With no query the result is 1, so a submesh that was never tested counts as visible.
            if (query == null) return 1;

            if (poll)
            {
                int pixels;
                bool done;
                // This spins with flush set until the data is ready, blocking the caller until the
                // GPU finishes the query.
                do
                {
                    pixels = (int)query.GetData(typeof(int), true, out done);
                } while (!done);
                return pixels;
            }
            else
            {
                bool done;
                int pixels = (int)query.GetData(typeof(int), false, out done);
                // A result that is not ready yet is reported as 1 pixel, which treats the submesh
                // as visible instead of culling it on missing data.
                if (!done) return 1;

                return pixels;
            }
        }

        #region ICloneable Membri di

        /// <summary>
        /// Clone the object
        /// </summary>
        /// <returns>New object</returns>
        public object Clone()
        {
            // The clone keeps the same parent and attribute range and gets its own copy of the
            // bounding info. The index buffer and system buffer references are shared, not copied.
            // The query, the bounding box buffers, the cumulate buffer, the flags and the
            // visibility are left at their defaults.
            NovaSubObject obj = new NovaSubObject(parentObject);
            obj.attributeRange = attributeRange;
            obj.BoundingInfo = new NovaBoundingInfo(boundingInfo);
            obj.ib = ib;
            obj.stripsCount = stripsCount;
            obj.ibSystem = ibSystem;
            return obj;
        }

        #endregion

        #region IDisposable Membri di

        /// <summary>
        /// Dispose the unmanaged objects
        /// </summary>
        public void Dispose()
        {
            // Each buffer is checked for Disposed first, so a buffer already released elsewhere,
            // such as one shared with a clone, is skipped.
            if (ib != null && !ib.Disposed) ib.Dispose();
            if (ibSystem != null && !ibSystem.Disposed) ibSystem.Dispose();
            // The occlusion query, its bounding box and the cumulate buffer are this sub-object's own.
            Invalidate();
            if (boundingBoxVB != null && !boundingBoxVB.Disposed) boundingBoxVB.Dispose();
            if (boundingBoxIB != null && !boundingBoxIB.Disposed) boundingBoxIB.Dispose();
            if (ibCumulate != null && !ibCumulate.Disposed) ibCumulate.Dispose();
        }

        #endregion
    }
}
