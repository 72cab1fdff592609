/*
 * Drives NovaTexture, NovaLoadedTexture, DranoLiaCore's texture stages and the FVF and multi
 * materials against the engine's device, and checks what reaches it. Image writes PNG files to the
 * temp folder, and Triangles builds a mesh object and a camera in a scene. Frame renders one frame
 * and returns the draw calls the device recorded for it. Tests that touch the device call
 * Host.NewScene first so that it exists. The device and its cached states are shared by every
 * test, so several tests restore global switches or clean the texture stages before they end.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class MaterialTests
    {
        // A PNG in a temp folder, pixel (x, y) from colour(x, y), with or without an alpha channel.
        static string Image(int width, int height, Func<int, int, Color> colour, bool alpha = true)
        {
            // A fresh name for each image means each test loads its own file rather than one
            // another test already loaded.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The 24-bit format has no alpha channel, which the alpha test relies on.
            using (Bitmap bitmap = new Bitmap(width, height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, colour(x, y));
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Every channel depends on x or y, so a read-back texel shows where it came from: Texel(2,
        /// 1) is red 90, green 120, blue 120.
        /// </summary>
        static Color Texel(int x, int y) => Color.FromArgb(255, 40 * x + 10, 100 * y + 20, 30 * x + 60 * y);

        /// <summary>
        /// Colours are compared as packed ARGB integers, so float rounding within one step of 255
        /// does not matter.
        /// </summary>
        static int Argb(ColorValue c) => c.ToArgb();

        // A camera looking at an object of one triangle per sub-object, with attribute ids ids.
        static NovaObject Triangles(NovaScene scene, params int[] ids)
        {
            // One face and three vertices per id; each vertex has position, normal and one
            // coordinate pair, which is 8 floats, so 24 per triangle.
            Mesh mesh = new Mesh(ids.Length, ids.Length * 3, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, DranoLiaCore.D3DDevice);
            float[] vertices = new float[ids.Length * 24];
            short[] indices = new short[ids.Length * 3];
            AttributeRange[] table = new AttributeRange[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                // Triangle i has corners (i, 0), (i + 1, 0) and (i, 1) with texture coordinates
                // (0, 1), (1, 1) and (0, 0); for i = 1 the corners are (1, 0), (2, 0) and (1, 1).
                for (int k = 0; k < 3; k++)
                {
                    // Position, normal -z, texture coordinates.
                    new float[] { i + (k == 1 ? 1 : 0), k == 2 ? 1 : 0, 0, 0, 0, -1, k == 1 ? 1 : 0, k == 2 ? 0 : 1 }.CopyTo(vertices, (i * 3 + k) * 8);
                    indices[i * 3 + k] = (short)(i * 3 + k);
                }
                // Each face gets its own range carrying ids[i], which the object's sub-object for
                // that range then uses as its material index.
                table[i] = new AttributeRange { AttributeId = ids[i], FaceStart = i, FaceCount = 1, VertexStart = i * 3, VertexCount = 3 };
            }
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            mesh.SetIndexBufferData(indices, LockFlags.None);
            mesh.SetAttributeTable(table);
            // The camera sits at z = -10 on the side the -z normals face.
            scene.CreateCamera("camera").Position = new Vector3(0, 0, -10);
            return scene.CreateObject("triangles", mesh);
        }

        static DrawCall[] Frame(NovaScene scene)
        {
            // Cleared first so that the result holds only this frame's draws.
            DranoLiaCore.D3DDevice.DrawCalls.Clear();
            scene.Animate(0);
            scene.Render();
            return DranoLiaCore.D3DDevice.DrawCalls.ToArray();
        }

        [Fact]
        public void AFileLoadedTwiceSharesOneTextureReleasedWithTheLastUser()
        {
            Host.NewScene();
            string file = Image(4, 2, Texel);
            NovaTexture first = new NovaTexture(file);
            NovaTexture second = new NovaTexture(file);
            NovaLoadedTexture loaded = first.LoadedTexture;
            Assert.Same(loaded, second.LoadedTexture);
            Assert.Same(first.DirectXTexture, second.DirectXTexture);
            // Two NovaTexture users of one file share one loaded entry, which counts both of them.
            Assert.Equal(2, loaded.Counter);
            Assert.Equal(1, DranoLiaCore.LoadedTextures.Count(t => t.Filename == file));

            // With one user left, the entry stays listed and its DirectX texture stays alive.
            first.Dispose();
            Assert.Contains(loaded, DranoLiaCore.LoadedTextures);
            Assert.False(second.DirectXTexture.Disposed);
            // Kept so that its Disposed flag can be checked after the last user releases it.
            BaseTexture directX = second.DirectXTexture;
            second.Dispose();
            Assert.DoesNotContain(loaded, DranoLiaCore.LoadedTextures);
            Assert.True(directX.Disposed);

            // Loaded again after the release: a new texture. A missing file throws.
            using (NovaTexture again = new NovaTexture(file))
                Assert.NotSame(loaded, again.LoadedTexture);
            Assert.Throws<FileNotFoundException>(() => new NovaTexture(file + ".missing"));
        }

        [Fact]
        public void TexelsOfTheImageWithWrapMirrorAndClampAddressing()
        {
            Host.NewScene();
            using (NovaTexture texture = new NovaTexture(Image(4, 2, Texel)))
            {
                // The array is indexed [x, y] and sized to the level's width and height.
                ColorValue[,] values = texture.GetColorValues(0);
                Assert.Equal(4, values.GetLength(0));
                Assert.Equal(2, values.GetLength(1));
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 4; x++)
                        Assert.Equal(Texel(x, y).ToArgb(), Argb(values[x, y]));
                // The next level is the 2x1 box-filtered image.
                Assert.Equal(2, texture.GetColorValues(1).GetLength(0));

                // Integer arguments address texels directly; float arguments are scaled by the
                // size, so (0.5, 0.5) on 4 x 2 is texel (2, 1).
                Assert.Equal(Texel(2, 1).ToArgb(), Argb(texture.ReadTexel(2, 1)));
                Assert.Equal(Texel(2, 1).ToArgb(), Argb(texture.ReadTexel(0.5f, 0.5f)));
                // x = 5 on a 4-texel row: wrap gives 1, mirror 2, clamp 3; y = -1: wrap 1, mirror 0, clamp 0.
                Assert.Equal(Texel(1, 1).ToArgb(), Argb(texture.ReadTexel(5, -1)));
                texture.UAddressMode = TextureAddress.Mirror;
                texture.VAddressMode = TextureAddress.Mirror;
                Assert.Equal(Texel(2, 0).ToArgb(), Argb(texture.ReadTexel(5, -1)));
                texture.UAddressMode = TextureAddress.Clamp;
                texture.VAddressMode = TextureAddress.Clamp;
                Assert.Equal(Texel(3, 0).ToArgb(), Argb(texture.ReadTexel(5, -1)));
                // Clamp: (1.0, 1.0) scales to (4, 2), which clamps to the last texel (3, 1).
                Assert.Equal(Texel(3, 1).ToArgb(), Argb(texture.ReadTexel(1.0f, 1.0f)));
            }
            // Without an image: no texels.
            Assert.Equal(0, Argb(new NovaTexture().ReadTexel(0, 0)));
            Assert.Null(new NovaTexture().GetColorValues(0));
        }

        /// <summary>
        /// Applies the matrix to the row vector (u, v, 1): rows one and two carry scale and
        /// rotation, row three the translation, as a two-coordinate texture transform uses them.
        /// </summary>
        static Vector2 Map(Matrix m, float u, float v) => new Vector2(u * m.M11 + v * m.M21 + m.M31, u * m.M12 + v * m.M22 + m.M32);

        static void Near(float u, float v, Vector2 actual)
        {
            Assert.True(Math.Abs(u - actual.X) < 1e-4f && Math.Abs(v - actual.Y) < 1e-4f, $"expected ({u}, {v}), got {actual}");
        }

        [Fact]
        public void TextureMatrixFromOffsetsScalesAnglesAndMirroring()
        {
            // A texture without an image still computes its matrix, so no scene is needed yet.
            NovaTexture texture = new NovaTexture();
            // Default: V flipped only.
            Near(0.2f, 0.3f, Map(texture.ComputeTextureMatrix(), 0.2f, 0.7f));
            texture.UOffset = 0.1f;
            texture.UScale = 2;
            // u' = 2 (u - 0.1 - 0.5) + 0.5, scaled about the centre after the offset.
            Near(0.1f, 0.3f, Map(texture.ComputeTextureMatrix(), 0.4f, 0.7f));
            texture.UOffset = 0;
            texture.UScale = 1;
            texture.WAng = (float)(Math.PI / 2);
            // A quarter turn about the centre: (u, v) -> (1 - v, u), then V flipped.
            Near(0.3f, 0.8f, Map(texture.ComputeTextureMatrix(), 0.2f, 0.7f));

            // Mirror flags of a saved texture turn on Mirror addressing with doubled scales; saving undoes it.
            MemoryStream stream = new MemoryStream();
            // The record is written field by field so the exact bytes can later be compared with
            // what SaveMXB writes; the Guid keeps its name from matching an entry already loaded.
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((short)NovaTexture.NovaTextureType.Render);
            NovaResourceManager.Write(writer, "mirror render " + Guid.NewGuid());
            writer.Write(8);
            writer.Write((short)1); writer.Write(0f); writer.Write((short)0);
            writer.Write(0); writer.Write(0);
            foreach (float f in new[] { 0f, 0f, 0f, 1f, 1f, 0.4f, 0.3f })
                writer.Write(f);
            writer.Write(1); writer.Write(1);
            writer.Write(0f); writer.Write(0f);
            for (int i = 0; i < 4; i++)
                writer.Write(0);
            byte[] saved = stream.ToArray();

            // LoadMXB needs the device, so the scene is made before it.
            Host.NewScene();
            NovaTexture mirrored = new NovaTexture();
            mirrored.LoadMXB(new BinaryReader(new MemoryStream(saved)), 100, false);
            Assert.Equal(TextureAddress.Mirror, mirrored.UAddressMode);
            Assert.Equal(TextureAddress.Mirror, mirrored.VAddressMode);
            Assert.Equal(2f, mirrored.UScale);
            Assert.Equal(0.1f, mirrored.UOffset, 5);
            Assert.Equal(-0.2f, mirrored.VOffset, 5);
            // u' = 2 (u - 0.1 - 0.5) + 0.5 and v' = 1 - (2 (v + 0.2 - 0.5) + 0.5).
            Near(0.1f, 0.1f, Map(mirrored.ComputeTextureMatrix(), 0.4f, 0.5f));

            MemoryStream again = new MemoryStream();
            mirrored.SaveMXB(new BinaryWriter(again), 0, Host.NewScene());
            // The doubled scales come back out on save, so the bytes match the record byte for
            // byte.
            Assert.Equal(saved, again.ToArray());
            mirrored.Dispose();
        }

        [Fact]
        public void AlphaFromBlueAndNormalMapOfALoadedImage()
        {
            Host.NewScene();
            // Pixel (x, y) is grey 80x with blue raised by y, so (3, 1) is red 240, green 240,
            // blue 241, with no alpha channel.
            string file = Image(4, 4, (x, y) => Color.FromArgb(255, 80 * x, 80 * x, 80 * x + y), false);
            using (NovaTexture plain = new NovaTexture(file))
            using (NovaTexture alpha = new NovaTexture(file, true))
            {
                // Converted loads are kept apart from the plain one, which has no alpha channel.
                Assert.NotSame(plain.LoadedTexture, alpha.LoadedTexture);
                Assert.False(plain.HasAlpha);
                Assert.True(alpha.HasAlpha);
                // The converted load takes its alpha from blue: 241.
                Assert.Equal(Color.FromArgb(241, 240, 240, 241).ToArgb(), Argb(alpha.ReadTexel(3, 1)));
                // The plain load of the same file stays opaque.
                Assert.Equal(Color.FromArgb(255, 240, 240, 241).ToArgb(), Argb(plain.ReadTexel(3, 1)));
            }

            using (NovaTexture normals = new NovaTexture())
            {
                // A normal map is generated from the image at level 1.
                normals.Load(file, NovaTexture.NovaConvertTextureType.GenerateNormalMap, 1);
                Assert.False(normals.HasAlpha);
                // Height rises with x: normals lean towards -x (red below the middle), none along y.
                ColorValue n = normals.ReadTexel(1, 1);
                Assert.InRange(n.Red, 0.2f, 0.3f);
                Assert.InRange(n.Green, 0.49f, 0.51f);
                Assert.InRange(n.Blue, 0.9f, 0.95f);
                // Heights wrap at the edges: the first column sees the last one's height on its left.
                Assert.True(normals.ReadTexel(0, 1).Red > 0.5f);
            }
        }

        [Fact]
        public void ARenderTextureSwitchesTheTargetAndRestoresIt()
        {
            Host.NewScene();
            Device device = DranoLiaCore.D3DDevice;
            Surface screen = device.GetRenderTarget(0);
            // The width and height asked for are kept as they are in the target surface: 64 by 32.
            NovaTexture texture = new NovaTexture(64, 32, true);
            Surface target = ((Texture)texture.DirectXTexture).GetSurfaceLevel(0);
            Assert.Equal(64, target.Description.Width);
            Assert.Equal(32, target.Description.Height);

            // BeginRender makes the texture's surface the target and sizes the viewport and
            // RenderWidth and RenderHeight to it.
            texture.BeginRender();
            Assert.Same(target, device.GetRenderTarget(0));
            Assert.Equal(64, device.Viewport.Width);
            Assert.Equal(64, DranoLiaCore.RenderWidth);
            Assert.Equal(32, DranoLiaCore.RenderHeight);
            device.Clear(ClearFlags.Target, Color.Red, 1, 0);
            texture.EndRender();
            // EndRender puts back the screen surface and the 320-wide viewport of the host window.
            Assert.Same(screen, device.GetRenderTarget(0));
            Assert.Equal(320, device.Viewport.Width);
            // The red clear went into the texture and can be read back from it.
            Assert.Equal(Color.Red.ToArgb(), Argb(texture.ReadTexel(10, 10)));
            texture.Dispose();

            // Render textures loaded by name (a camera's) are shared too, in the back-buffer format.
            string name = "camera " + Guid.NewGuid();
            NovaLoadedTexture named = DranoLiaCore.LoadTexture(name, NovaTexture.NovaConvertTextureType.None, 0, 16, 0, false, Format.Unknown);
            // The same name returns the same entry, so two loads mean two users.
            Assert.Same(named, DranoLiaCore.LoadTexture(name, NovaTexture.NovaConvertTextureType.None, 0, 16, 0, false, Format.Unknown));
            Assert.Equal(16, named.MapSizeY);
            Assert.True(named.IsRender);
            Assert.Equal(DranoLiaCore.BackBufferFormat, ((Texture)named.Texture).GetLevelDescription(0).Format);
            DranoLiaCore.UnloadTexture(named);
            // Two unloads match the two loads before the entry leaves the list.
            DranoLiaCore.UnloadTexture(named);
            Assert.DoesNotContain(named, DranoLiaCore.LoadedTextures);
        }

        [Fact]
        public void StatesReachTheDeviceOnChangeAndStagesChainInOrder()
        {
            Host.NewScene();
            Device device = DranoLiaCore.D3DDevice;
            DranoLiaCore.Lighting = true;
            // Set to true and then false, so the last value differs from the cached one and
            // reaches the device.
            DranoLiaCore.Lighting = false;
            Assert.False(device.RenderState.Lighting);
            // The same value again is not sent.
            device.RenderState.Lighting = true;
            DranoLiaCore.Lighting = false;
            Assert.True(device.RenderState.Lighting);
            // Put back, because later tests share the device and its cached states.
            DranoLiaCore.Lighting = true;

            using (NovaTexture first = new NovaTexture(8, 8, false))
            using (NovaTexture second = new NovaTexture(8, 8, false))
            {
                second.UOffset = 0.5f;
                // SetTexture advances stage for each texture it binds; the null call disables the
                // stage it reaches and leaves stage at 2.
                int stage = 0;
                DranoLiaCore.SetTexture(ref stage, first, DranoLiaCore.NovaTextureOperations.Diffuse);
                DranoLiaCore.SetTexture(ref stage, second, DranoLiaCore.NovaTextureOperations.ReflectionAdd);
                DranoLiaCore.SetTexture(ref stage, null, DranoLiaCore.NovaTextureOperations.None);
                Assert.Equal(2, stage);
                Assert.Same(first.DirectXTexture, device.GetTexture(0));
                Assert.Same(second.DirectXTexture, device.GetTexture(1));
                // ReflectionAdd is sent as Add on its stage.
                Assert.Equal(TextureOperation.Add, device.TextureState[1].ColorOperation);
                Assert.Equal(TextureOperation.Disable, device.TextureState[2].ColorOperation);
                // Only a texture with a matrix other than the identity transforms its coordinates.
                Assert.Equal(TextureTransform.Count2, device.TextureState[1].TextureTransform);
                // The stage's transform is the texture's own matrix, here moved by the UOffset of
                // 0.5.
                Assert.Equal(second.ComputeTextureMatrix(), device.Transform.Texture1);

                // Textures switched off: the chain ends at once.
                DranoLiaCore.Textures = false;
                stage = 0;
                DranoLiaCore.SetTexture(ref stage, first, DranoLiaCore.NovaTextureOperations.Diffuse);
                // Switched back on before the asserts, so a failing assert cannot leave the shared
                // flag off.
                DranoLiaCore.Textures = true;
                Assert.Equal(0, stage);
                Assert.Null(device.GetTexture(0));
                // Stage 1 still holds the earlier texture until the stages are cleaned.
                DranoLiaCore.CleanTextureStages();
                Assert.Null(device.GetTexture(1));
            }
        }

        [Fact]
        public void ALoadedImageReportsItsSizeFolderAndConversionLevel()
        {
            Host.NewScene();
            string file = Image(4, 3, Texel);
            using (NovaTexture texture = new NovaTexture())
            {
                texture.Load(file, NovaTexture.NovaConvertTextureType.GenerateNormalMap, 2);
                // The sizes are the file's 4 x 3, not the normal map's, and Level keeps the
                // conversion level asked for.
                Assert.Equal(new[] { 4, 3 }, new[] { texture.MapSizeX, texture.MapSizeY });
                Assert.Equal(Path.GetDirectoryName(file), texture.Directory);
                Assert.Equal(2f, texture.LoadedTexture.Level);
            }
        }

        [Fact]
        public void AnUntexturedParticleSystemComesBackUntexturedBesideARenderTarget()
        {
            NovaScene scene = Host.NewScene();
            scene.CreateCamera("camera");
            // The particle system is made without a texture file.
            NovaParticleSystem ps = new NovaParticleSystem("", scene.CreateObject("emitter"));
            ps.UpdateSpeed = 0.1f;
            // Fixed rates and lifetimes make the number of particles drawn the same on every run.
            ps.MinEmitRate = ps.MaxEmitRate = 30;
            ps.MinLifeTime = ps.MaxLifeTime = 10;
            ps.Start();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mxb");
            scene.Save(file, NovaScene.SaveOptions.None);

            // A render target has no file name: the empty name must not find it.
            using (NovaTexture target = new NovaTexture(48, 36, true))
            {
                // The render target already holds one user before the scene loads.
                NovaScene loaded = Host.NewScene();
                loaded.Load(file);
                NovaParticleSystem back = Assert.Single(loaded.ParticleSystems);
                Assert.Null(back.Texture);
                // The count is still 1, so the untextured system did not take the render target.
                Assert.Equal(1, target.LoadedTexture.Counter);
                // Exactly one draw in the frame is a point list: the particles.
                DrawCall draw = Assert.Single(Frame(loaded), d => d.PrimitiveType == PrimitiveType.PointList);
                Assert.Equal(3, draw.PrimitiveCount);
                // Drawn with its first stage off, as an untextured system is.
                Assert.Equal(TextureOperation.Disable, draw.ColorOperations[0]);
            }
        }

        [Fact]
        public void AStageGetsItsTexturesMipFilterAndItsMapTypesCoordinates()
        {
            NovaScene scene = Host.NewScene();
            Device device = DranoLiaCore.D3DDevice;
            // The camera's projection is set on the device, and projection mapping uses it.
            DranoLiaCore.SetCamera(scene.CreateCamera("camera"));
            using (NovaTexture sphere = new NovaTexture(8, 8, false))
            using (NovaTexture cube = new NovaTexture(8, 8, false))
            using (NovaTexture mirror = new NovaTexture(8, 8, true))
            {
                // Only the sphere's mip filter is changed; the cube keeps the default Linear.
                sphere.MipFilter = TextureFilter.Point;
                sphere.MapType = NovaTexture.NovaTextureMapType.Spherical;
                cube.MapType = NovaTexture.NovaTextureMapType.Cubic;
                mirror.MapType = NovaTexture.NovaTextureMapType.Projection;
                int stage = 0;
                DranoLiaCore.SetTexture(ref stage, sphere, DranoLiaCore.NovaTextureOperations.Diffuse);
                DranoLiaCore.SetTexture(ref stage, cube, DranoLiaCore.NovaTextureOperations.ReflectionAdd);
                DranoLiaCore.SetTexture(ref stage, mirror, DranoLiaCore.NovaTextureOperations.ReflectionAdd);
                Assert.Equal(new[] { TextureFilter.Point, TextureFilter.Linear }, new[] { device.SamplerState[0].MipFilter, device.SamplerState[1].MipFilter });
                // Spherical, Cubic and Projection map types choose sphere-map, reflection-vector
                // and camera-space-position coordinates in that order.
                Assert.Equal(new[] { TextureCoordinateIndex.SphereMap, TextureCoordinateIndex.CameraSpaceReflectionVector, TextureCoordinateIndex.CameraSpacePosition },
                    Enumerable.Range(0, 3).Select(i => (TextureCoordinateIndex)device.TextureState[i].TextureCoordinateIndex).ToArray());
                // The sphere map keeps its coordinate matrix; the reflection vector is used as generated.
                Assert.Equal(new[] { TextureTransform.Count2, TextureTransform.Disable, TextureTransform.Count4 | TextureTransform.Projected },
                    Enumerable.Range(0, 3).Select(i => device.TextureState[i].TextureTransform).ToArray());
                // A camera-space point samples the mirror where the projection puts it on the screen.
                Vector3 point = new Vector3(1, -0.5f, 4);
                // The point is already in camera space, so world and view are identity and only
                // the projection places it on the 320 x 240 screen.
                Vector3 screen = Vector3.Project(point, new Viewport { Width = 320, Height = 240, MaxZ = 1 }, device.Transform.Projection, Matrix.Identity, Matrix.Identity);
                // TransformCoordinate divides by w, matching the Projected flag on stage 2.
                Vector3 uv = Vector3.TransformCoordinate(point, device.Transform.Texture2);
                Near(screen.X / 320, screen.Y / 240, new Vector2(uv.X, uv.Y));
                // The three stages are left set otherwise, so they are cleaned for later tests.
                DranoLiaCore.CleanTextureStages();
            }
        }

        [Fact]
        public void AFixedFunctionMaterialSendsColoursStagesAndTheDraw()
        {
            NovaScene scene = Host.NewScene();
            NovaObject obj = Triangles(scene, 0);
            NovaFVFMaterial material = scene.CreateFVFMaterial("lit");
            // Diffuse green 128, ambient red 200 and emissive blue 255 are the channels checked
            // below.
            material.Diffuse = Color.FromArgb(255, 255, 128, 0);
            material.Ambient = Color.FromArgb(255, 200, 100, 0);
            material.Emissive = Color.FromArgb(255, 0, 0, 255);
            material.SelfIllumination = 0.25f;
            material.Alpha = 0.5f;
            material.DiffuseTexture = new NovaTexture(Image(2, 2, Texel));
            material.EmissiveTexture = new NovaTexture(Image(2, 2, (x, y) => Color.White));
            obj.Material = material;
            obj.Visibility = 0.8f;

            DrawCall draw = Assert.Single(Frame(scene));
            Material sent = draw.Material;
            // The diffuse texture keeps the diffuse colour whole; ambient gives 1 - s to emissive.
            Assert.Equal(new ColorValue(1, 128 / 255f, 0, 0.4f).ToArgb(), sent.DiffuseColor.ToArgb());
            // Ambient red is 200/255 times 1 - 0.25 self-illumination.
            Assert.Equal(0.75f * 200 / 255f, sent.AmbientColor.Red, 4);
            // Emissive blue is 1 times the self-illumination of 0.25.
            Assert.Equal(0.25f, sent.EmissiveColor.Blue, 4);
            // The diffuse texture modulates on stage 0, the emissive texture adds on stage 1, and
            // stage 2 ends the chain.
            Assert.Same(material.DiffuseTexture.DirectXTexture, draw.Textures[0]);
            Assert.Equal(TextureOperation.Modulate, draw.ColorOperations[0]);
            Assert.Same(material.EmissiveTexture.DirectXTexture, draw.Textures[1]);
            Assert.Equal(TextureOperation.Add, draw.ColorOperations[1]);
            Assert.Equal(TextureOperation.Disable, draw.ColorOperations[2]);
            Assert.Equal(PrimitiveType.TriangleList, draw.PrimitiveType);
            Assert.Equal(1, draw.PrimitiveCount);
            // The draw uses the object's own vertex buffer.
            Assert.Equal(obj.VertexBuffer, draw.StreamSource);

            // Without a diffuse texture the diffuse colour gives its share too.
            material.DiffuseTexture = null;
            // Green 128/255 now takes the same 0.75 share as ambient.
            Assert.Equal(0.75f * 128 / 255f, Frame(scene)[0].Material.DiffuseColor.Green, 4);

            // Disabled: the empty material, no texture stage.
            material.Enabled = false;
            draw = Assert.Single(Frame(scene));
            Assert.Equal(new ColorValue(1f, 1f, 1f, 1f).ToArgb(), draw.Material.DiffuseColor.ToArgb());
            // The mask drops alpha, so only the RGB of emissive must be zero.
            Assert.Equal(0, draw.Material.EmissiveColor.ToArgb() & 0xFFFFFF);
            Assert.Equal(TextureOperation.Disable, draw.ColorOperations[0]);
            Assert.Null(draw.Textures[0]);

            // Painted only while disabled: the objects drawn after it are still lit.
            obj.VertexPaint = true;
            Frame(scene);
            obj.VertexPaint = false;
            // Lighting is on again for the next frame once vertex paint is off.
            Assert.True(Assert.Single(Frame(scene)).RenderState.Lighting);
        }

        [Fact]
        public void AClonedTextureDrawsAndSavesAsItsOriginal()
        {
            NovaScene scene = Host.NewScene();
            Device device = DranoLiaCore.D3DDevice;
            NovaTexture texture = new NovaTexture(Image(2, 2, Texel));
            texture.MipFilter = TextureFilter.Point;
            // The clone shares the loaded image and keeps the mip filter.
            NovaTexture clone = (NovaTexture)texture.Clone();
            int stage = 0;
            DranoLiaCore.SetTexture(ref stage, clone, DranoLiaCore.NovaTextureOperations.Diffuse);
            // Binding the clone sends the original's DirectX texture and filter.
            Assert.Same(texture.DirectXTexture, device.GetTexture(0));
            Assert.Equal(TextureFilter.Point, device.SamplerState[0].MipFilter);
            DranoLiaCore.CleanTextureStages();
            MemoryStream saved = new MemoryStream(), again = new MemoryStream();
            texture.SaveMXB(new BinaryWriter(saved), 0, scene);
            clone.SaveMXB(new BinaryWriter(again), 0, scene);
            // Both save the same bytes, so a clone cannot be told from its original in a saved
            // file.
            Assert.Equal(saved.ToArray(), again.ToArray());
            texture.Enabled = false;
            using (NovaTexture disabled = (NovaTexture)texture.Clone())
                Assert.Null(disabled.DirectXTexture);

            // The clone is one more user of the image: the last one to go releases it.
            BaseTexture directX = clone.DirectXTexture;
            texture.Dispose();
            Assert.False(directX.Disposed);
            clone.Dispose();
            // The image is released only once the clone, the last user, is disposed.
            Assert.True(directX.Disposed);
        }

        [Fact]
        public void MaterialAnimationStepsLoopsAndStopsAtTheEndOfItsRange()
        {
            NovaScene scene = Host.NewScene();
            NovaFVFMaterial material = scene.CreateFVFMaterial("animated");
            material.AnimationStart = 10;
            material.AnimationEnd = 20;
            material.SelfIlluminationInterpolator.Datas = new[]
            {
                new NovaFloatInterpolator.KeyFrame(10, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(20, 1, 0, 0),
            };
            // Ready is set by hand because the keys were assigned in code.
            material.SelfIlluminationInterpolator.Ready = true;

            scene.Animate(5);
            // The first step starts at AnimationStart, 10.
            Assert.Equal(10, material.AnimationActualKey);
            scene.Animate(5);
            Assert.Equal(15, material.AnimationActualKey);
            // At key 15, halfway between keys 10 and 20, self-illumination is 0.5.
            Assert.Equal(0.5f, material.SelfIllumination, 4);
            // A second call at the same level does nothing.
            Assert.False(material.Animate(material.AnimationLevel, 5));
            // Looping: 15 + 30 = 45 wraps back by whole spans to 15.
            scene.Animate(30);
            // 15 + 30 = 45, and taking away whole spans of 10 gives back 15.
            Assert.Equal(15, material.AnimationActualKey);

            material.LoopAnimation = false;
            scene.Animate(10);
            // 15 + 10 = 25 passes the end of 20, so the key stops at 19 and animation ends.
            Assert.Equal(19, material.AnimationActualKey);
            Assert.Equal(0.9f, material.SelfIllumination, 4);
            Assert.False(material.Animated);
            scene.Animate(5);
            // Once stopped, further steps leave the key at 19.
            Assert.Equal(19, material.AnimationActualKey);

            // With no end, a non-looping material stops past the scene's last key.
            NovaFVFMaterial open = scene.CreateFVFMaterial("open");
            open.LoopAnimation = false;
            // With no end set, the scene's last key of 12 bounds the material.
            scene.AnimationKeyMax = 12;
            scene.Animate(10);
            Assert.True(open.Animated);
            // The second step of 10 carries the key past 12, so the material stops.
            scene.Animate(10);
            Assert.False(open.Animated);
        }

        [Fact]
        public void AMultiMaterialGivesEachSubObjectItsMaterialByIndex()
        {
            NovaScene scene = Host.NewScene();
            // Attribute ids 0, 1 and 5 are given against a multi material of two.
            NovaObject obj = Triangles(scene, 0, 1, 5);
            NovaMultiMaterial multi = scene.CreateMultiMaterial("multi");
            NovaFVFMaterial red = scene.CreateFVFMaterial("red");
            NovaFVFMaterial blue = scene.CreateFVFMaterial("blue");
            red.Diffuse = Color.Red;
            blue.Diffuse = Color.Blue;
            multi.Add(red);
            multi.Add(blue);
            obj.Material = multi;

            Assert.Same(red, obj.SubObjects[0].Material);
            Assert.Same(blue, obj.SubObjects[1].Material);
            // An index past the end falls back to the first material.
            Assert.Same(red, obj.SubObjects[2].Material);
            DrawCall[] draws = Frame(scene);
            // One draw for each sub-object.
            Assert.Equal(3, draws.Length);
            // Ids 0 and 5 both draw red.
            Assert.Equal(2, draws.Count(d => d.Material.DiffuseColor.ToArgb() == Color.Red.ToArgb()));
            // The blue triangle is the second, whose indices start at 1 * 3 = 3.
            Assert.Equal(1, draws.Count(d => d.Material.DiffuseColor.ToArgb() == Color.Blue.ToArgb() && d.StartIndex == 3));
        }
    }
}
