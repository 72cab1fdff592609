using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    /// <summary>
    /// The scene: its IDs, its parts and their lookups, the animation clock and the frame.
    /// </summary>
    public class NovaScene
    {
        #region Enumerations
        /// <summary>
        /// Options of a save.
        /// </summary>
        [Flags]
        public enum SaveOptions
        {
            None = 0,
            /// <summary>
            /// Copies the texture files into the output folder.
            /// </summary>
            CopyRessources = 1,
        }

        /// <summary>
        /// What a render is for.
        /// </summary>
        public enum RenderTypes
        {
            Normal,
            /// <summary>
            /// A camera rendering into its texture.
            /// </summary>
            RenderTarget,
        }
        #endregion

        #region IDs
        private int internalID = 1;
        private int internalIDDecal = 0;
        private int internalPathIDDecal = 0;
        private int pathID = 1;

        /// <summary>
        /// Scene-wide ID counter: entities, groups and materials take its value and increment it,
        /// so 0 is never an ID and stands for none in saved files.
        /// </summary>
        public int InternalID
        {
            get { return internalID; }
            set { internalID = value; }
        }

        /// <summary>
        /// Added to every ID read from a file, so that a file loaded into a scene that already
        /// holds parts gets new IDs.
        /// </summary>
        public int InternalIDDecal
        {
            get { return internalIDDecal; }
        }

        /// <summary>
        /// The same for path IDs.
        /// </summary>
        public int InternalPathIDDecal
        {
            get { return internalPathIDDecal; }
        }
        #endregion

        #region Parts
        private List<NovaObject> objects = new List<NovaObject>();
        private List<NovaGroup> groups = new List<NovaGroup>();
        private List<NovaVariant> variants = new List<NovaVariant>();
        private List<NovaPath> paths = new List<NovaPath>();

        public List<NovaObject> Objects
        {
            get { return objects; }
        }

        public List<NovaGroup> Groups
        {
            get { return groups; }
        }

        public List<NovaVariant> Variants
        {
            get { return variants; }
        }

        public List<NovaPath> Paths
        {
            get { return paths; }
        }

        /// <summary>
        /// Every entity of the scene.
        /// </summary>
        public IEnumerable<NovaEntity> Entities
        {
            get
            {
                foreach (NovaObject obj in objects)
                    yield return obj;
            }
        }
        #endregion

        #region Factories
        public NovaObject CreateObject(string name)
        {
            NovaObject obj = new NovaObject(name, this);
            objects.Add(obj);
            return obj;
        }

        public NovaGroup CreateGroup(string name)
        {
            NovaGroup group = new NovaGroup(this);
            group.Name = name;
            groups.Add(group);
            return group;
        }

        public NovaVariant CreateVariant()
        {
            NovaVariant variant = new NovaVariant(this);
            variants.Add(variant);
            return variant;
        }

        /// <summary>
        /// A path through the spline's knots, in the scene's path ID space.
        /// </summary>
        public NovaPath CreatePath(NovaSpline spline)
        {
            NovaPath path = new NovaPath(pathID++, spline);
            paths.Add(path);
            return path;
        }
        #endregion

        #region Lookups
        public NovaEntity GetEntity(int id)
        {
            foreach (NovaEntity entity in Entities)
                if (entity.ID == id)
                    return entity;
            return null;
        }

        public NovaObject GetObject(int id)
        {
            return objects.Find(o => o.ID == id);
        }

        public NovaGroup GetGroup(int id)
        {
            return groups.Find(g => g.ID == id);
        }

        public NovaGroup GetGroup(string name)
        {
            return groups.Find(g => g.Name == name);
        }

        public NovaPath GetPath(int id)
        {
            return paths.Find(p => p.ID == id);
        }
        #endregion

        #region Animation
        private int animationKeyMax = 0;
        private int animationKeyStep = 160;
        private int animationLevel = 0;

        /// <summary>
        /// Last key of the scene's animations: it bounds a non-looping animation with no end.
        /// </summary>
        public int AnimationKeyMax
        {
            get { return animationKeyMax; }
            set { animationKeyMax = value; }
        }

        /// <summary>
        /// Keys per frame of a saved file; the unit of tweening speeds.
        /// </summary>
        public int AnimationKeyStep
        {
            get { return animationKeyStep; }
            set { animationKeyStep = value; }
        }

        /// <summary>
        /// Starts a frame: every enabled entity animates by step keys (each pass at a higher level,
        /// parents before their children), then every world matrix is computed for the frame.
        /// </summary>
        public void Animate(int step)
        {
            DranoLiaCore.NewFrame();
            animationLevel++;
            foreach (NovaEntity entity in Entities)
                entity.Animate(animationLevel, step);
            foreach (NovaEntity entity in Entities)
                entity.ComputeWorldMatrix(DranoLiaCore.Frames);
        }
        #endregion
    }
}
