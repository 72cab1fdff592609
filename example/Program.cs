/*
 * Builds a small scene through the engine on one host window and prints what each step produced.
 * Main launches the device on a 640x480 form and creates a planet with a child moon, a camera
 * aimed at the planet, a point light and two textured quads. It then steps animation and rendering
 * five times, ray-picks the wall, saves the scene to a temp file and reloads it into a new scene,
 * and ends with a separate physics scene. Quad and PhysicsBox create their meshes on
 * DranoLiaCore's device, so Launch must run before either of them.
 */
using System;
using System.Windows.Forms;
using EvleDex;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex.Example
{
    /// <summary>
    /// A host program: starts the engine on its window, builds a small scene in code, animates it
    /// for some frames and prints what it did.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form window = new Form();
            window.Text = "EvleDex example";
            window.ClientSize = new System.Drawing.Size(640, 480);
            window.Show();
            // Launch sizes the back buffer from the client size set above and creates the device
            // that every mesh below is built on.
            DranoLiaCore.Launch(window);
            Console.WriteLine("Engine started on a {0}x{1} window", window.ClientSize.Width, window.ClientSize.Height);

            NovaScene scene = new NovaScene();
            NovaObject planet = scene.CreateObject("planet");
            NovaObject moon = scene.CreateObject("moon");
            moon.ParentEntity = planet;
            moon.Position = new Vector3(3, 0, 0);
            NovaCamera camera = scene.CreateCamera("camera");
            camera.Position = new Vector3(0, 5, -20);
            camera.Target = planet;
            NovaLight light = scene.CreateLight("light");
            light.Type = LightType.Point;
            light.Position = new Vector3(0, 20, -10);
            // Two objects made from meshes, with materials.
            NovaObject floor = scene.CreateObject("floor", Quad(10));
            NovaObject wall = scene.CreateObject("wall", Quad(2));
            floor.Rotation.X = (float)(Math.PI / 2);
            wall.Position = new Vector3(0, 1, 5);
            floor.Material = scene.CreateFVFMaterial("grey");
            wall.Material = scene.CreateFVFMaterial("brick");
            // Two keys move the planet from the origin to (10,0,0) over 10 animation steps. Each
            // loop pass below advances one step, so five passes cover half that span.
            planet.PositionInterpolator.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(0, 0, 0), new Vector3(), new Vector3()),
                new NovaVector3Interpolator.KeyFrame(10 * scene.AnimationKeyStep, new Vector3(10, 0, 0), new Vector3(), new Vector3()),
            };
            planet.PositionInterpolator.Ready = true;
            planet.Animated = true;
            // AnimationEnd matches the time of the last key frame.
            planet.AnimationEnd = 10 * scene.AnimationKeyStep;

            for (int frame = 1; frame <= 5; frame++)
            {
                // Each frame adds a quarter turn, so five frames total 5π/4 around Y.
                planet.Rotation.Y += (float)(Math.PI / 4);
                scene.Animate(scene.AnimationKeyStep);
                Console.WriteLine("Frame {0}: planet at {1}, moon at {2}", DranoLiaCore.Frames, planet.GlobalPosition, moon.GlobalPosition);
                // The recorded draw calls are cleared just before Render, so the count printed
                // next covers this frame only.
                DranoLiaCore.D3DDevice.DrawCalls.Clear();
                scene.Render();
                Console.WriteLine("  rendered: {0} draw call(s), {1} light(s) on, camera looking at {2}, {3} frame(s) presented",
                    DranoLiaCore.D3DDevice.DrawCalls.Count, scene.ActiveLights.Count, camera.TargetPosition, DranoLiaCore.D3DDevice.PresentCount);
            }

            // A pick through one of the objects made from meshes.
            NovaPickInfo pick = wall.IntersectionTest(new Vector3(0.5f, 1.5f, 0), new Vector3(0, 0, 1), false);
            // The wall quad is 2 wide and centred at (0,1,5), so it spans x -1..1 and y 0..2 at z
            // 5. The ray from (0.5,1.5,0) along +z lies inside that square.
            Console.WriteLine("Objects {0} ({1} faces) and {2} ({3} faces); pick through the wall: hit {4} at {5}, distance {6}, uv {7}",
                floor.Name, floor.FacesCount, wall.Name, wall.FacesCount, pick.Hit, pick.ImpactPoint, pick.Distance, pick.TextureCoordinates);

            // The scene saved to a file and loaded back into a new scene.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evledex-example.mxb");
            scene.Save(file, NovaScene.SaveOptions.None);
            NovaScene loaded = new NovaScene();
            // The new scene reads the file just written; the moon and the wall are then looked up
            // by name.
            loaded.Load(file);
            NovaObject loadedMoon = loaded.Objects.Find(o => o.Name == "moon");
            Console.WriteLine("Saved and loaded {0}: {1} objects, {2} camera, {3} light, {4} materials, moon's parent {5}, wall has {6} faces",
                file, loaded.Objects.Count, loaded.Cameras.Count, loaded.Lights.Count, loaded.Materials.Count, loadedMoon.ParentEntity.Name, loaded.Objects.Find(o => o.Name == "wall").FacesCount);

            FallingBox();
            window.Close();
        }

        /// <summary>
        /// A square of the given size in the z = 0 plane, facing -z.
        /// </summary>
        static Mesh Quad(float size)
        {
            Mesh mesh = new Mesh(2, 4, MeshFlags.Managed, CustomVertex.PositionNormalTextured.Format, DranoLiaCore.D3DDevice);
            CustomVertex.PositionNormalTextured[] vertices = new CustomVertex.PositionNormalTextured[4];
            for (int i = 0; i < 4; i++)
            {
                // Integer i%2 and i/2 give the corner's column and row. For example, i=2 gives
                // (-0.5s,-0.5s) with uv (0,1), and i=1 gives (0.5s,0.5s) with uv (1,0).
                vertices[i].X = (i % 2 - 0.5f) * size;
                vertices[i].Y = (0.5f - i / 2) * size;
                vertices[i].Nz = -1;
                vertices[i].Tu = i % 2;
                vertices[i].Tv = i / 2;
            }
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            // Both triangles run clockwise seen from -z, the side the normal (0,0,-1) faces.
            mesh.SetIndexBufferData(new short[] { 0, 1, 2, 2, 1, 3 }, LockFlags.None);
            return mesh;
        }

        /// <summary>
        /// Physics: a box of mass 1 falls from 3 m onto a ground object and comes to rest on it.
        /// </summary>
        static void FallingBox()
        {
            NovaScene scene = new NovaScene();
            scene.CreatePhysics(new Vector3(0, -9.81f, 0), 1);
            NovaObject ground = scene.CreateObject("ground", PhysicsBox(10, 0.5f, 10));
            // The ground's half height is 0.5, so at y -0.5 its top face lies at y 0. The 0.5 box
            // resting on it would have its centre at y 0.5.
            ground.Position = new Vector3(0, -0.5f, 0);
            ground.PhysicGeometryType = NovaObject.PhysicGeometryTypes.Ground;
            NovaObject box = scene.CreateObject("box", PhysicsBox(0.5f, 0.5f, 0.5f));
            box.Position = new Vector3(0, 3, 0);
            box.Mass = 1;
            scene.AddPhysicsObject(ground);
            scene.AddPhysicsObject(box);
            // Forty steps are run, and the state is printed at frames 10, 20, 30 and 40.
            for (int frame = 1; frame <= 40; frame++)
            {
                scene.Animate(scene.AnimationKeyStep);
                if (frame % 10 == 0)
                    Console.WriteLine("Physics frame {0}: box at {1}, velocity {2}", frame, box.GlobalPosition, box.Velocity);
            }
        }

        /// <summary>
        /// A box mesh of half sizes x, y, z (faces clockwise seen from outside).
        /// </summary>
        static Mesh PhysicsBox(float x, float y, float z)
        {
            var mesh = new Mesh(12, 8, MeshFlags.Managed, VertexFormats.Position, DranoLiaCore.D3DDevice);
            float[] vertices = new float[24];
            // Bits 0, 1 and 2 of i choose the sign of x, y and z. For example, i=5 (binary 101)
            // gives (x,-y,z), written to floats 15..17.
            for (int i = 0; i < 8; i++)
                Array.Copy(new float[] { (i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -z : z }, 0, vertices, i * 3, 3);
            mesh.SetVertexBufferData(vertices, LockFlags.None);
            // The 36 indices make 12 triangles, two for each of the six faces, matching the 12
            // faces and 8 vertices given to the Mesh.
            mesh.SetIndexBufferData(new short[] { 0, 3, 1, 0, 2, 3, 4, 7, 6, 4, 5, 7, 0, 5, 4, 0, 1, 5, 2, 7, 3, 2, 6, 7, 0, 6, 2, 0, 4, 6, 1, 7, 5, 1, 3, 7 }, LockFlags.None);
            return mesh;
        }
    }
}
