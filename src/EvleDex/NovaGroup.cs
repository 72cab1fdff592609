using System;
using System.Collections.Generic;
using System.IO;

namespace EvleDex
{
    /// <summary>
    /// An object that manage a collection of 3D objects.
    /// </summary>
    public class NovaGroup
    {
        /// <summary>
        /// Is the group a child of a scene?
        /// </summary>
        private bool isFirstLevel = true;
        private bool enabled = true;

        /// <summary>
        /// The parent scene
        /// </summary>
        private NovaScene parentScene = null;

        /// <summary>
        /// The parent group
        /// </summary>
        private NovaGroup parentGroup = null;

        /// <summary>
        /// Liste des objets contenus dans ce groupe.
        /// </summary>
        private List<NovaObject> objects = new List<NovaObject>();

        /// <summary>
        /// Liste des groupes contenus dans ce groupe.
        /// </summary>
        private List<NovaGroup> groups = new List<NovaGroup>();

        /// <summary>
        /// Nom du groupe.
        /// </summary>
        private string name;

        /// <summary>
        /// Unique ID for this group
        /// </summary>
        private int id = 0;

        /// <summary>
        /// A user variable
        /// </summary>
        private object tag = null;

        private bool serializable = true;

        public bool Serializable
        {
            get { return serializable; }
            set { serializable = value; }
        }

        /// <summary>
        /// A user variable
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// An unique identifier
        /// </summary>
        public int ID
        {
            get { return id; }
        }


        /// <summary>
        /// Is the group a child of a scene?
        /// </summary>
        public bool IsFirstLevel
        {
            get { return isFirstLevel; }
            set { isFirstLevel = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // The value is pushed down to every nested object and group. Enabling a group
                // re-enables children that were disabled on their own.
                enabled = value;

                foreach (NovaObject nvObject in objects)
                    nvObject.Enabled = value;

                foreach (NovaGroup nvGroup in groups)
                    nvGroup.Enabled = value;
            }
        }

        /// <summary>
        /// Receive the content of the group.
        /// </summary>
        public List<NovaObject> Objects
        {
            get
            {
                // This returns the live list, so changes made by callers change the group itself.
                return objects;
            }
        }

        /// <summary>
        /// Receive the content of the group.
        /// </summary>
        public List<NovaGroup> Groups
        {
            get
            {
                return groups;
            }
        }

        /// <summary>
        /// Nom du groupe.
        /// </summary>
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

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="scene">The parent scene</param>
        protected internal NovaGroup(NovaScene scene)
        {
            this.parentScene = scene;
            // Takes the scene counter's current value and then increments it, so the next group
            // gets the next number.
            this.id = parentScene.InternalID++; // Auto assign id
        }

        /// <summary>
        /// Load from MXB
        /// </summary>
        /// <param name="reader"></param>
        protected internal virtual void LoadMXB(BinaryReader reader)
        {
            // Lecture du nom du groupe.
            this.name = NovaResourceManager.ReadString(reader);

            // The stored ID is shifted by the scene's InternalIDDecal, so groups loaded into a
            // scene that already has IDs get new ones. With a decal of 100, a stored 3 becomes
            // 103.
            this.id = reader.ReadInt32() + parentScene.InternalIDDecal;

            int parentID = reader.ReadInt32() + parentScene.InternalIDDecal;
            // Save writes -1 when there is no parent, which loads as decal - 1 and fails this
            // test. A decal of 100 gives 99, so the group stays first level.
            if (parentID >= parentScene.InternalIDDecal)
            {
                this.parentGroup = parentScene.GetGroup(parentID);
                // A parent ID with no matching group also leaves the group first level. The parent
                // group must already be loaded for the child to be attached.
                if (this.parentGroup != null)
                {
                    isFirstLevel = false;
                    this.parentGroup.Groups.Add(this);
                }
            }
        }

        /// <summary>
        /// Saving method
        /// </summary>
        /// <param name="writer"></param>
        protected internal virtual void SaveMXB(BinaryWriter writer)
        {
            // Type of group
            writer.Write((byte)0);

            // Group's name
            NovaResourceManager.Write(writer, name);

            // The ID is written without the decal, since LoadMXB adds it back.
            writer.Write(this.id);

            if (this.parentGroup != null)
                writer.Write(this.parentGroup.ID);
            else
                writer.Write(-1);
        }
    }
}
