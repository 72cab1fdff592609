/*
 * Wraps one DirectX audio player over a temporary copy of a named resource, tagged with an ID for
 * lookup. PlayLoop plays the sound and adds an end-of-media handler that seeks back to the start,
 * so playback repeats; Stop removes that handler and halts the player, but only while the sound is
 * running.
 */
using System;

using EvleDex;

namespace EvleDex
{
    public class NovaSoundManager : IDisposable
    {
        Microsoft.DirectX.AudioVideoPlayback.Audio player = null;
        string id = "";
        string filename = "";
        
        public NovaSoundManager(string filename, string id)
        {
            this.id = id;
            this.filename = filename;
			// The player is built over the temp file path returned for the resource name, not over
			// the name itself.
			player = new Microsoft.DirectX.AudioVideoPlayback.Audio(NovaResourceManager.LoadDataAsTempFile(filename));
        }

        public string Filename
        {
            get { return filename; }
        }

        /// <summary>
        /// Returns the ID of the player. Used for lookup
        /// </summary>
        public string ID
        {
            get { return id; }
        }

        /// <summary>
        /// Plays the sound looping
        /// </summary>
        public void PlayLoop()
        {
            // The handler is attached only when the sound is not running, so calling PlayLoop on a
            // playing sound does not restart it.
            if (player.State != Microsoft.DirectX.AudioVideoPlayback.StateFlags.Running)
            {
                this.Play();
                player.Ending += new EventHandler(player_Ending);
            }
        }

        /// <summary>
        /// Plays the sound
        /// </summary>
        public void Play()
        {
            player.Stop();
            player.Play();
        }

        /// <summary>
        /// Stops playback
        /// </summary>
        public void Stop()
        {
            if (player.State == Microsoft.DirectX.AudioVideoPlayback.StateFlags.Running)
            {
                // A new delegate over the same instance method compares equal, so this removes the
                // handler added in PlayLoop.
                player.Ending -= new EventHandler(player_Ending);
                player.Stop();
            }
        }

        public void Dispose()
        {
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }
        }

        private void player_Ending(object sender, EventArgs e)
        {
            // Seeking to zero when playback ends sends the player back to the start, which is what
            // makes PlayLoop repeat.
            player.SeekCurrentPosition(0.0, Microsoft.DirectX.AudioVideoPlayback.SeekPositionFlags.AbsolutePositioning);
        }
    }
}
