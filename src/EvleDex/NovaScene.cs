using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        private List<NovaCamera> cameras = new List<NovaCamera>();
        private List<NovaLight> lights = new List<NovaLight>();
        private List<NovaMaterial> materials = new List<NovaMaterial>();
        private List<NovaPostProcess> postProcesses = new List<NovaPostProcess>();
        private List<NovaParticleSystem> particleSystems = new List<NovaParticleSystem>();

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

        public List<NovaCamera> Cameras
        {
            get { return cameras; }
        }

        public List<NovaLight> Lights
        {
            get { return lights; }
        }

        public List<NovaMaterial> Materials
        {
            get { return materials; }
        }

        public List<NovaPostProcess> PostProcesses
        {
            get { return postProcesses; }
        }

        /// <summary>
        /// Particle systems of the scene's objects; each joins at its construction.
        /// </summary>
        public List<NovaParticleSystem> ParticleSystems
        {
            get { return particleSystems; }
        }

        /// <summary>
        /// The physics world (CreatePhysics), or null.
        /// </summary>
        public NovaVortex Physics { get; private set; }

        /// <summary>
        /// Every entity of the scene.
        /// </summary>
        public IEnumerable<NovaEntity> Entities
        {
            get
            {
                foreach (NovaObject obj in objects)
                    yield return obj;
                foreach (NovaCamera camera in cameras)
                    yield return camera;
                foreach (NovaLight light in lights)
                    yield return light;
            }
        }
        #endregion

        #region Factories
        /// <summary>
        /// An object with the geometry of mesh (vertices, indices and attribute table), or none.
        /// </summary>
        public NovaObject CreateObject(string name, Mesh mesh = null)
        {
            NovaObject obj = new NovaObject(name, this);
            if (mesh != null)
                obj.SetMesh(mesh);
            objects.Add(obj);
            return obj;
        }

        /// <summary>
        /// A camera; the first one becomes the active camera.
        /// </summary>
        public NovaCamera CreateCamera(string name)
        {
            NovaCamera camera = new NovaCamera(name, this);
            cameras.Add(camera);
            if (activeCamera == null)
                activeCamera = camera;
            return camera;
        }

        public NovaLight CreateLight(string name)
        {
            NovaLight light = new NovaLight(name, this);
            lights.Add(light);
            return light;
        }

        private T AddMaterial<T>(T material) where T : NovaMaterial
        {
            materials.Add(material);
            return material;
        }

        public NovaFVFMaterial CreateFVFMaterial(string name)
        {
            return AddMaterial(new NovaFVFMaterial(name, this));
        }

        public NovaMultiMaterial CreateMultiMaterial(string name)
        {
            return AddMaterial(new NovaMultiMaterial(name, this));
        }

        public NovaPerPixelShader CreatePerPixelShader(string name)
        {
            return AddMaterial(new NovaPerPixelShader(name, this));
        }

        public NovaCartoonShader CreateCartoonShader(string name)
        {
            return AddMaterial(new NovaCartoonShader(name, this));
        }

        public NovaGlassShader CreateGlassShader(string name)
        {
            return AddMaterial(new NovaGlassShader(name, this));
        }

        public NovaFurShader CreateFurShader(string name)
        {
            return AddMaterial(new NovaFurShader(name, this));
        }

        /// <summary>
        /// A smart shader with no effect until its Compile succeeds.
        /// </summary>
        public NovaSmartShader CreateSmartShader(string name)
        {
            return AddMaterial(new NovaSmartShader(name, this));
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

        /// <summary>
        /// The scene's physics world, stepped by Animate; timeStep scales the simulated time of a frame
        /// (1: 0.05 s a frame).
        /// </summary>
        public NovaVortex CreatePhysics(Vector3 gravity, float timeStep)
        {
            Physics = new NovaVortex(gravity, timeStep);
            return Physics;
        }

        /// <summary>
        /// Puts the object's body into the physics world: animated, it follows the object's scripted
        /// position; its joints whose other object is in the world too activate.
        /// </summary>
        public void AddPhysicsObject(NovaObject obj, bool animated = false)
        {
            Physics.AddObject(obj, animated);
        }

        /// <summary>
        /// Takes the object's body out of the physics world with its joints: the object stays where it is and no
        /// longer collides.
        /// </summary>
        public void RemovePhysicsObject(NovaObject obj)
        {
            Physics.RemoveObject(obj);
        }

        /// <summary>
        /// A joint of first to second; it activates once both objects are in the physics world.
        /// </summary>
        public NovaVortexJoint CreateJoint(string name, NovaObject first, NovaObject second)
        {
            NovaVortexJoint joint = new NovaVortexJoint(name, this);
            first.AddJoint(joint, second);
            return joint;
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

        public NovaLight GetLight(int id)
        {
            return lights.Find(l => l.ID == id);
        }

        public NovaMaterial GetMaterial(int id)
        {
            return materials.Find(m => m.ID == id);
        }
        #endregion

        #region Post-processes
        private NovaPostProcess AddPostProcess(NovaPostProcess postProcess)
        {
            postProcesses.Add(postProcess);
            return postProcess;
        }

        public NovaPostProcess CreateBlacknWhitePostProcess()
        {
            return AddPostProcess(new NovaBlacknWhitePostProcess(this));
        }

        public NovaPostProcess CreateBloomPostProcess()
        {
            return AddPostProcess(new NovaBloomPostProcess(this));
        }

        public NovaPostProcess CreateCartoonPostProcess()
        {
            return AddPostProcess(new NovaCartoonPostProcess(this));
        }

        /// <summary>
        /// A post-process of the given NovaPostProcess type, built with its (NovaScene) constructor.
        /// </summary>
        public NovaPostProcess CreateCustomPostProcess(Type type)
        {
            return AddPostProcess((NovaPostProcess)Activator.CreateInstance(type, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new object[] { this }, null));
        }

        public void RemovePostProcess(NovaPostProcess postProcess, bool dispose)
        {
            postProcesses.Remove(postProcess);
            foreach (NovaCamera camera in cameras)
                if (camera.PostProcess == postProcess)
                    camera.PostProcess = null;
            if (dispose)
                postProcess.Dispose();
        }
        #endregion

        #region Environment
        /// <summary>
        /// Folder of the loaded scene file ("" when none); textures load from it.
        /// </summary>
        public string Directory { get; private set; } = "";

        /// <summary>
        /// Folder a save writes to.
        /// </summary>
        public string TargetOutputDir { get; private set; } = "";

        public ColorValue AmbientColorValue { get; set; } = new ColorValue(0.2f, 0.2f, 0.2f);
        public ColorValue FogColorValue { get; set; } = new ColorValue(0.5f, 0.5f, 0.5f);
        public ColorValue BackgroundColorValue { get; set; } = new ColorValue(0f, 0f, 0f);
        public bool Fog { get; set; }
        public float FogStart { get; set; } = 10;
        public float FogEnd { get; set; } = 100;
        public FillMode FillMode { get; set; } = FillMode.Solid;

        /// <summary>
        /// Whether cameras collide with the scene's objects (cameras have their own switch too).
        /// </summary>
        public bool CheckCollisions { get; set; } = true;

        /// <summary>
        /// Whether sub-objects found hidden by an occlusion query are skipped the next frame.
        /// </summary>
        public bool OcclusionCulling { get; set; }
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
        /// parents before their children), then the materials, then every world matrix is computed
        /// for the frame.
        /// </summary>
        public void Animate(int step)
        {
            DranoLiaCore.NewFrame();
            animationLevel++;
            foreach (NovaEntity entity in Entities)
                entity.Animate(animationLevel, step);
            foreach (NovaMaterial material in materials)
                material.Animate(animationLevel, step);
            foreach (NovaEntity entity in Entities)
                entity.ComputeWorldMatrix(DranoLiaCore.Frames);
            // Particle systems that update themselves take one step from their emitters' new places.
            foreach (NovaParticleSystem system in particleSystems)
                if (system.AutoUpdate)
                    system.Animate(animationLevel);
            // Physics runs on the frame's scripted positions; the bodies it moved are computed again.
            if (Physics != null && DranoLiaCore.Physics)
            {
                Physics.Process(true, animationLevel, (float)step / animationKeyStep);
                foreach (NovaObject obj in objects)
                    if (obj.VortexItem != null)
                        obj.ForceComputeWorldMatrix();
            }
        }
        #endregion

        #region Scene files
        private const string FileMagic = "EVLEDEX";

        /// <summary>
        /// Saves the whole scene to a file: the parts in an order that lets every ID resolve on
        /// load, each through its own SaveMXB. With CopyRessources the texture files are copied
        /// next to it.
        /// </summary>
        public void Save(string fileName, SaveOptions options)
        {
            TargetOutputDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName));
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(FileMagic);
                writer.Write(animationKeyMax);
                writer.Write(animationKeyStep);
                foreach (ColorValue color in new ColorValue[] { AmbientColorValue, FogColorValue, BackgroundColorValue })
                    NovaResourceManager.WriteColorValue4(writer, color);
                writer.Write(Fog);
                writer.Write(FogStart);
                writer.Write(FogEnd);

                List<NovaMaterial> savedMaterials = MaterialsInUse();
                writer.Write(savedMaterials.Count);
                foreach (NovaMaterial material in savedMaterials)
                {
                    writer.Write(material.GetType().FullName);
                    material.SaveMXB(writer, options);
                }

                List<NovaGroup> savedGroups = groups.FindAll(g => g.Serializable);
                savedGroups.Sort((a, b) => GroupDepth(a).CompareTo(GroupDepth(b)));
                writer.Write(savedGroups.Count);
                foreach (NovaGroup group in savedGroups)
                    group.SaveMXB(writer);

                List<NovaObject> savedObjects = objects.FindAll(o => o.Serializable);
                writer.Write(savedObjects.Count);
                foreach (NovaObject obj in savedObjects)
                    obj.SaveMXB(writer, options);
                foreach (NovaGroup group in savedGroups)
                {
                    List<NovaObject> members = group.Objects.FindAll(o => o.Serializable);
                    writer.Write(members.Count);
                    foreach (NovaObject obj in members)
                        writer.Write(obj.ID);
                }

                foreach (IEnumerable<NovaEntity> kind in new IEnumerable<NovaEntity>[] { cameras, lights })
                {
                    List<NovaEntity> saved = new List<NovaEntity>(kind).FindAll(e => e.Serializable);
                    writer.Write(saved.Count);
                    foreach (NovaEntity entity in saved)
                        entity.SaveMXB(writer, options);
                }

                List<NovaVariant> savedVariants = variants.FindAll(v => v.ParentVariant == null && v.Serializable);
                writer.Write(savedVariants.Count);
                foreach (NovaVariant variant in savedVariants)
                {
                    writer.Write(variant.IsFirstLevel);
                    variant.SaveMXB(writer);
                }

                writer.Write(paths.Count);
                foreach (NovaPath path in paths)
                {
                    writer.Write(path.ID);
                    NovaResourceManager.Write(writer, path.Name);
                    writer.Write(path.Spline.Knots.Length);
                    for (int i = 0; i < path.Spline.Knots.Length; i++)
                        foreach (Vector3 v in new Vector3[] { path.Spline.Knots[i], path.Spline.InVecs[i], path.Spline.OutVecs[i] })
                            NovaResourceManager.Write(writer, v);
                }

                // A system's record starts with its texture name, which the loader reads to build it.
                List<NovaParticleSystem> systems = particleSystems.FindAll(p => p.Emitter.Serializable);
                writer.Write(systems.Count);
                foreach (NovaParticleSystem system in systems)
                {
                    writer.Write(system.Emitter.ID);
                    system.SaveMXB(writer, options);
                }

                List<NovaVortexJoint> savedJoints = new List<NovaVortexJoint>();
                foreach (NovaObject obj in savedObjects)
                    foreach (NovaVortexJoint joint in obj.Joints)
                        if (!savedJoints.Contains(joint) && joint.FirstObject.Serializable && joint.SecondObject.Serializable)
                            savedJoints.Add(joint);
                writer.Write(savedJoints.Count);
                foreach (NovaVortexJoint joint in savedJoints)
                    joint.SaveMXB(writer);

                writer.Write(activeCamera != null && activeCamera.Serializable ? activeCamera.ID : 0);
            }
        }

        /// <summary>
        /// Loads a scene file into this scene, beside what it already holds: the file's IDs are
        /// shifted past the scene's own (InternalIDDecal, InternalPathIDDecal). Textures load from
        /// the file's folder, which becomes Directory.
        /// </summary>
        public void Load(string fileName)
        {
            Directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName));
            string workingDirectory = Environment.CurrentDirectory;
            internalIDDecal = internalID;
            internalPathIDDecal = pathID;
            int lastID = internalID, lastPathID = pathID;
            try
            {
                Environment.CurrentDirectory = Directory;
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (reader.ReadString() != FileMagic)
                        throw new InvalidDataException("Not a scene file: " + fileName);
                    animationKeyMax = reader.ReadInt32();
                    animationKeyStep = reader.ReadInt32();
                    AmbientColorValue = NovaResourceManager.ReadColorValue4(reader);
                    FogColorValue = NovaResourceManager.ReadColorValue4(reader);
                    BackgroundColorValue = NovaResourceManager.ReadColorValue4(reader);
                    Fog = reader.ReadBoolean();
                    FogStart = reader.ReadSingle();
                    FogEnd = reader.ReadSingle();

                    int firstMaterial = materials.Count;
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        Type type = typeof(NovaScene).Assembly.GetType(reader.ReadString(), true);
                        NovaMaterial material = (NovaMaterial)Activator.CreateInstance(type, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new object[] { "", this }, null);
                        material.LoadMXB(reader);
                        materials.Add(material);
                        lastID = Math.Max(lastID, material.ID);
                    }

                    List<NovaGroup> loadedGroups = new List<NovaGroup>();
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        reader.ReadByte();
                        NovaGroup group = new NovaGroup(this);
                        group.LoadMXB(reader);
                        groups.Add(group);
                        loadedGroups.Add(group);
                        lastID = Math.Max(lastID, group.ID);
                    }

                    List<NovaEntity> loaded = new List<NovaEntity>();
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        NovaObject obj = new NovaObject("", this);
                        obj.LoadMXB(reader);
                        objects.Add(obj);
                        loaded.Add(obj);
                    }
                    foreach (NovaGroup group in loadedGroups)
                        for (int i = reader.ReadInt32(); i > 0; i--)
                        {
                            NovaObject obj = GetObject(reader.ReadInt32() + internalIDDecal);
                            if (obj != null)
                                group.Objects.Add(obj);
                        }

                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        reader.ReadByte();
                        NovaCamera camera = new NovaCamera("", this);
                        camera.LoadMXB(reader);
                        cameras.Add(camera);
                        loaded.Add(camera);
                    }
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        reader.ReadByte();
                        NovaLight light = new NovaLight("", this);
                        light.LoadMXB(reader);
                        lights.Add(light);
                        loaded.Add(light);
                    }
                    // Smart shaders bind their lights when they compile, and the file's materials come
                    // before its lights: the loaded ones compile again with them, keeping their values.
                    foreach (NovaMaterial material in materials.GetRange(firstMaterial, materials.Count - firstMaterial))
                        if (material is NovaSmartShader smart)
                            smart.Compile(smart.Code);

                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        bool firstLevel = reader.ReadBoolean();
                        reader.ReadByte();
                        NovaVariant variant = CreateVariant();
                        // The variant's own records do not say whether it is of first level.
                        variant.IsFirstLevel = firstLevel;
                        variant.LoadMXB(reader);
                    }

                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        int id = reader.ReadInt32() + internalPathIDDecal;
                        string name = NovaResourceManager.ReadString(reader);
                        NovaSpline spline = new NovaSpline(reader.ReadInt32());
                        for (int k = 0; k < spline.Knots.Length; k++)
                        {
                            spline.Knots[k] = NovaResourceManager.ReadVector3(reader);
                            spline.InVecs[k] = NovaResourceManager.ReadVector3(reader);
                            spline.OutVecs[k] = NovaResourceManager.ReadVector3(reader);
                        }
                        NovaPath path = new NovaPath(id, spline);
                        path.Name = name;
                        paths.Add(path);
                        lastPathID = Math.Max(lastPathID, id);
                    }

                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        NovaObject emitter = GetObject(reader.ReadInt32() + internalIDDecal);
                        new NovaParticleSystem(NovaResourceManager.ReadString(reader), emitter).LoadMXB(reader);
                    }

                    for (int i = reader.ReadInt32(); i > 0; i--)
                        new NovaVortexJoint("", this).LoadMXB(reader);

                    // Parents read before they were loaded are resolved now.
                    foreach (NovaEntity entity in loaded)
                    {
                        lastID = Math.Max(lastID, entity.ID);
                        if (entity.parentID != 0)
                        {
                            entity.ParentEntity = GetEntity(entity.parentID);
                            entity.parentID = 0;
                        }
                    }

                    int activeID = reader.ReadInt32();
                    if (activeID != 0)
                        activeCamera = cameras.Find(c => c.ID == activeID + internalIDDecal);
                }
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
                internalID = Math.Max(internalID, lastID + 1);
                pathID = Math.Max(pathID, lastPathID + 1);
            }
        }

        /// <summary>
        /// The scene's materials and those its objects use, sub-materials before the
        /// multi-materials that hold them.
        /// </summary>
        private List<NovaMaterial> MaterialsInUse()
        {
            List<NovaMaterial> used = new List<NovaMaterial>(materials);
            foreach (NovaObject obj in objects)
                if (obj.Serializable && obj.Material != null && !used.Contains(obj.Material))
                    used.Add(obj.Material);
            foreach (NovaMaterial material in used.ToArray())
                if (material is NovaMultiMaterial)
                    foreach (NovaMaterial sub in (material as NovaMultiMaterial).Materials)
                        if (sub != null && !used.Contains(sub))
                            used.Add(sub);
            used.RemoveAll(m => m.ID <= 0);
            used.Sort((a, b) => (a is NovaMultiMaterial).CompareTo(b is NovaMultiMaterial));
            return used;
        }

        private int GroupDepth(NovaGroup group)
        {
            NovaGroup parent = groups.Find(g => g.Groups.Contains(group));
            return parent == null ? 0 : 1 + GroupDepth(parent);
        }
        #endregion

        #region Render
        private NovaCamera activeCamera = null;
        private List<NovaLight> activeLights = new List<NovaLight>();
        private Viewport viewport;
        private Matrix viewMatrix = Matrix.Identity;
        private Matrix projectionMatrix = Matrix.Identity;
        private List<NovaPostProcess> openedRenders = new List<NovaPostProcess>();
        private RenderTypes renderType = RenderTypes.Normal;

        /// <summary>
        /// The camera being rendered.
        /// </summary>
        public NovaCamera ActiveCamera
        {
            get { return activeCamera; }
            set { activeCamera = value; }
        }

        /// <summary>
        /// The lights switched on for the current render: the enabled lights, in the scene's order,
        /// also before the first render (smart shaders bind theirs when they compile).
        /// </summary>
        public List<NovaLight> ActiveLights
        {
            get { return lights.FindAll(l => l.Enabled); }
        }

        /// <summary>
        /// The light whose vector drives Dot3 bump mapping, or null.
        /// </summary>
        public NovaLight EmitBumpLight
        {
            get { return lights.Find(l => l.EmitBumpVector && l.Actived); }
        }

        /// <summary>
        /// Viewport of the current render.
        /// </summary>
        public Viewport Viewport
        {
            get { return viewport; }
        }

        /// <summary>
        /// Viewport of the render target bound now (the whole target).
        /// </summary>
        public void ComputeViewport()
        {
            viewport = DranoLiaCore.D3DDevice.Viewport;
            viewport.MinZ = 0;
            viewport.MaxZ = 1;
        }

        /// <summary>
        /// View of the camera being rendered.
        /// </summary>
        public Matrix ViewMatrix
        {
            get { return viewMatrix; }
        }

        public Matrix ProjectionMatrix
        {
            get { return projectionMatrix; }
        }

        /// <summary>
        /// Renders a frame: the render-to-texture cameras into their textures, in their numbers'
        /// order, then the active camera to the screen (through its post-process when it has one),
        /// and presents it. Each render-to-texture pass is a scene of its own (Direct3D refuses a
        /// scene inside another): the device's own scene wraps only what is drawn to the screen.
        /// </summary>
        public void Render()
        {
            Device device = DranoLiaCore.D3DDevice;
            // OrderBy keeps the creation order among equal numbers.
            foreach (NovaCamera camera in cameras.OrderBy(c => c, Comparer<NovaCamera>.Create(NovaCamera.Compare)))
                if (camera.RenderTarget != null && camera.Enabled)
                    camera.ComputeRenderTarget();

            if (activeCamera != null)
            {
                DranoLiaCore.RenderWidth = DranoLiaCore.BackBufferWidth;
                DranoLiaCore.RenderHeight = DranoLiaCore.BackBufferHeight;
                RenderReflections();
                NovaPostProcess postProcess = activeCamera.PostProcess;
                if (postProcess != null)
                {
                    postProcess.BeginRender();
                    Render(RenderTypes.Normal);
                    postProcess.EndRender();
                    // A post-process that changes targets opens the screen's scene through
                    // RenderToScreen, after its passes into its own textures.
                    if (!postProcess.NeedRenderTargetChanges)
                        device.BeginScene();
                    ComputeViewport();
                    postProcess.Render(RenderToScreen);
                }
                else
                {
                    device.BeginScene();
                    Render(RenderTypes.Normal);
                }
                device.EndScene();
            }
            device.Present();
        }

        private NovaObject reflectingObject = null;
        // The cube face being drawn, or -1 (a mirror's texture).
        private int reflectionFace = -1;
        private NovaCamera cubeCamera = null;

        /// <summary>
        /// The reflections that the main pass shows, each drawn into the reflecting object's
        /// RenderTexture in a render-to-texture scene of its own, the object itself left out: for a
        /// visible mirror, the active camera's view reflected through the mirror's plane, within
        /// the mirror's screen rectangle; for a visible object with a true reflection, the six
        /// faces of a cube seen from its centre.
        /// </summary>
        private void RenderReflections()
        {
            NovaCamera camera = activeCamera;
            Device device = DranoLiaCore.D3DDevice;
            ComputeViewport();
            camera.ComputeWorldMatrix(DranoLiaCore.Frames);
            camera.TransferToPipeline();
            camera.ComputeFrustumPlanes();
            foreach (NovaObject obj in objects)
            {
                bool mirror = obj.Mirror && DranoLiaCore.Mirrors;
                if (!obj.Renderable || !(mirror || obj.UseTrueReflection && DranoLiaCore.IsCubeMapPresent))
                    continue;
                obj.ComputeWorldMatrix(DranoLiaCore.Frames);
                NovaTexture reflection = obj.SubObjects.Select(s => s.Material.ReflectionTexture).FirstOrDefault(t => t != null && (mirror || t.IsCubeRender));
                if ((!mirror && reflection == null) || !camera.CanRender(obj))
                    continue;
                reflectingObject = obj;
                if (mirror)
                {
                    // The plane of the mirror's faces, in the world.
                    Vector3[] v = obj.PositionOnlyVertices;
                    Vector3[] corner = new Vector3[3];
                    for (int i = 0; i < 3; i++)
                        corner[i] = Vector3.TransformCoordinate(v[obj.Is32bits ? obj.Indices32[i] : obj.Indices[i]], obj.WorldMatrix);
                    Plane plane = Plane.FromPoints(corner[0], corner[1], corner[2]);
                    DranoLiaCore.MirrorMatrix = Matrix.Reflect(plane);
                    DranoLiaCore.MirrorMatrixActivated = true;
                    Vector3 min = obj.BoundingInfo.MinBox, max = obj.BoundingInfo.MaxBox;
                    Vector3[] box = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                        box[i] = Vector3.TransformCoordinate(new Vector3((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z), obj.WorldMatrix);
                    float minX, minY, maxX, maxY;
                    if (camera.FrustrumClipping(box, viewport.X, viewport.Y, viewport.X + viewport.Width, viewport.Y + viewport.Height, out minX, out minY, out maxX, out maxY))
                    {
                        // Projection mapped: the mirror shows the texture at its own screen position.
                        if (obj.RenderTexture == null)
                        {
                            obj.RenderTexture = new NovaTexture(DranoLiaCore.RenderWidth, DranoLiaCore.RenderHeight, true);
                            obj.RenderTexture.MapType = NovaTexture.NovaTextureMapType.Projection;
                            obj.RenderTexture.ReflectionType = reflection != null ? reflection.ReflectionType : NovaTexture.NovaTextureReflectionType.Multiplicative;
                            obj.RenderTexture.Level = reflection != null ? reflection.Level : 1;
                        }
                        obj.RenderTexture.BeginRender();
                        device.ScissorRectangle = System.Drawing.Rectangle.FromLTRB((int)minX, (int)minY, (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
                        device.RenderState.ScissorTestEnable = true;
                        Render(RenderTypes.Normal);
                        device.RenderState.ScissorTestEnable = false;
                        obj.RenderTexture.EndRender();
                    }
                    DranoLiaCore.MirrorMatrixActivated = false;
                }
                else
                {
                    if (obj.RenderTexture == null)
                    {
                        obj.RenderTexture = new NovaTexture();
                        obj.RenderTexture.MapType = NovaTexture.NovaTextureMapType.Cubic;
                        obj.RenderTexture.ReflectionType = reflection.ReflectionType;
                        obj.RenderTexture.Level = reflection.Level;
                        obj.RenderTexture.CreateCubeRender(reflection.MapSizeX);
                    }
                    if (cubeCamera == null)
                    {
                        cubeCamera = new NovaCamera("", this);
                        cubeCamera.FOV = (float)Math.PI / 2;
                    }
                    cubeCamera.NearClip = camera.NearClip;
                    cubeCamera.FarClip = camera.FarClip;
                    cubeCamera.Position = obj.BoundingInfo.SphereCenterWorld;
                    activeCamera = cubeCamera;
                    // The faces +X, -X, +Y, -Y, +Z, -Z, each a pitch and a yaw from +Z.
                    float quarterTurn = (float)Math.PI / 2;
                    float[,] turns = { { 0, quarterTurn }, { 0, -quarterTurn }, { -quarterTurn, 0 }, { quarterTurn, 0 }, { 0, 0 }, { 0, 2 * quarterTurn } };
                    for (int face = 0; face < 6; face++)
                    {
                        DranoLiaCore.RenderWidth = DranoLiaCore.RenderHeight = reflection.MapSizeX;
                        reflectionFace = face;
                        cubeCamera.Rotation = new Vector3(turns[face, 0], turns[face, 1], 0);
                        // A frame ID of its own makes the next render compute the turned view.
                        cubeCamera.ComputeWorldMatrix(-1 - face);
                        obj.RenderTexture.BeginCubeRender(face);
                        Render(RenderTypes.Normal);
                        obj.RenderTexture.EndCubeRender();
                    }
                    reflectionFace = -1;
                    activeCamera = camera;
                    DranoLiaCore.RenderWidth = DranoLiaCore.BackBufferWidth;
                    DranoLiaCore.RenderHeight = DranoLiaCore.BackBufferHeight;
                }
            }
            reflectingObject = null;
        }

        /// <summary>
        /// Where a post-process ends (its last pass): the screen, at its size, in the device's scene.
        /// </summary>
        private bool RenderToScreen()
        {
            DranoLiaCore.RenderWidth = DranoLiaCore.BackBufferWidth;
            DranoLiaCore.RenderHeight = DranoLiaCore.BackBufferHeight;
            DranoLiaCore.D3DDevice.BeginScene();
            return true;
        }

        /// <summary>
        /// Draws the scene seen from the active camera into the open target: the lights, the
        /// objects the camera can see (opaque sub-objects nearest first, then transparent ones
        /// farthest first, each through its material), the shadows, the particles, then the
        /// camera's lens flares and layouts.
        /// </summary>
        public void Render(RenderTypes type)
        {
            NovaCamera camera = activeCamera;
            if (camera == null)
                return;
            renderType = type;
            Device device = DranoLiaCore.D3DDevice;
            ComputeViewport();
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil, BackgroundColorValue.ToArgb(), 1.0f, 0);
            // States set since the last pass (other targets, lights, layouts) are not the cached ones.
            NovaMaterial.CachedSubobject = null;

            camera.ComputeWorldMatrix(DranoLiaCore.Frames);
            camera.TransferToPipeline();
            camera.ComputeFrustumPlanes();
            viewMatrix = camera.worldMatrix;
            projectionMatrix = camera.Projection;

            activeLights.Clear();
            foreach (NovaLight light in lights)
            {
                light.ComputeWorldMatrix(DranoLiaCore.Frames);
                // A light with plain (not coloured) shadow volumes stays off here: its generator
                // adds its light to the sub-objects it reaches, outside the shadows.
                light.Actived = light.Enabled && !(DranoLiaCore.Shadows && light.ShadowMethod == NovaLight.SupportedShadowMethods.ShadowVolumes && !light.ColoredShadows);
                if (light.Enabled)
                {
                    light.TransmitLight();
                    activeLights.Add(light);
                }
                else
                {
                    // A disabled light ignores Actived: it is switched off here, and marked stale so
                    // that its next activation sends and enables it again.
                    device.Lights[light.Number].Enabled = false;
                    light.Transmited = false;
                }
            }
            device.RenderState.Ambient = AmbientColorValue.ToColor();
            device.RenderState.FogColor = FogColorValue.ToColor();
            device.RenderState.FogStart = FogStart;
            device.RenderState.FogEnd = FogEnd;
            DranoLiaCore.Fog = Fog;
            // Blending stays on for the whole render (alpha textures blend among the opaque parts)
            // and is given back as found.
            bool foundBlending = DranoLiaCore.AlphaBlend;
            DranoLiaCore.AlphaBlend = true;
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;

            List<NovaSubObject> opaque = new List<NovaSubObject>();
            List<NovaSubObject> transparent = new List<NovaSubObject>();
            foreach (NovaObject obj in objects)
            {
                if (!obj.Renderable || obj == reflectingObject)
                    continue;
                obj.ComputeWorldMatrix(DranoLiaCore.Frames);
                if (!obj.InfiniteDistance && !camera.CanRender(obj))
                    continue;
                foreach (NovaSubObject sub in obj.SubObjects)
                {
                    if (!camera.CanRender(sub.BoundingInfo, obj, sub) || sub.Visibility <= 0)
                        continue;
                    if (OcclusionCulling && sub.GetOcclusionQueryResult(false) == 0)
                    {
                        sub.BeginOcclusionQuery();
                        sub.Material.RenderBoundingBoxForQuery(sub);
                        sub.EndOcclusionQuery();
                        continue;
                    }
                    sub.DistanceToCamera = (sub.BoundingInfo.SphereCenterWorld - camera.GlobalPosition).Length();
                    if (sub.IsTransparent || sub.Visibility < 1)
                        transparent.Add(sub);
                    else
                        opaque.Add(sub);
                }
            }
            opaque.Sort(NovaSubObject.FrontToBackCompare);
            transparent.Sort(NovaSubObject.BackToFrontCompare);
            foreach (NovaLight light in activeLights)
            {
                light.AffectedSubobjects.Clear();
                light.AffectedSubobjects.AddRange(opaque.FindAll(s => light.IntersectObject(s.Parent)));
            }

            foreach (NovaSubObject sub in opaque)
                sub.Material.Render(sub, true);
            // The passes that objects with NeedAdditionnalsPasses deferred.
            NovaFVFMaterial.ProcessAdditionnalsPasses();
            RenderShadows(opaque);
            foreach (NovaSubObject sub in transparent)
                sub.Material.Render(sub, true);

            // Particles blend over the scene with their own vertex colours, unlit.
            bool blending = DranoLiaCore.AlphaBlend, lighting = DranoLiaCore.Lighting;
            DranoLiaCore.AlphaBlend = true;
            DranoLiaCore.Lighting = false;
            foreach (NovaParticleSystem system in particleSystems)
                system.Render();
            DranoLiaCore.AlphaBlend = blending;
            DranoLiaCore.Lighting = lighting;

            foreach (NovaLight light in activeLights)
                if (light.Volumetric)
                    light.RenderVolumetric();

            // Screen overlays: pre-transformed quads blended over the frame, without depth or fog,
            // drawn as the post-process quad is: not culled (the layout strip turns counter-clockwise),
            // solid whatever the last draw left.
            DranoLiaCore.FVF = NovaVertexTL.Format;
            DranoLiaCore.DepthBuffer = false;
            DranoLiaCore.Fog = false;
            DranoLiaCore.CullMode = Cull.None;
            DranoLiaCore.FillMode = FillMode.Solid;
            foreach (NovaLight light in activeLights)
                if (light.HasLensFlares)
                {
                    light.LensFlare.EvalScreenPosition();
                    if (light.LensFlare.Visible)
                        light.LensFlare.Render();
                }
            foreach (NovaLayout layout in camera.Layouts)
            {
                DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
                if (layout.Prepare())
                    layout.Render();
            }
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
            DranoLiaCore.AlphaBlend = foundBlending;
            DranoLiaCore.DepthBuffer = true;
        }

        /// <summary>
        /// Shadows of the lights that cast them: volumes of the casters counted in the stencil
        /// buffer, or the casters drawn into the light's map and the receivers drawn with it.
        /// </summary>
        private void RenderShadows(List<NovaSubObject> drawn)
        {
            if (!DranoLiaCore.Shadows)
                return;
            foreach (NovaLight light in activeLights)
            {
                if (light.ShadowGenerator == null)
                    continue;
                if (light.ShadowMethod == NovaLight.SupportedShadowMethods.ShadowVolumes)
                {
                    light.ShadowGenerator.Render(activeCamera.GlobalPosition);
                    // The volumes leave the stencil test on and the depth test on Equal.
                    DranoLiaCore.StencilBuffer = false;
                    DranoLiaCore.DepthBufferFunction = Compare.LessEqual;
                }
                else if (light.ShadowMethod == NovaLight.SupportedShadowMethods.ShadowMaps)
                {
                    light.RenderShadowMap();
                    light.RenderWithShadowMap(drawn.FindAll(s => s.Parent.ReceiveShadows));
                }
            }
        }

        /// <summary>
        /// Called before and after every sub-object draw; runs its occlusion query when occlusion
        /// culling is on.
        /// </summary>
        public void SignalPipelineSubObject(NovaSubObject sub, bool before)
        {
            if (!OcclusionCulling)
                return;
            if (before)
                sub.BeginOcclusionQuery();
            else
                sub.EndOcclusionQuery();
        }

        /// <summary>
        /// Closes the current render (a reflection's texture or cube face, the active camera's
        /// post-process or render target, or the device's scene on the screen) before a nested
        /// render-to-texture pass, which opens a scene of its own; ManageBeginRender reopens it.
        /// </summary>
        public void ManageEndRender()
        {
            NovaCamera camera = activeCamera;
            if (reflectingObject != null && reflectionFace >= 0)
                reflectingObject.RenderTexture.EndCubeRender();
            else if (reflectingObject != null)
                reflectingObject.RenderTexture.EndRender();
            else if (camera != null && camera.PostProcess != null)
                camera.PostProcess.EndRender();
            else if (camera != null && renderType == RenderTypes.RenderTarget)
                camera.RenderTarget.EndRender();
            else
                DranoLiaCore.D3DDevice.EndScene();
        }

        public void ManageBeginRender()
        {
            NovaCamera camera = activeCamera;
            if (reflectingObject != null && reflectionFace >= 0)
                reflectingObject.RenderTexture.BeginCubeRender(reflectionFace);
            else if (reflectingObject != null)
                reflectingObject.RenderTexture.BeginRender();
            else if (camera != null && camera.PostProcess != null)
                camera.PostProcess.BeginRender();
            else if (camera != null && renderType == RenderTypes.RenderTarget)
                camera.RenderTarget.BeginRender();
            else
                DranoLiaCore.D3DDevice.BeginScene();
            ComputeViewport();
        }
        #endregion

        #region Collisions
        /// <summary>
        /// Moves an ellipsoid (collider.Radius) from position by velocity, sliding along the faces
        /// of the scene's objects it meets, for at most maxRetries slides. Returns the reached
        /// position (the start when testOnly), sets collided and the collider's last hit. Without
        /// friction the remaining move slides along the faces; with it the move stops at the first
        /// face. fullScene tests every object, not only those the broad phase lets through.
        /// </summary>
        public Vector3 GetNewPosition(Vector3 position, Vector3 velocity, NovaCollider collider, ref bool collided, bool friction, bool fullScene, bool testOnly, int maxRetries)
        {
            Vector3 start = position;
            collided = false;
            collider.CollidedSubObject = null;
            collider.CollidedFaceID = -1;
            Vector3 scale = new Vector3(1 / collider.Radius.X, 1 / collider.Radius.Y, 1 / collider.Radius.Z);
            for (int retry = 0; retry <= maxRetries && velocity.Length() > 1e-6f; retry++)
            {
                collider.BeginMove(position, velocity);
                float nearest;
                Vector3 normal;
                if (!collider.FindCollision(this, position, velocity, scale, fullScene, out nearest, out normal))
                {
                    position += velocity;
                    break;
                }
                collided = true;
                // Stops a little before the contact, then slides the rest of the move along the
                // contact plane.
                Vector3 move = velocity * nearest;
                float length = move.Length();
                if (length > NovaCollider.Epsilon)
                    position += move * ((length - NovaCollider.Epsilon) / length);
                if (friction)
                    break;
                Vector3 rest = velocity * (1 - nearest);
                velocity = rest - normal * Vector3.Dot(rest, normal);
            }
            return testOnly ? start : position;
        }
        #endregion
    }
}
