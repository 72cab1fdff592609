/*
 * Groups several materials under one material so that a primitive can pick a sub-material by
 * index. Entries are stored as a list and written to or read from a binary stream after the base
 * material's own data: first a count, then one material ID per entry, resolved back through the
 * parent scene on load.
 */
using System;
using System.Collections.Generic;

namespace EvleDex
{
    /// <summary>
    /// Material for multitextured primitives
    /// </summary>
    public class NovaMultiMaterial : NovaMaterial
    {
        /// <summary>
        /// Retrieves or sets all materials from the multi-material
        /// </summary>
        public List<NovaMaterial> Materials
        {
            get
            {
                return this.materials;
            }
            set
            {
                this.materials = value;
            }
        }

        // Fields ===============================================
        private List<NovaMaterial> materials = new List<NovaMaterial>();

        
        // Construction =========================================
        internal NovaMultiMaterial(string name, NovaScene parent)
            : base(name, parent)
        {
        }

        /// <summary>
        /// Get material at specified index
        /// </summary>
        /// <param name="index">Index in multi-material</param>
        /// <returns>Material</returns>
        public NovaMaterial GetMaterial(int index)
        {
            // Any index at or past the end falls back to the first entry. For example, with 3
            // materials, index 5 returns materials[0]. A negative index, or any index into an
            // empty list, still throws from the list indexer.
            if (index >= materials.Count) return materials[0];
            return materials[index];
        }

        /// <summary>
        /// Add new material in multi-material
        /// </summary>
        /// <param name="material">Material to add</param>
        public void Add(NovaMaterial material)
        {
            // Appending gives the new material the next index. A null entry is accepted and is
            // later saved as ID 0.
            materials.Add(material);
        }

        // MXB Input/Output =====================================
        protected internal override void LoadMXB(System.IO.BinaryReader reader)
        {
            // The base data is read first, matching SaveMXB, which writes the base data before the
            // count.
            base.LoadMXB(reader);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                // Each stored ID is offset by the scene's InternalIDDecal before it is looked up
                // in the parent scene.
                int materialID = reader.ReadInt32() + ParentScene.InternalIDDecal;
                materials.Add(ParentScene.GetMaterial(materialID));
            }
        }

        protected internal override void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
        {
            base.SaveMXB(writer, options);
            writer.Write(materials.Count);
            foreach (NovaMaterial material in Materials)
            {
                // A null entry is written as ID 0, so the number of IDs written always equals the
                // count written just above.
                if (material == null) writer.Write(0);
                else writer.Write(material.ID);
            }
        }
    }
}
