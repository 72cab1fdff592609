/*
 * Draws shadows for one light in one of two modes. In shadow-volume mode, Render builds a volume
 * for each enabled caster and counts depth failures of that volume in the stencil buffer through
 * RenderShadowVolume, then RenderShadow shades pixels by that count. The volume is built either on
 * the CPU, where ComputeObject finds silhouette edges of the simplified mesh and extrudes them
 * away from the light into vb, or by the volume shader from the caster's own shadow buffers. In
 * shadow-map mode, RenderToShadowMap draws caster depth from the light into a depth texture and
 * RenderWithShadowMap samples it while drawing receivers. UseShadowMaps picks the shader
 * PrepareShadowGenerator loads and the device resources Validate creates, and Invalidate and
 * Validate release and rebuild those resources around a device reset.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace EvleDex
{
    // La clase principal para generar las sombras
    public class NovaShadowGenerator : IDisposable
    {
        /// <summary>
        /// Extrusion factor. For a non-directional light each vertex moves out by 100 times its
        /// offset from the light. For a directional light every vertex moves by the light direction
        /// times 100.
        /// </summary>
        const float shadowRange = 100.0f; // Distancia máxima de una sombra
        /// <summary>
        /// Capacity of vb in vertices. Each vertex is one Vector3 of 12 bytes, so vb holds
        /// actualBufferSize * 3 * 4 bytes. Zero means no CPU volume has been built yet, and
        /// Validate then creates no vb.
        /// </summary>
        int actualBufferSize = 0; // Tamaño del buffer de vértices
        /// <summary>
        /// Kept in the order added; SaveMXB writes and Render draws in this order.
        /// </summary>
        List<NovaObject> shadowCasters = new List<NovaObject>(); // objetos que lanzan sombras
        NovaLight parentLight = null;
        /// <summary>
        /// Shared by Render, ComputeObject and RenderShadowVolume. Render zeroes it for each caster
        /// and ComputeObject counts the vertices it writes. A value above zero makes Render draw
        /// the volume, and the shader path sets it to 1 only to pass that check.
        /// </summary>
        int vertices = 0; // Número de vértices de los volúmenes de sombra visibles
        VertexBuffer vb = null; // Buffer de vértices de los volúmenes de sombra visibles
        /// <summary>
        /// Four screen-space vertices in the managed pool, drawn by RenderShadow as a two-triangle
        /// strip for colored shadows.
        /// </summary>
        VertexBuffer square = null; // Se construye un quad
        /// <summary>
        /// ARGB the quad was last filled with, so RenderShadow refills it only when the light's
        /// shadow color differs.
        /// </summary>
        int color = 0; // Color del cuadrado para las sombras coloreadas
        // Shader
        Effect effect = null;
        // Handles y declaraciones del shadow mapping
        EffectHandle genShadowMapTechnique = null;
        /// <summary>
        /// These shadow-map handles are looked up only when the shadow-map shader loads. The
        /// world-view-projection handle below is shared by both modes.
        /// </summary>
        EffectHandle useHardwareShadowMapTechnique = null;
        EffectHandle shadowMapHandle = null;
        EffectHandle shadowMapTextureTransformHandle = null;
        EffectHandle genShadowMapOpacityTechnique = null;
        EffectHandle useHardwareShadowMapOpacityTechnique = null;
        EffectHandle opacityMapHandle = null;
        EffectHandle opacityMapTextureTransformHandle = null;
        // Handles y declaraciones de los shadow volumes
        EffectHandle hWorldViewProjection = null;
        /// <summary>
        /// Set only when the volume shader loads. In that mode the shared world-view-projection
        /// handle points at g_mWorldViewProjection, and in shadow-map mode at WorldViewProj.
        /// </summary>
        EffectHandle twoSidedTechnique = null;
        EffectHandle singleSidedTechnique = null;
        EffectHandle hLightView = null;
        EffectHandle hWorldView = null;
        EffectHandle hProj = null;
        EffectHandle hFarClip = null;
        EffectHandle hLightTypePosition = null;
        EffectHandle shadowColorHandle = null;
        /// <summary>
        /// Vertex layout for the casters' shader shadow buffers, created only in volume mode.
        /// </summary>
        VertexDeclaration shadowDeclaration = null;
        // El color de las sombras, usado a nivel de shader (shadow map y shadow volumes)
        Texture shadowMapColor = null;
        /// <summary>
        /// Depth-stencil texture that RenderToShadowMap fills and RenderWithShadowMap binds as
        /// ShadowMap. The color texture is the render target paired with it.
        /// </summary>
        Texture shadowMapDepth = null;
        /// <summary>
        /// Level-0 surfaces of the two textures, bound as render target and depth buffer while the
        /// shadow map is drawn.
        /// </summary>
        Surface shadowMapColorSurface = null;
        Surface shadowMapDepthSurface = null;
        /// <summary>
        /// Selects the mode. The UseShadowMaps setter rebuilds shader and resources when it sets
        /// this.
        /// </summary>
        bool useShadowMaps = false;

        // GET AND SET

        // si se utiliza shadow mapping
        internal bool UseShadowMaps
        {
            get
            {
                return useShadowMaps;
            }

            set
            {
                // The order matters: the old mode's device resources are released first, then the
                // matching shader is loaded, then Validate creates the new mode's buffers or
                // textures and resets the effect. Assigning the current value still runs the full
                // rebuild.
                useShadowMaps = value;
                Invalidate();
                PrepareShadowGenerator();
                Validate();
            }
        }
        // devuelve la lista de objetos que lanzan sombras
        public List<NovaObject> ShadowCasters { get { return shadowCasters; } }

        // CONSTRUCTORES

        // constructor interno
        internal NovaShadowGenerator(NovaLight light)
        {
            // Only the light is stored. The effect is loaded later by the UseShadowMaps setter,
            // and device resources are created by Validate.
            parentLight = light;
        }

        // METODOS PUBLICOS

        /// <summary>
        /// Añade un objeto que lanza sombras
        /// </summary>
        /// <param name="shadowCaster">el objeto que lanza las sombras</param>
        public void AddShadowCaster(NovaObject shadowCaster)
        {
            // Duplicates are not checked, so an object added twice is stored twice and processed
            // twice by Render. When the light uses shader shadows, the object's shader volume data
            // is prepared at once.
            shadowCasters.Add(shadowCaster);
            if (parentLight.ShaderShadows)
                shadowCaster.ComputeShaderShadowsObject();
        }



        // METODOS PRIVADOS
        // preparar el shader
        private void PrepareShadowGenerator()
        {
            // Switching modes replaces the whole shader, so the previous effect is released before
            // the new one loads.
            if (effect != null)
                effect.Dispose();
            string errors;
            // Each mode loads its own .fx file from the assembly's embedded resources with partial
            // precision. The compile errors string is not read.
            if (useShadowMaps)
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvleDex.Special_Effects.Shadows.ShadowMapsShader.fx");
                effect = Effect.FromStream(DranoLiaCore.D3DDevice, stream, null, null, ShaderFlags.PartialPrecision, null, out errors);
                stream.Close();
                // Handles are fetched once per load so the draw methods set parameters without
                // looking up names.
                if (effect != null)
                {
                    genShadowMapTechnique = effect.GetTechnique("GenHardwareShadowMap");
                    useHardwareShadowMapTechnique = effect.GetTechnique("UseHardwareShadowMap");
                    shadowMapHandle = effect.GetParameter(null, "ShadowMap");
                    shadowMapTextureTransformHandle = effect.GetParameter(null, "TexTransform");
                    genShadowMapOpacityTechnique = effect.GetTechnique("GenHardwareShadowMapOpacity");
                    useHardwareShadowMapOpacityTechnique = effect.GetTechnique("UseHardwareShadowMapOpacity");
                    opacityMapHandle = effect.GetParameter(null, "OpacityMap");
                    opacityMapTextureTransformHandle = effect.GetParameter(null, "OpacityTransform");
                    hWorldViewProjection = effect.GetParameter(null, "WorldViewProj");
                    shadowColorHandle = effect.GetParameter(null, "ShadowColor");
                }
            }
            else
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvleDex.Special_Effects.Shadows.ShadowShader.fx");
                effect = Effect.FromStream(DranoLiaCore.D3DDevice, stream, null, null, ShaderFlags.PartialPrecision, null, out errors);
                stream.Close();
                if (effect != null)
                {
                    twoSidedTechnique = effect.GetTechnique("RenderShadowVolume2Sided");
                    singleSidedTechnique = effect.GetTechnique("RenderShadowVolume");
                    hLightView = effect.GetParameter(null, "g_vLightView");
                    hWorldView = effect.GetParameter(null, "g_mWorldView");
                    hProj = effect.GetParameter(null, "g_mProj");
                    hWorldViewProjection = effect.GetParameter(null, "g_mWorldViewProjection");
                    hFarClip = effect.GetParameter(null, "g_fFarClip");
                    hLightTypePosition = effect.GetParameter(null, "g_bLightTypePosition");
                    // The declaration is created only in shadow volume mode; the one a previous
                    // load made is released here, the last one in Dispose.
                    if (shadowDeclaration != null)
                        shadowDeclaration.Dispose();
                    shadowDeclaration = new VertexDeclaration(DranoLiaCore.D3DDevice, NovaShadowShaderHelper.NovaShadowDeclaration);
                }
            }
        }

        // cargar los shadow casters
        internal void LoadMXB(BinaryReader reader)
        {
            // Layout is an Int32 count followed by that many Int32 object IDs. Each ID is shifted
            // by the scene's InternalIDDecal before lookup, so saved ID 5 with an offset of 100
            // looks up object 105. IDs with no match are skipped. Found objects go through
            // AddShadowCaster, so shader data is prepared as on a normal add.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                NovaObject obj = parentLight.ParentScene.GetObject(reader.ReadInt32() + parentLight.ParentScene.InternalIDDecal);
                if (obj != null)
                {
                    AddShadowCaster(obj);
                }
            }
        }
        // guardar los shadow casters
        internal void SaveMXB(BinaryWriter writer)
        {
            // Writes the layout LoadMXB reads: the count, then each caster's ID in list order.
            writer.Write(shadowCasters.Count);
            foreach (NovaObject obj in shadowCasters)
            {
                writer.Write(obj.ID);
            }
        }

        // construir el cuadrado
        private void ConstructSquare()
        {
            // Bottom-left, top-left, bottom-right, top-right in strip order gives two triangles
            // that cover the whole render area. An rhw of 1 marks the positions as already in
            // screen space, so no transform applies.
            NovaVertexTLNoTexture[] list = (NovaVertexTLNoTexture[])square.Lock(0, typeof(NovaVertexTLNoTexture), 0, new int[1] { 4 });
            // Stored so RenderShadow can tell when the light's shadow color has changed.
            color = parentLight.ShadowColorValue.ToArgb();
            float width = DranoLiaCore.RenderWidth;
            float height = DranoLiaCore.RenderHeight;
            // Cuadrado, abajo a la izquierda
            list[0].x = 0;
            list[0].y = height;
            list[0].z = 0;
            list[0].rhw = 1;

            // Cuadrado, arriba a la izquierda
            list[1].x = 0;
            list[1].y = 0;
            list[1].z = 0;
            list[1].rhw = 1;

            // Cuadrado, abajo a la derecha
            list[2].x = width;
            list[2].y = height;
            list[2].z = 0;
            list[2].rhw = 1;

            // Cuadrado, arriba a la derecha
            list[3].x = width;
            list[3].y = 0;
            list[3].z = 0;
            list[3].rhw = 1;

            // Color del cuadrado
            list[0].diffuse = color;
            list[1].diffuse = color;
            list[2].diffuse = color;
            list[3].diffuse = color;
            square.Unlock();
        }

        // inicializar el shadow generator
        internal void Validate()
        {
            // Shadow-map mode creates a square color target in the back-buffer format and a D24S8
            // depth texture, both ShadowMapSize wide. Both are in the default pool, so they are
            // recreated after each reset.
            if (useShadowMaps)
            {
                shadowMapColor = new Texture(DranoLiaCore.D3DDevice, parentLight.ShadowMapSize, parentLight.ShadowMapSize, 1, Usage.RenderTarget, DranoLiaCore.BackBufferFormat, Pool.Default);
                shadowMapDepth = new Texture(DranoLiaCore.D3DDevice, parentLight.ShadowMapSize, parentLight.ShadowMapSize, 1, Usage.DepthStencil, Format.D24S8, Pool.Default);
                shadowMapColorSurface = shadowMapColor.GetSurfaceLevel(0);
                shadowMapDepthSurface = shadowMapDepth.GetSurfaceLevel(0);
            }
            else
            {
                // Volume mode recreates vb at its last capacity only if a CPU volume was built
                // before; otherwise ComputeObject creates it on first use.
                if (actualBufferSize != 0)
                    vb = new VertexBuffer(DranoLiaCore.D3DDevice, actualBufferSize * 3 * 4, Usage.Dynamic | Usage.WriteOnly, VertexFormats.Position, Pool.Default);
                // The quad is recreated and refilled with the current shadow color.
                square = new VertexBuffer(DranoLiaCore.D3DDevice, 4 * NovaVertexTLNoTexture.Stride, Usage.WriteOnly, NovaVertexTLNoTexture.Format, Pool.Managed);
                ConstructSquare();
            }
            // Pairs with OnLostDevice in Invalidate.
            if (effect != null)
                effect.OnResetDevice();

        }

        // liberar las variables
        internal void Invalidate()
        {
            // Releases the buffers and textures and tells the effect the device is lost. The
            // effect and the vertex declaration are kept, so Validate restores the generator
            // without reloading the shader.
            if (vb != null)
            {
                vb.Dispose();
                vb = null;
            }
            if (square != null)
            {
                square.Dispose();
                square = null;
            }
            if (effect != null)
                effect.OnLostDevice();

            // Surfaces are released before the textures they came from.
            if (shadowMapColorSurface != null)
            {
                shadowMapColorSurface.Dispose();
                shadowMapColorSurface = null;
            }
            if (shadowMapDepthSurface != null)
            {
                shadowMapDepthSurface.Dispose();
                shadowMapDepthSurface = null;
            }
            if (shadowMapColor != null)
            {
                shadowMapColor.Dispose();
                shadowMapColor = null;
            }
            if (shadowMapDepth != null)
            {
                shadowMapDepth.Dispose();
                shadowMapDepth = null;
            }
        }

        // renderar la sombra desde el stencil buffer
        private void RenderShadow()
        {
            // Depth Equal lets only fragments at the depth already stored pass, so these draws
            // touch only surfaces already in the frame. Stencil values stay unchanged and are
            // tested against reference 1, with Direct3D comparing the reference against the stored
            // value.
            DranoLiaCore.DepthBufferFunction = Compare.Equal;
            DranoLiaCore.TwoSidedStencil = false;
            DranoLiaCore.StencilFail = StencilOperation.Keep;
            DranoLiaCore.StencilPass = StencilOperation.Keep;
            DranoLiaCore.StencilZFail = StencilOperation.Keep;
            DranoLiaCore.StencilReference = 1;
            // Colored shadows use LessEqual, which passes where 1 <= stencil. A pixel whose count
            // is 2 is covered by the quad blended in the shadow color, and a pixel whose count is
            // 0 is not.
            if (parentLight.ColoredShadows)
            {
                if (color != parentLight.ShadowColorValue.ToArgb())
                    ConstructSquare();
                int stage = 0;
                // Fog is switched off for the quad and restored afterwards. Depth testing is
                // switched off so the quad at z 0 is not rejected, then set back to on rather than
                // restored.
                bool fog = DranoLiaCore.Fog;
                DranoLiaCore.Fog = false;
                DranoLiaCore.StencilBufferFunction = Compare.LessEqual;
                DranoLiaCore.DepthBuffer = false;
                DranoLiaCore.CullMode = Cull.None;
                DranoLiaCore.FVF = NovaVertexTLNoTexture.Format;
                DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
                // No texture is bound, so only the quad's diffuse color is blended.
                DranoLiaCore.SetTexture(ref stage, null, DranoLiaCore.NovaTextureOperations.None);
                DranoLiaCore.SetVertexBuffer(square, NovaVertexTLNoTexture.Stride);
                DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                DranoLiaCore.Fog = fog;
                DranoLiaCore.DepthBuffer = true;
            }
            else
            {
                // Otherwise Greater passes where 1 > stencil, meaning a count of 0. The light's
                // affected subobjects are drawn again with OneOne blending, which adds the light's
                // contribution only to unshadowed pixels.
                NovaMaterial.CachedSubobject = null;
                DranoLiaCore.StencilBufferFunction = Compare.Greater;
                DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.OneOne;
                // The light is active only during this redraw and is switched off after it.
                parentLight.Actived = true;
                foreach (NovaSubObject subObject in parentLight.AffectedSubobjects)
                {
                    subObject.Material.Render(subObject, false);
                }
                parentLight.Actived = false;
            }
        }

        // renderar un objeto
        private void RenderShadowVolume(NovaObject obj)
        {
            // The shader path needs shader model 1.1 on both stages, no bones, shader shadows on
            // the light and the object's shader volume; any miss falls back to the buffer built by
            // ComputeObject.
            bool shaders = DranoLiaCore.VertexShaderVersion >= new Version(1, 1) && DranoLiaCore.PixelShaderVersion >= new Version(1, 1) && obj.Bones.Count == 0 && parentLight.ShaderShadows && obj.ShadowVB != null;
            if (shaders)
            {
                // Shader path. A positional light goes to view space as a point through
                // TransformCoordinate. A directional light goes as a direction through
                // TransformNormal, which drops the translation.
                DranoLiaCore.ShadersActivated = true;
                Matrix m;
                float[] lightView;
                if (parentLight.Type != LightType.Directional)
                {
                    effect.SetValue(hLightTypePosition, true);
                    Vector3 v = Vector3.TransformCoordinate(parentLight.GlobalPosition, DranoLiaCore.ViewMatrix);
                    lightView = new float[] { v.X, v.Y, v.Z };
                }
                else
                {
                    effect.SetValue(hLightTypePosition, false);
                    Vector3 v = Vector3.TransformNormal(parentLight.Direction, DranoLiaCore.ViewMatrix);
                    lightView = new float[] { v.X, v.Y, v.Z };
                }
                effect.SetValue(hLightView, lightView);
                // World-view and the biased projection are set separately and also as one product.
                // The same ProjectionMatrixBias that Render switches on is used here.
                m = obj.WorldMatrix * DranoLiaCore.ViewMatrix;
                effect.SetValue(hWorldView, m);
                effect.SetValue(hProj, DranoLiaCore.ProjectionMatrixBias);
                m = obj.WorldMatrix * DranoLiaCore.ViewMatrix * DranoLiaCore.ProjectionMatrixBias;
                effect.SetValue(hWorldViewProjection, m);
                effect.SetValue(hFarClip, obj.ParentScene.ActiveCamera.FarClip);
                // The caster's own shadow vertex and index buffers are drawn through the
                // declaration instead of an FVF.
                DranoLiaCore.VertexDeclaration = shadowDeclaration;
                DranoLiaCore.SetVertexBuffer(obj.ShadowVB, NovaVertexShadow.Stride);
                DranoLiaCore.IndexBuffer = obj.ShadowIB;
            }
            else
            {
                // CPU path. vb already holds world-space positions, which is why Render sets the
                // world matrix to identity.
                DranoLiaCore.FVF = VertexFormats.Position;
                DranoLiaCore.SetVertexBuffer(vb, CustomVertex.PositionOnly.StrideSize);
            }

            // Depth-fail counting uses depth test Less, stencil test Always, and Keep for both
            // pass and fail, so only volume fragments hidden behind scene geometry change the
            // count.
            DranoLiaCore.DepthBufferFunction = Compare.Less;
            DranoLiaCore.StencilBufferFunction = Compare.Always;
            //op when fail
            DranoLiaCore.StencilPass = StencilOperation.Keep;
            DranoLiaCore.StencilFail = StencilOperation.Keep;
            // With two-sided stencil, one pass with culling off handles both windings: clockwise
            // triangles increment on depth failure and counterclockwise ones decrement.
            if (DranoLiaCore.IsTwoSidedStencilPresent)
            {
                DranoLiaCore.TwoSidedStencil = true;
                //op when pass
                DranoLiaCore.CullMode = Cull.None;
                DranoLiaCore.StencilZFail = StencilOperation.Incr;

                DranoLiaCore.StencilBufferFunctionCounterClockwise = Compare.Always;
                DranoLiaCore.StencilFailCounterClockwise = StencilOperation.Keep;
                DranoLiaCore.StencilPassCounterClockwise = StencilOperation.Keep;
                DranoLiaCore.StencilZFailCounterClockwise = StencilOperation.Decr;
                if (shaders)
                {
                    effect.Technique = twoSidedTechnique;
                    // DoNotSaveState keeps the stencil and cull states set above in force. Only
                    // pass 0 is drawn, and the returned pass count is not used.
                    int passes = effect.Begin(FX.DoNotSaveState);
                    effect.BeginPass(0);
                    DranoLiaCore.D3DDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, obj.ShadowVertices, 0, obj.ShadowFaces);
                    effect.EndPass();
                    effect.End();
                }
                else
                    DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, vertices / 3);
            }
            else
            {
                // first pass - front facing shadow volume polygons
                DranoLiaCore.CullMode = Cull.Clockwise;
                // Without two-sided stencil the volume is drawn twice. This pass culls clockwise
                // triangles and increments on depth failure.
                DranoLiaCore.StencilZFail = StencilOperation.Incr;
                if (shaders)
                {
                    effect.Technique = singleSidedTechnique;
                    int passes = effect.Begin(FX.DoNotSaveState);
                    effect.BeginPass(0);
                    DranoLiaCore.D3DDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, obj.ShadowVertices, 0, obj.ShadowFaces);
                    effect.EndPass();
                    effect.End();
                }
                else
                    DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, vertices / 3);

                // second pass - rear facing shadow volume polygons
                DranoLiaCore.CullMode = Cull.CounterClockwise;
                // Same geometry and technique, now culling counterclockwise triangles and
                // decrementing.
                DranoLiaCore.StencilZFail = StencilOperation.Decr;
                if (shaders)
                {
                    effect.Technique = singleSidedTechnique;
                    int passes = effect.Begin(FX.DoNotSaveState);
                    effect.BeginPass(0);
                    DranoLiaCore.D3DDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, obj.ShadowVertices, 0, obj.ShadowFaces);
                    effect.EndPass();
                    effect.End();
                }
                else
                    DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, vertices / 3);
            }
            // Shader state is undone so later fixed-function draws set their own format: the
            // declaration is cleared and the FVF is set to 0.
            if (shaders)
            {
                DranoLiaCore.ShadersActivated = false;
                DranoLiaCore.FVFNoCache = 0;
                DranoLiaCore.VertexDeclaration = null;
            }
        }

        // añadir aristas
        private void AddEdge(ref short[] edges, ref int edgesCount, short v0, short v1)
        {
            // Si el borde ya exsite, se elimina
            for (int i = 0; i < edgesCount; i++)
            {
                // Edges match in either direction. An edge shared by two kept faces is added by
                // one face and removed by the other, so only edges between kept and rejected faces
                // remain. For faces (0,1,2) and (2,1,3), edge 1-2 cancels, leaving 0-1, 2-0, 1-3
                // and 3-2. Removal copies the last edge into the gap and shrinks the count, so
                // order is not kept.
                if ((edges[2 * i + 0] == v0 && edges[2 * i + 1] == v1) ||
                    (edges[2 * i + 0] == v1 && edges[2 * i + 1] == v0))
                {
                    if (edgesCount > 1)
                    {
                        edges[2 * i + 0] = edges[2 * (edgesCount - 1) + 0];
                        edges[2 * i + 1] = edges[2 * (edgesCount - 1) + 1];
                    }

                    edgesCount--;
                    return;
                }
            }
            // Appends a new edge. The caller allows three edges per face, and each face adds at
            // most three, so this stays within the array.
            edges[2 * edgesCount + 0] = v0;
            edges[2 * edgesCount + 1] = v1;
            edgesCount++;
        }

        // computar un objeto
        private void ComputeObject(NovaObject obj)
        {
            // Vertex shader
            if (obj.Is32bits)
                return;
            // The simplified mesh is built on first use and is what the CPU path reads. The
            // Is32bits return above leaves vertices at 0, so Render draws nothing for that object.
            if (obj.SimplifiedMesh == null)
                obj.ComputeSimplifiedMesh();
            // Same test as in RenderShadowVolume, so both methods take the same path for an
            // object.
            if (DranoLiaCore.VertexShaderVersion >= new Version(1, 1) && DranoLiaCore.PixelShaderVersion >= new Version(1, 1) && obj.Bones.Count == 0 && parentLight.ShaderShadows && obj.ShadowVB != null)
            {
                obj.ComputeShaderShadowsObject();
                // The volume comes from the caster's own buffers here. Setting vertices to 1 only
                // makes Render's vertices > 0 check pass.
                vertices = 1; // HACK
            }
            else
            {
                int numFaces = obj.SimplifiedMesh.NumberFaces;
                int numVertices = obj.SimplifiedMesh.NumberVertices;
                bool directional = false;
                Vector3 lightPosition;
                Vector3 infiniteVector = Vector3.Empty;
                // For a non-directional light, lightPosition is its world position. For a
                // directional light it holds the direction, and infiniteVector is that direction
                // times shadowRange, the same offset for every vertex.
                if (parentLight.Type != LightType.Directional)
                {
                    lightPosition = parentLight.GlobalPosition;
                }
                else
                {
                    directional = true;
                    lightPosition = parentLight.Direction;
                    infiniteVector = lightPosition * shadowRange;
                }
                // Se computan los vertices para su y su transformación
                Vector3[] vertexBufferTransform = new Vector3[numVertices];
                //###############################
                if(obj.HasBones)
                {
                    Matrix lastMatrix = Matrix.Zero;

                    // Skinned meshes. matrixIndices packs one bone index per byte, lowest byte
                    // first. The vertex is transformed by the weighted sum of those bone matrices
                    // alone, without WorldMatrix. For example, 0x0201 with weights 0.75 and 0.25
                    // gives 0.75 times bone 1 plus 0.25 times bone 2.
                    NovaVertexGlobalVector3[] vertexBufferSkinned = (NovaVertexGlobalVector3[])obj.SimplifiedMesh.LockVertexBuffer(typeof(NovaVertexGlobalVector3), LockFlags.ReadOnly, new int[1] { numVertices });
                    for (int currentVertex = 0; currentVertex < numVertices; currentVertex++)
                    {
                        int indices = vertexBufferSkinned[currentVertex].matrixIndices;
                        // el for lo he puesto como int y tengo un int dentro del for, en vez de uint (habria que hacer castings para recorrer arrays).
                        for (int j = 0; j < obj.MaxBonesInfluences; j++)
                        {
                            int index = indices & 0xff;
                            float weight;
                            // Influences past the second all take weight2.
                            switch (j)
                            {
                                case 0:
                                    weight = vertexBufferSkinned[currentVertex].weight0;
                                    break;
                                case 1:
                                    weight = vertexBufferSkinned[currentVertex].weight1;
                                    break;
                                default:
                                    weight = vertexBufferSkinned[currentVertex].weight2;
                                    break;
                            }
                            Matrix matrix = obj.bonesMatrices[index];
                            matrix.M11 *= weight;
                            matrix.M12 *= weight;
                            matrix.M13 *= weight;
                            matrix.M14 *= weight;

                            matrix.M21 *= weight;
                            matrix.M22 *= weight;
                            matrix.M23 *= weight;
                            matrix.M24 *= weight;

                            matrix.M31 *= weight;
                            matrix.M32 *= weight;
                            matrix.M33 *= weight;
                            matrix.M34 *= weight;

                            matrix.M41 *= weight;
                            matrix.M42 *= weight;
                            matrix.M43 *= weight;
                            matrix.M44 *= weight;

                            // The first scaled matrix replaces the Zero starting value, and later
                            // ones are added to it.
                            if (j == 0)
                                lastMatrix = matrix;
                            else
                                lastMatrix += matrix;

                            // Moves the next bone index into the low byte.
                            indices >>= 8;
                        }
                        vertexBufferTransform[currentVertex] = Vector3.TransformCoordinate(vertexBufferSkinned[currentVertex].position, lastMatrix);
                    }
                    obj.SimplifiedMesh.UnlockVertexBuffer();
                    vertexBufferSkinned = null;
                }
                else
                {
                    // Rigid meshes pass every position through the world matrix in one call, so
                    // volumes are built in world space.
                    Vector3[] vertexBuffer = (Vector3[])obj.SimplifiedMesh.LockVertexBuffer(typeof(Vector3), LockFlags.ReadOnly, new int[1] { numVertices });
                    vertexBufferTransform = Vector3.TransformCoordinate(vertexBuffer, obj.WorldMatrix);
                    obj.SimplifiedMesh.UnlockVertexBuffer();
                    vertexBuffer = null;
                }
                //###################################
                short[] indexBuffer = (short[])obj.SimplifiedMesh.LockIndexBuffer(typeof(short), LockFlags.ReadOnly, new int[1] { numFaces * 3 });

                // Se crean los arrays de trabajo
                short[] edges = new short[numFaces * 2 * 3];
                // Sized for the worst case: three edges of two indices per face, and three indices
                // for each kept face.
                short[] facingFaces = new short[numFaces * 3];
                int edgesCount = 0;
                int facingFacesCount = 0;

                // Se localizan los bordes y las caras
                for (int currentFace = 0; currentFace < numFaces; currentFace++)
                {
                    short attribIdx0 = indexBuffer[currentFace * 3 + 0];
                    short attribIdx1 = indexBuffer[currentFace * 3 + 1];
                    short attribIdx2 = indexBuffer[currentFace * 3 + 2];

                    // v0, v1, v2 are the vertex positions of the verts of the current face
                    Vector3 v0 = vertexBufferTransform[attribIdx0];
                    Vector3 v1 = vertexBufferTransform[attribIdx1];
                    Vector3 v2 = vertexBufferTransform[attribIdx2];

                    // Transform light position into model space, or transform model into light space
                    Vector3 ldir = directional ? lightPosition : v1 - lightPosition;

                    // Normal from the face winding. Its length does not matter, since only the
                    // sign of the dot product is used.
                    Vector3 normal = Vector3.Cross(v2 - v1, v1 - v0);

                    // For a positional light the face is tested against the vector from the light
                    // to v1, and for a directional light against the direction itself. Faces with
                    // a non-negative dot product are kept; their edges go through AddEdge and
                    // their indices into facingFaces.
                    if (Vector3.Dot(normal, ldir) >= 0.0f)
                    {
                        AddEdge(ref edges, ref edgesCount, attribIdx0, attribIdx1);
                        AddEdge(ref edges, ref edgesCount, attribIdx1, attribIdx2);
                        AddEdge(ref edges, ref edgesCount, attribIdx2, attribIdx0);

                        facingFaces[facingFacesCount++] = attribIdx0;
                        facingFaces[facingFacesCount++] = attribIdx1;
                        facingFaces[facingFacesCount++] = attribIdx2;
                    }
                }

                // Se transforman los bordes en caras de extrusión 
                Vector3[] shadowVB = new Vector3[edgesCount * 6 + facingFacesCount * 2];
                // extruded edges
                int processedEdges = 0;
                // Each remaining edge becomes a quad of two triangles, 6 vertices. Each kept face
                // becomes a near cap and a far cap, also 6 vertices, which is facingFacesCount *
                // 2. A lone kept triangle leaves 3 edges and 3 indices, so 18 + 6 = 24 vertices,
                // drawn as 8 triangles.
                for (; processedEdges < edgesCount; processedEdges++)
                {
                    Vector3 v1 = vertexBufferTransform[edges[processedEdges * 2]];
                    Vector3 v2 = vertexBufferTransform[edges[processedEdges * 2 + 1]];

                    Vector3 v0, v3;
                    if (directional)
                    {
                        v0 = v1 + infiniteVector;
                        v3 = v2 + infiniteVector;
                    }
                    else
                    {
                        // Each end is pushed along its own ray from the light. With the light at
                        // the origin, v1 = (1, 0, 0) becomes (101, 0, 0).
                        v0 = v1 + (v1 - lightPosition) * shadowRange;
                        v3 = v2 + (v2 - lightPosition) * shadowRange;
                    }

                    // The quad v1, v2, v3, v0 is split into triangles (v1, v2, v0) and (v2, v3,
                    // v0). Writing starts at the 0 that Render set.
                    shadowVB[vertices++] = v1;
                    shadowVB[vertices++] = v2;
                    shadowVB[vertices++] = v0;

                    shadowVB[vertices++] = v2;
                    shadowVB[vertices++] = v3;
                    shadowVB[vertices++] = v0;
                }
                // Caras
                for (processedEdges = 0; processedEdges < facingFacesCount / 3; processedEdges++)
                {
                    Vector3 v0 = vertexBufferTransform[facingFaces[processedEdges * 3 + 0]];
                    Vector3 v1 = vertexBufferTransform[facingFaces[processedEdges * 3 + 1]];
                    Vector3 v2 = vertexBufferTransform[facingFaces[processedEdges * 3 + 2]];

                    // The near cap stores the face in reversed order v2, v1, v0, while the far cap
                    // stores v0, v1, v2 extruded, so the two caps face opposite ways.
                    shadowVB[vertices++] = v2;
                    shadowVB[vertices++] = v1;
                    shadowVB[vertices++] = v0;

                    if (directional)
                    {
                        shadowVB[vertices++] = v0 + infiniteVector;
                        shadowVB[vertices++] = v1 + infiniteVector;
                        shadowVB[vertices++] = v2 + infiniteVector;
                    }
                    else
                    {
                        shadowVB[vertices++] = v0 + (v0 - lightPosition) * shadowRange;
                        shadowVB[vertices++] = v1 + (v1 - lightPosition) * shadowRange;
                        shadowVB[vertices++] = v2 + (v2 - lightPosition) * shadowRange;
                    }
                }

                // Se copian los buffers dinámicos a la GPU
                if (vb == null || actualBufferSize < vertices)
                {
                    if (vb != null)
                        vb.Dispose();
                    actualBufferSize = vertices;
                    vb = new VertexBuffer(DranoLiaCore.D3DDevice, actualBufferSize * 3 * 4, Usage.Dynamic | Usage.WriteOnly, VertexFormats.Position, Pool.Default);
                }
                // vb only grows: it is replaced when a volume needs more vertices than its
                // capacity, and reused otherwise. Discard gives fresh memory for the dynamic
                // buffer, and the lock covers 12 bytes per written vertex.
                GraphicsStream buffer = vb.Lock(0, vertices * 3 * 4, LockFlags.Discard);
                buffer.Write(shadowVB);
                vb.Unlock();
                shadowVB = null;
                // The index buffer lock taken before the face loop is released here.
                obj.SimplifiedMesh.UnlockIndexBuffer();
                indexBuffer = null;
            }
        }

        // computar todos los objetos
        internal void Render(Vector3 origin)
        {
            // CPU volumes are already in world space, so the world matrix is identity. Color
            // writes are off so the volume draws change only depth-tested stencil counts. Alpha
            // blending is also switched off while color writes are off, on devices reporting
            // CanDisableColorWrite.
            DranoLiaCore.SetWorldMatrix(Matrix.Identity, false);
            if (DranoLiaCore.CanDisableColorWrite)
                DranoLiaCore.AlphaBlend = false;
            DranoLiaCore.ColorWrite = false;
            // The biased projection is used for the volume pass and switched back before
            // RenderShadow.
            DranoLiaCore.SetBiasProjection(true);
            foreach (NovaObject obj in shadowCasters)
            {
                if (obj.Enabled && obj.Renderable && obj.CastShadows)
                {
                    // vertices is reset for each caster so each volume is counted and drawn on its
                    // own. Casters that are disabled, not renderable or not casting shadows are
                    // skipped.
                    vertices = 0;
                    ComputeObject(obj);
                    if (vertices > 0)
                        RenderShadowVolume(obj);
                }
            }
            if (DranoLiaCore.CanDisableColorWrite)
                DranoLiaCore.AlphaBlend = true;
            DranoLiaCore.ColorWrite = true;
            DranoLiaCore.SetBiasProjection(false);
            // With the stencil counts from every caster in place, RenderShadow applies them in one
            // step.
            RenderShadow();
        }

        // RENDERIZADO CON SHADOW MAP

        // renderizar el mesh con shader
        internal void RenderWithEffect(NovaSubObject sub)
        {
            // Binds the parent object's vertex buffer and format with the subobject's own index
            // buffer, and clears the fixed-function texture stages before the effect draws.
            DranoLiaCore.FVF = sub.Parent.FVF;
            DranoLiaCore.SetVertexBuffer(sub.Parent.VertexBuffer, sub.Parent.StrideSize);
            DranoLiaCore.IndexBuffer = sub.IndexBuffer;
            DranoLiaCore.CleanTextureStages();
            // Gestión de la transparencia
            if (sub.Material != null && sub.Material.AlphaTexture != null)
            {
                // The opacity map and its texture matrix are set only for materials with an alpha
                // texture, the same test callers use to pick the opacity techniques.
                effect.SetValue(opacityMapHandle, sub.Material.AlphaTexture.DirectXTexture);
                effect.SetValue(opacityMapTextureTransformHandle, sub.Material.AlphaTexture.ComputeTextureMatrix());
            }

            // Begin(0) lets the effect save and restore device state. Only pass 0 is drawn.
            effect.Begin(0);
            effect.BeginPass(0);
            // Subsets are drawn as the material draws them: their strips, or their attribute range.
            DranoLiaCore.SendDrawOrder(sub);
            effect.EndPass();
            effect.End();
        }

        // renderizar el shadowmap
        internal void RenderToShadowMap(Matrix lightMatrix)
        {
            // Nothing is drawn if no shader is loaded.
            if (effect == null)
                return;
            // Render shadow map
            DranoLiaCore.D3DDevice.SetRenderTarget(0, shadowMapColorSurface);
            // The map's depth surface joins its color target, and the viewport is sized to the
            // map.
            DranoLiaCore.D3DDevice.DepthStencilSurface = shadowMapDepthSurface;
            Viewport vp = new Viewport();
            vp.X = 0;
            vp.Y = 0;
            vp.Width = parentLight.ShadowMapSize;
            vp.Height = parentLight.ShadowMapSize;
            vp.MinZ = 0;
            vp.MaxZ = 1;
            DranoLiaCore.D3DDevice.Viewport = vp;
            
            // The light's depth bias settings are applied. Color is then cleared to 0x00ffffff and
            // depth to 1, the far value.
            DranoLiaCore.DepthBias = parentLight.DepthBias;
            DranoLiaCore.SlopeScaleDepthBiasNoCache = parentLight.SlopeScaleDepthBiasNoCache;
            DranoLiaCore.D3DDevice.Clear(ClearFlags.Target | ClearFlags.ZBuffer, 0x00ffffff, 1.0f, 0);
            foreach (NovaObject obj in shadowCasters)
            {
                if (obj.Enabled && obj.Renderable && obj.CastShadows)
                {
                    // Render object
                    Matrix objectMatrix = obj.WorldMatrix;
                    if (DranoLiaCore.MirrorMatrixActivated) // si hay espejo activado
                        objectMatrix *= DranoLiaCore.MirrorMatrix;
                    // Each caster goes through its world matrix, then the mirror matrix when one
                    // is active, then the caller's lightMatrix.
                    effect.SetValue(hWorldViewProjection, objectMatrix * lightMatrix);
                    foreach (NovaSubObject sub in obj.SubObjects)
                    {
                        // Subobjects with an alpha texture use the opacity variant of the
                        // technique and the object's alpha test value.
                        if (sub.Material != null && sub.Material.AlphaTexture != null)
                        {
                            effect.Technique = genShadowMapOpacityTechnique;
                            DranoLiaCore.AlphaTestValue = obj.AlphaTestValue;
                        }
                        else
                            effect.Technique = genShadowMapTechnique;
                        RenderWithEffect(sub);
                    }
                }
            }
        }

        // renderizar los subobjetos usando el shadow map
        internal void RenderWithShadowMap(List<NovaSubObject> renderablesSubobjects, Matrix lightMatrix)
        {
            if (effect == null)
                return;
            // The depth texture, not the color one, is bound as ShadowMap.
            effect.SetValue(shadowMapHandle, shadowMapDepth);
            foreach (NovaSubObject sub in renderablesSubobjects)
            {
                // Only subobjects whose parent receives shadows are drawn.
                if (sub.Parent.ReceiveShadows)
                {
                    if (sub.Material != null && sub.Material.AlphaTexture != null)
                        effect.Technique = useHardwareShadowMapOpacityTechnique;
                    else
                        effect.Technique = useHardwareShadowMapTechnique;
                    Matrix m = sub.Parent.WorldMatrix;
                    // mirror
                    if (DranoLiaCore.MirrorMatrixActivated)
                        m *= DranoLiaCore.MirrorMatrix;
                    // TexTransform uses the same world, mirror and lightMatrix chain as the map
                    // pass. WorldViewProj uses the camera view with ProjectionMatrixInvBias
                    // instead.
                    effect.SetValue(shadowMapTextureTransformHandle, m * lightMatrix);
                    effect.SetValue(hWorldViewProjection, m * DranoLiaCore.ViewMatrix * DranoLiaCore.ProjectionMatrixInvBias);
                    // Cull mode comes from the material, or is counterclockwise when there is no
                    // material.
                    DranoLiaCore.CullMode = sub.Material != null ? sub.Material.GetCorrectCullMode(sub.Parent) : Cull.CounterClockwise;
                    effect.SetValue(shadowColorHandle, ColorValue.FromColor(parentLight.ShadowColor));
                    RenderWithEffect(sub);
                }
            }
        }

        // METODOS DE INTERFAZ

        // Para el Garbage Collector
        public void Dispose()
        {
            // Releases every resource, including the effect and the vertex declaration that
            // Invalidate keeps.
            if (vb != null)
                vb.Dispose();
            if (square != null)
                square.Dispose();
            if (effect != null)
            {
                effect.Dispose();
                effect = null;
            }
            if (shadowDeclaration != null)
            {
                shadowDeclaration.Dispose();
                shadowDeclaration = null;
            }
            if (shadowMapColorSurface != null)
            {
                shadowMapColorSurface.Dispose();
                shadowMapColorSurface = null;
            }
            if (shadowMapDepthSurface != null)
            {
                shadowMapDepthSurface.Dispose();
                shadowMapDepthSurface = null;
            }
            if (shadowMapColor != null)
            {
                shadowMapColor.Dispose();
                shadowMapColor = null;
            }
            if (shadowMapDepth != null)
            {
                shadowMapDepth.Dispose();
                shadowMapDepth = null;
            }
        }
    }
}
