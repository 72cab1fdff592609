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
        private List<NovaCamera> cameras = new List<NovaCamera>();
        private List<NovaLight> lights = new List<NovaLight>();
        private List<NovaMaterial> materials = new List<NovaMaterial>();
        private List<NovaPostProcess> postProcesses = new List<NovaPostProcess>();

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

        #region Render
        private NovaCamera activeCamera = null;
        private List<NovaLight> activeLights = new List<NovaLight>();
        private Viewport viewport;
        private Matrix viewMatrix = Matrix.Identity;
        private Matrix projectionMatrix = Matrix.Identity;
        private List<NovaPostProcess> openedRenders = new List<NovaPostProcess>();

        /// <summary>
        /// The camera being rendered.
        /// </summary>
        public NovaCamera ActiveCamera
        {
            get { return activeCamera; }
            set { activeCamera = value; }
        }

        /// <summary>
        /// The lights switched on for the current render.
        /// </summary>
        public List<NovaLight> ActiveLights
        {
            get { return activeLights; }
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
        /// Renders a frame: the render-to-texture cameras into their textures, then the active
        /// camera to the screen (through its post-process when it has one), and presents it.
        /// </summary>
        public void Render()
        {
            Device device = DranoLiaCore.D3DDevice;
            device.BeginScene();
            foreach (NovaCamera camera in cameras)
                if (camera.RenderTarget != null && camera.Enabled)
                    camera.ComputeRenderTarget();

            if (activeCamera != null)
            {
                DranoLiaCore.RenderWidth = DranoLiaCore.BackBufferWidth;
                DranoLiaCore.RenderHeight = DranoLiaCore.BackBufferHeight;
                NovaPostProcess postProcess = activeCamera.PostProcess;
                if (postProcess != null)
                {
                    postProcess.BeginRender();
                    Render(RenderTypes.Normal);
                    postProcess.EndRender();
                    ComputeViewport();
                    postProcess.Render(null);
                }
                else
                    Render(RenderTypes.Normal);
            }
            device.EndScene();
            device.Present();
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
            Device device = DranoLiaCore.D3DDevice;
            ComputeViewport();
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil, BackgroundColorValue.ToArgb(), 1.0f, 0);

            camera.ComputeWorldMatrix(DranoLiaCore.Frames);
            camera.TransferToPipeline();
            camera.ComputeFrustumPlanes();
            viewMatrix = camera.worldMatrix;
            projectionMatrix = camera.Projection;

            activeLights.Clear();
            foreach (NovaLight light in lights)
            {
                light.ComputeWorldMatrix(DranoLiaCore.Frames);
                light.Actived = light.Enabled;
                if (light.Actived)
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
                if (!obj.Renderable)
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

            foreach (NovaSubObject sub in opaque)
                sub.Material.Render(sub, true);
            RenderShadows(opaque);
            foreach (NovaSubObject sub in transparent)
                sub.Material.Render(sub, true);

            foreach (NovaLight light in activeLights)
                if (light.Volumetric)
                    light.RenderVolumetric();

            // Screen overlays: pre-transformed quads blended over the frame, without depth or fog.
            DranoLiaCore.FVF = NovaVertexTL.Format;
            DranoLiaCore.DepthBuffer = false;
            DranoLiaCore.Fog = false;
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
                    DranoLiaCore.D3DDevice.RenderState.StencilEnable = false;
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
        /// Closes the current render (the active camera's render target or post-process) before a
        /// nested render-to-texture pass; ManageBeginRender reopens it.
        /// </summary>
        public void ManageEndRender()
        {
            NovaCamera camera = activeCamera;
            if (camera != null && camera.PostProcess != null)
                camera.PostProcess.EndRender();
            else if (camera != null && camera.RenderTarget != null)
                camera.RenderTarget.EndRender();
        }

        public void ManageBeginRender()
        {
            NovaCamera camera = activeCamera;
            if (camera != null && camera.PostProcess != null)
                camera.PostProcess.BeginRender();
            else if (camera != null && camera.RenderTarget != null)
                camera.RenderTarget.BeginRender();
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
