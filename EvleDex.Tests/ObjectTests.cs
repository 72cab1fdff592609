/*
 * Tests scene objects built from a hand-made mesh. Quads writes flat quads straight into a mesh's
 * buffers and attribute table, and each test passes that mesh to a fresh scene through
 * CreateObject. The tests read back counts, indices and sub-objects. They then check bounding
 * volumes before and after a transform, ray picking against the quads, and a morpher that blends
 * one object's vertices toward another's. World-space values are read only after scene.Animate has
 * run on the latest position, rotation, scaling or morph amount.
 */
using System;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class ObjectTests
    {
        /// <summary>
        /// Quads in the z = depths[i] planes spanning x and y from -1 to 1, facing -z, two faces and
        /// one attribute range each; vertices carry position, normal and two texture sets.
        /// </summary>
        internal static Mesh Quads(params float[] depths)
        {
            // Each quad owns four vertices and two faces. The vertex format holds ten floats a
            // vertex (position, normal, two texture pairs), hence 40 floats and 6 indices a quad.
            Mesh mesh = new Mesh(2 * depths.Length, 4 * depths.Length, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture2, DranoLiaCore.D3DDevice);
            float[] vertices = new float[40 * depths.Length];
            short[] indices = new short[6 * depths.Length];
            AttributeRange[] ranges = new AttributeRange[depths.Length];
            // Corners run top-left, top-right, bottom-left, bottom-right, so the indices b, b+1,
            // b+2 and b+2, b+1, b+3 split each quad into two triangles along its diagonal.
            float[,] corners = { { -1, 1 }, { 1, 1 }, { -1, -1 }, { 1, -1 } };
            for (int q = 0; q < depths.Length; q++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // u grows with x and v grows as y falls: corner (-1, 1) maps to (0, 0) and (1,
                    // -1) to (1, 1). The second texture set stores the same pair swapped.
                    float u = (corners[c, 0] + 1) / 2, v = (1 - corners[c, 1]) / 2;
                    Array.Copy(new float[] { corners[c, 0], corners[c, 1], depths[q], 0, 0, -1, u, v, v, u }, 0, vertices, (q * 4 + c) * 10, 10);
                }
                short b = (short)(q * 4);
                Array.Copy(new short[] { b, (short)(b + 1), (short)(b + 2), (short)(b + 2), (short)(b + 1), (short)(b + 3) }, 0, indices, q * 6, 6);
                // Attribute id q ties quad q to sub-object q once a multi-material is assigned, so
                // the face and vertex runs here must match the buffers written above.
                ranges[q] = new AttributeRange { AttributeId = q, FaceStart = 2 * q, FaceCount = 2, VertexStart = 4 * q, VertexCount = 4 };
            }
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            mesh.SetIndexBufferData(indices, LockFlags.None);
            mesh.SetAttributeTable(ranges);
            return mesh;
        }

        /// <summary>
        /// Vectors match when their difference is shorter than 1e-3, which absorbs float error from
        /// the rotation and picking math.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 1e-3f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void ObjectFromMeshHasCountsSubObjectsAndMovingBounds()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = scene.CreateObject("two quads", Quads(0, 2));
            Assert.Equal(8, obj.VerticesCount);
            Assert.Equal(4, obj.FacesCount);
            Assert.False(obj.Is32bits);
            // The second quad's index run repeats the first, offset by its four vertices.
            Assert.Equal(new short[] { 0, 1, 2, 2, 1, 3, 4, 5, 6, 6, 5, 7 }, obj.Indices);
            // The object's internal mesh is expected in the NovaVertexGlobalVector3 layout, which
            // the morpher test also reads back through that type.
            Assert.Equal(NovaVertexGlobalVector3.StrideSize, obj.InternalMesh.NumberBytesPerVertex);

            NovaMultiMaterial multi = scene.CreateMultiMaterial("multi");
            NovaFVFMaterial first = scene.CreateFVFMaterial("first"), second = scene.CreateFVFMaterial("second");
            multi.Add(first);
            multi.Add(second);
            // A two-entry multi-material yields one sub-object per attribute range, taking the
            // materials in the order they were added.
            obj.Material = multi;
            Assert.Equal(2, obj.SubObjects.Count);
            Assert.Same(first, obj.SubObjects[0].Material);
            Assert.Same(second, obj.SubObjects[1].Material);
            Assert.Equal(2, obj.SubObjects[1].AttributeRange.FaceCount);
            Assert.Equal(32, obj.StrideSize);

            // The box spans both planes z = 0 and z = 2. The sphere centred at (0, 0, 1) reaches
            // corner (1, 1, 2) at sqrt(1 + 1 + 1).
            Near(new Vector3(-1, -1, 0), obj.BoundingInfo.MinBox);
            Near(new Vector3(1, 1, 2), obj.BoundingInfo.MaxBox);
            Assert.Equal(Math.Sqrt(3), obj.BoundingInfo.SphereRadius, 3);

            obj.Position = new Vector3(10, 0, 0);
            obj.Rotation.Y = (float)(Math.PI / 2);
            obj.Scaling = new Vector3(2, 2, 2);
            scene.Animate(0);
            // The centre (0,0,1) turns to (2,0,0) after scaling and a quarter turn, then moves by (10,0,0).
            Near(new Vector3(12, 0, 0), obj.BoundingInfo.SphereCenterWorld);
            Assert.Equal(2 * Math.Sqrt(3), obj.BoundingInfo.SphereRadiusWorld, 3);
            // The world box is the per-axis minimum of the turned corners.
            Near(new Vector3(10, -2, -2), obj.BoundingInfo.MinBoxWorld);
            // Sub-object 1 holds the z = 2 quad: its centre (0, 0, 2) scales to (0, 0, 4), turns
            // to (4, 0, 0) and moves to (14, 0, 0).
            Near(new Vector3(14, 0, 0), obj.SubObjects[1].BoundingInfo.SphereCenterWorld);
        }

        [Fact]
        public void PickingARayThroughAQuad()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = scene.CreateObject("quad", Quads(0, 2));
            // Moving by 5 puts the quads in the planes z = 5 and z = 7, so a ray from z = -10
            // along +z meets them at distances 15 and 17.
            obj.Position = new Vector3(0, 0, 5);
            scene.Animate(0);

            NovaPickInfo pick = obj.IntersectionTest(new Vector3(0.5f, 0.25f, -10), new Vector3(0, 0, 1), false);
            Assert.True(pick.Hit);
            Assert.Same(obj, pick.Object);
            Assert.Equal(15f, pick.Distance, 3);
            Near(new Vector3(0.5f, 0.25f, 5), pick.ImpactPoint);
            Near(new Vector3(0, 0, -1), pick.Normal);
            // From the corner mapping in Quads, (0.5 + 1) / 2 = 0.75 and (1 - 0.25) / 2 = 0.375;
            // the second set holds the swapped pair.
            Assert.Equal(0.75f, pick.TextureCoordinates.X, 3);
            Assert.Equal(0.375f, pick.TextureCoordinates.Y, 3);
            Assert.Equal(0.375f, pick.TextureCoordinates2.X, 3);
            Assert.Equal(0.75f, pick.TextureCoordinates2.Y, 3);
            Assert.Same(obj.SubObjects[0], pick.SubObject);
            Assert.False(pick.HasMultipleInfos);

            // Asking for every hit gives both quads, the nearest first.
            NovaPickInfo all = obj.IntersectionTest(new Vector3(0.5f, 0.25f, -10), new Vector3(0, 0, 1), true);
            Assert.Equal(2, all.MultipleInfos.Count);
            Assert.Equal(17f, all.MultipleInfos[1].Distance, 3);
            Assert.Same(obj.SubObjects[1], all.MultipleInfos[1].SubObject);
            Assert.Equal(15f, all.Distance, 3);

            // x = 3 lies outside the quads' -1 to 1 span, and a ray pointing along -z from z = -10
            // leads away from both planes.
            Assert.False(obj.IntersectionTest(new Vector3(3, 0, -10), new Vector3(0, 0, 1), false).Hit);
            Assert.False(obj.IntersectionTest(new Vector3(0, 0, -10), new Vector3(0, 0, -1), false).Hit);
        }

        [Fact]
        public void MorpherBlendsVerticesTowardItsTarget()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = scene.CreateObject("morphed", Quads(0));
            NovaObject target = scene.CreateObject("target", Quads(2));
            // Amount 0.5, halfway between z = 0 and the target's z = 2, puts every vertex at z =
            // 1.
            NovaMorpher morpher = new NovaMorpher(obj);
            morpher.Target = target;
            morpher.Amount = 0.5f;
            scene.Animate(0);

            foreach (Vector3 p in obj.PositionOnlyVertices)
                Assert.Equal(1f, p.Z, 4);
            // The blend must reach the mesh's own vertex buffer, not just PositionOnlyVertices and
            // the bounding sphere.
            NovaVertexGlobalVector3[] vertices = (NovaVertexGlobalVector3[])obj.InternalMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.ReadOnly, 4);
            obj.InternalMesh.UnlockVertexBuffer();
            Assert.Equal(1f, vertices[3].position.Z, 4);
            Assert.Equal(1f, obj.BoundingInfo.SphereCenter.Z, 4);

            // The blend starts from the original vertices, not from the last blend.
            morpher.Amount = 1;
            scene.Animate(0);
            Assert.Equal(2f, obj.PositionOnlyVertices[0].Z, 4);
            morpher.Amount = 0;
            scene.Animate(0);
            // If the blend worked from the last result, Amount 0 would leave z at 2.
            Assert.Equal(0f, obj.PositionOnlyVertices[0].Z, 4);
        }
    }
}
