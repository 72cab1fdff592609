using System;
using System.Collections.Generic;
using System.IO;

namespace EvleDex
{
    // This class represents possible "chunks", or subsections of a level, for instance A, B, or C vaiants
    public class NovaVariant
    {
        // Is this variant a first level one?
        private Boolean isFirstLevel = false;
        // Is this variant enabled? Only one variant is allowed in a first level, but first level variants can be mixed and matched.
        private Boolean enabled = false;
        // Parent Scene of this variant
        private NovaScene parentScene = null;
        // Parent variant of this variant, if there exists one
        private NovaVariant parentVariant = null;
        // Name of this variant, for instance "A"
        private string name;
        public bool Serializable { get; set; } = true;

        private List<NovaVariant> variants = new List<NovaVariant>(); // Children variants
        private List<NovaGroup> groups = new List<NovaGroup>(); // Children groups

        public object Tag { get; set; } = null; // Custom tag data

        // Constructor
        protected internal NovaVariant(NovaScene scene)
        {
            parentScene = scene;
        }

        #region Getters and setters
        // Gets or sets the parentVariant
        public NovaVariant ParentVariant
        {
            get
            {
                return parentVariant;

            }
            internal set
            {
                parentVariant = value;
            }
        }

        // Gets or sets whether this variant is enabled
        public Boolean Enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                if (value == true)
                {
                    // Every variant in the scene's list is turned off first, without cascading, so
                    // the child and parent steps below are not undone by this clearing.
                    foreach (NovaVariant v in parentScene.Variants)
                        v.EnabledWithNoPropagation = false;
                    // Only the first child is turned on. Its own setter clears the scene list
                    // again, then turns this variant back on through its parent chain.
                    if (variants.Count > 0)
                        variants[0].Enabled = value;
                    NovaVariant p;
                    // Every ancestor up to the root is turned on along with its groups, but the
                    // ancestors' other children are left as they are.
                    for (p = parentVariant; p != null; p = p.ParentVariant)
                    {
                        p.EnabledWithNoPropagation = true;
                    }
                }
                else
                {
                    // Turning off cascades down through all children and never up to parents.
                    foreach (NovaVariant v in variants)
                        v.Enabled = value;
                }
                // Groups always end up matching the final state of this variant.
                enabled = value;
                foreach (NovaGroup g in groups)
                    g.Enabled = value;
            }
        }

        // Gets or sets whether this variant is enabled, but does not propagate updates to children
        internal Boolean EnabledWithNoPropagation
        {
            // Only this variant and its groups change. Children and parents are not touched.
            set
            {
                enabled = value;
                foreach (NovaGroup g in groups)
                    g.Enabled = value;
            }
        }


        // Gets the list of children variants
        public List<NovaVariant> Variants
        {
            get
            {
                return variants;
            }
        }

        // Gets the list of children groups
        public List<NovaGroup> Groups
        {
            get
            {
                return groups;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        // Gets or sets if this variant is of first level
        public Boolean IsFirstLevel
        {
            get
            {
                return isFirstLevel;
            }

            set
            {
                isFirstLevel = value;
            }
        }
        #endregion

        /// <summary>
        /// isFirstLevel must be set before this is called, since it decides whether each counted
        /// entry is read as a nested variant or a group name.
        /// </summary>
        protected internal virtual void LoadMXB(BinaryReader reader)
        {
            name = NovaResourceManager.ReadString(reader);
            Int32 count = reader.ReadInt32();
            for (var index = 0; index < count; index++)
            {
                if (isFirstLevel)
                {
                    NovaVariant variant = parentScene.CreateVariant();
                    // The parent link is set before loading, so the child has it from the start.
                    variant.ParentVariant = this;
                    // SaveMXB writes the type byte before every variant, nested ones included.
                    reader.ReadByte();
                    variant.LoadMXB(reader);
                    variants.Add(variant);
                }
                else
                {
                    NovaGroup group;
                    group = parentScene.GetGroup(NovaResourceManager.ReadString(reader));
                    // Names with no matching group in the scene are skipped, so Groups can end up
                    // shorter than the stored count.
                    if (group != null)
                        groups.Add(group);
                }
            }
        }

        protected internal virtual void SaveMXB(BinaryWriter writer)
        {
            writer.Write((byte)0);    // NovaVariant type
            NovaResourceManager.Write(writer, name);
            writer.Write(isFirstLevel ? variants.Count : groups.Count);    // Number of child variants or groups written below
            if (isFirstLevel)
                foreach (NovaVariant variant in variants)
                {
                    variant.SaveMXB(writer);
                }
            else
                foreach (NovaGroup group in groups)
                {
                    NovaResourceManager.Write(writer, group.Name);
                }
        }
    } // Class
} // Namespace
