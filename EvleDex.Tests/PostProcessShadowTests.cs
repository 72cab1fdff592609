/*
 * Rendering tests that record each draw call on DranoLiaCore.D3DDevice and check render targets,
 * primitive counts, render states and vertex contents. They cover bloom and other post-processes,
 * shadow volumes drawn in software and by shader, and shadow maps. Each test starts from
 * SceneWithCamera, adds boxes built by Box, sets up a post-process or shadow light, and takes one
 * frame's calls with RenderFrame. Value reads effect parameters through reflection so that shader
 * settings can be checked too. The screen is 320 × 240 in these checks, and the device's call list
 * is shared and cleared at the start of each frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class PostProcessShadowTests
    {
        // A box from -1 to 1 around the centre, front faces clockwise seen from outside.
        static NovaObject Box(NovaScene scene, string name, Vector3 centre, Vector3 size)
        {
            var p = new Vector3[8];
            var vertices = new CustomVertex.PositionNormalTextured[8];
            for (int i = 0; i < 8; i++)
            {
                p[i] = centre + new Vector3((i & 1) != 0 ? size.X : -size.X, (i & 2) != 0 ? size.Y : -size.Y, (i & 4) != 0 ? size.Z : -size.Z);
                // Only the position and a normal of (0, 1, 0) are filled in. Texture coordinates
                // stay at zero.
                vertices[i] = new CustomVertex.PositionNormalTextured { X = p[i].X, Y = p[i].Y, Z = p[i].Z, Ny = 1 };
            }
            var indices = new List<short>();
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    // b and c are the bits of the other two axes, and s sets this axis's bit on
                    // the positive side. For example, axis 1, side 1 gives b = 4, c = 1, s = 2,
                    // and q = 2, 6, 7, 3, which is the top face.
                    int b = 1 << ((axis + 1) % 3), c = 1 << ((axis + 2) % 3), s = side << axis;
                    short[] q = { (short)s, (short)(s | b), (short)(s | b | c), (short)(s | c) };
                    // This is the unit vector along this axis, negated for side 0.
                    Vector3 outward = new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0) * (side * 2 - 1);
                    // If the cross product of the first two edges points inward, the corner order
                    // is reversed.
                    if (Vector3.Dot(Vector3.Cross(p[q[1]] - p[q[0]], p[q[2]] - p[q[0]]), outward) < 0)
                        Array.Reverse(q);
                    // Each quad is split into two triangles that share the diagonal q[0] to q[2].
                    indices.AddRange(new[] { q[0], q[1], q[2], q[0], q[2], q[3] });
                }
            Mesh mesh = new Mesh(12, 8, MeshFlags.Managed, CustomVertex.PositionNormalTextured.Format, DranoLiaCore.D3DDevice);
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            mesh.SetIndexBufferData(indices.ToArray(), LockFlags.None);
            return scene.CreateObject(name, mesh);
        }

        static NovaScene SceneWithCamera()
        {
            NovaScene scene = Host.NewScene();
            NovaCamera camera = scene.CreateCamera("camera");
            // The camera sits above and behind the origin, looking at it.
            camera.Position = new Vector3(0, 6, -12);
            camera.Target = new NovaTarget(Vector3.Empty);
            return scene;
        }

        static List<DrawCall> RenderFrame(NovaScene scene)
        {
            // Animate(0) updates the scene without advancing time. The copy of the call list keeps
            // this frame's calls after the device list is cleared for the next frame.
            scene.Animate(0);
            DranoLiaCore.D3DDevice.DrawCalls.Clear();
            scene.Render();
            return new List<DrawCall>(DranoLiaCore.D3DDevice.DrawCalls);
        }

        static float[] Value(NovaPostProcess postProcess, string parameter)
        {
            // The effect is a non-public property, so it is read by reflection. Only X and Y are
            // returned, and a single-float parameter comes back in X.
            var effect = (Effect)typeof(NovaPostProcess).GetProperty("Effect", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(postProcess);
            Vector4 v = effect.GetValueVector(effect.GetParameter(null, parameter));
            return new[] { v.X, v.Y };
        }

        [Fact]
        public void BloomRendersTheSceneIntoItsTextureThenFourPassesToTheScreen()
        {
            NovaScene scene = SceneWithCamera();
            Box(scene, "box", Vector3.Empty, new Vector3(1, 1, 1));
            var bloom = (NovaBloomPostProcess)scene.CreateBloomPostProcess();
            bloom.GlowIntensity = 0.5f;
            scene.ActiveCamera.PostProcess = bloom;
            Assert.True(bloom.IsSupported);

            List<DrawCall> calls = RenderFrame(scene);
            Surface screen = DranoLiaCore.D3DDevice.GetRenderTarget(0);
            // There are five calls: the box into the bloom texture, then four full-screen quads.
            Assert.Equal(5, calls.Count);
            Assert.Same(((Texture)bloom.RenderTexture.DirectXTexture).GetSurfaceLevel(0), calls[0].RenderTarget);
            // Highlights into the quarter-size down target, blurred into the other one and back, then to the screen.
            Assert.Equal(80, calls[1].RenderTarget.Description.Width);
            Assert.Equal(60, calls[1].RenderTarget.Description.Height);
            Assert.Equal(80, calls[2].RenderTarget.Description.Width);
            // The blur goes back and forth: call 2 draws into the second small target, and call 3
            // draws back into the first.
            Assert.NotSame(calls[1].RenderTarget, calls[2].RenderTarget);
            Assert.Same(calls[1].RenderTarget, calls[3].RenderTarget);
            Assert.Same(screen, calls[4].RenderTarget);
            // Each pass is one triangle strip of two triangles drawn with depth testing off.
            for (int i = 1; i < 5; i++)
            {
                Assert.Equal(PrimitiveType.TriangleStrip, calls[i].PrimitiveType);
                Assert.Equal(2, calls[i].PrimitiveCount);
                Assert.False(calls[i].RenderState.ZBufferEnable);
            }
            Assert.Equal(new[] { 80f, 60f }, Value(bloom, "WindowSize"));
            Assert.Equal(0.5f, Value(bloom, "GlowIntensity")[0]);
            Assert.Equal(320, DranoLiaCore.RenderWidth);
        }

        [Fact]
        public void BlackAndWhiteAndCartoonBindTheRenderTextureAndTheirSettings()
        {
            NovaScene scene = SceneWithCamera();
            var grey = (NovaBlacknWhitePostProcess)scene.CreateBlacknWhitePostProcess();
            grey.Level = 4;
            scene.ActiveCamera.PostProcess = grey;
            // The scene has no objects, so the first call is the quad that draws the render
            // texture to the screen.
            DrawCall quad = RenderFrame(scene)[0];
            Assert.Same(grey.RenderTexture.DirectXTexture, quad.Textures[0]);
            Assert.Same(DranoLiaCore.D3DDevice.GetRenderTarget(0), quad.RenderTarget);
            Assert.Equal(4f, Value(grey, "level")[0]);

            var cartoon = (NovaCartoonPostProcess)scene.CreateCartoonPostProcess();
            cartoon.Pixels = 2;
            cartoon.Threshold = 0.25f;
            scene.ActiveCamera.PostProcess = cartoon;
            quad = RenderFrame(scene)[0];
            Assert.Same(cartoon.RenderTexture.DirectXTexture, quad.Textures[0]);
            // The cartoon shader is given the full screen size, not a reduced one.
            Assert.Equal(new[] { 320f, 240f }, Value(cartoon, "QuadScreenSize"));
            Assert.Equal(2f, Value(cartoon, "NPixels")[0]);
            Assert.Equal(0.25f, Value(cartoon, "Threshold")[0]);
            // The scene keeps both post-processes, although only one is on the camera.
            Assert.Equal(2, scene.PostProcesses.Count);

            // Removing a post-process takes it off the camera too.
            scene.RemovePostProcess(cartoon, true);
            Assert.Null(scene.ActiveCamera.PostProcess);
            Assert.Same(grey, Assert.Single(scene.PostProcesses));
        }

        class TintPostProcess : NovaPostProcess
        {
            /// <summary>
            /// The subclass reuses a built-in effect resource by name and adds nothing else.
            /// CreateCustomPostProcess builds it from the Type alone.
            /// </summary>
            protected internal TintPostProcess(NovaScene scene) : base(scene, "EvleDex.Special_Effects.PostProcess.Fx.blacknwhite.fx") { }
        }

        [Fact]
        public void TheSceneCreatesACustomPostProcessType()
        {
            NovaScene scene = SceneWithCamera();
            // These two settings are static and shared, so the 80 × 60 size the texture is created
            // at comes from here.
            DranoLiaCore.RenderWidth = 80;
            DranoLiaCore.RenderHeight = 60;
            NovaPostProcess custom = scene.CreateCustomPostProcess(typeof(TintPostProcess));
            Assert.IsType<TintPostProcess>(custom);
            Assert.Same(custom, Assert.Single(scene.PostProcesses));
            Assert.Equal(80, ((Texture)custom.RenderTexture.DirectXTexture).GetLevelDescription(0).Width);

            // Made at the size a render-to-texture pass left, its texture takes the screen's size when the scene is drawn into it.
            scene.ActiveCamera.PostProcess = custom;
            RenderFrame(scene);
            Assert.Equal(320, ((Texture)custom.RenderTexture.DirectXTexture).GetLevelDescription(0).Width);
            Assert.Equal(240, ((Texture)custom.RenderTexture.DirectXTexture).GetLevelDescription(0).Height);
        }

        [Fact]
        public void AShadowVolumeExtrudesTheSilhouetteAwayFromAPointLight()
        {
            NovaScene scene = SceneWithCamera();
            NovaObject box = Box(scene, "box", Vector3.Empty, new Vector3(1, 1, 1));
            box.CastShadows = true;
            NovaLight light = scene.CreateLight("light");
            light.Type = LightType.Point;
            light.Position = new Vector3(0, 5, 0);
            light.ColoredShadows = true;
            light.ShadowColor = System.Drawing.Color.FromArgb(128, 10, 20, 30);
            light.ShadowMethod = NovaLight.SupportedShadowMethods.ShadowVolumes;
            light.ShadowGenerator.AddShadowCaster(box);

            List<DrawCall> calls = RenderFrame(scene);
            // The shadow volume is the only call with position-only vertices.
            DrawCall volume = calls.Find(c => c.VertexFormat == VertexFormats.Position);
            // The top face is the only one lit: its 4 outer edges give 4 quads, its 2 triangles 2 caps each.
            Assert.Equal(12, volume.PrimitiveCount);
            // 36 vertices are 12 triangles × 3.
            Vector3[] v = (Vector3[])volume.StreamSource.Lock(0, typeof(Vector3), LockFlags.ReadOnly, 36);
            volume.StreamSource.Unlock();
            Vector3 l = light.GlobalPosition;
            for (int e = 0; e < 4; e++)
            {
                // Each edge quad takes 6 vertices. The near ends are at 0 and 1, and the extruded
                // ends at 2 and 4.
                Vector3 a = v[e * 6], b = v[e * 6 + 1], aFar = v[e * 6 + 2], bFar = v[e * 6 + 4];
                Assert.Equal(1f, a.Y);
                Assert.Equal(1f, b.Y);
                // The two ends are a whole side of the 2 m box apart, along x or along z.
                Assert.Equal(2f, Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z));
                // The far point lies on the ray from the light through the vertex, at 101 times
                // the distance. For corner (1, 1, 1) and light (0, 5, 0), a − l = (1, −4, 1), so
                // aFar = (101, −399, 101).
                Assert.True(((aFar - l) - (a - l) * 101).Length() < 1e-3f);
                Assert.True(((bFar - l) - (b - l) * 101).Length() < 1e-3f);
            }
            // The volume writes only to the stencil, with culling off so one pass covers both
            // sides. Front faces count up and back faces count down where the depth test fails.
            Assert.Equal((ColorWriteEnable)0, volume.RenderState.ColorWriteEnable);
            Assert.True(volume.RenderState.StencilEnable);
            Assert.True(volume.RenderState.TwoSidedStencilMode);
            Assert.Equal(Cull.None, volume.RenderState.CullMode);
            Assert.Equal(StencilOperation.Incr, volume.RenderState.StencilZBufferFail);
            Assert.Equal(StencilOperation.Decr, volume.RenderState.CounterClockwiseStencilZBufferFail);

            // Then the shadow colour over the screen where the stencil count is at least 1.
            DrawCall quad = calls[calls.IndexOf(volume) + 1];
            // The quad uses pre-transformed screen coordinates, so its corners are pixel
            // positions.
            Assert.Equal(VertexFormats.PositionRhw | VertexFormats.Diffuse, quad.VertexFormat);
            Assert.Equal(Compare.LessEqual, quad.RenderState.StencilFunction);
            Assert.Equal(1, quad.RenderState.ReferenceStencil);
            Assert.Equal(ColorWriteEnable.RedGreenBlueAlpha, quad.RenderState.ColorWriteEnable);
            NovaVertexTLNoTexture[] corners = (NovaVertexTLNoTexture[])quad.StreamSource.Lock(0, typeof(NovaVertexTLNoTexture), LockFlags.ReadOnly, 4);
            quad.StreamSource.Unlock();
            Assert.Equal(320f, corners[3].x);
            Assert.Equal(240f, corners[0].y);
            // Every corner carries the shadow colour, including its alpha of 128.
            Assert.All(corners, c => Assert.Equal(light.ShadowColor.ToArgb(), c.diffuse));

            // With shader shadows, a caster added from then on is drawn from its own volume mesh (12 faces and a
            // degenerate quad per edge) through ShadowShader.fx; the box added before keeps its software volume.
            light.ShaderShadows = true;
            NovaObject second = Box(scene, "second", new Vector3(4, 0, 0), new Vector3(1, 1, 1));
            second.CastShadows = true;
            light.ShadowGenerator.AddShadowCaster(second);
            calls = RenderFrame(scene);
            // The first box is still drawn from the same buffer as before.
            Assert.Equal(12, calls.Find(c => c.StreamSource == volume.StreamSource).PrimitiveCount);
            DrawCall shader = calls.Find(c => c.VertexDeclaration != null);
            Assert.Same(second.ShadowVB, shader.StreamSource);
            Assert.Same(second.ShadowIB, shader.Indices);
            Assert.Equal(36, shader.NumVertices);
            // The triangulated box has 12 edges plus 6 face diagonals, making 18 edges. Each adds
            // a degenerate quad of 2 triangles on top of the 12 faces: 12 + 36 = 48.
            Assert.Equal(12 + 18 * 2, shader.PrimitiveCount);
            Assert.True(shader.RenderState.TwoSidedStencilMode);

            // A frame with no caster drawn still tests the stencil: the quad shades nothing.
            box.CastShadows = second.CastShadows = false;
            quad = RenderFrame(scene).Find(c => c.VertexFormat == NovaVertexTLNoTexture.Format);
            Assert.True(quad.RenderState.StencilEnable);
            Assert.False(RenderFrame(scene).Exists(c => c.VertexFormat != NovaVertexTLNoTexture.Format && c.RenderState.StencilEnable));
        }

        [Fact]
        public void ShaderShadowBuffersAreKeptAcrossFrames()
        {
            NovaScene scene = SceneWithCamera();
            NovaObject box = Box(scene, "box", Vector3.Empty, new Vector3(1, 1, 1));
            box.CastShadows = true;
            NovaLight light = scene.CreateLight("light");
            light.Type = LightType.Point;
            light.Position = new Vector3(0, 5, 0);
            light.ShadowMethod = NovaLight.SupportedShadowMethods.ShadowVolumes;
            light.ShaderShadows = true;
            light.ShadowGenerator.AddShadowCaster(box);
            // These buffers are created by AddShadowCaster. Three rendered frames reuse the same
            // vertex and index buffers and dispose neither.
            VertexBuffer vertices = box.ShadowVB;
            IndexBuffer indices = box.ShadowIB;
            for (int frame = 0; frame < 3; frame++)
                Assert.Same(vertices, RenderFrame(scene).Find(c => c.VertexDeclaration != null).StreamSource);
            Assert.Same(indices, box.ShadowIB);
            Assert.False(vertices.Disposed || indices.Disposed);
        }

        [Fact]
        public void WithoutColouredShadowsTheLightIsAddedBackOutsideTheVolumes()
        {
            NovaScene scene = SceneWithCamera();
            NovaObject box = Box(scene, "box", new Vector3(0, 1, 0), new Vector3(1, 1, 1));
            NovaObject ground = Box(scene, "ground", Vector3.Empty, new Vector3(5, 0.1f, 5));
            box.CastShadows = true;
            NovaLight light = scene.CreateLight("light");
            light.Type = LightType.Point;
            light.Position = new Vector3(0, 5, 0);
            light.ShadowMethod = NovaLight.SupportedShadowMethods.ShadowVolumes;
            light.ShadowGenerator.AddShadowCaster(box);

            List<DrawCall> calls = RenderFrame(scene);
            int volume = calls.FindIndex(c => c.VertexFormat == VertexFormats.Position);
            // The two objects are drawn first, then the volume at index 2.
            Assert.Equal(2, volume);
            // Lights recorded on the device are matched to the scene light by position.
            Predicate<Light> lamp = l => l.Position == light.GlobalPosition;
            // The first pass draws both objects without this light.
            Assert.All(calls.GetRange(0, 2), c => Assert.False(c.Lights.Exists(lamp)));
            List<DrawCall> relit = calls.GetRange(volume + 1, calls.Count - volume - 1);
            Assert.Equal(2, relit.Count);
            Assert.Contains(relit, c => c.StreamSource == ground.VertexBuffer);
            Assert.All(relit, c =>
            {
                Assert.True(c.Lights.Exists(lamp));
                // The light is added back only where the stencil test passes, by additive One/One
                // blending.
                Assert.Equal(Compare.Greater, c.RenderState.StencilFunction);
                Assert.Equal(Blend.One, c.RenderState.SourceBlend);
                Assert.Equal(Blend.One, c.RenderState.DestinationBlend);
            });
            // The light is left switched off after the frame.
            Assert.False(light.Actived);
        }

        [Fact]
        public void AShadowMapTakesTheCastersAndDarkensOnlyTheReceivers()
        {
            NovaScene scene = SceneWithCamera();
            NovaObject caster = Box(scene, "caster", new Vector3(0, 2, 0), new Vector3(1, 1, 1));
            NovaObject ground = Box(scene, "ground", Vector3.Empty, new Vector3(5, 0.1f, 5));
            NovaObject other = Box(scene, "other", new Vector3(3, 1, 3), new Vector3(0.5f, 0.5f, 0.5f));
            caster.CastShadows = true;
            ground.ReceiveShadows = true;
            NovaLight light = scene.CreateLight("sun");
            light.Type = LightType.Directional;
            light.Position = new Vector3(0, 10, -5);
            light.Direction = new Vector3(0, -1, 0.5f);
            // The 256 × 256 target is what identifies the shadow map pass among the calls.
            light.ShadowMapSize = 256;
            // A directional light defaults to shadow maps.
            Assert.Equal(NovaLight.SupportedShadowMethods.ShadowMaps, light.ShadowMethod);
            light.ShadowGenerator.AddShadowCaster(caster);

            List<DrawCall> calls = RenderFrame(scene);
            int map = calls.FindIndex(c => c.RenderTarget.Description.Width == 256);
            Assert.True(map > 0);
            Assert.Equal(256, calls[map].RenderTarget.Description.Height);
            Assert.Same(caster.VertexBuffer, calls[map].StreamSource);
            // The caster's 12 triangles are drawn into the map.
            Assert.Equal(12, calls[map].PrimitiveCount);
            List<DrawCall> after = calls.GetRange(map + 1, calls.Count - map - 1);
            // After the map, only the receiver is drawn, onto the screen. The box that neither
            // casts nor receives is not drawn again.
            DrawCall received = Assert.Single(after);
            Assert.Same(ground.VertexBuffer, received.StreamSource);
            Assert.Same(DranoLiaCore.D3DDevice.GetRenderTarget(0), received.RenderTarget);
            Assert.DoesNotContain(calls, c => c.StreamSource == other.VertexBuffer && calls.IndexOf(c) > map);

            // A point light cannot use maps: the method falls back to none.
            NovaLight lamp = scene.CreateLight("lamp");
            lamp.Type = LightType.Point;
            lamp.ShadowMapSize = 64;
            // Setting a map size on a point light does not switch on shadow maps.
            Assert.Equal(NovaLight.SupportedShadowMethods.None, lamp.ShadowMethod);
        }
    }
}
