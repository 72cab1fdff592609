namespace EvleDex
{
    /// <summary>
    /// A physics material group: its Newton group id and the contact values it was made from.
    /// </summary>
    internal class NovaVortexMaterial
    {
        public int Id;
        public float StaticFriction;
        public float KineticFriction;
        public float Restitution;
    }
}
