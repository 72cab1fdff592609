/*
 * Drives particle systems through whole scenes and checks emission, per-particle updates,
 * rendering and persistence. NewSystem gives each system a new emitter object and fixes its update
 * step at Dt. One step therefore ages a particle by 0.1, and an emit rate r yields r * 0.1
 * particles a step. Most checks watch particles from inside AfterParticleUpdate, or take a
 * snapshot through Live, which round-trips the particle array through BinaryFormatter. Draws
 * clears the device's recorded draw calls, renders once and filters them by primitive type.
 * Several tests make GenerateRandomNumber return the minimum so that counts, sizes and speeds are
 * fixed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class ParticleTests
    {
        /// <summary>
        /// Each system gets this as its UpdateSpeed, and the age checks compare against it exactly,
        /// so the two must stay the same value.
        /// </summary>
        const float Dt = 0.1f;

        static string Texture()
        {
            // One 4x4 PNG in the temp folder is written once and then shared by every system as
            // its texture file.
            string file = Path.Combine(Path.GetTempPath(), "evledex_particle.png");
            if (!File.Exists(file))
                using (Bitmap bitmap = new Bitmap(4, 4))
                    bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            return file;
        }

        static NovaParticleSystem NewSystem(NovaScene scene, Vector3 position)
        {
            NovaObject emitter = scene.CreateObject("emitter");
            emitter.Position = position;
            // Building the system registers it with the emitter's scene, as the first particle
            // test checks through scene.ParticleSystems.
            NovaParticleSystem ps = new NovaParticleSystem(Texture(), emitter);
            ps.UpdateSpeed = Dt;
            return ps;
        }

        static void Within(float min, float max, float value)
        {
            // The 1e-4 slack on both ends keeps exact bounds such as Within(0, 0, ...) from
            // failing on float rounding.
            Assert.True(value >= min - 1e-4f && value <= max + 1e-4f, $"{value} not in [{min}, {max}]");
        }

        static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).Length() < 1e-3f, $"expected {expected}, got {actual}");
        }

        // The live particles, as a host saving them would get them back.
        static NovaParticle[] Live(NovaParticleSystem ps)
        {
            MemoryStream stream = new MemoryStream();
            ps.SerializeParticles(new BinaryFormatter(), stream);
            stream.Position = 0;
            // TakeWhile stops at the first null slot, and the dead particles still kept in the
            // array are dropped, leaving the live ones in array order.
            return ((NovaParticle[])new BinaryFormatter().Deserialize(stream)).TakeWhile(p => p != null).Where(p => !p.Dead).ToArray();
        }

        static List<DrawCall> Draws(NovaScene scene, PrimitiveType type)
        {
            // Clearing first leaves only the calls this one render makes.
            DranoLiaCore.D3DDevice.DrawCalls.Clear();
            scene.Render();
            return DranoLiaCore.D3DDevice.DrawCalls.FindAll(c => c.PrimitiveType == type);
        }

        [Fact]
        public void AStartedSystemEmitsWithinItsBoundsUnderGravityThenEndsItsFlow()
        {
            NovaScene scene = Host.NewScene();
            Vector3 origin = new Vector3(10, 0, 0), gravity = new Vector3(0, -5, 0);
            NovaParticleSystem ps = NewSystem(scene, origin);
            Assert.Contains(ps, scene.ParticleSystems);
            // Rates of 20 to 40 a second give 2 to 4 particles a step. The radii place each spawn
            // 1 to 2 away along x and 2 to 3 away along z, on either side, and none along y.
            ps.MinEmitRate = 20;
            ps.MaxEmitRate = 40;
            ps.MinEmitRadius = new Vector3(1, 0, 2);
            ps.MaxEmitRadius = new Vector3(2, 0, 3);
            ps.SpawnDir1 = new Vector3(0, 1, 0);
            ps.SpawnDir2 = new Vector3(1, 1, 0);
            // Reversed bounds are swapped by the built-in generator.
            ps.MinEmitPower = 4;
            ps.MaxEmitPower = 2;
            ps.MinLifeTime = 0.35f;
            ps.MaxLifeTime = 0.55f;
            ps.Gravity = gravity;

            int born = 0, recycled = 0, ends = 0;
            Dictionary<NovaParticle, Vector3> direction = new Dictionary<NovaParticle, Vector3>();
            Dictionary<NovaParticle, float> age = new Dictionary<NovaParticle, float>();
            ps.AfterParticleUpdate += p =>
            {
                // Age is compared exactly: a fresh particle starts at age 0, so its first update
                // leaves it at exactly Dt.
                if (p.Age == Dt)
                {
                    // First update since its spawn: undo one step to find where and how it left.
                    born++;
                    // A particle object that was seen before and is born again shows that dead
                    // particles are reused.
                    if (direction.ContainsKey(p))
                        recycled++;
                    // Gravity is added to the direction once a step, while the position moved by
                    // the direction from before that step. A particle leaving with (1, 3, 0)
                    // reports (1, 2.5, 0), and its position sits 0.1 * (1, 3, 0) past its spawn
                    // point.
                    Vector3 start = p.Direction - gravity * Dt;
                    Vector3 offset = p.Position - start * Dt - origin;
                    Within(1, 2, Math.Abs(offset.X));
                    Within(0, 0, offset.Y);
                    Within(2, 3, Math.Abs(offset.Z));
                    // Both spawn directions have y = 1, so start.Y equals the emit power (2 to 4),
                    // and x / y stays between the two directions' ratios of 0 and 1.
                    Within(2, 4, start.Y);
                    Within(0, 1, start.X / start.Y);
                    Within(0, 0, start.Z);
                    Within(0.35f, 0.55f, p.LifeTime);
                }
                else
                {
                    Assert.Equal(age[p] + Dt, p.Age, 4);
                    Near(direction[p] + gravity * Dt, p.Direction);
                }
                // A particle is dead exactly when its age has reached its lifetime, on every
                // update.
                Assert.Equal(p.Age >= p.LifeTime, p.Dead);
                direction[p] = p.Direction;
                age[p] = p.Age;
            };
            ps.EndOfParticlesFlow += () => ends++;
            ps.Start();
            for (int i = 0; i < 20; i++)
                scene.Animate(1);
            // 19 steps of 2 to 4 particles were updated; the fraction carried is below one.
            Within(19 * 2 - 1, 19 * 4, born);
            // Recycling means fewer distinct particle objects than births.
            Assert.True(recycled > 0 && direction.Count < born);

            // After Stop, particles already emitted still get their first update, which allows up
            // to one step's 4 further births. By the time the end event fires, every particle seen
            // has died.
            ps.Stop();
            int frames = 0, bornAtStop = born;
            while (ends == 0 && frames++ < 10)
                scene.Animate(1);
            Assert.Equal(1, ends);
            Assert.True(frames > 1 && born - bornAtStop <= 4);
            Assert.All(direction.Keys, p => Assert.True(p.Dead));
            Assert.False(ps.IsStarted);
            // A further frame does not raise EndOfParticlesFlow again.
            scene.Animate(1);
            Assert.Equal(1, ends);
        }

        [Fact]
        public void AParticleFadesFromItsSpawnColourToTheDeadColourWithSizeAndSpinInBounds()
        {
            NovaScene scene = Host.NewScene();
            NovaParticleSystem ps = NewSystem(scene, new Vector3());
            // 30 a second gives 3 particles a step, each living 10 to 15 steps.
            ps.MinEmitRate = ps.MaxEmitRate = 30;
            ps.MinLifeTime = 1;
            ps.MaxLifeTime = 1.5f;
            ps.MinSize = 0.5f;
            ps.MaxSize = 2;
            ps.MinAngle = -1;
            ps.MaxAngle = 3;
            ps.Color1 = Color.FromArgb(0, 40, 0);
            ps.Color2 = Color.FromArgb(40, 80, 20);
            ps.ColorDead = Color.FromArgb(200, 240, 220);
            ps.DeadAlpha = 1;
            Color c1 = ps.Color1, c2 = ps.Color2, dead = ps.ColorDead;
            Dictionary<NovaParticle, int[]> spawn = new Dictionary<NovaParticle, int[]>();
            Dictionary<NovaParticle, float> size = new Dictionary<NovaParticle, float>(), angle = new Dictionary<NovaParticle, float>();
            int checks = 0;
            ps.AfterParticleUpdate += p =>
            {
                if (p.Dead)
                    return;
                // Color and ColorStep are packed ARGB ints. ColorStep is the change per unit of
                // age, so the dead colour minus step times LifeTime recovers the spawn colour: a
                // dead red of 200 with a step of 150 over a 1.2 lifetime gives a spawn red of 20.
                Color now = Color.FromArgb(p.Color), step = Color.FromArgb(p.ColorStep);
                int[] d = { dead.R, dead.G, dead.B }, c = { now.R, now.G, now.B }, s = { step.R, step.G, step.B };
                if (p.Age == Dt)
                {
                    // The spawn colour lies between the two colours; the step leads to the dead colour in a lifetime.
                    spawn[p] = new[] { d[0] - s[0] * p.LifeTime, d[1] - s[1] * p.LifeTime, d[2] - s[2] * p.LifeTime }.Select(v => (int)Math.Round(v)).ToArray();
                    Within(c1.R - 1, c2.R + 1, spawn[p][0]);
                    Within(c1.G - 1, c2.G + 1, spawn[p][1]);
                    Within(c1.B - 1, c2.B + 1, spawn[p][2]);
                    Within(0.5f, 2, p.Size);
                    Within(-1, 3, p.AngularSpeed);
                    size[p] = p.Size;
                }
                else
                    Assert.Equal(angle[p] + p.AngularSpeed * Dt, p.angle, 4);
                angle[p] = p.angle;
                Assert.Equal(255, now.A);
                // The colour follows the straight line from spawn to dead colour by age over
                // lifetime, allowing 2 plus half a unit a step for drift that builds up over the
                // steps.
                for (int i = 0; i < 3; i++)
                    Within(-2 - 0.5f * p.Age / Dt, 2 + 0.5f * p.Age / Dt, c[i] - (spawn[p][i] + (d[i] - spawn[p][i]) * p.Age / p.LifeTime));
                // Size is drawn once at spawn and never changes.
                Assert.Equal(size[p], p.Size);
                checks++;
            };
            ps.Start();
            for (int i = 0; i < 30; i++)
                scene.Animate(1);
            // 30 frames at 3 particles a step yield well over 100 updates of live particles.
            Assert.True(checks > 100);
        }

        [Fact]
        public void RenderingSendsPointSpritesOrCameraFacingQuadsWithTheChosenBlendAndTexture()
        {
            NovaScene scene = Host.NewScene();
            scene.CreateCamera("camera");
            NovaParticleSystem ps = NewSystem(scene, new Vector3(0, 0, 10));
            // Taking the minimum of every range and a positive sign fixes size 2, angular speed 1,
            // power 1 and 3 particles a step. Three frames therefore leave nine particles, none
            // old enough to die.
            ps.GenerateRandomNumber = (min, max) => min;
            ps.GenerateRandomSign = () => 1;
            ps.MinEmitRate = 30;
            ps.MinLifeTime = 10;
            ps.MinSize = 2;
            ps.MinAngle = 1;
            ps.SpawnDir1 = new Vector3(1, 1, 0);
            ps.MinEmitPower = 1;
            ps.ParticleSize = 3;
            ps.SizeModeA = 0.5f;
            ps.SizeModeC = 0.25f;
            ps.Start();
            for (int i = 0; i < 3; i++)
                scene.Animate(1);
            NovaParticle[] live = Live(ps);
            Assert.Equal(9, live.Length);

            // Device state is recorded before rendering so it can be compared after the frame.
            bool blend = DranoLiaCore.D3DDevice.RenderState.AlphaBlendEnable, lighting = DranoLiaCore.D3DDevice.RenderState.Lighting;
            DrawCall points = Assert.Single(Draws(scene, PrimitiveType.PointList));
            Assert.Equal(9, points.PrimitiveCount);
            Assert.Equal(NovaVertexParticles.Format, points.VertexFormat);
            // The identity world matrix means particle positions are sent already in world space.
            Assert.Equal(Matrix.Identity, points.World);
            NovaVertexParticles[] vertices = (NovaVertexParticles[])points.StreamSource.Lock(0, typeof(NovaVertexParticles), LockFlags.ReadOnly, 9);
            points.StreamSource.Unlock();
            for (int i = 0; i < 9; i++)
            {
                Near(live[i].Position, vertices[i].position);
                Assert.Equal(live[i].Color, vertices[i].diffuse);
            }
            RenderStateManager state = points.RenderState;
            Assert.True(state.PointSpriteEnable && state.PointScaleEnable && state.AlphaBlendEnable && !state.Lighting);
            // PointSize is ParticleSize, and the scale factors are SizeModeA, B and C; B was left
            // unset and reads 0.
            Assert.Equal(new[] { 3f, 0.5f, 0f, 0.25f }, new[] { state.PointSize, state.PointScaleA, state.PointScaleB, state.PointScaleC });
            // The default blend is additive: One, One.
            Assert.Equal(new[] { Blend.One, Blend.One }, new[] { state.SourceBlend, state.DestinationBlend });
            Assert.Same(ps.Texture.DirectXTexture, points.Textures[0]);
            Assert.Equal(new[] { TextureOperation.SelectArg2, TextureOperation.Disable }, points.ColorOperations.Take(2).ToArray());
            // The frame leaves point sprites, blending and lighting as it found them.
            Assert.False(DranoLiaCore.D3DDevice.RenderState.PointSpriteEnable);
            Assert.Equal(blend, DranoLiaCore.D3DDevice.RenderState.AlphaBlendEnable);
            Assert.Equal(lighting, DranoLiaCore.D3DDevice.RenderState.Lighting);

            ps.Enhanced = true;
            ps.BlendType = NovaParticleSystem.ParticleBlendTypes.Standard;
            ps.TextureUsage = NovaParticleSystem.ParticleTextureUsages.ARGB;
            // Enhanced mode draws camera-facing quads as a triangle list; other triangle-list
            // calls are filtered out by vertex format.
            DrawCall quads = Draws(scene, PrimitiveType.TriangleList).Single(c => c.VertexFormat == NovaVertexParticlesExtended.Format);
            // Nine particles at two triangles each make 18 primitives from 36 corner vertices.
            Assert.Equal(18, quads.PrimitiveCount);
            Assert.False(quads.RenderState.PointSpriteEnable);
            Assert.Equal(new[] { Blend.SourceAlpha, Blend.InvSourceAlpha }, new[] { quads.RenderState.SourceBlend, quads.RenderState.DestinationBlend });
            Assert.Equal(new[] { TextureOperation.Modulate, TextureOperation.Disable }, quads.ColorOperations.Take(2).ToArray());
            Assert.Equal(TextureOperation.Modulate, DranoLiaCore.D3DDevice.TextureState[0].AlphaOperation);
            NovaVertexParticlesExtended[] corners = (NovaVertexParticlesExtended[])quads.StreamSource.Lock(0, typeof(NovaVertexParticlesExtended), LockFlags.ReadOnly, 36);
            quads.StreamSource.Unlock();
            short[] indices = (short[])quads.Indices.Lock(0, typeof(short), LockFlags.ReadOnly, 6);
            quads.Indices.Unlock();
            // Corners 0-1-2 and 0-2-3 form a quad's two triangles; only the first quad's indices
            // are read here.
            Assert.Equal(new short[] { 0, 1, 2, 0, 2, 3 }, indices);
            float[,] unit = { { -0.5f, -0.5f }, { 0.5f, -0.5f }, { 0.5f, 0.5f }, { -0.5f, 0.5f } };
            for (int i = 0; i < 9; i++)
            {
                // Each corner sits in the view plane of its particle, turned by its angle.
                Vector3 centre = Vector3.TransformCoordinate(live[i].Position, scene.ViewMatrix);
                for (int k = 0; k < 4; k++)
                {
                    NovaVertexParticlesExtended v = corners[i * 4 + k];
                    // With the minimum size of 2, the unit corners become offsets of plus or minus
                    // 1 before the turn about the view axis.
                    Vector3 expected = centre + Vector3.TransformCoordinate(new Vector3(unit[k, 0], unit[k, 1], 0) * live[i].Size, Matrix.RotationZ(live[i].angle));
                    Near(expected, Vector3.TransformCoordinate(v.position, scene.ViewMatrix));
                    // Texture coordinates are the unit corner shifted by 0.5, so (-0.5, -0.5) maps
                    // to (0, 0) and (0.5, 0.5) to (1, 1).
                    Assert.Equal(new[] { unit[k, 0] + 0.5f, unit[k, 1] + 0.5f }, new[] { v.tu, v.tv });
                    Assert.Equal(live[i].Color, v.diffuse);
                }
            }
        }

        [Fact]
        public void ParticlesAndSettingsComeBackFromTheirStreams()
        {
            NovaScene scene = Host.NewScene();
            scene.CreateCamera("camera");
            NovaParticleSystem ps = NewSystem(scene, new Vector3(0, 0, 10));
            // 20 to 30 a second with lifetimes of 0.2 to 0.6 leaves both live and dead particles
            // in the array after ten frames.
            ps.MinEmitRate = 20;
            ps.MaxEmitRate = 30;
            ps.MinLifeTime = 0.2f;
            ps.MaxLifeTime = 0.6f;
            ps.Start();
            for (int i = 0; i < 10; i++)
                scene.Animate(1);
            MemoryStream stream = new MemoryStream();
            ps.SerializeParticles(new BinaryFormatter(), stream);
            stream.Position = 0;

            // A system given the particles draws them at once, then animates them on.
            NovaScene other = Host.NewScene();
            other.CreateCamera("camera");
            NovaParticleSystem copy = NewSystem(other, new Vector3());
            // The copy's own emitter sits at the origin, yet the positions come from the stream
            // unchanged.
            copy.DeserializeParticles(new BinaryFormatter(), stream);
            NovaParticle[] live = Live(copy);
            Assert.Equal(Live(ps).Select(p => p.Position), live.Select(p => p.Position));
            Assert.Equal(Live(ps).Select(p => p.Age), live.Select(p => p.Age));
            copy.Start();
            for (int frame = 0; frame < 2; frame++)
            {
                // Each frame must draw exactly the particles Live reported, at their current
                // positions, before Animate moves them on.
                DrawCall draw = Assert.Single(Draws(other, PrimitiveType.PointList));
                Assert.Equal(live.Length, draw.PrimitiveCount);
                NovaVertexParticles[] vertices = (NovaVertexParticles[])draw.StreamSource.Lock(0, typeof(NovaVertexParticles), LockFlags.ReadOnly, live.Length);
                draw.StreamSource.Unlock();
                Assert.Equal(live.Select(p => p.Position), vertices.Select(v => v.position));
                other.Animate(1);
                live = Live(copy);
            }

            // Every setting gets its own distinct value, so a setting missed or swapped on save or
            // load shows up in the comparisons below.
            ps.Enhanced = true;
            ps.FrameSkip = 2;
            ps.BlendType = NovaParticleSystem.ParticleBlendTypes.Standard;
            ps.TextureUsage = NovaParticleSystem.ParticleTextureUsages.RGB;
            ps.Gravity = new Vector3(1, 2, 3);
            ps.ParticleSize = 4;
            ps.SizeModeA = 5;
            ps.SizeModeB = 6;
            ps.SizeModeC = 7;
            ps.MinSize = 8;
            ps.MaxSize = 9;
            ps.MinAngle = 10;
            ps.MaxAngle = 11;
            ps.MinEmitRadius = new Vector3(12, 13, 14);
            ps.MaxEmitRadius = new Vector3(15, 16, 17);
            ps.Color1 = Color.FromArgb(255, 1, 2, 3);
            ps.Color2 = Color.FromArgb(255, 4, 5, 6);
            ps.ColorDead = Color.FromArgb(255, 7, 8, 9);
            ps.MinEmitPower = 18;
            ps.MaxEmitPower = 19;
            ps.ApplyRotation = true;
            ps.SpawnDir1 = new Vector3(20, 21, 22);
            ps.SpawnDir2 = new Vector3(23, 24, 25);
            ps.DeadAlpha = 0.5f;
            ps.Start();
            MemoryStream file = new MemoryStream();
            // The reader takes the leading string out first to build the system around that
            // texture, then LoadMXB reads the rest. The stream must be used up exactly.
            ps.SaveMXB(new BinaryWriter(file), NovaScene.SaveOptions.None);
            file.Position = 0;
            BinaryReader reader = new BinaryReader(file);
            NovaParticleSystem loaded = new NovaParticleSystem(NovaResourceManager.ReadString(reader), ps.Emitter);
            loaded.LoadMXB(reader);
            Assert.Equal(file.Length, file.Position);
            Assert.Equal(ps.Texture.Filename, loaded.Texture.Filename);
            // Every public property is compared, IsStarted included, so the loaded system must
            // come back started like the saved one. Texture properties are checked through
            // Filename above, and Tag is left out.
            foreach (System.Reflection.PropertyInfo property in typeof(NovaParticleSystem).GetProperties())
                if (property.PropertyType != typeof(NovaTexture) && property.Name != "Tag")
                    Assert.Equal(property.GetValue(ps), property.GetValue(loaded));
            // Vector3 settings exposed as public fields are compared separately.
            foreach (System.Reflection.FieldInfo field in typeof(NovaParticleSystem).GetFields())
                if (field.FieldType == typeof(Vector3))
                    Assert.Equal(field.GetValue(ps), field.GetValue(loaded));
        }

        [Fact]
        public void EmissionBanksFractionsRunsSkippedStepsAndStopsAtItsFrameOrCap()
        {
            NovaScene scene = Host.NewScene();
            NovaParticleSystem ps = NewSystem(scene, new Vector3());
            // The minimum rate of 15 a second gives 1.5 particles a step.
            ps.GenerateRandomNumber = (min, max) => min;
            ps.MinEmitRate = 15;
            ps.MinLifeTime = 100;
            ps.Start();
            List<int> counts = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                scene.Animate(1);
                counts.Add(Live(ps).Length);
            }
            // 1.5 a step gives 1, 1, 2, 1, 2: the bank must pass 1 to add one.
            Assert.Equal(new[] { 1, 2, 4, 5, 7 }, counts);
            // FrameSkip 2 makes the next frame run three steps, adding 1, 2 and 1 from banks of
            // 2.0, 2.5 and 2.0, so 7 becomes 11; the setting then falls back to 0.
            ps.FrameSkip = 2;
            scene.Animate(1);
            Assert.Equal(11, Live(ps).Length);
            Assert.Equal(0, ps.FrameSkip);
            // A host steps a system that does not update itself, once a level.
            ps.AutoUpdate = false;
            scene.Animate(1);
            Assert.Equal(11, Live(ps).Length);
            ps.Animate(1000);
            ps.Animate(1000);
            Assert.Equal(13, Live(ps).Length);

            ps.AutoUpdate = true;
            ps.TargetStopFrame = 2;
            ps.Start();
            scene.Animate(1);
            scene.Animate(1);
            scene.Animate(1);
            // Three free steps would add at least three particles, since any bank of 0.5 or more
            // plus 1.5 emits one; only one arrives, so emission stopped early.
            Assert.Equal(14, Live(ps).Length);

            NovaParticleSystem flood = NewSystem(scene, new Vector3());
            // 3000 a step meets the 2048-particle ceiling in one frame, and the render draws all
            // 2048 as points.
            flood.MinEmitRate = flood.MaxEmitRate = 30000;
            flood.MinLifeTime = flood.MaxLifeTime = 100;
            flood.Start();
            scene.CreateCamera("camera");
            scene.Animate(1);
            Assert.Equal(2048, Live(flood).Length);
            Assert.Contains(Draws(scene, PrimitiveType.PointList), c => c.PrimitiveCount == 2048);
        }

        [Fact]
        public void EmitterRotationCustomUpdatesAndDisposal()
        {
            NovaScene scene = Host.NewScene();
            scene.CreateCamera("camera");
            NovaParticleSystem ps = NewSystem(scene, new Vector3(5, 0, 0));
            ps.Emitter.Rotation.Y = (float)(Math.PI / 2);
            ps.MinEmitRate = ps.MaxEmitRate = 10;
            ps.MinLifeTime = ps.MaxLifeTime = 100;
            // One particle a step leaves along +z at power 2, with no spawn radius.
            ps.SpawnDir1 = ps.SpawnDir2 = new Vector3(0, 0, 1);
            ps.MinEmitPower = ps.MaxEmitPower = 2;
            ps.Gravity = new Vector3(0, -9, 0);
            ps.Start();
            scene.Animate(1);
            // The particle emitted this frame has not been updated yet: it sits at the emitter
            // with its raw direction (0, 0, 2), and gravity has not yet been added.
            NovaParticle first = Live(ps).Single();
            Near(new Vector3(5, 0, 0), first.Position);
            Near(new Vector3(0, 0, 2), first.Direction);
            // With ApplyRotation the direction turns with the emitter.
            ps.ApplyRotation = true;
            scene.Animate(1);
            // The quarter turn about y takes (0, 0, 2) to (2, 0, 0). The second particle is read
            // because the first was emitted before the change.
            Near(new Vector3(2, 0, 0), Live(ps)[1].Direction);

            // A custom step replaces aging, moving and gravity; AfterParticleUpdate still follows it.
            int after = 0;
            ps.UpdateParticle = p => p.Position += new Vector3(0, 1, 0);
            ps.AfterParticleUpdate += p => after++;
            scene.Animate(1);
            NovaParticle[] live = Live(ps);
            // Only the two particles present before this frame were updated; the third, emitted
            // during it, was not.
            Assert.Equal(2, after);
            Assert.Equal(new[] { Dt, 0 }, live.Take(2).Select(p => p.Age));
            Near(new Vector3(2, 0, 0), live[1].Direction);
            // Spawned at (5, 0, 0), the second particle moved only by the custom step's (0, 1, 0),
            // and gravity left its direction untouched.
            Near(new Vector3(5, 1, 0), live[1].Position);

            // Disposing removes the system from the scene, so the next render makes no point-list
            // call at all.
            ps.Dispose();
            Assert.DoesNotContain(ps, scene.ParticleSystems);
            Assert.Empty(Draws(scene, PrimitiveType.PointList));
        }
    }
}
