using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvleDex;
using Microsoft.DirectX.AudioVideoPlayback;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Xunit;
using InputDevice = Microsoft.DirectX.DirectInput.Device;

namespace EvleDex.Tests
{
    public class MediaTests
    {
        static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        static object Field(Type type, object owner, string name)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner);
        }

        // A silent 8-bit mono WAV of the given length.
        static string Wave(double seconds)
        {
            string path = TempFile(".wav");
            int rate = 8000, size = (int)(rate * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + size);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate);
                w.Write((short)1);
                w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(size);
                w.Write(new byte[size]);
            }
            return path;
        }

        [Fact]
        public void SoundPlaysLoopsAndStops()
        {
            using (NovaSoundManager sound = new NovaSoundManager(Wave(0.2), "beep"))
            {
                Audio player = (Audio)Field(typeof(NovaSoundManager), sound, "player");
                Assert.Equal(0.2, player.Duration, 3);

                sound.Play();
                Thread.Sleep(50);
                Assert.Equal(StateFlags.Running, player.State);
                Assert.InRange(player.CurrentPosition, 0.03, 0.2);

                // A plain play ends at the end of the sound.
                Thread.Sleep(300);
                Assert.Equal(player.Duration, player.CurrentPosition);

                // PlayLoop on a sound still Running at its end does nothing; once stopped it loops: 0.5 s in, the
                // sound has rewound twice.
                sound.PlayLoop();
                Assert.Equal(player.Duration, player.CurrentPosition);
                sound.Stop();
                Assert.Equal(StateFlags.Stopped, player.State);
                sound.PlayLoop();
                Thread.Sleep(500);
                Assert.Equal(StateFlags.Running, player.State);
                Assert.InRange(player.CurrentPosition, 0.01, 0.19);

                // Stop ends the loop: played again, the sound stays at its end.
                sound.Stop();
                Assert.Equal(0.0, player.CurrentPosition);
                sound.Play();
                Thread.Sleep(300);
                Assert.Equal(player.Duration, player.CurrentPosition);
            }
        }

        // A shown window painted with a top half of one colour per frame over a black bottom half.
        class PaintedForm : Form
        {
            public Color Top;

            public PaintedForm()
            {
                BackColor = Color.Black;
                ClientSize = new Size(150, 40);
                Show();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(Top))
                    e.Graphics.FillRectangle(brush, 0, 0, ClientSize.Width, ClientSize.Height / 2);
            }
        }

        static readonly Color[] colors = { Color.Red, Color.Lime, Color.Blue };

        static string Record(int framesPerSecond)
        {
            string path = TempFile(".avi");
            using (PaintedForm form = new PaintedForm())
            {
                Assert.True(NovaVideoCapture.StartVideo(form, path, framesPerSecond));
                foreach (Color c in colors)
                {
                    form.Top = c;
                    form.Refresh();
                    NovaVideoCapture.AddVideoFrame();
                }
                NovaVideoCapture.EndVideo();
            }
            return path;
        }

        // The texture's pixels as ARGB; every read of the Texture property brings the video up to date.
        static int[] Pixels(NovaLoadedTexture loaded)
        {
            Texture texture = (Texture)loaded.Texture;
            SurfaceDescription d = texture.GetLevelDescription(0);
            int[] pixels = (int[])texture.LockRectangle(typeof(int), 0, LockFlags.ReadOnly, d.Width * d.Height);
            texture.UnlockRectangle(0);
            return pixels;
        }

        [Fact]
        public void VideoFramesPlayIntoTheTexture()
        {
            Host.NewScene();
            string image = TempFile(".png");
            using (Bitmap b = new Bitmap(4, 4))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(Color.Yellow);
                b.Save(image);
            }
            NovaLoadedTexture loaded = DranoLiaCore.LoadTexture(image, false);
            BaseTexture still = loaded.Texture;

            // A file that is not a video gets no renderer and leaves the texture as it was.
            string text = TempFile(".avi");
            File.WriteAllText(text, "no video");
            Assert.Equal(0, NovaInteropTools.CreateTextureVideoRender(text));
            new NovaVideoTexture(text, loaded).Dispose();
            Assert.Same(still, loaded.Texture);
            Assert.All(Pixels(loaded), p => Assert.Equal(Color.Yellow.ToArgb(), p));

            // A video gives a texture of its size; the first read shows the first frame, later reads the next
            // ones as they fall due (5 frames a second), top row first.
            using (new NovaVideoTexture(Record(5), loaded))
            {
                Texture texture = (Texture)loaded.Texture;
                Assert.NotSame(still, texture);
                Assert.Equal(150, texture.GetLevelDescription(0).Width);
                Assert.Equal(40, texture.GetLevelDescription(0).Height);
                foreach (Color c in colors)
                {
                    int[] p = Pixels(loaded);
                    for (int wait = 0; p[0] != c.ToArgb() && c != colors[0] && wait < 20; wait++)
                    {
                        Thread.Sleep(50);
                        p = Pixels(loaded);
                    }
                    Assert.Equal(c.ToArgb(), p[0]);
                    int[] frame = new int[150 * 40];
                    for (int i = 0; i < frame.Length; i++)
                        frame[i] = i < 150 * 20 ? c.ToArgb() : Color.Black.ToArgb();
                    Assert.Equal(frame, p);
                }
            }
            // Once the video is disposed, the texture keeps its last frame.
            Assert.Equal(Color.Blue.ToArgb(), Pixels(loaded)[0]);
        }

        // The chunks of a RIFF file in order, lists opened.
        static void Chunks(byte[] f, int start, int end, List<KeyValuePair<string, byte[]>> chunks)
        {
            for (int p = start; p + 8 <= end;)
            {
                string id = Encoding.ASCII.GetString(f, p, 4);
                int size = BitConverter.ToInt32(f, p + 4);
                if (id == "RIFF" || id == "LIST")
                    Chunks(f, p + 12, p + 8 + size, chunks);
                else
                {
                    byte[] data = new byte[size];
                    Array.Copy(f, p + 8, data, 0, size);
                    chunks.Add(new KeyValuePair<string, byte[]>(id, data));
                }
                p += 8 + size + (size & 1);
            }
        }

        [Fact]
        public void RecordingWritesTheWindowsFramesToAnAvi()
        {
            string path = TempFile(".avi");
            using (PaintedForm form = new PaintedForm())
            {
                // A file that cannot be created starts nothing.
                Assert.False(NovaVideoCapture.StartVideo(form, Path.Combine(path, "x.avi"), 10));
                Assert.False(NovaVideoCapture.IsStarted());
                Assert.False(NovaVideoCapture.IsReady());
                Assert.True(NovaVideoCapture.StartVideo(form, path, 10));
                Assert.True(NovaVideoCapture.IsStarted());
                Assert.True(NovaVideoCapture.IsReady());
                NovaVideoCapture.Pause();
                Assert.False(NovaVideoCapture.IsReady());
                Assert.True(NovaVideoCapture.IsStarted());
                NovaVideoCapture.Restart();
                Assert.True(NovaVideoCapture.IsReady());
                foreach (Color c in colors)
                {
                    form.Top = c;
                    form.Refresh();
                    NovaVideoCapture.AddVideoFrame();
                }
                // The frame copies the window's pixels: not redrawn, it still shows what was painted last.
                form.Top = Color.Yellow;
                NovaVideoCapture.AddVideoFrame();
                NovaVideoCapture.EndVideo();
                Assert.False(NovaVideoCapture.IsStarted());
                Assert.False(NovaVideoCapture.IsReady());
                // Without a recording, a frame goes nowhere.
                NovaVideoCapture.AddVideoFrame();
            }

            List<KeyValuePair<string, byte[]>> chunks = new List<KeyValuePair<string, byte[]>>();
            byte[] file = File.ReadAllBytes(path);
            Chunks(file, 0, file.Length, chunks);
            byte[] avih = chunks.Find(c => c.Key == "avih").Value;
            Assert.Equal(100000, BitConverter.ToInt32(avih, 0));
            Assert.Equal(4, BitConverter.ToInt32(avih, 16));
            Assert.Equal(150, BitConverter.ToInt32(avih, 32));
            Assert.Equal(40, BitConverter.ToInt32(avih, 36));
            Assert.Equal(4 * 16, chunks.Find(c => c.Key == "idx1").Value.Length);

            // Each frame is a bottom-up 24-bit DIB with rows padded to 4 bytes: 150 * 3 -> 452 bytes.
            List<byte[]> frames = chunks.FindAll(c => c.Key.StartsWith("00d")).ConvertAll(c => c.Value);
            Assert.Equal(4, frames.Count);
            for (int i = 0; i < 4; i++)
            {
                Color c = colors[Math.Min(i, 2)];
                Assert.Equal(452 * 40, frames[i].Length);
                Assert.Equal(new byte[] { 0, 0, 0 }, new ArraySegment<byte>(frames[i], 447, 3));
                int top = 452 * 39 + 3 * 149;
                Assert.Equal(new[] { c.B, c.G, c.R }, new ArraySegment<byte>(frames[i], top, 3));
            }
        }
        [Fact]
        public void InputManagerReportsMouseAndKeysUntilReleased()
        {
            List<string> mouseEvents = new List<string>();
            int joystickEvents = 0;
            DranoLiaInputManager.MouseEvent += (l, r, m, x, y, z) => mouseEvents.Add($"{l} {r} {m} {x} {y} {z}");
            DranoLiaInputManager.JoystickEvent += (x, y, z, rx, ry, rz, pov) => joystickEvents++;
            // Before any keyboard read, no key is down.
            Assert.False(DranoLiaInputManager.GetKeyState(Key.A));
            using (Form form = new Form())
            {
                DranoLiaInputManager.Launch(form);
                Assert.Equal(new[] { "False False False 0 0 0" }, mouseEvents);

                // The devices are the manager's own; the stand-ins take their state from the test.
                InputDevice mouse = (InputDevice)Field(typeof(DranoLiaInputManager), null, "mouse");
                InputDevice keyboard = (InputDevice)Field(typeof(DranoLiaInputManager), null, "keyboard");
                mouse.SetMouseState(12, -3, 120, new byte[] { 0x80, 0, 0x80, 0 });
                keyboard.SetKeyState(Key.A, true);
                Assert.False(DranoLiaInputManager.GetKeyState(Key.A));
                DranoLiaInputManager.Acquire();
                Assert.Equal("True False True 12 -3 120", mouseEvents[1]);
                Assert.True(DranoLiaInputManager.GetKeyState(Key.A));
                Assert.False(DranoLiaInputManager.GetKeyState(Key.B));

                // Unacquired devices cannot be read until the next Acquire takes them again.
                DranoLiaInputManager.Unacquire();
                Assert.Throws<NotAcquiredException>(() => mouse.CurrentMouseState);
                Assert.Throws<NotAcquiredException>(() => keyboard.GetCurrentKeyboardState());
                keyboard.SetKeyState(Key.A, false);
                DranoLiaInputManager.Acquire(DranoLiaInputManager.InputDevices.Mouse);
                Assert.Equal(3, mouseEvents.Count);
                // The keyboard is read whatever the mask: its failed read takes it again and keeps the last state.
                Assert.True(DranoLiaInputManager.GetKeyState(Key.A));
                DranoLiaInputManager.Acquire();
                Assert.False(DranoLiaInputManager.GetKeyState(Key.A));

                // Stop releases the devices; no joystick is attached, so none was ever reported.
                DranoLiaInputManager.Stop();
                Assert.Throws<NotAcquiredException>(() => mouse.CurrentMouseState);
                Assert.Throws<NotAcquiredException>(() => keyboard.GetCurrentKeyboardState());
                Assert.Equal(0, joystickEvents);
            }
        }
    }
}
