/*
 * Base class for scene entities that tracks each entity's place in a parent/child hierarchy, steps
 * its animation once per level and moves its Position along a path or interpolated keys. The scene
 * is handed over at construction and gives the key step, the key maximum, the ID counter and the
 * lookups used when loading. Animate handles the parent and target first and copies the parent's
 * animation state. It then advances the key, applies the end, queue or loop rules and finally
 * writes Position. The MXB methods read and write the animation options, the parent link and the
 * position animation, each pair in matching field order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.ComponentModel;
using Microsoft.DirectX;

namespace EvleDex
{
    public abstract class NovaEntity : NovaTarget
    {
        #region Internal

        #region Parent scene
        /// <summary>
        /// Set by the constructor. Loading, saving and Animate read the key step, key maximum, ID
        /// offsets and entity or path lookups from it, so it must be non-null before any of them
        /// run.
        /// </summary>
        private NovaScene parentScene=null;

        [Browsable(false)]
        public NovaScene ParentScene
        {
            get { return parentScene; }
            internal set { parentScene = value; }
        }
        #endregion

        #region Parents

        private NovaEntity parentEntity = null;

        [Browsable(false)]
        public NovaEntity ParentEntity
        {
            // Keeps both sides of the link in step: the entity leaves the old parent's Children
            // and joins the new one's. Setting the same parent again removes and re-adds it, which
            // moves it to the end of that list. Setting null only detaches it.
            set
            {
                if (parentEntity !=null)
                    parentEntity.Children.Remove(this);

                parentEntity = value;

                if (parentEntity !=null)
                    parentEntity.Children.Add(this);
            }

            get { return parentEntity; }
        }

        /// <summary>
        /// Holds the scene-offset ID of a parent that could not be found during loading. 0 means no
        /// parent is waiting to be resolved.
        /// </summary>
        internal int parentID = 0;

        #endregion

        #region User datas
        /// <summary>
        /// Free-form host data; nothing in this class reads or writes its entries.
        /// </summary>
        private Hashtable userDatas = new Hashtable();

        [Browsable(false)]
        public Hashtable UserDatas
        {
            get { return userDatas; }
            set { userDatas = value; }
        }
        #endregion

        #region Children
        private List<NovaEntity> children = new List<NovaEntity>();

        /// <summary>
        /// Depth-first search: each direct child is tested, then that child's whole subtree, before
        /// the next sibling. With children A (holding a grandchild named "X") and B named "X",
        /// GetChild("X") returns the grandchild, and null if nothing matches. Names are compared
        /// with string ==, which is ordinal and case-sensitive.
        /// </summary>
        public NovaEntity GetChild(string name)
        {
            NovaEntity result;

            foreach (NovaEntity c in children)
            {
                if (c.Name == name)
                    return c;

                result = c.GetChild(name);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Same depth-first order as the name search, matching on ID.
        /// </summary>
        public NovaEntity GetChild(int id)
        {
            NovaEntity result;

            foreach (NovaEntity c in children)
            {
                if (c.ID == id)
                    return c;

                result = c.GetChild(id);
                if (result != null)
                    return result;
            }

            return null;
        }

        [Browsable(false)]
        public List<NovaEntity> Children
        {
            get { return children; }
        }

        #endregion

        #region InheritType

        /// <summary>
        /// Defaults to All; in this class it is read only when the parent link is saved.
        /// </summary>
        private InheritTypes inheritType=InheritTypes.All;

        public enum InheritTypes
        {
            All,
            OnlyPosition
        }
        #endregion

        /// <summary>
        /// Stored IDs are local to the file, and adding InternalIDDecal maps them into the scene's
        /// ID range: with an offset of 100, a stored 5 becomes 105. A stored 0 lands exactly on the
        /// offset and means no parent, so no flag short follows it.
        /// </summary>
        internal void LoadParentFromMXB(BinaryReader reader)
        {
            parentID = reader.ReadInt32() + ParentScene.InternalIDDecal;
            if (parentID != ParentScene.InternalIDDecal)
            {
                // Only 1 selects OnlyPosition; any other value leaves the current inherit type as
                // it is.
                if (reader.ReadInt16() == 1)
                    InheritType = InheritTypes.OnlyPosition;

                // If the parent is not loaded yet, GetEntity finds nothing and parentID keeps the
                // offset ID so the link can still be resolved later.
                ParentEntity = parentScene.GetEntity(parentID);
                if (ParentEntity != null)
                    parentID = 0;
            }
            else
                parentID = 0;
        }

        /// <summary>
        /// Writes the parent's ID followed by a short flag: 0 for a NovaObject parent, 1 for
        /// OnlyPosition, 2 for All. Without a parent only an Int32 0 is written, which matches the
        /// loader reading a flag only for a nonzero ID.
        /// </summary>
        internal void SaveParentToMXB(BinaryWriter writer)
        {
            if (parentEntity != null)
            {
                writer.Write(parentEntity.ID);
                if (parentEntity is NovaObject)
                {
                    writer.Write((short)0);
                }
                else
                {
                    if (inheritType == InheritTypes.OnlyPosition)
                        writer.Write((short)1);
                    else
                        writer.Write((short)2);
                }
            }
            else
                writer.Write(0);
        }

        #region Animations level

        /// <summary>
        /// Last level handled by Animate. Calls at an equal or lower level are skipped, so an
        /// entity reached through several children or targets is animated once per level. Starting
        /// at -1 lets level 0 run.
        /// </summary>
        private int animationLevel = -1;

        [Category("Animations")]
        public int AnimationLevel
        {
            get { return animationLevel; }
            set { animationLevel = value; }
        }

        #endregion

        #region Animated

        private bool animated = false;

        [Category("Animations")]
        public bool Animated
        {
            get { return animated; }
            set { animated = value; }
        }
        #endregion

        #endregion

        #region Options

        [Category("Hierarchy")]
        public InheritTypes InheritType
        {
            get { return inheritType; }
            set { inheritType = value; }
        }
        #endregion

        #region Animations datas

        #region Keys

        /// <summary>
        /// Current key, in the same units as AnimationStart and AnimationEnd. Loading scales these
        /// by the scene's AnimationKeyStep.
        /// </summary>
        private int animationActualKey=0;

        /// <summary>
        /// Setting the key is how a host restarts or moves the animation: with a tweening speed,
        /// the entity then blends from where it stood into the new key's position. Loading sets
        /// the field, so it starts no tween.
        /// </summary>
        [Category("Animations")]
        public int AnimationActualKey
        {
            get { return animationActualKey; }
            set
            {
                animationActualKey = value;
                if (tweeningSpeed > 0)
                    CaptureTweeningDatas();
            }
        }
        #endregion

        #region Position

        private NovaVector3Interpolator itpPosition = new NovaVector3Interpolator();
        /// <summary>
        /// Yields a path parameter, which Animate wraps into the range 0 to 1 before sampling the
        /// path.
        /// </summary>
        protected NovaFloatInterpolator itpPositionPath = new NovaFloatInterpolator();
        private NovaFloatInterpolator itpPositionX = new NovaFloatInterpolator();
        private NovaFloatInterpolator itpPositionY = new NovaFloatInterpolator();
        private NovaFloatInterpolator itpPositionZ = new NovaFloatInterpolator();

        [Browsable(false)]
        public NovaVector3Interpolator PositionInterpolator
        {
            set { itpPosition = value; }
            get { return itpPosition; }
        }

        [Browsable(false)]
        public NovaFloatInterpolator PositionPathInterpolator
        {
            set { itpPositionPath = value; }
            get { return itpPositionPath; }
        }

        [Browsable(false)]
        public NovaFloatInterpolator PositionXInterpolator
        {
            set { itpPositionX = value;}
            get { return itpPositionX;}
        }

        [Browsable(false)]
        public NovaFloatInterpolator PositionYInterpolator
        {
            set { itpPositionY = value;}
            get { return itpPositionY;}
        }

        [Browsable(false)]
        public NovaFloatInterpolator PositionZInterpolator
        {
            set { itpPositionZ = value;}
            get { return itpPositionZ;}
        }
        #endregion

        #region Path

        /// <summary>
        /// Resolved lazily from pathID in Animate when still null.
        /// </summary>
        private NovaPath path=null;

        protected int pathID=0;
        private bool pathConstantSpeed=false;
        private bool pathAxisFollow=false;

        [Browsable(false)]
        public NovaPath Path
        {
            set
            {
                // Clearing pathID means a path assigned here is not written by
                // SaveAnimationsPositionToMXB, which then falls back to the interpolator modes.
                pathID=0;
                path=value;
            }
            get { return path; }
        }

        [Category("Animations")]
        public bool PathConstantSpeed
        {
            get { return pathConstantSpeed; }
            set { pathConstantSpeed = value; }
        }

        [Category("Animations")]
        public bool PathAxisFollow
        {
            get { return pathAxisFollow; }
            set { pathAxisFollow = value; }
        }
        #endregion

        #region Queued animation

        /// <summary>
        /// A second range and loop flag that replace the current ones once, when the current range
        /// reaches its end.
        /// </summary>
        private bool queuedAnimation = false;
        private bool loopAnimationQueued=false;
        private int animationStartQueued=0;
        private int animationEndQueued=-1;

        [Category("Animations")]
        public bool QueuedAnimation
        {
            get { return queuedAnimation; }
            set { queuedAnimation = value; }
        }

        [Category("Animations")]
        public bool LoopAnimationQueued
        {
            get { return loopAnimationQueued; }
            set { loopAnimationQueued = value; }
        }

        [Category("Animations")]
        public int AnimationStartQueued
        {
            get { return animationStartQueued; }
            set { animationStartQueued = value; }
        }

        [Category("Animations")]
        public int AnimationEndQueued
        {
            get { return animationEndQueued; }
            set { animationEndQueued = value; }
        }
        #endregion

        #region Loop

        private bool loopAnimation=true;

        [Category("Animations")]
        public bool LoopAnimation
        {
            get { return loopAnimation; }
            set { loopAnimation = value; }
        }
        #endregion

        #region Bounds

        /// <summary>
        /// Keys bounding the animation. An end of -1 means no end bound: Animate then stops after
        /// the scene's AnimationKeyMax unless looping.
        /// </summary>
        private int animationStart=0;
        private int animationEnd=-1;

        [Category("Animations")]
        public int AnimationStart
        {
            get { return animationStart; }
            set { animationStart = value; }
        }

        [Category("Animations")]
        public int AnimationEnd
        {
            get { return animationEnd; }
            set { animationEnd = value; }
        }
        #endregion
        
        #region Synchro counter

        /// <summary>
        /// Compared with the parent's counter to detect a restart. When it differs from
        /// oldSynchroCounter, Animate does not advance the key that frame, so a restarted animation
        /// shows its start key rather than start plus one step.
        /// </summary>
        private int synchroCounter=0;
        private int oldSynchroCounter = 0;

        internal int SynchroCounter
        {
            get { return synchroCounter; }
            set { synchroCounter = value; }
        }
        #endregion

        #region Transmit Animations Parameters
        /// <summary>
        /// When false on a parent, its children keep their own animation state instead of copying
        /// the parent's.
        /// </summary>
        private bool transmitAnimationsParameters=true;

        [Category("Animations")]
        public bool TransmitAnimationsParameters
        {
            get { return transmitAnimationsParameters; }
            set { transmitAnimationsParameters = value; }
        }
        #endregion

        #region Tweening

        /// <summary>
        /// 1 means no blend in progress. Animate raises a value below 1 by TweeningSpeed per
        /// AnimationKeyStep of keys advanced: speed 0.5 with a step of half the key step adds 0.25
        /// per frame.
        /// </summary>
        protected float tweeningFactor = 1.0f;
        private float tweeningSpeed = 0.0f;
        
        [Category("Animations")]
        public float TweeningSpeed
        {
            get { return tweeningSpeed; }
            set { tweeningSpeed = value; }
        }
        #endregion
        #endregion

        #region Infos

        #region Id
        /// <summary>
        /// Taken from the scene's counter in the constructor.
        /// </summary>
        private int internalID = 0;

        [Category("Infos")]
        public int ID
        {
            get { return internalID; }
            internal set { internalID = value; }
        }
        #endregion

        #region Name

        protected string name;
        [Category("Infos")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        #endregion

        #region Serializable
        private bool serializable = true;

        [Category("Infos")]
        public bool Serializable
        {
            get { return serializable; }
            set { serializable = value; }
        }
        #endregion
        #endregion

        #region Matrix
        internal Matrix worldMatrix = Matrix.Identity;

        protected Matrix worldHierarchyMatrix = Matrix.Identity;

        [Browsable(false)]
        public Matrix WorldMatrix
        {
            get { return worldMatrix; }
            set { worldMatrix = value; }
        }

        internal Matrix WorldHierarchyMatrix
        {
            get { return worldHierarchyMatrix;}
        }
        #endregion

        #region Target
        private NovaTarget target=null;
        /// <summary>
        /// The target remembered by SwapTarget when it clears the current one.
        /// </summary>
        private NovaTarget oldTarget=null;

        [Browsable(false)]
        public NovaTarget Target
        {
            set
            {
                // The rotation is computed at once from the target's local Position, not its
                // global one.
                target = value;
                if (target != null)
                {
                    ComputeRotationByTarget(target.Position);
                }
            }
            get { return target; }
        }
        #endregion

        #region Background update
        protected bool enabled = true;

        [Category("Options")]
        public virtual bool Enabled
        {
            // Effective state: false when this entity or any ancestor is disabled.
            get
            {
                if (!enabled)
                    return false;
                else
                if (parentEntity!=null)
                    return parentEntity.Enabled;
                else
                    return true;
            }
            set
            {
                enabled = value;
            }
        }
        #endregion

        /// <summary>
        /// Setting with a parent shifts the local Position by the change in global position: from a
        /// global (10,0,0), setting (12,0,0) adds (2,0,0) to Position.
        /// </summary>
        public override Vector3 GlobalPosition {
            // Force computing for NovaObject
            get { if (DranoLiaCore.SimulationMode) ForceComputeWorldMatrix(); return base.GlobalPosition; }
            // Relative to absolute
            set { if (parentEntity == null) Position = value; else Position += value - GlobalPosition; base.GlobalPosition = value; }
        }

        /// <summary>
        /// Euler angles in radians (X pitch, Y yaw, Z roll). It is a public field so
        /// ComputeRotationByTarget can write the components in place.
        /// </summary>
        public Vector3 Rotation = Vector3.Empty;

        /// <summary>
        /// Takes the scene's next internal ID and increments the counter, so entities built on one
        /// scene get increasing IDs; parent must not be null.
        /// </summary>
        protected internal NovaEntity(string name, NovaScene parent):base()
        {
            this.name = name;
            internalID = parent.InternalID++;
            parentScene = parent;
        }

        /// <summary>
        /// Stamps the frame, brings the target up to date first so the rotation uses its current
        /// position, then recurses into the parent. No matrix is built at this level.
        /// </summary>
        protected internal override void ComputeWorldMatrix(int frameID)
        {
            this.frameID=frameID;

            if(target!=null)
            {
                if(target is NovaEntity)
                    (target as NovaEntity).ComputeWorldMatrix(frameID);

                ComputeRotationByTarget(target.Position);
            }

            if(parentEntity!=null)
                parentEntity.ComputeWorldMatrix(frameID);
        }

        /// <summary>
        /// Pitch is the direction's height against its length across the ground, so a target
        /// straight above gives X = -pi/2. Yaw is its heading across the ground: a target straight
        /// along +X gives Y = pi/2, one straight above or below gives 0. Roll is always 0.
        /// </summary>
        public void ComputeRotationByTarget(Vector3 targetPosition)
        {
            Vector3 diff = targetPosition - Position;

            Rotation.X = (float)-Math.Atan2(diff.Y, Math.Sqrt(diff.X * diff.X + diff.Z * diff.Z));
            Rotation.Y = (float)Math.Atan2(diff.X, diff.Z);

            Rotation.Z = 0;
        }

        /// <summary>
        /// Toggles the target: the first call parks it in oldTarget, the next restores it. The
        /// rotation is not recomputed on restore.
        /// </summary>
        public void SwapTarget()
        {
            if (target == null)
            {
                target = oldTarget;
            }
            else
            {
                oldTarget = target;
                target = null;
            }
        }

        #region MXB Options
        /// <summary>
        /// Reads, in order, short animated, short loop, Int32 start, Int32 end and short transmit;
        /// only a flag of exactly 1 counts as true. Keys are stored in step units: with step 160, a
        /// stored 3 becomes 480.
        /// </summary>
        protected internal virtual void LoadMXB(BinaryReader reader)
        {
            animated = reader.ReadInt16() == 1 ? true : false;
            loopAnimation = reader.ReadInt16() == 1 ? true : false;

            animationStart = reader.ReadInt32() * parentScene.AnimationKeyStep;
            // A stored -1 times 160 gives -160, which Math.Max lifts back to -1 so "no end"
            // survives the scaling.
            animationEnd = Math.Max(-1, reader.ReadInt32() * parentScene.AnimationKeyStep);
            transmitAnimationsParameters = reader.ReadInt16() == 1 ? true : false;
        }

        protected internal virtual void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
        {
            writer.Write((short)(animated ? 1 : 0));
            writer.Write((short)(loopAnimation ? 1 : 0));

            // With a key step of 0, both bounds are written as 0.
            if (parentScene.AnimationKeyStep != 0)
            {
                // Integer division truncates, so with step 160 an end of 250 is written as 1. An end
                // of -1 (no end) is written as -1.
                writer.Write(animationStart / parentScene.AnimationKeyStep);
                writer.Write(animationEnd < 0 ? -1 : animationEnd / parentScene.AnimationKeyStep);
            }
            else
            {
                writer.Write(0);
                writer.Write(0);
            }

            writer.Write((short)(transmitAnimationsParameters ? 1 : 0));
        }
        #endregion

        /// <summary>
        /// Called on every restart, loop wrap and queue switch so the interpolators begin afresh.
        /// </summary>
        public virtual void ResetInterpolators()
        {
            itpPositionPath.Reset();
            itpPositionX.Reset();
            itpPositionY.Reset();
            itpPositionZ.Reset();
            itpPosition.Reset();
        }

        /// <summary>
        /// Only acts when the parent transmits and is animating. Any difference in range, loop
        /// flag, animated flag or synchro counter restarts this entity on the parent's range from
        /// the parent's start key. Queued parameters are copied without a restart.
        /// </summary>
        private void TransmitAnimationState()
        {
            if (parentEntity != null)
            {
                if(!parentEntity.transmitAnimationsParameters)
                    return;

                if (parentEntity.Animated)
                {
                    if (!animated
                        || parentEntity.animationStart != animationStart
                        || parentEntity.animationEnd != animationEnd
                        || parentEntity.loopAnimation != loopAnimation
                        || synchroCounter != parentEntity.synchroCounter)
                    {
                        animated = true;
                        animationActualKey = parentEntity.animationStart;
                        animationStart = parentEntity.animationStart;
                        animationEnd = parentEntity.animationEnd;
                        loopAnimation = parentEntity.loopAnimation;

                        // If the parent is mid-blend, this entity captures its own starting state
                        // so it blends too.
                        if(parentEntity.tweeningFactor!=1.0f)
                            CaptureTweeningDatas();

                        ResetInterpolators();
                        synchroCounter = parentEntity.synchroCounter;
                    }

                    if (queuedAnimation != parentEntity.queuedAnimation
                        || parentEntity.animationStartQueued!=animationStartQueued
                        || parentEntity.animationEndQueued!=animationEndQueued
                        || parentEntity.loopAnimationQueued!=loopAnimationQueued)
                    {
                        queuedAnimation = parentEntity.queuedAnimation;
                        animationStartQueued = parentEntity.animationStartQueued;
                        animationEndQueued = parentEntity.animationEndQueued;
                        loopAnimationQueued = parentEntity.loopAnimationQueued;
                    }
                }
            }
        }

        internal abstract void CaptureTweeningDatas();

        /// <summary>
        /// Returns true when Position was updated for this step. It returns false when skipped by
        /// level, disabled, not animated or stopped after the scene maximum.
        /// </summary>
        public virtual bool Animate(int level, int step)
        {
            if (animationLevel >= level)
                return false;
            else
                animationLevel = level;

            if(!Enabled)
                return false;

            // Parent and target are animated first so their state for this level is current before
            // it is copied or followed.
            if(parentEntity!=null)
                parentEntity.Animate(level, step);

            if(target!=null)
                if(target is NovaEntity)
                    (target as NovaEntity).Animate(level, step);

            TransmitAnimationState();

            if(!animated)
                return false;

            // Skipped on the frame the synchro counter changed, which keeps a restart on its start
            // key.
            if(oldSynchroCounter == synchroCounter)
                animationActualKey += step;

            oldSynchroCounter = synchroCounter;

            if (animationActualKey < animationStart)
                animationActualKey = animationStart;

            if (animationEnd > -1)
            {
                if (animationActualKey >= animationEnd)
                {
                    if (queuedAnimation)
                    {
                        queuedAnimation = false;

                        loopAnimation = loopAnimationQueued;
                        animationStart = animationStartQueued;
                        animationEnd = animationEndQueued;
                        animationActualKey = animationStart;

                        // Both counters move together, so this entity keeps stepping while
                        // children see a changed counter and restart on the new range.
                        oldSynchroCounter++;
                        synchroCounter++;

                        ResetInterpolators();
                    }
                    else
                        if (loopAnimation)
                        {
                            // Wrapping would leave the key unchanged when start equals end, so
                            // that case jumps straight to start.
                            if (animationEnd == animationStart)
                            {
                                animationActualKey = animationStart;
                            }
                            else
                                while (animationActualKey >= animationEnd)
                                    animationActualKey = animationStart + (animationActualKey - animationEnd);

                            ResetInterpolators();
                        }
                        else
                        {
                            // Stays on the last key before end. This call still returns true and
                            // sets Position at that key.
                            animationActualKey = animationEnd - 1;
                            animated = false;
                        }
                }
            }
            else
            {
                if (animationActualKey > parentScene.AnimationKeyMax && !loopAnimation)
                {
                    animated = false;
                    return false;
                }
            }

            if(tweeningFactor<1.0f)
            {
                // Advanced only while below 1.
                tweeningFactor+=tweeningSpeed*((float)step/(float)parentScene.AnimationKeyStep);
            }

            if (itpPositionPath.Ready)
            {
                // Keeps only the fractional part: 2.3 becomes 0.3, and -1.25 becomes -0.25 and
                // then 0.75.
                float value=itpPositionPath.GetValue(animationActualKey);
                if(Math.Abs(value)>=1)
                {
                    value-=(int)value;
                }
            
                if(value<0)
                    value=1+value;

                // Looked up again on each call while no path with that ID exists.
                if (path == null)
                    path=parentScene.GetPath(pathID);

                if (path!=null)
                {
                    // GetVector writes Position by reference.
                    path.GetVector(value, ref Position, pathConstantSpeed);

                    // Following the path's axis faces the entity toward a point just ahead on it.
                    if (pathAxisFollow)
                    {
                        Vector3 ahead = Position;
                        path.GetVector(value + 0.001f, ref ahead, pathConstantSpeed);
                        ComputeRotationByTarget(ahead);
                    }
                }
            }
            else 
            if (itpPosition.Ready)
            {
                // A path takes priority over the vector interpolator, and the vector interpolator
                // over the per-axis ones.
                Position = itpPosition.GetValue(animationActualKey);
            }
            else
            {
                // Each per-axis interpolator that is not ready leaves its axis as it was.
                if (itpPositionX.Ready)
                    Position.X = itpPositionX.GetValue(animationActualKey);
                if (itpPositionY.Ready)
                    Position.Y = itpPositionY.GetValue(animationActualKey);
                if (itpPositionZ.Ready)
                    Position.Z = itpPositionZ.GetValue(animationActualKey);
            }

            return true;
        }

        protected void LoadAnimationsPositionFromMXB(BinaryReader reader)
        {
            // The mode short selects 0 for path, 1 for per-axis and 2 for the whole vector. Any
            // other value reads nothing more. Each Init gets an Int32 read just before it, the
            // scene's AnimationKeyMax and the reader to continue from.
            switch (reader.ReadInt16())
            {
                case 0:
                    // Path IDs are offset into the scene's range just as entity IDs are.
                    pathID = reader.ReadInt32() + parentScene.InternalPathIDDecal;
                    pathConstantSpeed = reader.ReadInt16() == 0 ? false : true;
                    pathAxisFollow = reader.ReadInt16() > 0 ? true : false;
                    itpPositionPath.Init(reader.ReadInt32(), parentScene.AnimationKeyMax, reader);
                    break;
                case 1:
                    itpPositionX.Init(reader.ReadInt32(), parentScene.AnimationKeyMax, reader);
                    itpPositionY.Init(reader.ReadInt32(), parentScene.AnimationKeyMax, reader);
                    itpPositionZ.Init(reader.ReadInt32(), parentScene.AnimationKeyMax, reader);
                    break;
                case 2:
                    itpPosition.Init(reader.ReadInt32(), parentScene.AnimationKeyMax, reader);
                    break;
            }
        }

        protected void SaveAnimationsPositionToMXB(BinaryWriter writer)
        {
            // A nonzero pathID wins, then a ready vector interpolator. Otherwise all three axis
            // interpolators are written, even ones that are not ready.
            if (pathID != 0)
            {
                writer.Write((short)0);
                writer.Write(pathID);
                writer.Write((short)(pathConstantSpeed ? 1 : 0));
                writer.Write((short)(pathAxisFollow ? 1 : 0));
                itpPositionPath.SaveMXB(writer);
            }
            else
                if (itpPosition.Ready)
                {
                    writer.Write((short)2);
                    itpPosition.SaveMXB(writer);
                }
                else
                {
                    writer.Write((short)1);
                    itpPositionX.SaveMXB(writer);
                    itpPositionY.SaveMXB(writer);
                    itpPositionZ.SaveMXB(writer);
                }
        }
    }
}
