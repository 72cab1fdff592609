/*
 * Drives material shaders through whole frames on a one-quad scene and checks the effect values,
 * techniques, render states and textures that each draw call records. Quad builds the scene and
 * its mesh. RenderFrame animates and renders once, then returns only that frame's draw calls from
 * the device's list, and Texels and Near read textures and float arrays back for comparison.
 * Several tests save a material or a whole scene and load it again, through memory streams or
 * temporary files, to check that settings, parameter values and light links come back and that
 * broken saved data is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using UIType = EvleDex.NovaSmartShaderParameter.NovaSmartShaderParameterUIType;
using Bind = EvleDex.NovaSmartShaderParameter.NovaSmartShaderParameterBindType;

namespace EvleDex.Tests
{
    public class ShaderMaterialTests
    {
        // A scene seen from z = -10, with a 2x2 quad at z = 0 facing the camera.
        static NovaObject Quad(out NovaScene scene)
        {
            scene = Host.NewScene();
            scene.CreateCamera("camera").Position = new Vector3(0, 0, -10);
            // Two faces and four vertices; each vertex is three position floats, three normal
            // floats and two texture coordinates, which is eight floats or 32 bytes.
            Mesh mesh = new Mesh(2, 4, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1, DranoLiaCore.D3DDevice);
            // Corners go top left, top right, bottom left, bottom right, all with the normal (0,
            // 0, -1) pointing back at the camera, and texture coordinates run from (0, 0) to (1,
            // 1).
            mesh.SetVertexBufferData(new float[] { -1, 1, 0, 0, 0, -1, 0, 0, 1, 1, 0, 0, 0, -1, 1, 0, -1, -1, 0, 0, 0, -1, 0, 1, 1, -1, 0, 0, 0, -1, 1, 1 }, LockFlags.None);
            // Triangles 0-1-2 and 2-1-3 share the edge from vertex 1 to vertex 2, so together they
            // cover the square from -1 to 1 on x and y.
            mesh.SetIndexBufferData(new short[] { 0, 1, 2, 2, 1, 3 }, LockFlags.None);
            return scene.CreateObject("quad", mesh);
        }

        static List<DrawCall> RenderFrame(NovaScene scene)
        {
            scene.Animate(0);
            // Emptying the device's list right before Render leaves only this frame's calls in it.
            DranoLiaCore.D3DDevice.DrawCalls.Clear();
            scene.Render();
            // A copy is returned so that a later RenderFrame, which clears the device list, does
            // not empty a list a test still holds.
            return new List<DrawCall>(DranoLiaCore.D3DDevice.DrawCalls);
        }

        static int[] Texels(object texture)
        {
            Texture t = (Texture)texture;
            SurfaceDescription d = t.GetLevelDescription(0);
            // Level 0 is read as one ARGB int per texel, Width * Height of them in row order; the
            // fur test indexes them as i / 40 for the row and i % 40 for the column.
            int[] texels = (int[])t.LockRectangle(typeof(int), 0, LockFlags.ReadOnly, d.Width * d.Height);
            t.UnlockRectangle(0);
            return texels;
        }

        static void Near(float[] expected, object actual)
        {
            float[] a = (float[])actual;
            // Only the first expected.Length entries are compared, each within 1e-4, so a longer
            // actual array passes when its prefix matches; TextureMatrix1 is checked on six
            // entries this way.
            for (int i = 0; i < expected.Length; i++)
                Assert.True(Math.Abs(expected[i] - a[i]) < 1e-4f, $"[{i}] expected {expected[i]}, got {a[i]}");
        }

        [Fact]
        public void PerPixelDrawsFirstLightInMainPassAndOthersAdditively()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaPerPixelShader material = scene.CreatePerPixelShader("per pixel");
            Assert.True(material.IsSupported);
            material.Diffuse = Color.FromArgb(255, 255, 0);
            material.Ambient = Color.White;
            material.Specular = Color.FromArgb(0, 255, 255);
            // UScale 2 changes the matrix that TextureMatrix1 is compared against below.
            material.DiffuseTexture = new NovaTexture(4, 4, false) { UScale = 2 };
            quad.Material = material;
            NovaLight sun = scene.CreateLight("sun"), lamp = scene.CreateLight("lamp");
            sun.Type = LightType.Directional;
            sun.Direction = new Vector3(0, 0, 1);
            // Multiplicator 2 doubles the sun's terms: the material diffuse (1, 1, 0) becomes (2,
            // 2, 0, 1), and the specular (0, 1, 1) under a white specular light becomes (0, 2, 2,
            // 1).
            sun.Multiplicator = 2;
            sun.SpecularColor = Color.White;
            lamp.Type = LightType.Point;
            lamp.Position = new Vector3(1, 2, -3);
            lamp.DiffuseColor = Color.FromArgb(0, 128, 255);
            // Slot order decides the passes: the first enabled light is drawn in the main pass and
            // each later one in an additive pass.
            material.Lights[0] = sun;
            material.Lights[1] = lamp;

            List<DrawCall> draws = RenderFrame(scene);
            Assert.Equal(2, draws.Count);
            Dictionary<string, object> main = draws[0].EffectValues, added = draws[1].EffectValues;
            Near(new float[] { 1 }, main["mainPass"]);
            // A directional light passes OmniLight 0 and its direction as Light_WS; the point lamp
            // passes OmniLight 1 and its position.
            Near(new float[] { 0 }, main["OmniLight"]);
            Near(new float[] { 0, 0, 1 }, main["Light_WS"]);
            Near(new float[] { 2, 2, 0, 1 }, main["DiffuseColor"]);
            Near(new float[] { 0, 2, 2, 1 }, main["SpecularColor"]);
            Near(new float[] { 0.2f, 0.2f, 0.2f, 1 }, main["AmbientColor"]);
            Assert.Same(material.DiffuseTexture.DirectXTexture, main["diffuseTexture"]);
            Near(new float[] { 1 }, main["useDiffuse"]);
            Matrix m = material.DiffuseTexture.ComputeTextureMatrix();
            // These are the first six entries of the matrix that ComputeTextureMatrix gives, so
            // the effect sees the UScale of 2.
            Near(new float[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22 }, main["TextureMatrix1"]);
            Near(new float[] { 0 }, main["useBump"]);
            // The main pass lays down depth with LessEqual, which the added pass then matches.
            Assert.Equal(Compare.LessEqual, draws[0].RenderState.ZBufferFunction);

            Near(new float[] { 0 }, added["mainPass"]);
            Near(new float[] { 1 }, added["OmniLight"]);
            Near(new float[] { 1, 2, -3 }, added["Light_WS"]);
            // The lamp's diffuse (0, 128, 255) times the material's (255, 255, 0), channel by
            // channel, gives (0, 128/255, 0) with alpha 1; no multiplicator is set on the lamp.
            Near(new float[] { 0, 128 / 255f, 0, 1 }, added["DiffuseColor"]);
            // The added pass blends source alpha onto what is already there (One) and draws only
            // where depth equals the main pass's depth, so it adds light to the surface already
            // drawn.
            Assert.True(draws[1].RenderState.AlphaBlendEnable);
            Assert.Equal(Blend.SourceAlpha, draws[1].RenderState.SourceBlend);
            Assert.Equal(Blend.One, draws[1].RenderState.DestinationBlend);
            Assert.Equal(Compare.Equal, draws[1].RenderState.ZBufferFunction);
            // Pins the main pass's vertex stride at 68 bytes rather than the 32 bytes of the
            // quad's own vertex format.
            Assert.Equal(68, draws[0].StreamStride);

            // A disabled light is skipped; the next one becomes the main pass.
            sun.Enabled = false;
            draws = RenderFrame(scene);
            // With one enabled light left there is a single pass, and it takes the lamp's
            // position.
            Assert.Single(draws);
            Near(new float[] { 1 }, draws[0].EffectValues["mainPass"]);
            Near(new float[] { 1, 2, -3 }, draws[0].EffectValues["Light_WS"]);
        }

        [Fact]
        public void CartoonRampsFollowLevelsAndColoursAndTechniqueFollowsDiffuseTexture()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaCartoonShader toon = scene.CreateCartoonShader("toon");
            toon.Ambient = Color.FromArgb(51, 0, 102);
            toon.Diffuse = Color.FromArgb(255, 128, 255);
            // Levels 3 cuts the fill ramp into three bands of 32 texels each.
            toon.Levels = 3;
            toon.SpecularLevel = 0.25f;
            toon.EdgeWidth = 0.5f;
            quad.Material = toon;

            DrawCall draw = RenderFrame(scene).Single();
            // With no diffuse texture the base technique is used.
            Assert.Equal("BaseTechnique", draw.EffectTechnique);
            int[] fill = Texels(draw.EffectValues["TextureFill"]);
            Assert.Equal(96, fill.Length);
            // The bands fit Ambient + (Diffuse - Ambient) * (k + 1) / 3 with fractions dropped.
            // For band 0 that gives red 51 + 204/3 = 119, green 128/3 = 42.67 kept as 42, and blue
            // 102 + 153/3 = 153; the last band equals Diffuse.
            int[] bands = { Color.FromArgb(119, 42, 153).ToArgb(), Color.FromArgb(187, 85, 204).ToArgb(), Color.FromArgb(255, 128, 255).ToArgb() };
            // Texel i takes band i / 32, so texels 0 to 31 hold the darkest band.
            Assert.Equal(Enumerable.Range(0, 96).Select(i => bands[i / 32]), fill);
            int black = Color.Black.ToArgb(), white = Color.White.ToArgb();
            // SpecularLevel 0.25 leaves the last quarter of the 128 texels white.
            Assert.Equal(Enumerable.Repeat(black, 96).Concat(Enumerable.Repeat(white, 32)), Texels(draw.EffectValues["TextureSpecular"]));
            // EdgeWidth 0.5 makes the first half of the 64 edge texels black.
            Assert.Equal(Enumerable.Repeat(black, 32).Concat(Enumerable.Repeat(white, 32)), Texels(draw.EffectValues["TextureEdge"]));

            // Giving the material a diffuse texture switches the technique and binds that texture
            // as TextureDiffuse.
            toon.DiffuseTexture = new NovaTexture(4, 4, false);
            draw = RenderFrame(scene).Single();
            Assert.Equal("DiffuseTechnique", draw.EffectTechnique);
            Assert.Same(toon.DiffuseTexture.DirectXTexture, draw.EffectValues["TextureDiffuse"]);
        }

        [Fact]
        public void ACartoonCasterIsDrawnIntoTheShadowMapInTheLayoutOfItsVertices()
        {
            NovaObject quad = Quad(out NovaScene scene);
            quad.Material = scene.CreateCartoonShader("toon");
            quad.CastShadows = true;
            NovaLight light = scene.CreateLight("sun");
            light.Type = LightType.Directional;
            light.Position = new Vector3(0, 0, -10);
            light.Direction = new Vector3(0, 0, 1);
            // Only the shadow map's render target is 64 wide, which is how its draw call is picked
            // out below.
            light.ShadowMapSize = 64;
            light.ShadowGenerator.AddShadowCaster(quad);

            // First throws if no call drew into a 64-wide target.
            DrawCall map = RenderFrame(scene).First(c => c.RenderTarget.Description.Width == 64);
            Assert.Same(quad.VertexBuffer, map.StreamSource);
            // The stride equals the size of the vertex format the shadow draw declares, so the
            // caster's vertex buffer is read in its own layout.
            Assert.Equal(map.StreamStride, VertexInformation.GetFormatSize(map.VertexFormat));
        }

        [Fact]
        public void GlassBindsFresnelRampAndCubeOrObjectReflection()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaGlassShader glass = scene.CreateGlassShader("glass");
            // The cube texture is what cubeMap gets while the object has no true reflection.
            glass.CubeTexture = new NovaTexture(8, 8, false);
            quad.Material = glass;

            DrawCall draw = RenderFrame(scene).Single();
            int[] fresnel = Texels(draw.EffectValues["fresnelTex"]);
            Assert.Equal(256, fresnel.Length);
            for (int x = 0; x < 256; x++)
            {
                // Texel x samples the middle of its cell, u = (x + 0.5) / 256, and holds 0.2 + 0.8
                // * (1 - u)^4 scaled to 0..255 and rounded; x = 0 gives 253 and x = 255 gives 51.
                int f = (int)((0.2 + 0.8 * Math.Pow(1 - (x + 0.5) / 256, 4)) * 255 + 0.5);
                // The low byte of the ARGB int is blue, and one step either way is allowed for
                // rounding.
                Assert.InRange(fresnel[x] & 0xFF, f - 1, f + 1);
                // Alpha carries the same value as blue.
                Assert.Equal(fresnel[x] & 0xFF, (fresnel[x] >> 24) & 0xFF);
            }
            Assert.Same(glass.CubeTexture.DirectXTexture, draw.EffectValues["cubeMap"]);
            Near(new float[] { 0.8f, 0.82f, 0.84f }, draw.EffectValues["etas"]);
            Near(new float[] { 0 }, draw.EffectValues["useSpecular"]);

            // A render texture together with UseTrueReflection takes the cube texture's place in
            // cubeMap.
            quad.RenderTexture = new NovaTexture(16, 16, true);
            quad.UseTrueReflection = true;
            Assert.Same(quad.RenderTexture.DirectXTexture, RenderFrame(scene).Single().EffectValues["cubeMap"]);

            // Disabled glass draws through the empty fixed-function material.
            glass.Enabled = false;
            Assert.Null(RenderFrame(scene).Single().EffectValues);
        }

        [Fact]
        public void FurShellsAndTextureFollowSettings()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaFurShader fur = scene.CreateFurShader("fur");
            // Four extrusions give four shell draws.
            fur.ExtrusionsCount = 4;
            fur.MinExp = -1;
            fur.MaxExp = 1;
            fur.FurLength = 2;
            fur.TextureWidth = 40;
            fur.TextureHeight = 40;
            // Dispersion 10 splits the 40 x 40 texture into 16 cells of 10 x 10 for the uniform
            // layout.
            fur.Dispersion = 10;
            fur.FurColor = Color.FromArgb(200, 100, 50);
            // FurAlpha 0.6 gives the speckles alpha 153, which is 0.6 * 255; the rest of the
            // texture has alpha 0.
            fur.FurAlpha = 0.6f;
            fur.Repartition = NovaFurShader.RepartitionTypes.Uniform;
            quad.Material = fur;

            List<DrawCall> draws = RenderFrame(scene);
            Assert.Equal(4, draws.Count);
            for (int i = 0; i < 4; i++)
            {
                // With these settings, shell i is scaled by (e^(-1 + 0.5 i) - e^-1) * 2 / e. Shell
                // 0 gets 0, and shell 2 gets (1 - 0.368) * 2 / 2.718 = 0.465.
                Near(new float[] { (float)((Math.Exp(-1 + 0.5 * i) - Math.Exp(-1)) * 2 / Math.E) }, draws[i].EffectValues["ScaleFactor"]);
                // Alpha testing against reference 1 drops the alpha-0 background, so only the
                // speckles are drawn on each shell.
                Assert.True(draws[i].RenderState.AlphaTestEnable);
                Assert.Equal(1, draws[i].RenderState.ReferenceAlpha);
                Assert.Equal("FurTechnique", draws[i].EffectTechnique);
            }
            int background = Color.FromArgb(0, 200, 100, 50).ToArgb(), speckle = Color.FromArgb(153, 200, 100, 50).ToArgb();
            int[] texels = Texels(draws[0].EffectValues["FurTexture"]);
            Assert.Equal(1600, texels.Length);
            Assert.All(texels, t => Assert.True(t == background || t == speckle));
            // Uniform: one speckle in each 10x10 cell.
            for (int cell = 0; cell < 16; cell++)
                Assert.Single(Enumerable.Range(0, 1600).Where(i => i / 40 / 10 * 4 + i % 40 / 10 == cell && texels[i] == speckle));

            fur.Repartition = NovaFurShader.RepartitionTypes.Complete;
            texels = Texels(RenderFrame(scene)[0].EffectValues["FurTexture"]);
            Assert.All(texels, t => Assert.True(t == background || t == speckle));
            // The complete layout still uses only the two texel values, with at least one and at
            // most 16 speckles.
            Assert.InRange(texels.Count(t => t == speckle), 1, 16);
        }

        [Fact]
        public void FurTakesTheLightTechniqueFromALightSetInCode()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaFurShader fur = scene.CreateFurShader("fur");
            fur.ExtrusionsCount = 1;
            quad.Material = fur;
            NovaLight lamp = scene.CreateLight("lamp");
            lamp.Type = LightType.Point;
            lamp.Position = new Vector3(1, 2, -3);
            // Linking a light picks the lit technique and binds the light's position.
            fur.Light = lamp;
            DrawCall draw = RenderFrame(scene).Single();
            Assert.Equal("FurTechniqueLight", draw.EffectTechnique);
            Near(new float[] { 1, 2, -3 }, draw.EffectValues["Light_WS"]);
            fur.Light = null;
            Assert.Equal("FurTechnique", RenderFrame(scene).Single().EffectTechnique);
            lamp.Enabled = false;
            // A render with the lamp disabled, after it was unlinked, must finish without an
            // exception; nothing else is checked.
            scene.Render();
        }

        [Fact]
        public void FurRefusesInvalidSavedSettings()
        {
            NovaScene scene = Host.NewScene();
            MemoryStream saved = new MemoryStream();
            scene.CreateFurShader("fur").SaveMXB(new BinaryWriter(saved), 0);
            byte[] bytes = saved.ToArray();
            // A default fur material, saved and loaded back unchanged, loads without error.
            scene.CreateFurShader("copy").LoadMXB(new BinaryReader(new MemoryStream(bytes)));

            // Width, height, extrusions and dispersion, 60, 56, 24 and 12 bytes from the end, set to 0.
            foreach (int fromEnd in new[] { 60, 56, 24, 12 })
            {
                byte[] broken = (byte[])bytes.Clone();
                // Writes a 4-byte zero over the field; counting from the end keeps the offsets
                // valid whatever length the data before it has.
                Array.Copy(BitConverter.GetBytes(0), 0, broken, broken.Length - fromEnd, 4);
                Exception e = Assert.Throws<InvalidDataException>(() => scene.CreateFurShader("bad").LoadMXB(new BinaryReader(new MemoryStream(broken))));
                Assert.Equal("Invalid fur settings in scene file.", e.Message);
            }

            // The options refuse them too, and the material keeps its settings.
            NovaFurShader fur = scene.CreateFurShader("set");
            fur.Repartition = NovaFurShader.RepartitionTypes.Complete;
            Assert.Throws<ArgumentOutOfRangeException>(() => fur.Dispersion = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => fur.ExtrusionsCount = 0);
            // The refused assignments leave the defaults 10 and 16 in place.
            Assert.Equal(new[] { 10, 16 }, new[] { fur.Dispersion, fur.ExtrusionsCount });
        }

        [Fact]
        public void FurAndPerPixelLightsSurviveALoadedSceneSavedBeforeItIsDrawn()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaLight lamp = scene.CreateLight("lamp");
            lamp.Type = LightType.Point;
            lamp.Position = new Vector3(1, 2, -3);
            NovaFurShader fur = scene.CreateFurShader("fur");
            fur.ExtrusionsCount = 1;
            fur.Light = lamp;
            // This per-pixel material is on no object; after loading, the quad is moved onto it to
            // check its light.
            scene.CreatePerPixelShader("per pixel").Lights[0] = lamp;
            quad.Material = fur;
            // Two round trips: the second saves a scene that was loaded but never drawn, so light
            // links restored at load must be written again without a render in between.
            for (int i = 0; i < 2; i++)
            {
                // A fresh 32-hex-digit name in the temp folder keeps runs from sharing a file.
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mxb");
                scene.Save(file, NovaScene.SaveOptions.None);
                scene = Host.NewScene();
                scene.Load(file);
                File.Delete(file);
            }

            Assert.Equal("FurTechniqueLight", RenderFrame(scene).Single().EffectTechnique);
            scene.Objects.Find(o => o.Name == "quad").Material = scene.Materials.Find(m => m.Name == "per pixel");
            // The per-pixel material's first light slot still points at the loaded lamp.
            Near(new float[] { 1, 2, -3 }, RenderFrame(scene).Single().EffectValues["Light_WS"]);
        }

        /// <summary>
        /// Effect source with one parameter per case the smart shader handles: a semantic-bound
        /// matrix, UIName and SasUi labels, Color, Slider and Numeric widgets, two Sas bind
        /// addresses, a texture, and a hidden parameter, plus techniques of one and two passes.
        /// </summary>
        internal const string Source = @"
float4x4 WVP : WorldViewProjection;
float4 Tint < string UIName = ""Tint colour""; string UIWidget = ""Color""; > = {1, 0.5, 0.25, 1};
float Shine < string SasUiLabel = ""Shininess""; string SasUiControl = ""Slider""; float SasUiMin = 2; float SasUiMax = 64; float SasUiSteps = 2; > = 8;
int Count < string UIWidget = ""Numeric""; > = 3;
float3 LightDir < string SasBindAddress = ""Sas.DirectionalLight[0].Direction""; >;
float3 Eye < string SasBindAddress = ""Camera.Position""; >;
texture Diffuse < string UIName = ""Diffuse map""; >;
float4 Hidden < bool SasUiVisible = false; string UIWidget = ""Color""; >;
technique Main { pass P0 { } }
technique Twice { pass P0 { } pass P1 { } }
";

        [Fact]
        public void SmartShaderExposesParametersAndTechniquesOfItsSource()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile(Source));
            var p = smart.Parameters;
            Assert.Equal(new[] { "WVP", "Tint", "Shine", "Count", "LightDir", "Eye", "Diffuse", "Hidden" }, p.Select(x => x.Name));
            // The label comes from UIName or SasUiLabel, otherwise from the name.
            Assert.Equal(new[] { "WVP", "Tint colour", "Shininess", "Count", "LightDir", "Eye", "Diffuse", "Hidden" }, p.Select(x => x.Label));
            // A Color widget gives ColorPicker and a texture gives FilePicker without any widget,
            // while Hidden's SasUiVisible false wins over its Color widget.
            Assert.Equal(new[] { UIType.None, UIType.ColorPicker, UIType.Slider, UIType.Numeric, UIType.None, UIType.None, UIType.FilePicker, UIType.None }, p.Select(x => x.UIType).ToArray());
            // Only the two parameters with a SasBindAddress are bound.
            Assert.Equal(new[] { Bind.Unbind, Bind.Unbind, Bind.Unbind, Bind.Unbind, Bind.LightDirection, Bind.CameraPosition, Bind.Unbind, Bind.Unbind },
                p.Select(x => x.BindType).ToArray());
            Assert.Equal(new ColorValue(1, 0.5f, 0.25f, 1), p[1].Value);
            // SasUiMin, SasUiMax and SasUiSteps give the slider's range and step, with the initial
            // value 8.
            Assert.Equal(new[] { 2f, 64f, 2f, 8f }, new[] { p[2].Minimum, p[2].Maximum, p[2].Steps, (float)p[2].Value });
            // An int parameter without a given step gets step 1.
            Assert.Equal(1f, p[3].Steps);
            Assert.Equal(3, p[3].Value);
            Assert.Equal(new[] { "Main", "Twice" }, smart.AvailableTechniques);
            // The first technique becomes active after compiling.
            Assert.Equal("Main", smart.ActiveTechnique);

            quad.Material = smart;
            DrawCall draw = RenderFrame(scene).Single();
            // Eye is filled from the camera's position when the frame is drawn.
            Near(new float[] { 0, 0, -10 }, draw.EffectValues["Eye"]);
        }

        [Fact]
        public void SmartShaderKeepsValuesAcrossRecompileAndReportsErrors()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile(Source));
            smart.Parameters[1].Value = new ColorValue(0, 1, 0, 1);
            smart.Parameters[2].Value = 20f;
            smart.Parameters[2].Value = 30.0;  // a double for a float parameter is refused
            smart.Parameters[3].Value = 7;
            smart.ActiveTechnique = "Twice";
            // An unknown technique name is ignored, so Twice stays active.
            smart.ActiveTechnique = "Missing";

            // Renaming Count to Number shows that values carry over by parameter name: Tint and
            // Shine keep what was set, and Number starts from its default 3 rather than Count's 7.
            Assert.True(smart.Compile(Source.Replace("Count", "Number")));
            var p = smart.Parameters;
            Assert.Equal(new ColorValue(0, 1, 0, 1), p[1].Value);
            Assert.Equal(20f, p[2].Value);
            Assert.Equal("Number", p[3].Name);
            Assert.Equal(3, p[3].Value);
            Assert.Equal("Twice", smart.ActiveTechnique);
            quad.Material = smart;
            List<DrawCall> draws = RenderFrame(scene);
            // Twice has two passes, so there are two draws, and the second pass sees Shine 20.
            Assert.Equal(2, draws.Count);
            Near(new float[] { 20 }, draws[1].EffectValues["Shine"]);

            // Code without the chosen technique falls back to the first one.
            Assert.True(smart.Compile(Source.Replace("Twice", "Double")));
            Assert.Equal("Main", smart.ActiveTechnique);
            Assert.Single(RenderFrame(scene));

            // A procedural texture of an unknown profile creates nothing, and the next compile still releases the rest.
            Assert.True(smart.Compile(@"texture Noise < string function = ""Make""; string type = ""Sphere""; >;
float4 Make() : COLOR { return 0; }
technique T { pass P { } }"));
            // An unclosed initializer fails to compile; the shader then has no parameters and
            // draws nothing.
            Assert.False(smart.Compile("float4 Broken = {1, 2\ntechnique T { pass P { } }"));
            Assert.Contains("error", smart.CompilationErrors);
            Assert.Empty(smart.Parameters);
            Assert.Empty(RenderFrame(scene));
        }

        [Fact]
        public void SmartShaderBindsTheEnabledLightsBeforeTheFirstFrameAndInALoadedScene()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaLight sun = scene.CreateLight("sun"), lamp = scene.CreateLight("lamp");
            sun.Type = LightType.Directional;
            sun.Direction = new Vector3(0, 0, 1);
            lamp.Type = LightType.Point;
            lamp.Position = new Vector3(1, 2, -3);
            lamp.DiffuseColor = Color.FromArgb(0, 128, 255);
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile(@"float3 SunDir < string SasBindAddress = ""Sas.DirectionalLight[0].Direction""; >;
float3 LampPos < string SasBindAddress = ""Sas.PointLight[0].Position""; >;
float4 LampColor < string SasBindAddress = ""Sas.PointLight[0].Color""; >;
technique T { pass P { } }"));
            quad.Material = smart;
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mxb");
            // The scene is saved before it is ever rendered, so the bindings in both scenes are
            // first filled in by the RenderFrame below.
            scene.Save(file, NovaScene.SaveOptions.None);
            NovaScene loaded = Host.NewScene();
            loaded.Load(file);
            File.Delete(file);

            foreach (NovaScene s in new[] { scene, loaded })
            {
                Dictionary<string, object> values = RenderFrame(s).Single().EffectValues;
                Near(new float[] { 0, 0, 1 }, values["SunDir"]);
                Near(new float[] { 1, 2, -3 }, values["LampPos"]);
                // LampColor is the lamp's diffuse (0, 128, 255) as 0..1 floats with alpha 1.
                Near(new float[] { 0, 128 / 255f, 1, 1 }, values["LampColor"]);
                // Rendering again with every light disabled must not throw; the bound values are
                // not checked then.
                s.Lights.ForEach(l => l.Enabled = false);
                s.Render();
            }
        }

        [Fact]
        public void SmartShaderFilePickerLoadsItsTexture()
        {
            NovaObject quad = Quad(out NovaScene scene);
            NovaSmartShader smart = scene.CreateSmartShader("smart");
            Assert.True(smart.Compile(Source));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap image = new Bitmap(8, 4))
                image.Save(file);
            // Index 6 is Diffuse, the texture parameter with the FilePicker UI.
            NovaSmartShaderParameter diffuse = smart.Parameters[6];
            diffuse.Value = file;
            // The value reads back as the path, while the effect gets the texture loaded from it.
            Assert.Equal(file, diffuse.Value);
            quad.Material = smart;
            Texture loaded = (Texture)RenderFrame(scene).Single().EffectValues["Diffuse"];
            Assert.Equal(8, loaded.GetLevelDescription(0).Width);
            Assert.Equal(4, loaded.GetLevelDescription(0).Height);

            // An empty path unbinds and releases the texture.
            diffuse.Value = "";
            Assert.Null(RenderFrame(scene).Single().EffectValues["Diffuse"]);
            Assert.True(loaded.Disposed);
            File.Delete(file);
        }

        [Fact]
        public void ASavedSmartShaderLoadsPastAWidgetWithoutValueAndWhenItsCodeNoLongerCompiles()
        {
            NovaScene scene = Host.NewScene();
            NovaSmartShader smart = scene.CreateSmartShader("smart"), copy = scene.CreateSmartShader("copy");
            // Note is a string with a Numeric widget, and Shine, at index 1, is a slider.
            Assert.True(smart.Compile(@"string Note < string UIWidget = ""Numeric""; > = ""n"";
float Shine < string UIWidget = ""Slider""; > = 8;
technique T { pass P { } }"));
            smart.Parameters[1].Value = 20f;
            // Bytes as text, one character each, so the saved code can be edited in place.
            System.Text.Encoding bytes = System.Text.Encoding.GetEncoding(28591);
            string Saved()
            {
                MemoryStream saved = new MemoryStream();
                smart.SaveMXB(new BinaryWriter(saved), 0);
                return bytes.GetString(saved.ToArray());
            }
            BinaryReader Reader(string saved) => new BinaryReader(new MemoryStream(bytes.GetBytes(saved)));
            copy.LoadMXB(Reader(Saved()));
            // The slider value set on the first shader comes back on the copy, past the Note
            // entry.
            Assert.Equal(20f, copy.Parameters[1].Value);

            // Saved code that no longer compiles leaves its named entries unmatched.
            Assert.True(smart.Compile("float4x4 WVP : WorldViewProjection;\ntechnique T { pass P { } }"));
            // technic{} has the same nine characters as technique, so the saved size stays the
            // same while the code no longer compiles.
            BinaryReader reader = Reader(Saved().Replace("technique", "technic{}"));
            copy.LoadMXB(reader);
            Assert.Contains("error", copy.CompilationErrors);
            // Loading still reads to the end of the stream, so the entries after a failed compile
            // are skipped rather than left for the next reader.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }
    }
}
