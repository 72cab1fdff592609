using System;
using System.Windows.Forms;
using EvleDex;
using Microsoft.DirectX;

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
            light.Position = new Vector3(0, 20, -10);
            planet.PositionInterpolator.Datas = new[]
            {
                new NovaVector3Interpolator.KeyFrame(0, new Vector3(0, 0, 0), new Vector3(), new Vector3()),
                new NovaVector3Interpolator.KeyFrame(10 * scene.AnimationKeyStep, new Vector3(10, 0, 0), new Vector3(), new Vector3()),
            };
            planet.PositionInterpolator.Ready = true;
            planet.Animated = true;
            planet.AnimationEnd = 10 * scene.AnimationKeyStep;

            for (int frame = 1; frame <= 5; frame++)
            {
                planet.Rotation.Y += (float)(Math.PI / 4);
                scene.Animate(scene.AnimationKeyStep);
                Console.WriteLine("Frame {0}: planet at {1}, moon at {2}", DranoLiaCore.Frames, planet.GlobalPosition, moon.GlobalPosition);
                DranoLiaCore.D3DDevice.DrawCalls.Clear();
                scene.Render();
                Console.WriteLine("  rendered: {0} draw call(s), {1} light(s) on, camera looking at {2}, {3} frame(s) presented",
                    DranoLiaCore.D3DDevice.DrawCalls.Count, scene.ActiveLights.Count, camera.TargetPosition, DranoLiaCore.D3DDevice.PresentCount);
            }

            window.Close();
        }
    }
}
