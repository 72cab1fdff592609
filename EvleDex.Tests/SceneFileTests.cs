/*
 * Round-trips scenes through .mxb files and checks what comes back. Each test gets its own
 * temporary folder from NewFolder. Build fills a scene from Host.NewScene, writing its PNG
 * textures into that folder with Image, so the folder must exist before Build runs. Each test
 * saves the scene, loads the file into a second fresh scene and asserts on values and on links
 * between parts. A link is checked with Assert.Same, so it must come back as the same loaded
 * instance and not as an equal copy. The last two tests cover one file loaded twice into the same
 * scene, and the CopyRessources save option.
 */
using System;
using System.Drawing;
using System.IO;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class SceneFileTests
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so each call gets a new folder
        /// and tests never see each other's textures or scene files.
        /// </summary>
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evledex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a 4x4 PNG with one pixel set and returns its full path. Load tests compare
        /// texture filenames against this path.
        /// </summary>
        static string Image(string folder, string name)
        {
            string file = Path.Combine(folder, name);
            using (Bitmap bitmap = new Bitmap(4, 4))
            {
                bitmap.SetPixel(1, 2, System.Drawing.Color.FromArgb(255, 10, 20, 30));
                bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            return file;
        }

        /// <summary>
        /// A scene with a camera aimed at an object, a light with a lens flare and shadow volumes,
        /// objects in a hierarchy with a morpher, a path, groups and a variant, materials with
        /// textures and an animated interpolator, and a post-process.
        /// </summary>
        static NovaScene Build(string folder)
        {
            NovaScene scene = Host.NewScene();
            // Checked after load against the same 4800.
            scene.AnimationKeyMax = 4800;
            NovaFVFMaterial textured = scene.CreateFVFMaterial("textured");
            textured.DiffuseTexture = new NovaTexture(Image(folder, "wood.png"));
            // The two keys go from 0 at key 0 to 1 at key 160. The load test reads GetValue(160)
            // and expects 1 to three decimals.
            textured.SelfIlluminationInterpolator.Datas = new[] { new NovaFloatInterpolator.KeyFrame(0, 0, 0, 0), new NovaFloatInterpolator.KeyFrame(160, 1, 0, 0) };
            textured.SelfIlluminationInterpolator.Ready = true;
            // Slot 0 holds the same textured instance that the child uses. The load test requires
            // both references to resolve to one material, and requires slot 1 to be the
            // unnamed-in-code "plain" material found by its name.
            NovaMultiMaterial multi = scene.CreateMultiMaterial("multi");
            multi.Add(textured);
            multi.Add(scene.CreateFVFMaterial("plain"));

            scene.CreatePerPixelShader("perpixel").RefractionLevel = 0.5f;
            scene.CreateCartoonShader("cartoon").Levels = 5;
            scene.CreateGlassShader("glass").CubeTexture = new NovaTexture(Image(folder, "sky.png"));
            scene.CreateFurShader("fur").FurLength = 2;
            // Compile must return true here; the load test then requires the reloaded smart shader
            // to have at least one entry in Parameters.
            Assert.True(scene.CreateSmartShader("smart").Compile(ShaderMaterialTests.Source));

            // After load the parent is expected to report 4 faces.
            NovaObject parent = scene.CreateObject("parent", ObjectTests.Quads(0, 2));
            parent.Material = multi;
            parent.Position = new Vector3(1, 2, 3);
            parent.CastShadows = true;
            NovaObject child = scene.CreateObject("child", ObjectTests.Quads(1));
            child.ParentEntity = parent;
            child.Material = textured;
            // The morpher is attached to the child and aims at the parent. The load test finds
            // exactly one morpher on the child, with this target and amount.
            NovaMorpher morpher = new NovaMorpher(child);
            morpher.Target = parent;
            morpher.Amount = 0.25f;

            // This is the only camera, and the load test expects it to come back as the scene's
            // ActiveCamera.
            NovaCamera camera = scene.CreateCamera("camera");
            camera.Position = new Vector3(0, 0, -10);
            camera.Target = parent;
camera.PostProcess = scene.CreateBlacknWhitePostProcess();

            NovaLight light = scene.CreateLight("light");
            light.Type = LightType.Point;
            light.Position = new Vector3(0, 5, 0);
            light.LensFlare = new NovaLensFlare();
            NovaFlare flare = new NovaFlare();
            flare.Size = 0.5f;
            flare.Texture = new NovaTexture(Image(folder, "flare.png"));
            light.LensFlare.Flares.Add(flare);
light.ShadowMethod = NovaLight.SupportedShadowMethods.ShadowVolumes;
light.ShadowGenerator.AddShadowCaster(parent);

            // UpperLimit is π/4 ≈ 0.7854. It is compared after load to four decimals, because it
            // passes through a float.
            NovaVortexJoint joint = scene.CreateJoint("hinge", parent, child);
            joint.Type = NovaVortexJoint.JointsType.Hinge;
            joint.UpperLimit = (float)(Math.PI / 4);
            // This is the fourth image written into the folder, after wood, sky and flare. The
            // CopyRessources test counts exactly 4 copied PNGs.
            NovaParticleSystem particles = new NovaParticleSystem(Image(folder, "spark.png"), parent);
            particles.MaxEmitRate = 30;

            // The spline has two knots, and only knot 1 is moved. Several tests use knot 1 at
            // (4,0,0) to show that paths were read.
            NovaSpline spline = new NovaSpline(2);
            spline.Knots[1] = new Vector3(4, 0, 0);
            scene.CreatePath(spline).Name = "path";
            NovaGroup group = scene.CreateGroup("group");
            group.Objects.Add(child);
            // The chain is variant → group → child object. The last load assertion walks it back
            // through Assert.Same.
            NovaVariant variant = scene.CreateVariant();
            variant.Name = "A";
            variant.Groups.Add(group);
            return scene;
        }

        [Fact]
        public void ASavedSceneLoadsBackWithItsPartsLinksAndValues()
        {
            string folder = NewFolder(), file = Path.Combine(folder, "scene.mxb");
            Build(folder).Save(file, NovaScene.SaveOptions.None);

            NovaScene scene = Host.NewScene();
            scene.Load(file);
            // The loaded scene reports the folder that held the file.
            Assert.Equal(folder, scene.Directory);
            Assert.Equal(4800, scene.AnimationKeyMax);
            NovaObject parent = scene.Objects.Find(o => o.Name == "parent"), child = scene.Objects.Find(o => o.Name == "child");
            Assert.Equal(new Vector3(1, 2, 3), parent.Position);
            // The parent never had an animation range set; after load it reports -1 as its end.
            Assert.Equal(-1, parent.AnimationEnd);
            Assert.Equal(4, parent.FacesCount);
            Assert.True(parent.CastShadows);
            Assert.Same(parent, child.ParentEntity);
            Assert.Same(parent, Assert.Single(child.Morphers).Target);
            Assert.Equal(0.25f, child.Morphers[0].Amount);

            NovaMultiMaterial multi = Assert.IsType<NovaMultiMaterial>(parent.Material);
            NovaFVFMaterial textured = Assert.IsType<NovaFVFMaterial>(child.Material);
            Assert.Same(textured, multi.Materials[0]);
            Assert.Equal("plain", multi.Materials[1].Name);
            // Both sides are full paths, so the stored filename must resolve to the wood.png
            // written by Image.
            Assert.Equal(Path.Combine(folder, "wood.png"), Path.GetFullPath(textured.DiffuseTexture.LoadedTexture.Filename));
            Assert.Equal(1f, textured.SelfIlluminationInterpolator.GetValue(160), 3);

            Assert.Equal(0.5f, Assert.IsType<NovaPerPixelShader>(scene.Materials.Find(m => m.Name == "perpixel")).RefractionLevel);
            Assert.Equal(5, Assert.IsType<NovaCartoonShader>(scene.Materials.Find(m => m.Name == "cartoon")).Levels);
            // Only the file name's ending is checked for the cube texture, not its folder.
            Assert.EndsWith("sky.png", Assert.IsType<NovaGlassShader>(scene.Materials.Find(m => m.Name == "glass")).CubeTexture.LoadedTexture.Filename);
            Assert.Equal(2f, Assert.IsType<NovaFurShader>(scene.Materials.Find(m => m.Name == "fur")).FurLength);
            Assert.NotEmpty(Assert.IsType<NovaSmartShader>(scene.Materials.Find(m => m.Name == "smart")).Parameters);

            NovaCamera camera = Assert.Single(scene.Cameras);
            Assert.Same(camera, scene.ActiveCamera);
            Assert.Same(parent, camera.Target);
Assert.IsType<NovaBlacknWhitePostProcess>(camera.PostProcess);
            // Build makes one light, so Single also shows that loading adds no extra light.
            NovaLight light = Assert.Single(scene.Lights);
Assert.Equal(NovaLight.SupportedShadowMethods.ShadowVolumes, light.ShadowMethod);
            Assert.Equal(0.5f, Assert.Single(light.LensFlare.Flares).Size);

            NovaVortexJoint joint = Assert.Single(parent.Joints);
            Assert.Same(child, joint.SecondObject);
            Assert.Equal(NovaVortexJoint.JointsType.Hinge, joint.Type);
            Assert.Equal(Math.PI / 4, joint.UpperLimit, 4);
            NovaParticleSystem particles = Assert.Single(scene.ParticleSystems);
            Assert.Same(parent, particles.Emitter);
            Assert.Equal(30, particles.MaxEmitRate);
            Assert.Equal(new Vector3(4, 0, 0), Assert.Single(scene.Paths).Spline.Knots[1]);
            NovaGroup group = Assert.Single(scene.Groups);
            Assert.Same(child, Assert.Single(group.Objects));
            Assert.Same(group, Assert.Single(Assert.Single(scene.Variants).Groups));
        }

        /// <summary>
        /// Two lights are saved. One is directional with a shadow map size set. The other has only
        /// a position and no type set.
        /// </summary>
        [Fact]
        public void SavedLightsLoadBackWithTheirShadowMapsOrWithNoTypeSet()
        {
            string file = Path.Combine(NewFolder(), "lights.mxb");
            NovaScene saved = Host.NewScene();
            NovaLight sun = saved.CreateLight("sun");
            sun.Type = LightType.Directional;
            sun.ShadowMapSize = 256;
            saved.CreateLight("lamp").Position = new Vector3(1, 2, 3);
            saved.Save(file, NovaScene.SaveOptions.None);

            NovaScene scene = Host.NewScene();
            scene.Load(file);
            NovaLight light = scene.Lights.Find(l => l.Name == "sun");
            Assert.Equal(LightType.Directional, light.Type);
            // ShadowMaps is expected after load, although the test sets only the type and the map
            // size on the saved light.
            Assert.Equal(NovaLight.SupportedShadowMethods.ShadowMaps, light.ShadowMethod);
            Assert.Equal(256, light.ShadowMapSize);
            // A light whose type was never set keeps its fields, and those after it theirs.
            Assert.Equal(new Vector3(1, 2, 3), scene.Lights.Find(l => l.Name == "lamp").Position);
        }

        [Fact]
        public void AFirstLevelVariantHoldingAGroupLeavesTheRestOfTheFileReadable()
        {
            string folder = NewFolder(), file = Path.Combine(folder, "scene.mxb");
            NovaScene saved = Build(folder);
            // IsFirstLevel is turned on before saving. The test then checks the path as well as
            // the flag, to show that reading continued with the right values.
            saved.Variants[0].IsFirstLevel = true;
            saved.Save(file, NovaScene.SaveOptions.None);

            NovaScene scene = Host.NewScene();
            scene.Load(file);
            Assert.True(Assert.Single(scene.Variants).IsFirstLevel);
            Assert.Equal(new Vector3(4, 0, 0), Assert.Single(scene.Paths).Spline.Knots[1]);
        }

        [Fact]
        public void TheSameFileLoadedTwiceGetsDistinctIDsWithItsLinks()
        {
            string folder = NewFolder(), file = Path.Combine(folder, "scene.mxb");
            Build(folder).Save(file, NovaScene.SaveOptions.None);
            NovaScene scene = Host.NewScene();
            scene.Load(file);
            scene.Load(file);

            Assert.Equal(4, scene.Objects.Count);
            System.Collections.Generic.List<NovaEntity> entities = new System.Collections.Generic.List<NovaEntity>(scene.Entities);
            // IDs are unique when the set of IDs is as large as the list of entities. Any repeated
            // ID would make the set smaller.
            Assert.Equal(entities.Count, new System.Collections.Generic.HashSet<int>(entities.ConvertAll(x => x.ID)).Count);
            NovaObject[] children = scene.Objects.FindAll(o => o.Name == "child").ToArray();
            // Each load's child must link to its own parent, never to the parent from the other
            // load.
            Assert.NotSame(children[0].ParentEntity, children[1].ParentEntity);
            Assert.Equal(2, scene.Paths.Count);
            Assert.NotEqual(scene.Paths[0].ID, scene.Paths[1].ID);
            // The entries at index 1 all come from the second load. Its camera target and its
            // group contents must point at that load's objects.
            Assert.Same(children[1].ParentEntity, scene.Cameras[1].Target);
            Assert.Same(children[1], Assert.Single(scene.Groups[1].Objects));
        }

        [Fact]
        public void CopyRessourcesCopiesTexturesBesideTheSavedFile()
        {
            string source = NewFolder(), output = NewFolder(), file = Path.Combine(output, "scene.mxb");
            // CopyRessources writes the four textures from Build into the output folder beside the
            // scene file.
            Build(source).Save(file, NovaScene.SaveOptions.CopyRessources);
            string[] copied = Directory.GetFiles(output, "*.png");
            Assert.Equal(4, copied.Length);

            // The saved paths point at the copies: the scene still loads with the sources gone.
            Directory.Delete(source, true);
            NovaScene scene = Host.NewScene();
            scene.Load(file);
            // The child's material is cast straight to NovaFVFMaterial, because Build gave the
            // child the textured material.
            NovaFVFMaterial textured = (NovaFVFMaterial)scene.Objects.Find(o => o.Name == "child").Material;
            Assert.Equal(output, Path.GetDirectoryName(Path.GetFullPath(textured.DiffuseTexture.LoadedTexture.Filename)));
        }
    }
}
