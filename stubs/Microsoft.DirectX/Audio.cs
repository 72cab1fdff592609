// Stand-in for Managed DirectX 9: AudioVideoPlayback Audio. Plays no sound. It opens the file and reads the sound's
// length (WAV: data size / byte rate from the header; other formats: length unknown, Duration 0, Ending never raised)
// and keeps the playback state; while running, the position advances with wall time. Ending is raised when the
// duration has elapsed; as with DirectShow the state stays Running at the end, so seeking back plays on.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.DirectX.AudioVideoPlayback
{
    public enum StateFlags { Stopped = 0, Paused = 1, Running = 2 }

    public enum SeekPositionFlags { NoPositioning = 0, AbsolutePositioning = 1, RelativePositioning = 2 }

    public class Audio : IDisposable
    {
        readonly object sync = new object();
        Timer timer;
        int generation;
        double position;
        DateTime since;

        public Audio(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
                Duration = WaveLength(reader);
        }

        public event EventHandler Ending;
        public double Duration { get; }
        public StateFlags State { get; private set; }

        public double CurrentPosition
        {
            get
            {
                lock (sync)
                    return State == StateFlags.Running ? Math.Min(Duration, position + (DateTime.UtcNow - since).TotalSeconds) : position;
            }
        }

        static double WaveLength(BinaryReader r)
        {
            Stream s = r.BaseStream;
            string Id() => Encoding.ASCII.GetString(r.ReadBytes(4));
            if (s.Length < 12 || Id() != "RIFF")
                return 0;
            s.Position = 8;
            if (Id() != "WAVE")
                return 0;
            double byteRate = 0;
            while (s.Position + 8 <= s.Length)
            {
                string id = Id();
                long size = r.ReadUInt32(), next = s.Position + size + (size & 1);
                if (id == "fmt " && size >= 12)
                {
                    s.Position += 8;
                    byteRate = r.ReadUInt32();
                }
                else if (id == "data")
                    return byteRate > 0 ? Math.Min(size, s.Length - s.Position) / byteRate : 0;
                s.Position = next;
            }
            return 0;
        }

        public void Play()
        {
            lock (sync)
                if (State != StateFlags.Running)
                    Set(StateFlags.Running, position);
        }

        public void Stop()
        {
            lock (sync)
                Set(StateFlags.Stopped, 0);
        }

        public void SeekCurrentPosition(double time, SeekPositionFlags flags)
        {
            lock (sync)
                Set(State, flags == SeekPositionFlags.AbsolutePositioning ? time : CurrentPosition);
        }

        public void Dispose() => Stop();

        // Sets state and position, and (re)arms the end timer while running; older timers are ignored by generation.
        void Set(StateFlags state, double at)
        {
            State = state;
            position = Math.Max(0, Math.Min(Duration, at));
            since = DateTime.UtcNow;
            timer?.Dispose();
            timer = null;
            int g = ++generation;
            if (state == StateFlags.Running && Duration > 0)
                timer = new Timer(_ => End(g), null, TimeSpan.FromSeconds(Duration - position), Timeout.InfiniteTimeSpan);
        }

        void End(int g)
        {
            EventHandler handler;
            lock (sync)
            {
                if (g != generation)
                    return;
                position = Duration;
                since = DateTime.UtcNow;
                handler = Ending;
            }
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
