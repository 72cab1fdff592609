namespace EvleDex
{
    /// <summary>
    /// The engine's native video-texture renderer, imported by NovaInteropTools.
    /// </summary>
    static class Dll
    {
        public const string path = "EvleDexVideo.dll";
    }
}
