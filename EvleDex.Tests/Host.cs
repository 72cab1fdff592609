using System.Windows.Forms;
using EvleDex;
using Xunit;

// Every test shares the engine's one device and its cached states.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleDex.Tests
{
    /// <summary>
    /// Plays the host program: a window with the engine started on it, and a new scene per test.
    /// </summary>
    static class Host
    {
        static Form window;

        public static NovaScene NewScene()
        {
            if (window == null)
            {
                window = new Form();
                window.ClientSize = new System.Drawing.Size(320, 240);
                DranoLiaCore.Launch(window);
            }
            return new NovaScene();
        }
    }
}
