/*
 * Runs a scene renderer end to end on one shared Direct3D device that records every draw. Each
 * test builds a scene through Host.NewScene, renders a frame and checks the recorded DrawCall
 * list: world, view and projection matrices, render targets, render states, lights and textures.
 * Helpers build meshes and boxes, add a camera and render a frame after animating to a given time.
 * The device and the DranoLiaCore flags outlive each scene, so lights are switched off at the end
 * and the Mirrors flag is restored in a finally block. Expected matrices and screen points assume
 * a 320 by 240 screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class RenderPipelineTests
    {
        /// <summary>
        /// Every test shares this device. Its DrawCalls list, light slots, render targets and
        /// present count carry over from one test to the next, which is why RenderFrame clears the
        /// list first and why SwitchOff exists.
        /// </summary>
        static Device Device => DranoLiaCore.D3DDevice;

        /// <summary>
        /// Compares the length of the difference vector, so the tolerance bounds the distance
        /// between the two points rather than each coordinate on its own.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).Length() < tolerance, $"expected {expected}, got {actual}");
        }

        static void Near(Matrix expected, Matrix actual)
        {
            // Flattens each matrix row by row into its sixteen cells so the two can be compared
            // cell by cell; one cell differing by 1e-4 or more fails the assertion.
            Func<Matrix, float[]> cells = m => new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
            Assert.True(cells(expected).Zip(cells(actual), (e, a) => Math.Abs(e - a)).All(d => d < 1e-4f), $"expected {expected}, got {actual}");
        }

        // A mesh of the given corners and triangles, one sub-object.
        static Mesh MakeMesh(Vector3[] corners, short[] triangles)
        {
            // Eight floats per corner match the vertex format below: the position, then a zero
            // normal and zero texture coordinates, so these meshes carry geometry only.
            float[] v = corners.SelectMany(c => new[] { c.X, c.Y, c.Z, 0, 0, 0, 0, 0 }).ToArray();
            // The face count is the index count divided by three; for the box, 36 indices give the
            // 12 triangles the tests expect as PrimitiveCount.
            Mesh mesh = new Mesh(triangles.Length / 3, corners.Length, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, Device);
            mesh.SetVertexBufferData(v, LockFlags.None);
            mesh.SetIndexBufferData(triangles, LockFlags.None);
            return mesh;
        }

        static NovaObject Box(NovaScene scene, string name, Vector3 position)
        {
            Vector3[] c = new Vector3[8];
            // Bits 0, 1 and 2 of the corner index pick -1 or +1 for x, y and z, giving the eight
            // corners of a 2-unit cube centred on the object; corner 7, for example, is (1,1,1).
            for (int i = 0; i < 8; i++)
                c[i] = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
            // Twelve triangles, two per face, over the eight corners. Placing the box afterwards
            // makes its world matrix a plain translation, which
            // OnlyObjectsInsideTheFrustumAreDrawn checks.
            NovaObject obj = scene.CreateObject(name, MakeMesh(c, new short[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }));
            obj.Position = position;
            return obj;
        }

        static NovaCamera Camera(NovaScene scene, Vector3 position, Vector3 target)
        {
            NovaCamera camera = scene.CreateCamera("camera");
            camera.Position = position;
            camera.Target = new NovaTarget(target);
            return camera;
        }

        static List<DrawCall> RenderFrame(NovaScene scene, int step = 0)
        {
            // Animating first lets interpolated values such as an animated FOV or light multiplier
            // take the step's value in this frame. The list is cleared only after animating, so it
            // holds the render's draws alone, and it is copied so later clears leave the returned
            // list intact.
            scene.Animate(step);
            Device.DrawCalls.Clear();
            scene.Render();
            return new List<DrawCall>(Device.DrawCalls);
        }

        [Fact]
        public void CameraGivesViewAndProjection()
        {
            NovaScene scene = Host.NewScene();
            NovaCamera camera = Camera(scene, new Vector3(0, 2, -10), new Vector3(0, 2, 0));
            camera.FOV = (float)Math.PI / 3;
            camera.NearClip = 1;
            camera.FarClip = 100;
            RenderFrame(scene);

            Matrix view = Matrix.LookAtLH(new Vector3(0, 2, -10), new Vector3(0, 2, 0), new Vector3(0, 1, 0));
            Matrix projection = Matrix.PerspectiveFovLH((float)Math.PI / 3, 320f / 240f, 1, 100);
            Near(view, Device.Transform.View);
            Near(projection, Device.Transform.Projection);
            Near(view, scene.ViewMatrix);
            Near(projection, scene.ProjectionMatrix);
            Near(view * projection, DranoLiaCore.TransformMatrix);
            // A point on the line of sight lands at the centre of the screen.
            Vector3 screen = Vector3.Project(new Vector3(0, 2, 50), scene.Viewport, scene.ProjectionMatrix, scene.ViewMatrix, Matrix.Identity);
            // (0,2,50) lies straight ahead of the camera at (0,2,-10), so it projects to
            // (160,120), half of 320 by 240; only the depth is left free.
            Near(new Vector3(160, 120, screen.Z), screen);

            // Without a target the camera looks along its rotated +Z.
            camera.Target = null;
            // A quarter turn about y turns the forward +Z axis into +X.
            camera.Rotation = new Vector3(0, (float)Math.PI / 2, 0);
            RenderFrame(scene);
            // The target sits one unit along the turned axis: (0,2,-10) plus (1,0,0).
            Near(new Vector3(1, 2, -10), camera.TargetPosition);
            // (10,2,-10) is ten units along the turned line of sight, so in view space it lies on
            // the view axis at depth 10.
            Near(new Vector3(0, 0, 10), Vector3.TransformCoordinate(new Vector3(10, 2, -10), Device.Transform.View));

            // An animated field of view reaches the projection; a locked one ignores writes.
            camera.FOVInterpolator.Datas = new[]
            {
                new NovaFloatInterpolator.KeyFrame(0, 0.5f, 0, 0),
                new NovaFloatInterpolator.KeyFrame(10 * scene.AnimationKeyStep, 1.5f, 0, 0),
            };
            camera.FOVInterpolator.Ready = true;
            camera.Animated = true;
            camera.AnimationEnd = 10 * scene.AnimationKeyStep;
            // With updates locked, the write of 2 below is ignored and the interpolator sets the
            // FOV. Halfway through the ten steps it gives 0.5 + (1.5 - 0.5) / 2 = 1, and the
            // projection is rebuilt from that 1.
            camera.CanUpdateFOV = false;
            camera.FOV = 2;
            RenderFrame(scene, 5 * scene.AnimationKeyStep);
            Assert.Equal(1f, camera.FOV, 4);
            Near(Matrix.PerspectiveFovLH(1, 320f / 240f, 1, 100), Device.Transform.Projection);
        }

        [Fact]
        public void OnlyObjectsInsideTheFrustumAreDrawn()
        {
            NovaScene scene = Host.NewScene();
            // The camera looks down +Z from z = -10. 'behind' at z = -20 is behind it and 'aside'
            // at x = 50 falls outside the side planes, so only 'seen' is drawn.
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            Box(scene, "seen", new Vector3(1, 0, 0));
            Box(scene, "behind", new Vector3(0, 0, -20));
            NovaObject aside = Box(scene, "aside", new Vector3(50, 0, 0));

            DrawCall call = Assert.Single(RenderFrame(scene));
            Near(Matrix.Translation(1, 0, 0), call.World);
            // Twelve primitives: the whole box goes out in one draw.
            Assert.Equal(12, call.PrimitiveCount);

            // An object with a bounding object is culled by that object's bounds.
            NovaObject bounded = Box(scene, "bounded", Vector3.Empty);
            // 'bounded' sits at the origin, plainly in view, yet it is skipped while its bounding
            // object is out of view. Once 'aside' moves to x = -1, three draws follow: 'seen',
            // 'aside' itself and 'bounded'.
            bounded.BoundingObject = aside;
            Assert.Single(RenderFrame(scene));
            aside.Position = new Vector3(-1, 0, 0);
            Assert.Equal(3, RenderFrame(scene).Count);
        }

        [Fact]
        public void OcclusionQueriesBracketEachDraw()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaObject box = Box(scene, "box", Vector3.Empty);
            scene.OcclusionCulling = true;
            Assert.Single(RenderFrame(scene));
            // The sub-object's query result from the first frame is 12, and the second frame,
            // which follows a non-zero result, still draws the box.
            Assert.Equal(12, box.SubObjects[0].GetOcclusionQueryResult(true));
            Assert.Single(RenderFrame(scene));
        }

        [Fact]
        public void RenderSphereFallOffAndInfiniteDistance()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaObject near = Box(scene, "near", new Vector3(0, 0, 0));
            NovaObject far = Box(scene, "far", new Vector3(0, 0, 40));
            // 'far' at z = 40 has its nearest face at z = 39, 49 from the camera, which is beyond
            // the 20-unit sphere, so only 'near' is drawn. A fall-off of 0.5 of the radius starts
            // the fade at 10.
            near.RenderSphereRadius = far.RenderSphereRadius = 20;
            near.RenderFallOff = 0.5f;
            DrawCall call = Assert.Single(RenderFrame(scene));
            Near(Matrix.Identity, call.World);
            // The near box's nearest face is 9 away, under the fall-off start (10): fully visible.
            Assert.Equal(1f, near.SubObjects[0].Visibility);

            // Past the fall-off start the sub-object fades with the distance.
            near.Position = new Vector3(0, 0, 6);
            RenderFrame(scene);
            // At z = 6 the nearest face is at z = 5, 15 from the camera. That is 5 past the start,
            // divided by the 20-unit radius, so the visibility is 1 - 0.25 = 0.75.
            Assert.Equal(1 - (15f - 10f) / 20f, near.SubObjects[0].Visibility, 4);

            // An inverse fall-off hides what is inside the sphere.
            far.RenderSphereRadius = 0;
            // A radius of 0 takes the sphere off 'far'. With the fall-off inverted, 'near' at z =
            // 6 is inside its sphere and is no longer drawn, so no draw has a z translation of 6.
            near.InverseFalloff = true;
            Assert.DoesNotContain(RenderFrame(scene), c => c.World.M43 == 6);

            // An infinite-distance object follows the camera and is never culled by distance.
            NovaObject sky = Box(scene, "sky", new Vector3(0, 0, 1000));
            sky.InfiniteDistance = true;
            Assert.Contains(RenderFrame(scene), c => c.World.M43 == 1000);
            // Turned, its box around the camera still holds the camera.
            sky.Rotation = new Vector3(0, (float)(Math.PI / 2), 0);
            // With a 0.5 radius the draw still appears; the check finds it by the world z
            // translation, which stays at 1000.
            sky.RenderSphereRadius = 0.5f;
            Assert.Contains(RenderFrame(scene), c => c.World.M43 == 1000);
        }

        [Fact]
        public void TransparentSubObjectsComeAfterOpaqueOnesBackToFront()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaFVFMaterial glass = scene.CreateFVFMaterial("glass");
            // An alpha below 1 makes the material transparent; both glass boxes share it.
            glass.Alpha = 0.5f;
            NovaObject nearGlass = Box(scene, "near glass", new Vector3(0, 0, -4));
            NovaObject farGlass = Box(scene, "far glass", new Vector3(0, 0, 8));
            Box(scene, "far wall", new Vector3(3, 0, 10));
            Box(scene, "near wall", new Vector3(-3, 0, 2));
            nearGlass.Material = farGlass.Material = glass;

            List<DrawCall> calls = RenderFrame(scene);
            // The two opaque walls come first, at z = 2 then z = 10. The glass follows from back
            // to front, z = 8 before z = -4, so the nearer glass blends over the farther one.
            Assert.Equal(new float[] { 2, 10, 8, -4 }, calls.Select(c => c.World.M43));
            // Both transparent draws blend; the last one uses InvSourceAlpha as its destination
            // factor.
            Assert.All(calls.Skip(2), c => Assert.True(c.RenderState.AlphaBlendEnable));
            Assert.Equal(Blend.InvSourceAlpha, calls[3].RenderState.DestinationBlend);
        }

        // The device outlives the test's scene: its light is switched off for the next tests.
        static void SwitchOff(NovaScene scene, NovaLight light)
        {
            // The render after disabling turns the light's device slot off, as
            // LightReachesTheDeviceAndFollowsItsMultiplier checks.
            light.Enabled = false;
            scene.Render();
        }

        [Fact]
        public void LightReachesTheDeviceAndFollowsItsMultiplier()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            Box(scene, "box", Vector3.Empty);
            NovaLight light = scene.CreateLight("spot");
            light.Type = LightType.Spot;
            light.Position = new Vector3(0, 5, 0);
            light.Target = new NovaTarget(Vector3.Empty);
            // Colours are sent scaled by the multiplier. Red 255 gives 0.5 at a multiplier of 0.5,
            // and green 100 gives 0.5 × 100 / 255 ≈ 0.196.
            light.DiffuseColor = System.Drawing.Color.FromArgb(255, 100, 50);
            light.SpecularColor = System.Drawing.Color.FromArgb(0, 0, 255);
            light.Multiplicator = 0.5f;
            light.Range = 30;
            light.SetAttenuation(0, 0.25f, 0);
            light.Falloff = 1;
            light.InnerConeAngle = 0.2f;
            light.OuterConeAngle = 0.4f;

            DrawCall call = Assert.Single(RenderFrame(scene));
            // The frame's light is picked out by its range of 30 among the draw's lights. The
            // device slot is the one indexed by the light's Number.
            Light sent = Assert.Single(call.Lights, l => l.Range == 30);
            Light slot = Device.Lights[light.Number];
            Assert.True(slot.Enabled);
            Assert.Equal(LightType.Spot, sent.Type);
            Near(new Vector3(0, 5, 0), sent.Position);
            // The spot's direction is its target minus its position, (0,0,0) - (0,5,0), and it is
            // not normalised.
            Near(new Vector3(0, -5, 0), sent.Direction);
            Assert.Equal(0.5f, sent.DiffuseColor.Red, 3);
            Assert.Equal(0.5f * 100 / 255f, sent.DiffuseColor.Green, 3);
            Assert.Equal(0.5f, sent.SpecularColor.Blue, 3);
            Assert.Equal(new float[] { 0, 0.25f, 0, 1, 0.2f, 0.4f }, new[] { sent.Attenuation0, sent.Attenuation1, sent.Attenuation2, sent.Falloff, sent.InnerConeAngle, sent.OuterConeAngle });
            Assert.Same(light, Assert.Single(scene.ActiveLights));

            // An animated multiplier goes from 1 to 3 over ten frames.
            light.MultiplicatorInterpolator.Datas = new[]
            {
                new NovaFloatInterpolator.KeyFrame(0, 1, 0, 0),
                new NovaFloatInterpolator.KeyFrame(10 * scene.AnimationKeyStep, 3, 0, 0),
            };
            light.MultiplicatorInterpolator.Ready = true;
            light.Animated = true;
            light.AnimationEnd = 10 * scene.AnimationKeyStep;
            RenderFrame(scene, 5 * scene.AnimationKeyStep);
            // Halfway through ten steps from 1 to 3 gives 2, and the slot's red becomes 255 / 255
            // × 2 = 2.
            Assert.Equal(2f, light.Multiplicator, 3);
            Assert.Equal(2f, slot.DiffuseColor.Red, 3);

            // A disabled light is switched off on the device and leaves the frame's lights; enabled
            // again, it is back on the next render, even within the same frame.
            light.Enabled = false;
            // The list is cleared by hand and Render is called without Animate, so the change
            // shows within a single render.
            Device.DrawCalls.Clear();
            scene.Render();
            Assert.DoesNotContain(Assert.Single(Device.DrawCalls).Lights, l => l.Range == 30);
            Assert.False(slot.Enabled);
            Assert.Empty(scene.ActiveLights);
            // Re-enabled and rendered again with no new animation step, the slot is back on.
            // SwitchOff then leaves it off for later tests.
            light.Enabled = true;
            scene.Render();
            Assert.True(slot.Enabled);
            SwitchOff(scene, light);
        }

        [Fact]
        public void RenderTargetCameraDrawsIntoItsTexture()
        {
            NovaScene scene = Host.NewScene();
            NovaCamera main = Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaCamera mirror = Camera(scene, new Vector3(0, 0, 10), Vector3.Empty);
            // 64 by 32 gives this camera's projection an aspect of 2, against 320/240 for the
            // screen.
            mirror.CreateRenderTarget(64, 32, Format.A8R8G8B8);
            Box(scene, "box", Vector3.Empty);
            scene.BackgroundColorValue = new ColorValue(0f, 1f, 0f);

            List<DrawCall> calls = RenderFrame(scene);
            // Two draws of the one box: first into the camera's texture, then onto the screen.
            Assert.Equal(2, calls.Count);
            Surface target = ((Texture)mirror.RenderTarget.Texture).GetSurfaceLevel(0);
            Assert.Same(target, calls[0].RenderTarget);
            Near(Matrix.PerspectiveFovLH(mirror.FOV, 2, mirror.NearClip, mirror.FarClip), calls[0].Projection);
            Near(Matrix.LookAtLH(new Vector3(0, 0, 10), Vector3.Empty, new Vector3(0, 1, 0)), calls[0].View);
            // A texel of the camera's texture reads back as opaque green, 0xFF00FF00 in ARGB, so
            // the texture was cleared with the scene's background colour.
            Assert.Equal(0xFF00FF00u, (uint)mirror.RenderTarget.ReadTexel(3, 3).ToArgb());

            // The main render resumes on the back buffer with the main camera.
            Assert.Equal(320, calls[1].RenderTarget.Description.Width);
            Near(Matrix.PerspectiveFovLH(main.FOV, 320f / 240f, main.NearClip, main.FarClip), calls[1].Projection);
            Assert.Same(main, scene.ActiveCamera);
            // The render width is back to the screen's 320 after the texture pass.
            Assert.Equal(320, DranoLiaCore.RenderWidth);
        }

        [Fact]
        public void RenderToTextureScenesAreNotNestedInTheScreensScene()
        {
            NovaScene scene = Host.NewScene();
            NovaCamera main = Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaCamera textured = scene.CreateCamera("nested scenes");
            textured.CreateRenderTarget(64, 32, Format.A8R8G8B8);
            // A smart shader pass into its own texture, from every render: the camera's, the post-process's, the screen's.
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile("texture Glow : RenderColorTarget; technique T { pass P0 < string Script = \"RenderColorTarget0=Glow;\"; > { } pass P1 { } }"));
            Box(scene, "box", new Vector3(0, 0, 20)).Material = smart;
            main.PostProcess = scene.CreateBloomPostProcess();
            int presents = Device.PresentCount;

            // The device refuses a scene begun inside another, as Direct3D does.
            List<DrawCall> calls = RenderFrame(scene);
            // Widths name each draw's target: 64 is the camera's texture, 320 the screen-sized
            // targets, and 80 the post-process's smaller ones. Each 16 comes just before the box's
            // draw into 64 or 320, from the smart shader's first pass.
            Assert.Equal(new[] { 16, 64, 16, 320, 80, 80, 80, 320 }, calls.Select(c => c.RenderTarget.Description.Width));
            Assert.Same(Device.GetRenderTarget(0), calls[7].RenderTarget);
            // Removing the bloom before assigning black-and-white leaves one 320-wide scene
            // texture and one pass to the screen.
            scene.RemovePostProcess(main.PostProcess, true);
            main.PostProcess = scene.CreateBlacknWhitePostProcess();
            Assert.Equal(new[] { 16, 64, 16, 320, 320 }, RenderFrame(scene).Select(c => c.RenderTarget.Description.Width));
            scene.RemovePostProcess(main.PostProcess, true);
            calls = RenderFrame(scene);
            // Without a post-process the box's second pass goes straight to the screen.
            Assert.Equal(new[] { 16, 64, 16, 320 }, calls.Select(c => c.RenderTarget.Description.Width));
            Assert.Same(Device.GetRenderTarget(0), calls[3].RenderTarget);
            // Made the active camera, the camera with a texture draws into it, then to the screen.
            scene.ActiveCamera = textured;
            Assert.Equal(new[] { 16, 64, 16, 320 }, RenderFrame(scene).Select(c => c.RenderTarget.Description.Width));
            // Each of the four RenderFrame calls presented exactly once.
            Assert.Equal(presents + 4, Device.PresentCount);
        }

        [Fact]
        public void RenderTargetCamerasRenderInNumberOrder()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            // Names and creation order run against the numbers, yet the 32-wide camera numbered 1
            // renders before the 64-wide one numbered 2, and the screen comes last.
            NovaCamera first = scene.CreateCamera("numbered 2"), second = scene.CreateCamera("numbered 1");
            first.CreateRenderTarget(64, 32, Format.A8R8G8B8);
            second.CreateRenderTarget(32, 16, Format.A8R8G8B8);
            first.Number = 2;
            second.Number = 1;
            Box(scene, "box", new Vector3(0, 0, 20));
            Assert.Equal(new[] { 32, 64, 320 }, RenderFrame(scene).Select(c => c.RenderTarget.Description.Width));
        }

        static Surface Target(NovaTexture texture)
        {
            // Level 0 of the texture is the surface a render into it targets.
            return ((Texture)texture.DirectXTexture).GetSurfaceLevel(0);
        }

        [Fact]
        public void ARenderTargetCameraDrawsThroughItsPostProcessIntoItsTexture()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaCamera textured = Camera(scene, new Vector3(0, 0, 10), Vector3.Empty);
            textured.CreateRenderTarget(64, 64, Format.A8R8G8B8);
            Box(scene, "box", Vector3.Empty);
            Surface cameraTarget = ((Texture)textured.RenderTarget.Texture).GetSurfaceLevel(0);
            // The scene into the post-process's texture, its pass into the camera's texture, then the screen.
            textured.PostProcess = scene.CreateBlacknWhitePostProcess();
            List<DrawCall> calls = RenderFrame(scene);
            // The scene goes into the post-process's texture, its pass draws into the camera's
            // texture, then the main camera draws the box on the screen.
            Assert.Equal(new[] { Target(textured.PostProcess.RenderTexture), cameraTarget, Device.GetRenderTarget(0) }, calls.Select(c => c.RenderTarget));
            // The post-process pass samples the scene texture at stage 0.
            Assert.Same(textured.PostProcess.RenderTexture.DirectXTexture, calls[1].Textures[0]);
            // A post-process that changes targets opens the camera's texture for its last pass.
            scene.RemovePostProcess(textured.PostProcess, true);
            textured.PostProcess = scene.CreateBloomPostProcess();
            calls = RenderFrame(scene);
            // With bloom, the scene draw targets a 320-wide texture, three passes use 80-wide
            // ones, and the last pass writes the 64-wide camera texture before the screen draw.
            Assert.Equal(new[] { 320, 80, 80, 80, 64, 320 }, calls.Select(c => c.RenderTarget.Description.Width));
            Assert.Same(cameraTarget, calls[4].RenderTarget);
            Assert.Same(Device.GetRenderTarget(0), calls[5].RenderTarget);
            scene.RemovePostProcess(textured.PostProcess, true);
        }

        static NovaVertexTL[] Quad(DrawCall call)
        {
            // Reads back the vertices the draw used; the buffer is unlocked before the array is
            // inspected.
            NovaVertexTL[] quad = (NovaVertexTL[])call.StreamSource.Lock(0, LockFlags.ReadOnly);
            call.StreamSource.Unlock();
            return quad;
        }

        [Fact]
        public void LayoutDrawsItsTextureAtItsRectangle()
        {
            NovaScene scene = Host.NewScene();
            NovaCamera camera = Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaLayout layout = camera.CreateLayout();
            layout.Texture = new NovaTexture(8, 8, false);
            layout.MinX = 0.25f;
            layout.MaxX = 0.75f;
            layout.MinY = 0.5f;
            layout.MaxY = 1;
            // 0x80 alpha over white; every vertex of the quad carries this colour unchanged.
            layout.Color = unchecked((int)0x80FFFFFF);

            DrawCall call = Assert.Single(RenderFrame(scene));
            Assert.Equal(PrimitiveType.TriangleStrip, call.PrimitiveType);
            Assert.Same(layout.Texture.DirectXTexture, call.Textures[0]);
            Assert.False(call.RenderState.ZBufferEnable);
            Assert.True(call.RenderState.AlphaBlendEnable);
            Assert.Equal(NovaVertexTL.Format, call.VertexFormat);
            NovaVertexTL[] quad = Quad(call);
            // MinX and MaxX scale 320, MinY and MaxY scale 240. That gives x from 0.25 × 320 = 80
            // to 0.75 × 320 = 240 and y from 0.5 × 240 = 120 to 240, in strip order top-left,
            // bottom-left, top-right, bottom-right.
            Assert.Equal(new float[] { 80, 120, 80, 240, 240, 120, 240, 240 }, quad.SelectMany(v => new[] { v.x, v.y }));
            Assert.All(quad, v => Assert.Equal(unchecked((int)0x80FFFFFF), v.diffuse));

            // Each layout blends by its effect; one without an effect blends by its alpha.
            layout.Effect = NovaLayout.LayoutEffects.Negative;
            camera.CreateLayout().Texture = new NovaTexture(8, 8, false);
            List<DrawCall> calls = RenderFrame(scene);
            // The negative layout draws first with InvDestinationColor. The second, added later
            // with no effect, uses SourceAlpha with InvSourceAlpha.
            Assert.Equal(new[] { Blend.InvDestinationColor, Blend.SourceAlpha }, calls.Select(c => c.RenderState.SourceBlend).ToArray());
            Assert.Equal(Blend.InvSourceAlpha, calls[1].RenderState.DestinationBlend);
        }

        [Fact]
        public void OverlaysAreDrawnUnculledAndSolidAfterAWireframeScene()
        {
            NovaScene wireframe = Host.NewScene();
            Camera(wireframe, new Vector3(0, 0, -10), Vector3.Empty);
            Box(wireframe, "box", Vector3.Empty);
            wireframe.FillMode = FillMode.WireFrame;
            // The wireframe render leaves its fill mode on the shared device, yet the next scene's
            // layout must still be drawn solid and with culling off.
            Assert.Equal(FillMode.WireFrame, Assert.Single(RenderFrame(wireframe)).RenderState.FillMode);

            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty).CreateLayout().Texture = new NovaTexture(8, 8, false);
            DrawCall layout = Assert.Single(RenderFrame(scene));
            Assert.Equal(Cull.None, layout.RenderState.CullMode);
            Assert.Equal(FillMode.Solid, layout.RenderState.FillMode);
        }

        [Fact]
        public void LensFlareFollowsTheLightAndFadesAtTheBorder()
        {
            NovaScene scene = Host.NewScene();
            Camera(scene, new Vector3(0, 0, -10), Vector3.Empty);
            NovaLight light = scene.CreateLight("sun");
            NovaLensFlare lensFlare = new NovaLensFlare();
            lensFlare.BorderLimit = 100;
            lensFlare.Flares.Add(new NovaFlare { Position = 0.5f, Size = 10, Color = 0xFF8000, Texture = new NovaTexture(8, 8, false) });
            light.LensFlare = lensFlare;

            // Returns the flare's centre and alpha, or null when nothing is drawn, for a light put at
            // the given screen point.
            Func<float, float, float[]> flareFor = (x, y) =>
            {
                // Places the light by unprojecting the screen point at mid depth, using the
                // matrices the last render left on the scene; the RenderFrame call before the
                // first use sets them.
                light.Position = Vector3.Unproject(new Vector3(x + 0.25f, y + 0.25f, 0.5f), scene.Viewport, scene.ProjectionMatrix, scene.ViewMatrix, Matrix.Identity);
                List<DrawCall> calls = RenderFrame(scene);
                if (calls.Count == 0)
                    return null;
                NovaVertexTL[] quad = Quad(Assert.Single(calls));
                Assert.Equal(Blend.One, calls[0].RenderState.DestinationBlend);
                Assert.Equal(0xFF8000, quad[0].diffuse & 0xFFFFFF);
                Assert.NotNull(calls[0].Textures[0]);
                Assert.Same(lensFlare.Flares[0].Texture.DirectXTexture, calls[0].Textures[0]);
                // Corners 0 and 3 are opposite, so their mean is the quad's centre; the alpha is
                // the top byte of the diffuse colour.
                return new[] { (quad[0].x + quad[3].x) / 2, (quad[0].y + quad[3].y) / 2, (uint)quad[0].diffuse >> 24 };
            };
            RenderFrame(scene);
            // Halfway between the light and the centre of the screen, opaque while on screen.
            Assert.Equal(new float[] { 110, 90, 255 }, flareFor(60, 60));
            // (240 + 160) / 2 = 200 and (100 + 120) / 2 = 110.
            Assert.Equal(new float[] { 200, 110, 255 }, flareFor(240, 100));
            // 50 px past the right edge: half faded; past the border limit: not drawn.
            Assert.Equal(127f, flareFor(370, 120)[2]);
            // x = 370 is 50 past the 320 edge, half the 100 border limit, so the alpha is 255 ×
            // 0.5 truncated to 127. x = 430 is 110 past, beyond the limit, so nothing is drawn.
            Assert.Null(flareFor(430, 120));
            // Given to its light again once drawn, the flare keeps its texture.
            light.LensFlare = lensFlare;
            Assert.Equal(new float[] { 110, 90, 255 }, flareFor(60, 60));
            // A light behind the camera gives no flare.
            light.Position = new Vector3(0, 0, -20);
            // The scene holds no objects, so with no flare the frame has no draws at all.
            Assert.Empty(RenderFrame(scene));
            SwitchOff(scene, light);
        }

        // A camera with a unit sphere for collisions, and a wall across x = 5 facing it.
        static NovaCamera WalledCamera(out NovaScene scene)
        {
            scene = Host.NewScene();
            // Two triangles in the plane x = 5, spanning ±10 in y and z.
            scene.CreateObject("wall", MakeMesh(new[] { new Vector3(5, -10, -10), new Vector3(5, 10, -10), new Vector3(5, -10, 10), new Vector3(5, 10, 10) }, new short[] { 0, 1, 2, 1, 3, 2 }));
            NovaCamera camera = scene.CreateCamera("camera");
            camera.CheckCollisions = true;
            // With a unit ellipsoid the camera stops one unit short of a face.
            camera.Ellipsoid = new Vector3(1, 1, 1);
            scene.Animate(0);
            return camera;
        }

        [Fact]
        public void CameraStopsAtAWallAndSlidesAlongIt()
        {
            NovaScene scene;
            NovaCamera camera = WalledCamera(out scene);
            Assert.True(camera.MoveAndCollide(new Vector3(10, 0, 5), false));
            // Starting at the origin, the x part of the move stops at 5 - 1 = 4, while the z part
            // slides on in full to 5.
            Near(new Vector3(4, 0, 5), camera.Position, 0.01f);
            Assert.Same(scene.Objects[0].SubObjects[0], camera.LastCollidedSubObject);
            // The wall has two faces, with IDs 0 and 1.
            Assert.InRange(camera.LastCollidedFaceID, 0, 1);

            // A test move reports the hit and leaves the camera where it is.
            scene.Animate(0);
            Vector3 before = camera.Position;
            // From x = 4, a move of +3 would cross the wall; a move of -3 goes away from it.
            Assert.True(camera.TryToMoveAndCollide(new Vector3(3, 0, 0), false));
            Assert.False(camera.TryToMoveAndCollide(new Vector3(-3, 0, 0), false));
            // Neither test move changed the position.
            Assert.Equal(before, camera.Position);
        }

        [Fact]
        public void CameraStopsAtATurnedWall()
        {
            // A wall across z = 5 turned an eighth about z: its world box holds all its corners.
            NovaScene scene = Host.NewScene();
            // Turned an eighth about z, corner (10,-10) goes to about (14.14,0) and (-10,10) to
            // (-14.14,0), while (-10,-10) and (10,10) land at x = 0. The camera at x = 8 meets the
            // wall only within the box spanned by all four corners.
            NovaObject wall = scene.CreateObject("wall", MakeMesh(new[] { new Vector3(-10, -10, 0), new Vector3(10, -10, 0), new Vector3(-10, 10, 0), new Vector3(10, 10, 0) }, new short[] { 0, 1, 2, 1, 3, 2 }));
            wall.Position = new Vector3(0, 0, 5);
            wall.Rotation = new Vector3(0, 0, (float)(Math.PI / 4));
            NovaCamera camera = scene.CreateCamera("camera");
            camera.CheckCollisions = true;
            camera.Ellipsoid = new Vector3(1, 1, 1);
            camera.Position = new Vector3(8, 0, 0);
            scene.Animate(0);
            // Moving ten units along z from z = 0 crosses the wall's plane at z = 5.
            Assert.True(camera.TryToMoveAndCollide(new Vector3(0, 0, 10), false));
        }

        [Fact]
        public void FrictionEdgesEpsilonAndCollisionSwitches()
        {
            NovaScene scene;
            NovaCamera camera = WalledCamera(out scene);
            // With friction the move ends at the wall, without sliding.
            Assert.True(camera.MoveAndCollide(new Vector3(10, 0, 5), true));
            // Friction stops the move where x reaches 4, 40% of its 10 units, so z gets 40% of 5,
            // which is 2.
            Near(new Vector3(4, 0, 2), camera.Position, 0.01f);

            // The sphere meets the wall's top edge within its radius, and passes above it.
            camera.Position = new Vector3(0, 10.5f, 0);
            scene.Animate(0);
            // At y = 10.5 the centre is 0.5 above the wall's top edge at y = 10, within the radius
            // of 1.
            Assert.True(camera.TryToMoveAndCollide(new Vector3(10, 0, 0), false));
            // At y = 11.5 the centre clears the edge by 1.5, more than the radius.
            camera.Position = new Vector3(0, 11.5f, 0);
            scene.Animate(0);
            Assert.False(camera.TryToMoveAndCollide(new Vector3(10, 0, 0), false));

            // Moves shorter than CollisionsEpsilon are dropped; with the scene's collisions off the
            // camera goes through the wall.
            camera.Position = Vector3.Empty;
            scene.Animate(0);
            camera.CollisionsEpsilon = 0.5f;
            // 0.3 is under the 0.5 epsilon, so the camera makes no move and reports no hit.
            Assert.False(camera.MoveAndCollide(new Vector3(0.3f, 0, 0), false));
            Assert.Equal(Vector3.Empty, camera.Position);
            scene.CheckCollisions = false;
            // With the scene's collisions off the move is not checked and reports no hit.
            Assert.False(camera.MoveAndCollide(new Vector3(10, 0, 0), false));
            Assert.Equal(new Vector3(10, 0, 0), camera.Position);
        }

        // The scene a host makes for a reflection: a camera, a sun, and objects with one plain material.
        static NovaLight ReflectionScene(out NovaScene scene, Vector3 cameraPosition)
        {
            scene = Host.NewScene();
            Camera(scene, cameraPosition, Vector3.Empty);
            NovaLight sun = scene.CreateLight("sun");
            sun.Type = LightType.Directional;
            // The light is returned so each test can switch it off at the end.
            sun.Target = new NovaTarget(new Vector3(0, -1, 1));
            return sun;
        }

        [Fact]
        public void AFloorMirrorShowsTheObjectAboveItThroughItsPlane()
        {
            NovaScene scene;
            NovaLight sun = ReflectionScene(out scene, new Vector3(0, 5, -10));
            NovaObject box = Box(scene, "box", new Vector3(0, 2, 0));
            NovaObject floor = scene.CreateObject("floor", MakeMesh(new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) }, new short[] { 0, 2, 1, 1, 2, 3 }));
            // As a mirror, the floor gets a render texture with the Projection map type, drawn in
            // a pass before the main one.
            floor.Mirror = true;
            box.Material = floor.Material = scene.CreateFVFMaterial("plain");

            List<DrawCall> calls = RenderFrame(scene);
            Surface mirrorTarget = Target(floor.RenderTexture);
            Assert.Equal(NovaTexture.NovaTextureMapType.Projection, floor.RenderTexture.MapType);
            // The mirror pass draws the box alone, reflected through y = 0 with its winding
            // inverted, within the mirror's screen rectangle.
            DrawCall reflected = Assert.Single(calls, c => c.RenderTarget == mirrorTarget);
            // Reflecting through y = 0 scales y by -1 after the box's own transform. The flip
            // inverts triangle winding, hence clockwise culling here against counterclockwise in
            // the main pass.
            Near(box.WorldMatrix * Matrix.Scaling(1, -1, 1), reflected.World);
            Assert.Equal(Cull.Clockwise, reflected.RenderState.CullMode);
            Assert.True(reflected.RenderState.ScissorTestEnable);
            // The mirror matrix is off again once the frame is done.
            Assert.False(DranoLiaCore.MirrorMatrixActivated);
            // The main pass: the box as it stands, then the mirror with its texture projected.
            Assert.Equal(new[] { box.WorldMatrix, floor.WorldMatrix }, calls.Skip(1).Select(c => c.World));
            Assert.Equal(Cull.CounterClockwise, calls[1].RenderState.CullMode);
            int stage = Array.IndexOf(calls[2].Textures, floor.RenderTexture.DirectXTexture);
            // The stage holding the mirror texture takes its coordinates from camera-space
            // positions.
            Assert.Equal(TextureCoordinateIndex.CameraSpacePosition, (TextureCoordinateIndex)Device.TextureState[stage].TextureCoordinateIndex);
            Assert.False(calls[2].RenderState.ScissorTestEnable);

            // With the mirrors off, there is no mirror pass.
            DranoLiaCore.Mirrors = false;
            // Mirrors is a global flag; the finally block turns it back on even if the assertion
            // fails, so later tests keep their mirror pass.
            try
            {
                Assert.Equal(2, RenderFrame(scene).Count);
            }
            finally
            {
                DranoLiaCore.Mirrors = true;
            }
            SwitchOff(scene, sun);
        }

        [Fact]
        public void ASmartShadersOwnPassInAMirrorPassReopensTheMirrorsTexture()
        {
            NovaScene scene;
            NovaLight sun = ReflectionScene(out scene, new Vector3(0, 5, -10));
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile("texture Glow : RenderColorTarget; technique T { pass P0 < string Script = \"RenderColorTarget0=Glow;\"; > { } pass P1 { } }"));
            Box(scene, "glowing", new Vector3(0, 2, 0)).Material = smart;
            Box(scene, "plain", new Vector3(3, 2, 0)).Material = scene.CreateFVFMaterial("plain");
            NovaObject floor = scene.CreateObject("floor", MakeMesh(new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) }, new short[] { 0, 2, 1, 1, 2, 3 }));
            floor.Mirror = true;
            floor.Material = scene.CreateFVFMaterial("mirror");
            NovaPostProcess post = scene.ActiveCamera.PostProcess = scene.CreateBlacknWhitePostProcess();

            List<DrawCall> calls = RenderFrame(scene);
            Surface mirror = Target(floor.RenderTexture), screen = Device.GetRenderTarget(0), postTarget = Target(post.RenderTexture);
            Func<Surface, string> name = t => t == mirror ? "mirror" : t == screen ? "screen" : t == postTarget ? "post" : "own";
            // 'own' is the shader's Glow texture. In the mirror pass the glowing box's first pass
            // goes to its own texture and its second back into the mirror, then the plain box is
            // drawn. The main pass repeats this into the post-process texture with the floor
            // added, and the black-and-white pass ends on the screen.
            Assert.Equal("own mirror mirror own post post post screen", string.Join(" ", calls.Select(c => name(c.RenderTarget))));
            scene.RemovePostProcess(post, true);
            SwitchOff(scene, sun);
        }

        [Fact]
        public void ATrueReflectionDrawsTheSceneIntoTheSixFacesOfItsCube()
        {
            NovaScene scene;
            NovaLight sun = ReflectionScene(out scene, new Vector3(0, 0, -5));
            NovaObject room = Box(scene, "room", Vector3.Empty);
            room.Scaling = new Vector3(20, 20, 20);
            NovaObject ball = Box(scene, "ball", new Vector3(1, 2, 3));
            ball.UseTrueReflection = true;
            NovaFVFMaterial chrome = scene.CreateFVFMaterial("chrome");
            // A cube render with MapSizeX 32 gives the ball a 32-wide cube texture as its render
            // texture.
            chrome.ReflectionTexture = new NovaTexture { IsCubeRender = true, MapSizeX = 32, Level = 0.5f };
            ball.Material = chrome;

            List<DrawCall> calls = RenderFrame(scene);
            CubeTexture cube = (CubeTexture)ball.RenderTexture.DirectXTexture;
            Assert.Equal(32, cube.GetLevelDescription(0).Width);
            // Six faces, each the room seen from the ball's centre along the face's axis, 90° square.
            Vector3[] axes = { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };
            // Faces run +X, -X, +Y, -Y, +Z, -Z in CubeMapFace order. Looking along ±Y the up
            // vector is ∓Z, and for every other face it is +Y.
            Vector3[] ups = { new Vector3(0, 1, 0), new Vector3(0, 1, 0), new Vector3(0, 0, -1), new Vector3(0, 0, 1), new Vector3(0, 1, 0), new Vector3(0, 1, 0) };
            Vector3 centre = new Vector3(1, 2, 3);
            for (int face = 0; face < 6; face++)
            {
                Assert.Same(cube.GetCubeMapSurface((CubeMapFace)face, 0), calls[face].RenderTarget);
                // Each face draws only the room; the ball is left out of its own cube.
                Near(room.WorldMatrix, calls[face].World);
                Near(Matrix.LookAtLH(centre, centre + axes[face], ups[face]), calls[face].View);
                // A 90° field with aspect 1 makes the six faces tile the full view around the
                // ball's centre, with a near plane of 0.1 and a far plane of 10000.
                Near(Matrix.PerspectiveFovLH((float)Math.PI / 2, 1, 0.1f, 10000), calls[face].Projection);
            }
            // Then the main pass draws the ball with its cube at the reflection stage, and the room.
            Assert.Equal(8, calls.Count);
            // Eight draws: six faces, then the ball and the room in the main pass.
            DrawCall drawn = Assert.Single(calls.Skip(6), c => c.World == ball.WorldMatrix);
            Assert.Contains(cube, drawn.Textures);
            // PerspectiveFovLH sets M11 to M22 divided by the aspect, so M22 / M11 is the aspect.
            // It is back to 320/240 after the square cube faces.
            Assert.Equal(320f / 240f, Device.Transform.Projection.M22 / Device.Transform.Projection.M11, 3);
            SwitchOff(scene, sun);
        }
    }
}
