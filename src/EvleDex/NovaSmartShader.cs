/*
 * Compiles HLSL effect source into a Direct3D effect and turns its annotations into editable
 * parameters, generated textures and per-pass drawing instructions, then uses them to draw scene
 * subobjects. Compile stores the source, saves values already given to parameters and the active
 * technique's name, releases the previous effect through Dispose, compiles, and rebuilds
 * everything through PrepareParameters before giving the saved values back by name.
 * PrepareParameters fills four tables: semantic handles, parameter wrappers, render-target
 * textures keyed by parameter handle, and pass script data keyed by pass handle. Render calls
 * TransmitParameters for each subobject to push matrices, time, camera and light values, then
 * walks the technique's passes, switching to a render target or a quad where a pass script asks
 * for it. SaveMXB and LoadMXB write and read the same sequence, and LoadMXB recompiles before it
 * reads any parameter data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.IO;
using EvleDex.UI;

namespace EvleDex
{
    /// <summary>
    /// Specifies a smart shader (SAS Smart Ascii Shader)
    /// </summary>
    [Serializable]
    public class NovaSmartShader : NovaShaderMaterial
    {
        #region Membres privés
        /// <summary>
        /// Source of the last Compile call; it is kept even when compilation fails, and the
        /// PartialPrecision setter recompiles from it only when it is not empty.
        /// </summary>
        private string code = "";
        /// <summary>
        /// Stays null unless the SasGlobal parameter carries a SasVersion annotation.
        /// </summary>
        private System.Version sasVersion;
        private string author;
        private string category = "";
        private string company = "";
        private string description = "";
        /// <summary>
        /// True means the handle tables must be rebuilt; Compile sets it and calls
        /// PrepareParameters at once, which clears it, and TransmitParameters checks it before each
        /// draw.
        /// </summary>
        private bool needPrepare = true;
        /// <summary>
        /// One effect handle per semantic kind, filled only for semantics the compiled shader
        /// declares, so TransmitParameters sets nothing the shader lacks.
        /// </summary>
        private Dictionary<SupportedSematics, EffectHandle> effectParameters = new Dictionary<SupportedSematics, EffectHandle>();
        /// <summary>
        /// Generated and loaded textures, render targets and parameter wrappers created while
        /// preparing; Dispose releases them and empties the list.
        /// </summary>
        private List<IDisposable> disposablesObjects = new List<IDisposable>();
        /// <summary>
        /// One wrapper per top-level effect parameter, in the effect's parameter order;
        /// GetParameter relies on this order when it looks a texture up by index.
        /// </summary>
        private List<NovaSmartShaderParameter> parameters = new List<NovaSmartShaderParameter>();
        /// <summary>
        /// Pass handle to the data parsed from that pass's Script annotation; a pass with no entry
        /// draws the subobject into the current target.
        /// </summary>
        private Dictionary<EffectHandle, PassData> passAssociations = new Dictionary<EffectHandle, PassData>();
        /// <summary>
        /// Texture parameter handle to the render target generated for it; Render uses it to
        /// redirect a pass and Validate uses it to bind the textures again.
        /// </summary>
        private Dictionary<EffectHandle, NovaLoadedTexture> renderTargetAssociations = new Dictionary<EffectHandle, NovaLoadedTexture>();
        private bool partialPrecision = false;
        private bool isTransparent = false;
        private bool isOpacity = false;
        /// <summary>
        /// Created only when some pass script contains Draw=Buffer, then shared by every such pass
        /// and drawn as a two-triangle strip.
        /// </summary>
        private VertexBuffer quadVB = null;
        #endregion

        #region Constructeur
        /// <summary>
        /// Uses a 32-byte vertex made of position, normal and one texture coordinate set in stream
        /// 0.
        /// </summary>
        protected internal NovaSmartShader(string name, NovaScene parent)
            : base(name, "", null, parent, false)
        {
            // Offsets follow the element sizes: Float3 position fills bytes 0 to 11, Float3 normal
            // 12 to 23, and Float2 texture coordinates 24 to 31.
            vertexElements = new VertexElement[]{
                new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
                new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
                VertexElement.VertexDeclarationEnd};
            ComputeVertexDeclaration();
        }
        #endregion

        #region Gestion du shader
        /// <summary>
        /// Compiles a shader by providing the code and the compilation directives
        /// </summary>
        /// <param name="code">Shader code</param>
        /// <returns>True if the code is correctly compiled. False otherwise</returns>
        public bool Compile(string code)
        {
            // Stored before compiling, so Code returns this text and PartialPrecision can
            // recompile it even when compilation fails.
            this.code = code;

            // Retrieving variables values that may be affected after compilation
            Dictionary<string, object> affectedVars = new Dictionary<string, object>();
            // Dispose empties the parameter list, so values assigned by the user are copied by
            // name first; after the new effect is prepared, each is handed to the new parameter of
            // the same name, and names missing from the new code are dropped.
            foreach(NovaSmartShaderParameter parameter in parameters)
            {
                if (parameter.AffectedValue != null) affectedVars.Add(parameter.Name, parameter.AffectedValue);
            }
            // The technique is remembered by name because its handle dies with the old effect.
            // When there was none, or the new code lacks it, SelectActiveTechnique picks one.
            string previousActiveTechnique = "";
            if (effect != null && effect.Technique != null) previousActiveTechnique = effect.GetTechniqueDescription(effect.Technique).Name;

            // Releasing a previous shader
            Dispose();

            // Compiling shader
            effect = Microsoft.DirectX.Direct3D.Effect.FromString(DranoLiaCore.D3DDevice, code, null, null,
                ShaderFlags.NotCloneable | (partialPrecision ? ShaderFlags.PartialPrecision : 0) | ShaderFlags.Debug | ShaderFlags.SkipOptimization, null, out compilationErrors);

            // If compilation success
            if (effect != null)
            {
                // We retrieve some infos from compiled shader
                activeTechnique = previousActiveTechnique != "" ? effect.GetTechnique(previousActiveTechnique) : null;
                if (activeTechnique != null) effect.Technique = activeTechnique;
                else SelectActiveTechnique();
                needPrepare = true;
                // Must run before the saved values are reapplied, because the parameter list is
                // empty until it is rebuilt here from the new effect.
                PrepareParameters();

                // Now update vars
                foreach (string varKey in affectedVars.Keys)
                {
                    // Linear search by exact, case-sensitive name; the first wrapper with that
                    // name receives the value and the search stops.
                    foreach (NovaSmartShaderParameter parameter in parameters)
                    {
                        if (parameter.Name == varKey)
                        {
                            // Goes through the wrapper's Value setter, the same path the bound
                            // Time and Frame values use during rendering.
                            parameter.Value = affectedVars[varKey];
                            break;
                        }
                    }
                }
                // A false result leaves effect null, because the previous effect was already
                // released; compilationErrors then holds the compiler messages and Render returns
                // without drawing.
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Records the handle only when a parameter with that semantic exists, so absent semantics
        /// never get an entry; several alias strings are tried for the same kind.
        /// </summary>
        private void AffectParameterBySemantic(SupportedSematics semantic, string name)
        {
            EffectHandle handle = effect.GetParameterBySemantic(null, name);
            if (handle != null) effectParameters.Add(semantic, handle);
        }
        /// <summary>
        /// Gives a texture parameter its content in one of three ways: a function annotation fills
        /// a new texture with a texture shader, a RenderColorTarget semantic creates a render
        /// target, and otherwise a Name or ResourceName annotation loads a file through the
        /// resource manager. Every object it creates goes into disposablesObjects.
        /// </summary>
        void ParseTexture(EffectHandle handle)
        {
            ParameterDescription description = effect.GetParameterDescription(handle);
            EffectHandle functionHandle = effect.GetAnnotation(handle, "function");
            // The semantic test is case-insensitive through ToUpper; a function annotation wins
            // when both are present, since it is checked first below.
            if (functionHandle != null || (description.Semantic != null && description.Semantic.ToUpper() == "RENDERCOLORTARGET"))
            {
                //This is a procedural texture, so we will generate it

                //First, get every information in the annotations

                int width = 16;
                // Sizes default to 16 texels in each dimension when no annotation gives them.
                int height = 16;
                int depth = 16;
                IDisposable generatedTexture = null;
                // Default format when no format annotation is present.
                Format generatedFormat = Format.A8R8G8B8;

                EffectHandle widthHandle = effect.GetAnnotation(handle, "width");
                if (widthHandle != null) width = effect.GetValueInteger(widthHandle);

                EffectHandle heightHandle = effect.GetAnnotation(handle, "height");
                if (heightHandle != null) height = effect.GetValueInteger(heightHandle);

                EffectHandle depthHandle = effect.GetAnnotation(handle, "depth");
                if (depthHandle != null) depth = effect.GetValueInteger(depthHandle);

                // A Dimensions annotation overrides width, height and depth read above; its float
                // components are truncated by the casts, so (256.7, 128, 1) gives 256, 128 and 1.
                EffectHandle dimensionsHandle = effect.GetAnnotation(handle, "Dimensions");
                if (dimensionsHandle != null)
                {
                    //Dimensions	float3	Fills in x, y, and z with the respective dimensions of the output texture, if this is specified, only the Dimensions variable needs to be present (see example)
                    ParameterDescription pdesc = effect.GetParameterDescription(dimensionsHandle);
                    // Only the x, y and z components of the returned vector are used.
                    Vector4 vec = effect.GetValueVector(dimensionsHandle);
                    width = (int)vec.X;
                    height = (int)vec.Y;
                    depth = (int)vec.Z;
                }

                EffectHandle formatHandle = effect.GetAnnotation(handle, "format");
                // The annotation text is upper-cased and parsed as a Format member name, so
                // "a8r8g8b8" becomes A8R8G8B8; Enum.Parse throws on an unknown name and nothing in
                // this method catches it.
                if (formatHandle != null) generatedFormat = (Format)Enum.Parse(typeof(Format), effect.GetValueString(formatHandle).ToUpper());

                //IF this is an assignement of a procedural texture
                if (functionHandle != null)
                {
                    // Name of the entry point, compiled below from the same source text as the
                    // effect.
                    string function = effect.GetValueString(functionHandle);
                    // Resource type defaults to 2D; a "type" annotation is preferred over
                    // "ResourceType".
                    string profile = "2D";
                    EffectHandle profileHandle = effect.GetAnnotation(handle, "type");
                    if (profileHandle == null) profileHandle = effect.GetAnnotation(handle, "ResourceType");
                    if (profileHandle != null) profile = effect.GetValueString(profileHandle);

                    //Compile function with the version 'tx_1_0', which allow to write textures code with native shader code
                    GraphicsStream stream = ShaderLoader.CompileShader(code, function, null, "tx_1_0", ShaderFlags.None);
                    // Wraps the compiled tx_1_0 bytecode so that FillTexture can evaluate the
                    // function for each texel of the new texture.
                    TextureShader shader = new TextureShader(stream);

                    // Exceptions while creating or filling are swallowed: a texture created before
                    // a failing fill is still kept and bound, and an unknown profile leaves
                    // generatedTexture null.
                    try
                    {
                        switch (profile.ToUpper())
                        {
                            case "2D":
                                // One mip level, usage 0, managed pool.
                                generatedTexture = new Texture(DranoLiaCore.D3DDevice, width, height, 1, 0, generatedFormat, Pool.Managed);
                                TextureLoader.FillTexture((Texture)generatedTexture, shader);
                                break;
                            case "CUBE":
                                // A cube texture takes only the edge length, so height and depth
                                // are ignored here.
                                generatedTexture = new CubeTexture(DranoLiaCore.D3DDevice, width, 1, 0, generatedFormat, Pool.Managed);
                                TextureLoader.FillTexture((CubeTexture)generatedTexture, shader);
                                break;
                            case "VOLUME":
                            case "3D":
                                // Volume textures use all three dimensions; "VOLUME" and "3D" are
                                // accepted as the same type.
                                generatedTexture = new VolumeTexture(DranoLiaCore.D3DDevice, width, height, depth, 1, 0, generatedFormat, Pool.Managed);
                                TextureLoader.FillTexture((VolumeTexture)generatedTexture, shader);
                                break;
                            default:
                                break;
                        }
                    }
                    catch
                    { }
                    // Tracked only when something was created, so Dispose releases it with the
                    // effect.
                    if (generatedTexture != null) disposablesObjects.Add(generatedTexture);

                    // The texture already holds its generated content, so the shader wrapper and
                    // bytecode stream are released at once.
                    shader.Dispose();
                    stream.Dispose();
                }
                else
                {
                    //Ok, this is a texture which will be used as a target of rendering
                    //So we create a RenderTarget, and set it as the value of the texture
                    NovaLoadedTexture target = new NovaLoadedTexture(width, height, true, generatedFormat);
                    // Binding the render target's texture to the parameter lets later passes
                    // sample what a redirected pass drew.
                    generatedTexture = target.Texture;
                    //We keep an matching table for generated targets, and a list for disposing
                    renderTargetAssociations.Add(handle, target);
                    disposablesObjects.Add(target);
                }
                // The "as" cast yields null when the generated object is not a BaseTexture, such
                // as when the profile was unknown.
                effect.SetValue(handle, generatedTexture as BaseTexture);
            }
            else
            {
                //No procedural texture

                EffectHandle resourceHandle = effect.GetAnnotation(handle, "Name");
                // "Name" is tried first, then "ResourceName"; without either the parameter stays
                // unbound.
                if (resourceHandle == null) resourceHandle = effect.GetAnnotation(handle, "ResourceName");
                if (resourceHandle != null)
                {
                    //An external texture must be loaded
                    string resource = effect.GetValueString(resourceHandle);
                    Texture tex = null;
                    Stream stream = null;
                    try
                    {
                        // A null stream or a loading error leaves tex null, so the parameter is
                        // simply left unbound.
                        stream = NovaResourceManager.LoadData(resource);
                        if (stream != null) tex = TextureLoader.FromStream(DranoLiaCore.D3DDevice, stream);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The stream is closed whether or not loading succeeded.
                        if (stream != null) stream.Close();
                    }
                    if (tex != null)
                    {
                        // Bound to the parameter and tracked so Dispose releases it with the rest.
                        effect.SetValue(handle, tex);
                        disposablesObjects.Add(tex);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every table from the current effect in a fixed order: semantic handles, SAS
        /// description fields, one wrapper per parameter with its widget and binding, and finally
        /// pass scripts. It does not clear the parameter list; in Compile that list is already
        /// empty because Dispose ran first.
        /// </summary>
        private void PrepareParameters()
        {
            // Cleared first, so TransmitParameters does not call this again for the same effect.
            needPrepare = false;
            // Only these two tables are cleared here; passAssociations is cleared just before the
            // pass scripts are read.
            renderTargetAssociations.Clear();
            effectParameters.Clear();

            #region Detection des semantiques de base
            // The semantic strings are looked up one by one; later entries reuse a kind under
            // another spelling, such as "worldviewinverse" and "worldviewi".
            AffectParameterBySemantic(SupportedSematics.Projection, "projection");
            AffectParameterBySemantic(SupportedSematics.View, "view");
            AffectParameterBySemantic(SupportedSematics.ViewProjection, "viewproj");
            AffectParameterBySemantic(SupportedSematics.World, "world");
            AffectParameterBySemantic(SupportedSematics.WorldView, "worldview");
            AffectParameterBySemantic(SupportedSematics.WorldViewInverse, "worldviewinverse");
            AffectParameterBySemantic(SupportedSematics.WorldViewInverse, "worldviewi");
            AffectParameterBySemantic(SupportedSematics.WorldViewInverseTranspose, "worldviewinversetranspose");
            AffectParameterBySemantic(SupportedSematics.WorldViewInverseTranspose, "worldviewit");
            AffectParameterBySemantic(SupportedSematics.WorldViewProjection, "worldviewproj");
            AffectParameterBySemantic(SupportedSematics.WorldViewProjection, "worldviewprojection");
            AffectParameterBySemantic(SupportedSematics.WorldInverse, "worldinverse");
            AffectParameterBySemantic(SupportedSematics.WorldInverse, "worldi");
            AffectParameterBySemantic(SupportedSematics.WorldInverseTranspose, "worldinversetranspose");
            AffectParameterBySemantic(SupportedSematics.WorldInverseTranspose, "worldit");
            AffectParameterBySemantic(SupportedSematics.ViewInverse, "viewinverse");
            AffectParameterBySemantic(SupportedSematics.ViewInverse, "viewi");
            AffectParameterBySemantic(SupportedSematics.ViewInverseTranspose, "viewit");
            AffectParameterBySemantic(SupportedSematics.ViewInverseTranspose, "viewinversetranspose");
            AffectParameterBySemantic(SupportedSematics.Ambient, "ambient");
            AffectParameterBySemantic(SupportedSematics.Time, "time");
            #endregion
            #region Recuperation des informations sur le SAS
            // The SasGlobal parameter carries the effect's descriptive annotations; when it is
            // absent, none of the description fields are touched.
            EffectHandle sasHandle = effect.GetParameterBySemantic(null, "SasGlobal");
            EffectHandle annotationHandle;
            if (sasHandle != null)
            {
                annotationHandle = effect.GetAnnotation(sasHandle, "SasVersion");
                if (annotationHandle != null)
                {
                    // Reads exactly three integers, so {1, 1, 0} gives version 1.1.0.
                    int[] versionParts = effect.GetValueIntegerArray(annotationHandle, 3);
                    sasVersion = new Version(versionParts[0], versionParts[1], versionParts[2]);
                }

                annotationHandle = effect.GetAnnotation(sasHandle, "SasEffectAuthor");
                // Each field is overwritten only when its annotation exists, so after a recompile
                // a field keeps the previous shader's value if the new code omits it.
                if (annotationHandle != null) author = effect.GetValueString(annotationHandle);

                annotationHandle = effect.GetAnnotation(sasHandle, "SasEffectCompany");
                if (annotationHandle != null) company = effect.GetValueString(annotationHandle);

                annotationHandle = effect.GetAnnotation(sasHandle, "SasEffectDescription");
                if (annotationHandle != null) this.description = effect.GetValueString(annotationHandle);

                annotationHandle = effect.GetAnnotation(sasHandle, "SasEffectCategory");
                if (annotationHandle != null) category = effect.GetValueString(annotationHandle);
            }
            #endregion

            int i = 0;
            NovaSmartShaderParameter param;
            EffectHandle param_handle;
            ParameterDescription description;
            string tweakableLabel;
            string tweakableDescription;
            // Walks every top-level parameter by index, in declaration order, and creates exactly
            // one wrapper for each.
            for (; i < effect.Description.Parameters; i++)
            {
                param = null;
                param_handle = effect.GetParameter(null, i);
                description = effect.GetParameterDescription(param_handle);
                tweakableLabel = "";
                tweakableDescription = "";

                // Textures are resolved before their wrapper is built, so generated, target and
                // loaded textures are already bound to the effect.
                switch (description.Type)
                {
                    case ParameterType.Texture:
                        ParseTexture(param_handle);
                        break;
                }

                #region On verifie si le parametre doit etre visible
                EffectHandle uiVisibleHandle = effect.GetAnnotation(param_handle, "SasUiVisible");
                // A parameter is treated as visible unless a SasUiVisible annotation is present
                // and false; hidden parameters skip widget detection but still get a wrapper
                // below.
                if (uiVisibleHandle == null || (uiVisibleHandle != null && effect.GetValueBoolean(uiVisibleHandle)))
                {
                    // OK, ce parametre doit etre visible
                    #region Types de widgets
                    //Recuperation du label en cas d'un widget
                    EffectHandle uiLabelHandle = effect.GetAnnotation(param_handle, "SasUiLabel");
                    // SasUiLabel is preferred, then UIName; tweakableLabel stays empty when
                    // neither exists.
                    if (uiLabelHandle == null) uiLabelHandle = effect.GetAnnotation(param_handle, "UIName");
                    if (uiLabelHandle != null) tweakableLabel = effect.GetValueString(uiLabelHandle);

                    //Recuperation de la description en cas d'un widget
                    EffectHandle uiDescriptionHandle = effect.GetAnnotation(param_handle, "SasUiDescription");
                    if (uiDescriptionHandle != null) tweakableDescription = effect.GetValueString(uiDescriptionHandle);

                    //OK, on recupere le widget souhaite
                    EffectHandle uiControl = effect.GetAnnotation(param_handle, "SasUiControl");
                    // Widget type is looked up under SasUiControl, then UIWidget, then UIType, the
                    // first present one winning.
                    if (uiControl == null) uiControl = effect.GetAnnotation(param_handle, "UIWidget");
                    if (uiControl == null) uiControl = effect.GetAnnotation(param_handle, "UIType");

                    //A widget is defined !
                    if (uiControl != null)
                    {
                        //Get the type of widget
                        string control = effect.GetValueString(uiControl);

                        // Matched case-insensitively; an unknown widget name leaves param null, so
                        // the fallback below creates a plain wrapper.
                        switch (control.ToUpper())
                        {
                            case "COLORPICKER":
                            case "COLOR":
                                param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.ColorPicker);
                                break;
                            case "SLIDER":
                            case "INTSPINNER":
                            case "FLOATSPINNER":
                            case "MAXSPINNER":
                                // Sliders and every spinner share the Slider type; minimum,
                                // maximum and step come from the SAS names first and then the UI
                                // names, and missing ones are left unset.
                                param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.Slider);
                                EffectHandle uiHandle = effect.GetAnnotation(param_handle, "SasUiMin");
                                if (uiHandle == null) uiHandle = effect.GetAnnotation(param_handle, "UIMin");
                                if (uiHandle != null) param.Minimum = effect.GetValueFloat(uiHandle);

                                uiHandle = effect.GetAnnotation(param_handle, "SasUiMax");
                                if (uiHandle == null) uiHandle = effect.GetAnnotation(param_handle, "UIMax");
                                if (uiHandle != null) param.Maximum = effect.GetValueFloat(uiHandle);

                                uiHandle = effect.GetAnnotation(param_handle, "SasUiSteps");
                                if (uiHandle == null) uiHandle = effect.GetAnnotation(param_handle, "UIStep");
                                if (uiHandle != null) param.Steps = effect.GetValueFloat(uiHandle);
                                break;
                            case "FILEPICKER":
                                param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.FilePicker);
                                break;
                            case "NUMERIC":
                                // The step comes from SasUiStride and defaults to 1 when it is
                                // absent.
                                param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.Numeric);
                                EffectHandle strideHandle = effect.GetAnnotation(param_handle, "SasUiStride");
                                if (strideHandle != null) param.Steps = effect.GetValueFloat(strideHandle);
                                else param.Steps = 1;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Without a widget annotation, a labelled float4 with no semantic becomes
                        // a color picker; for example a float4 with UIName "Tint" gets
                        // ColorPicker, while the same float4 without a label gets no widget here.
                        if (tweakableLabel != "" && string.IsNullOrEmpty(description.Semantic))
                        {
                            if (description.Class == ParameterClass.Vector && description.Type == ParameterType.Float && description.Columns == 4) param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.ColorPicker);
                        }
                    }

                    //Un widget a ete detecte
                    if (param != null)
                    {
                        // Label and description are copied only onto wrappers created by widget
                        // detection; fallback wrappers are left without them.
                        param.Label = tweakableLabel;
                        param.Description = tweakableDescription;
                    }
                    #endregion
                }
                #region If no parameter was created, but texture, create a widget
                // Guarantees a wrapper for every parameter, hidden or not: textures get a file
                // picker and everything else gets the None type.
                if (param == null)
                {
                    switch (description.Type)
                    {
                        case ParameterType.Texture:
                            param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.FilePicker);
                            break;
                        default:
                            param = new NovaSmartShaderParameter(effect, description.Name, NovaSmartShaderParameter.NovaSmartShaderParameterUIType.None);
                            break;
                    }
                }
                #endregion
                #endregion

                // Binding du parametre
                param.Handle = param_handle;

                #region A quoi se lie le parametre ?
                // A SasBindAddress annotation ties the parameter to scene data refreshed each
                // draw; otherwise the Object annotation is checked instead.
                EffectHandle bindHandle = effect.GetAnnotation(param_handle, "SasBindAddress");
                if (bindHandle != null)
                {
                    // Upper-cased once, so every comparison below uses upper-case text.
                    string value = effect.GetValueString(bindHandle).ToUpper();
                    #region Lights
                    //Un parametre lie a une propriete des lumieres
                    Regex regex = new Regex(@"SAS.(?<lightType>\w+)\[(?<id>\d+)].(?<member>\w+)");
                    // Matches indexed light addresses; for example "Sas.PointLight[1].Position"
                    // becomes "SAS.POINTLIGHT[1].POSITION", giving type POINTLIGHT, index 1 and
                    // member POSITION. The groups are all named, so .NET numbers them 1, 2 and 3
                    // from left to right.
                    Match match = regex.Match(value);
                    if (match.Success)
                    {
                        string lightType = match.Groups[1].Value;
                        string member = match.Groups[3].Value;
                        int index = int.Parse(match.Groups[2].Value);

                        // An ambient light has no scene entity, so InternalEntity stays null; a
                        // LightColor binding then sends the scene's ambient color during
                        // TransmitParameters.
                        if (lightType != "AMBIENTLIGHT")
                        {
                            // The light is resolved once, from the lights active now, and not
                            // again on each draw.
                            GetSpecificLight(param, lightType, index);
                        }

                        // An unrecognised member leaves BindType as the wrapper set it, so the
                        // value is not updated by TransmitParameters.
                        switch (member)
                        {
                            case "POSITION":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightPosition;
                                break;
                            case "DIRECTION":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightDirection;
                                break;
                            case "COLOR":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightColor;
                                break;
                            case "RANGE":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightRange;
                                break;
                            case "THETA":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightTheta;
                                break;
                            case "PHI":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightPhi;
                                break;
                        }
                    }
                    #endregion
                    #region Predefined values
                    else
                    {
                        // Fixed addresses for time, camera and light counts; any other text leaves
                        // the parameter unbound.
                        switch (value)
                        {
                            #region Time
                            case "SAS.TIME.NOW":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.Time;
                                break;
                            case "SAS.TIME.LAST":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.PreviousTime;
                                break;
                            case "SAS.TIME.FRAMENUMBER":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.Frame;
                                break;
                            #endregion
                            #region Camera
                            case "CAMERA.POSITION":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraPosition;
                                break;
                            case "CAMERA.WORLDTOVIEW":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraWorldToView;
                                break;
                            case "CAMERA.PROJECTION":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraProjection;
                                break;
                            case "CAMERA.NEARFARCLIPPING":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraNearFarClipping;
                                break;
                            #endregion
                            #region Numbers of lights
                            case "SAS.NUMAMBIENTLIGHTS":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumAmbientLights;
                                break;
                            case "SAS.NUMDIRECTIONALLIGHTS":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumDirectionalLights;
                                break;
                            case "SAS.NUMPOINTLIGHTS":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumPointLights;
                                break;
                            case "SAS.NUMSPOTLIGHTS":
                                param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumSpotLights;
                                break;
                            #endregion
                        }
                    }
                    #endregion
                }
                #endregion
                else
                {
                    #region Recuperation des widgets par l'objet manipule
                    //Une annotation peut etre attribuee a un parametre / vecteur dont il faudrait affecter une propriete d'objet 3D
                    EffectHandle objectHandle = effect.GetAnnotation(param_handle, "Object");
                    // Fallback binding: a DirectionalLight or PointLight Object annotation always
                    // means the first light of that type, index 0.
                    if (objectHandle != null)
                    {
                        // A UIWidget of "Color" binds the light's color; otherwise the directional
                        // light gives its direction and the point light its position.
                        EffectHandle uiControl = effect.GetAnnotation(param_handle, "UIWidget");
                        string control = effect.GetValueString(objectHandle).ToUpper();
                        switch (control)
                        {
                            case "DIRECTIONALLIGHT":
                                GetSpecificLight(param, "DIRECTIONALLIGHT", 0);
                                if (uiControl != null && effect.GetValueString(uiControl).ToUpper() == "COLOR") param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightColor;
                                else param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightDirection;
                                break;
                            case "POINTLIGHT":
                                GetSpecificLight(param, "POINTLIGHT", 0);
                                if (uiControl != null && effect.GetValueString(uiControl).ToUpper() == "COLOR") param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightColor;
                                else param.BindType = NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightPosition;
                                break;
                        }
                    }
                    #endregion
                }

                // Each wrapper is added to both lists, so it is disposed along with the other
                // tracked objects.
                parameters.Add(param);
                disposablesObjects.Add(param);
            }

            #region On recupere les rendertargets
            // Reads each pass's Script annotation; for example
            // "RenderColorTarget0=SceneTex;Clear=Color;Draw=Buffer" redirects the pass into the
            // SceneTex target, clears its color and draws the quad instead of the subobject.
            passAssociations.Clear();
            for (int i_tech = 0; i_tech < effect.Description.Techniques; i_tech++)
            {
                EffectHandle tech = effect.GetTechnique(i_tech);
                TechniqueDescription techniqueDescription = effect.GetTechniqueDescription(tech);
                for (int i_pass = 0; i_pass < techniqueDescription.Passes; i_pass++)
                {
                    EffectHandle pass = effect.GetPass(tech, i_pass);
                    EffectHandle script = effect.GetAnnotation(pass, "Script");
                    if (script != null)
                    {
                        string scriptStr = effect.GetValueString(script);
                        // Instructions are split on ';' and then on '='; a piece without exactly
                        // one '=' is ignored, and the text is not trimmed, so surrounding spaces
                        // stop a name or value from matching.
                        string[] scriptStrSplit = scriptStr.Split(';');
                        PassData passData = null;
                        foreach (string instruction in scriptStrSplit)
                        {
                            string[] instructionSplit = instruction.Split('=');
                            if (instructionSplit.Length == 2)
                            {
                                string name = instructionSplit[0];
                                string value = instructionSplit[1];
                                switch (name.ToLower())
                                {
                                    case "rendercolortarget0":
                                        // The value is a parameter name; an unknown name creates
                                        // no pass data, so a later Clear in the same script is
                                        // ignored.
                                        EffectHandle handle = effect.GetParameter(null, value);
                                        if (handle != null)
                                        {
                                            passData = ConstructPassData(pass, handle);
                                        }
                                        break;
                                    case "draw":
                                        switch (value.ToLower())
                                        {
                                            case "geometry":
                                                // Draw without an earlier target creates data with a
                                                // null target, so the pass draws into whatever is
                                                // current.
                                                if (passData == null) passData = ConstructPassData(pass, null);
                                                passData.DrawBuffer = false;
                                                break;
                                            case "buffer":
                                                if (passData == null) passData = ConstructPassData(pass, null);
                                                passData.DrawBuffer = true;
                                                // The quad is built once and kept until Dispose.
                                                if (quadVB == null) quadVB = NovaPostProcess.CreateQuadVertexBuffer();
                                                break;
                                        }
                                        break;
                                    case "clear":
                                        // A Clear before any target or Draw instruction has no
                                        // pass data to attach to, so it moves on to the next
                                        // instruction.
                                        if (passData == null) continue;
                                        switch (value.ToLower())
                                        {
                                            case "color":
                                                // Clear instructions accumulate, so Clear=Color
                                                // followed by Clear=Depth gives Target and ZBuffer
                                                // together.
                                                passData.Flags |= ClearFlags.Target;
                                                break;
                                            case "depth":
                                                passData.Flags |= ClearFlags.ZBuffer;
                                                break;
                                            case "stencil":
                                                passData.Flags |= ClearFlags.Stencil;
                                                break;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Registers the new data in passAssociations at once, so later instructions of the same
        /// script change the stored object through the returned reference.
        /// </summary>
        private PassData ConstructPassData(EffectHandle pass, EffectHandle target)
        {
            PassData passData = new PassData();
            passData.RenderTarget = target;
            passData.Flags = 0;
            passData.DrawBuffer = false;
            passAssociations.Add(pass, passData);
            return passData;
        }

        /// <summary>
        /// Per-pass script result: buffers to clear after switching to the target, the texture
        /// parameter whose render target receives the pass, and whether to draw the quad instead of
        /// the subobject.
        /// </summary>
        private class PassData
        {
            public ClearFlags Flags;
            public EffectHandle RenderTarget;
            public bool DrawBuffer;
        }

        /// <summary>
        /// Walks the active lights keeping a separate zero-based counter per type, and binds the
        /// first light whose type counter equals the wanted index. With lights Point, Directional,
        /// Point, asking for POINTLIGHT 1 returns the third light; any type other than directional
        /// or point is counted as a spot. When nothing matches, InternalEntity is left unchanged.
        /// </summary>
        private void GetSpecificLight(NovaSmartShaderParameter parameter, string lightType, int id)
        {
            //We get an indexed light !

            //Indexes counters of light
            int iOmni = -1;
            int iDirectional = -1;
            int iSpot = -1;

            bool found = false;
            foreach (NovaLight light in ParentScene.ActiveLights)
            {
                //We increased counters
                if (light.Type == LightType.Directional) iDirectional++;
                else if (light.Type == LightType.Point) iOmni++;
                else iSpot++;

                //We verify object type; if object type is the same as the wanted object type, we will compare indexes
                switch (lightType)
                {
                    case "DIRECTIONALLIGHT":
                        if (iDirectional == id) found = true;
                        break;
                    case "POINTLIGHT":
                        if (iOmni == id) found = true;
                        break;
                    case "SPOTLIGHT":
                        if (iSpot == id) found = true;
                        break;
                }

                //If this is the wanted light, replace the value of the binded object
                if (found)
                {
                    parameter.InternalEntity = light;
                    break;
                }
            }
        }

        /// <summary>
        /// Dispose material resources
        /// </summary>
        public override void Dispose()
        {
            #region Nettoyage du shader
            // Releases the effect first; Compile relies on this to drop the old effect before
            // creating a new one, and effect stays null afterwards.
            if (effect != null)
            {
                effect.Dispose();
                effect = null;
            }
            #endregion
            #region Liberation des ressources alouees a la creation
            if (quadVB != null)
            {
                quadVB.Dispose();
                quadVB = null;
            }
            // The list is emptied after disposal, so a later Dispose does not reach the same
            // objects through it again.
            foreach (IDisposable disposable in disposablesObjects)
            {
                disposable.Dispose();
            }
            disposablesObjects.Clear();
            #endregion
            #region On libere les resources des parametres
            // Emptied so that PrepareParameters builds the new wrapper list from nothing.
            foreach (NovaSmartShaderParameter parameter in parameters)
            {
                parameter.Dispose();
            }
            parameters.Clear();
            #endregion
        }
        #endregion
        #region Gestion des parametres
        /// <summary>
        /// Runs before each subobject's passes: prepares the tables if needed, sets every recorded
        /// semantic from the camera, the world matrix and time, then refreshes each bound parameter
        /// from scene state.
        /// </summary>
        private void TransmitParameters(NovaSubObject subobject)
        {
            //Assigning variables
            if (needPrepare) PrepareParameters();

            // Computed once from the subobject's parent and reused by every world-based product
            // below.
            Matrix world = ComputeWorldMatrix(subobject.Parent);

            #region Semantics assignement
            // Each assignment is wrapped on its own, so a failing one (such as a type the shader
            // does not expect) skips only that semantic.
            foreach (SupportedSematics semantic in effectParameters.Keys)
            {
                try
                {
                    EffectHandle handleParam = effectParameters[semantic];
                    switch (semantic)
                    {
                        case SupportedSematics.Projection:
                            effect.SetValue(handleParam, ParentScene.ActiveCamera.Projection);
                            break;

                        case SupportedSematics.View:
                            // The camera's worldMatrix field is what this code sends as the view
                            // matrix, and every view-based product below uses it too.
                            effect.SetValue(handleParam, ParentScene.ActiveCamera.worldMatrix);
                            break;

                        case SupportedSematics.World:
                            effect.SetValue(handleParam, world);
                            break;

                        case SupportedSematics.ViewProjection:
                            effect.SetValue(handleParam, DranoLiaCore.TransformMatrix);
                            break;

                        case SupportedSematics.WorldView:
                            // Row-vector order: world is applied first, then view.
                            effect.SetValue(handleParam, world * ParentScene.ActiveCamera.worldMatrix);
                            break;

                        case SupportedSematics.WorldViewInverse:
                            effect.SetValue(handleParam, Matrix.Invert(world * ParentScene.ActiveCamera.worldMatrix));
                            break;

                        case SupportedSematics.WorldViewInverseTranspose:
                            // The inverse transpose of world-view, commonly used to transform
                            // normals.
                            effect.SetValue(handleParam, Matrix.TransposeMatrix(Matrix.Invert(world * ParentScene.ActiveCamera.worldMatrix)));
                            break;

                        case SupportedSematics.WorldViewProjection:
                            // ViewProjection receives TransformMatrix as it stands, and
                            // WorldViewProjection is the world matrix multiplied by it.
                            effect.SetValue(handleParam, world * DranoLiaCore.TransformMatrix);
                            break;

                        case SupportedSematics.ViewInverse:
                            effect.SetValue(handleParam, Matrix.Invert(ParentScene.ActiveCamera.worldMatrix));
                            break;

                        case SupportedSematics.ViewInverseTranspose:
                            effect.SetValue(handleParam, Matrix.TransposeMatrix(Matrix.Invert(ParentScene.ActiveCamera.worldMatrix)));
                            break;

                        case SupportedSematics.WorldInverse:
                            effect.SetValue(handleParam, Matrix.Invert(world));
                            break;

                        case SupportedSematics.WorldInverseTranspose:
                            effect.SetValue(handleParam, Matrix.TransposeMatrix(Matrix.Invert(world)));
                            break;

                        case SupportedSematics.Ambient:
                            effect.SetValue(handleParam, ParentScene.AmbientColorValue);
                            break;

                        case SupportedSematics.Time:
                            // Milliseconds since midnight of the render time, sent as a float, so
                            // at 13:00 the value is 46,800,000 and it falls back to 0 at midnight.
                            effect.SetValue(handleParam, (float)DranoLiaCore.TimeRender.TimeOfDay.TotalMilliseconds);
                            break;
                    }
                }
                catch
                {
                }
            }
            #endregion

            //Used for setting multiples lights at one time
            int numPointLights = 0;
            // Counted again on every draw with the same rule as GetSpecificLight: anything neither
            // directional nor point counts as a spot light.
            int numSpotLights = 0;
            int numDirectionalLights = 0;
            foreach (NovaLight light in ParentScene.ActiveLights)
            {
                if (light.Type == LightType.Directional) numDirectionalLights++;
                else if (light.Type == LightType.Point) numPointLights++;
                else numSpotLights++;
            }

            #region Binded parameters
            foreach (NovaSmartShaderParameter parameter in parameters)
            {
                switch (parameter.BindType)
                {
                    #region Time
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.Time:
                        // Time and frame values go through the wrapper's Value setter, while the
                        // camera and light values below are written to the effect handle directly.
                        parameter.Value = (float)DranoLiaCore.TimeRender.TimeOfDay.TotalMilliseconds;
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.PreviousTime:
                        parameter.Value = (float)DranoLiaCore.PreviousTimeRender.TimeOfDay.TotalMilliseconds;
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.Frame:
                        parameter.Value = (float)DranoLiaCore.Frames;
                        break;
                    #endregion
                    #region Camera
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraPosition:
                        AffectVector3(parameter.Handle, ParentScene.ActiveCamera.GlobalPosition);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraWorldToView:
                        effect.SetValue(parameter.Handle, ParentScene.ActiveCamera.WorldMatrix);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraProjection:
                        effect.SetValue(parameter.Handle, ParentScene.ActiveCamera.Projection);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.CameraNearFarClipping:
                        // Near and far clip distances are sent together as two floats.
                        float[] value = new float[] { ParentScene.ActiveCamera.NearClip, ParentScene.ActiveCamera.FarClip };
                        effect.SetValue(parameter.Handle, value);
                        break;
                    #endregion
                    #region NumLights
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumAmbientLights:
                        // The ambient light count is always 1, whatever the scene holds.
                        effect.SetValue(parameter.Handle, 1);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumDirectionalLights:
                        effect.SetValue(parameter.Handle, numDirectionalLights);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumPointLights:
                        effect.SetValue(parameter.Handle, numPointLights);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.NumSpotLights:
                        effect.SetValue(parameter.Handle, numSpotLights);
                        break;
                    #endregion
                    #region Light parameters
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightPosition:
                        // InternalEntity is the light chosen by GetSpecificLight; without one,
                        // position, direction, range and cone angles are not written.
                        if (parameter.InternalEntity != null) AffectVector3(parameter.Handle, (parameter.InternalEntity as NovaLight).PositionForPipeline);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightDirection:
                        if (parameter.InternalEntity != null) AffectVector3(parameter.Handle, (parameter.InternalEntity as NovaLight).DirectionForPipeline);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightColor:
                        if (parameter.InternalEntity != null)
                        {
                            // A disabled light sends black, and a parameter with no light, such as
                            // an ambient address, sends the scene's ambient color.
                            if (parameter.InternalEntity.Enabled) effect.SetValue(parameter.Handle, (parameter.InternalEntity as NovaLight).Diffuse);
                            else effect.SetValue(parameter.Handle, new ColorValue(0, 0, 0));
                        }
                        else effect.SetValue(parameter.Handle, ParentScene.AmbientColorValue);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightRange:
                        if (parameter.InternalEntity != null) effect.SetValue(parameter.Handle, (parameter.InternalEntity as NovaLight).Range);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightPhi:
                        if (parameter.InternalEntity != null) effect.SetValue(parameter.Handle, (parameter.InternalEntity as NovaLight).OuterConeAngle);
                        break;
                    case NovaSmartShaderParameter.NovaSmartShaderParameterBindType.LightTheta:
                        if (parameter.InternalEntity != null) effect.SetValue(parameter.Handle, (parameter.InternalEntity as NovaLight).InnerConeAngle);
                        break;
                        #endregion
                }
            }
            #endregion
        }
        #endregion

        #region IsTransparent
        /// <summary>
        /// Allow to know if material manage alpha chanel or not
        /// </summary>
        [Category("Infos"),]
        public override bool IsTransparent
        {
            get
            {
                // Shares its field with UseAlphaBlending, so setting that option changes what this
                // reports.
                return isTransparent;
            }
        }
        /// <summary>
        /// Allow to know if material is an opacity map
        /// </summary>
        [Category("Infos")]
        public override bool IsOpacity
        {
            get
            {
                // Only LoadMXB sets this field.
                return isOpacity;
            }
        }
        #endregion
        #region IsSupported
        /// <summary>
        /// Gets a value indicating whether the material is supported by the device and engine
        /// </summary>
        [Category("Infos")]
        public override bool IsSupported
        {
            get
            {
                // Always true, so the empty-material fallback in Render depends only on Enabled.
                return true;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets enabling of partial precision on this shader
        /// </summary>
        [Category("Compilation")]
        public bool PartialPrecision
        {
            get
            {
                return partialPrecision;
            }
            set
            {
                partialPrecision = value;
                // Recompiles at once with the new flag; Compile carries assigned values and the
                // active technique over to the new effect.
                if (code != "") Compile(this.code);
            }
        }
        /// <summary>
        /// Gets or sets using of alpha blending
        /// </summary>
        [Category("Options")]
        public bool UseAlphaBlending
        {
            get
            {
                return isTransparent;
            }
            set
            {
                isTransparent = value;
            }
        }
        /// <summary>
        /// Gets list of compatible techniques for this shader
        /// </summary>
        [Browsable(false)]
        public List<string> AvailableTechniques
        {
            get
            {
                List<string> techniques = new List<string>();
                EffectHandle prev = null;
                // FindNextValidTechnique starts from the first technique when given null, so the
                // loop lists every technique the device can run until null comes back; it needs a
                // compiled effect.
                do
                {
                    prev = effect.FindNextValidTechnique(prev);
                    if (prev != null) techniques.Add(effect.GetTechniqueDescription(prev).Name);
                }
                while (prev != null);
                return techniques;
            }
        }
        /// <summary>
        /// Gets SAS version
        /// </summary>
        [Category("SAS")]
        public System.Version SasVersion
        {
            get
            {
                return sasVersion;
            }
        }
        /// <summary>
        /// Gets shader's author
        /// </summary>
        [Category("SAS")]
        public string Author
        {
            get
            {
                return author;
            }
        }
        /// <summary>
        /// Gets shader's category
        /// </summary>
        [Category("SAS")]
        public string Category
        {
            get
            {
                return category;
            }
        }
        /// <summary>
        /// Gets shader's company
        /// </summary>
        [Category("SAS")]
        public string Company
        {
            get
            {
                return company;
            }
        }
        /// <summary>
        /// Gets shader's description
        /// </summary>
        [Category("SAS")]
        public string Description
        {
            get
            {
                return description;
            }
        }
        /// <summary>
        /// Gets shader's parameters
        /// </summary>
        [Category("Compilation"), Editor(typeof(NovaSmartShaderParameterDesigner), typeof(System.Drawing.Design.UITypeEditor))]
        public List<NovaSmartShaderParameter> Parameters
        {
            get
            {
                return parameters;
            }
        }
        /// <summary>
        /// Gets shader's content
        /// </summary>
        [Browsable(false)]
        public string Code
        {
            get
            {
                return code;
            }
        }
        /// <summary>
        /// Gets detected errors detected during compilation
        /// </summary>
        [Browsable(false)]
        public string CompilationErrors
        {
            get
            {
                return compilationErrors;
            }
        }
        /// <summary>
        /// Gets or sets active technique
        /// </summary>
        [TypeConverter(typeof(NovaSmartShaderTechniqueTypeConverter)), Category("Compilation")]
        public string ActiveTechnique
        {
            get
            {
                // Empty when no technique is selected or when no effect exists.
                if (activeTechnique == null) return "";
                else if (effect == null) return "";
                else return effect.GetTechniqueDescription(activeTechnique).Name;
            }
            set
            {
                // A name that is unknown or not valid on the device is ignored and the current
                // technique stays; the setter needs a compiled effect.
                EffectHandle handle = effect.GetTechnique(value);
                if (handle != null && effect.IsTechniqueValid(handle))
                {
                    activeTechnique = handle;
                    effect.Technique = handle;
                }
            }
        }
        #endregion
        #region Rendu

        /// <summary>
        /// Render a part of a 3D object using a material
        /// </summary>
        /// <param name="subobject">Subobject to render</param>
        /// <param name="enableLights">Enable lights rendering (parameter value is ignored if lighting is globally enabled)</param>
        /// <param name="previousSubobject">Previous rendered subobject</param>
        public override void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
        {
            // Without a compiled effect nothing is drawn, not even the empty-material fallback.
            if (effect == null) return;
            if (!IsSupported || !Enabled)
            {
                // A disabled material draws the subobject with the empty material instead.
                NovaFVFMaterial.EmptyMaterial.Render(subobject, enableLights, previousSubobject);
            }
            else
            {
                //Prepare render states
                PreparePipeline(subobject);

                //Transmits to the shader the current transformation matrix
                TransmitParameters(subobject);

                //Disabling textures stages
                DranoLiaCore.CleanTextureStages();

                // Alpha testing is turned off for all passes and the saved setting is put back
                // after the last pass.
                bool alphaTest = DranoLiaCore.AlphaTest;
                DranoLiaCore.AlphaTest = false;

                //OK, lets render
                int passesNumber = effect.Begin(FX.None);
                // Remembers whether the previous pass drew the quad, so the next geometry pass
                // reinstalls the subobject's pipeline first.
                bool lastPassDraw = false;
                for (int i = 0; i < passesNumber; i++)
                {
                    PassData passData = null;
                    // Pass handles come from the same effect as the keys in passAssociations, so a
                    // pass with a parsed script finds its data here.
                    EffectHandle handle = effect.GetPass(effect.Technique, i);
                    NovaLoadedTexture targetTexture = null;
                    if (passAssociations.ContainsKey(handle)) passData = passAssociations[handle];
                    #region Rendering to a texture
                    if (passData != null && passData.RenderTarget != null)
                    {
                        // Only a target generated from a RenderColorTarget parameter redirects the
                        // pass; any other named texture leaves rendering where it is.
                        if (renderTargetAssociations.ContainsKey(passData.RenderTarget)) targetTexture = renderTargetAssociations[passData.RenderTarget];
                        if (targetTexture != null)
                        {
                            // The scene's render is ended before switching to the texture and
                            // begun again after EndRender below, so every pass leaves the scene
                            // target active.
                            ParentScene.ManageEndRender();

                            targetTexture.BeginRender();
                            // Cleared only when the script asked for it, using color 0, depth 1
                            // and stencil 0.
                            if (passData.Flags != 0) DranoLiaCore.Direct3DDevice.Clear(passData.Flags, 0, 1, 0);
                        }
                    }
                    #endregion
                    if (passData != null && passData.DrawBuffer)
                    {
                        // Replaces the subobject's vertex format and stream with the quad's
                        // position-textured vertices.
                        DranoLiaCore.FVFNoCache = CustomVertex.PositionTextured.Format;
                        DranoLiaCore.SetVertexBuffer(quadVB, CustomVertex.PositionTextured.StrideSize);
                        lastPassDraw = true;
                    }
                    else
                    {
                        if (lastPassDraw)
                        {
                            PreparePipeline(subobject);
                        }
                        lastPassDraw = false;
                    }
                    effect.BeginPass(i);
                    if (passData != null && passData.DrawBuffer)
                    {
                        // Two triangles in a strip cover the quad.
                        DranoLiaCore.D3DDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                    }
                    else
                    {
                        // Geometry passes draw the subobject with the vertex setup from
                        // PreparePipeline.
                        DranoLiaCore.SendDrawOrder(subobject);
                    }
                    effect.EndPass();
                    if (targetTexture != null)
                    {
                        targetTexture.EndRender();
                        ParentScene.ManageBeginRender();
                    }
                }
                // Ends the effect after every pass, then restores the alpha test setting saved
                // before the passes.
                effect.End();
                DranoLiaCore.AlphaTest = alphaTest;

                //Restore render state
                RestorePipeline(subobject);
            }
        }
        /// <summary>
        /// This function is internally called during saving of a material. You must not use it.
        /// </summary>
        /// <param name="writer">Binary writer object</param>
        protected internal override void SaveMXB(System.IO.BinaryWriter writer, NovaScene.SaveOptions options)
        {
            // Order written: base data, source code, transparency, opacity, precision, parameter
            // count, then each parameter; LoadMXB reads the same order.
            base.SaveMXB(writer, options);
            NovaResourceManager.Write(writer, code);
            writer.Write(isTransparent);
            writer.Write(isOpacity);
            writer.Write(partialPrecision);
            writer.Write(parameters.Count);
            foreach (NovaSmartShaderParameter parameter in parameters)
            {
                parameter.SaveMXB(writer);
            }
        }
        /// <summary>
        /// Finds a wrapper by case-insensitive name; failing that, a name with a colon such as
        /// "tex:1" is read as a zero-based index into the file-picker parameters, here the second
        /// one. int.Parse throws when the part after the colon is not a number.
        /// </summary>
        private NovaSmartShaderParameter GetParameter(string name)
        {
            foreach (NovaSmartShaderParameter parameter in parameters)
            {
                if (parameter.Name.ToLower() == name.ToLower()) return parameter;
            }

            string[] nameParts = name.Split(':');
            // A name with no colon and no matching wrapper gives null.
            if (nameParts.Length < 2) return null;
            int index = int.Parse(nameParts[1]);
            int texIndex = -1;
            foreach (NovaSmartShaderParameter parameter in parameters)
            {
                // The counter is increased before the comparison, so the first file-picker
                // parameter has index 0.
                if (parameter.UIType == NovaSmartShaderParameter.NovaSmartShaderParameterUIType.FilePicker) texIndex++;
                if (texIndex == index) return parameter;
            }
            return null;
        }
        /// <summary>
        /// This function is internally called during loading of a material save. You must not use it. Use constructor instead.
        /// </summary>
        /// <param name="reader">Binary reader object</param>
        protected internal override void LoadMXB(System.IO.BinaryReader reader)
        {
            // Reads in the order SaveMXB writes; Compile runs before any parameter data is read,
            // so the wrappers exist and GetParameter can match them.
            string savedCode = "";
            base.LoadMXB(reader);
            savedCode = NovaResourceManager.ReadString(reader);
            isTransparent = reader.ReadBoolean();
            isOpacity = reader.ReadBoolean();
            partialPrecision = reader.ReadBoolean();
            // The result is not checked; after a failed compile the list is empty, so every name
            // read below matches nothing.
            Compile(savedCode);
            int parameterCount = reader.ReadInt32();
            for (int i = 0; i < parameterCount; i++)
            {
                NovaSmartShaderParameter parameter = GetParameter(NovaResourceManager.ReadString(reader));
                // Only a wrapper that was found reads its saved data.
                if (parameter != null) parameter.LoadMXB(reader);
            }
        }
        /// <summary>
        /// Validates material after loading.
        /// </summary>
        protected internal override void Validate()
        {
            // Binds each render target's texture to its parameter again after loading.
            base.Validate();
            foreach (EffectHandle handle in renderTargetAssociations.Keys)
            {
                effect.SetValue(handle, renderTargetAssociations[handle].Texture);
            }
        }
        #endregion
        #region SupportedSematics
        /// <summary>
        /// Keys of effectParameters; one kind may be found through several semantic spellings in
        /// PrepareParameters.
        /// </summary>
        private enum SupportedSematics
        {
            World,
            View,
            Projection,
            WorldView,
            WorldViewProjection,
            ViewProjection,
            WorldInverse,
            WorldInverseTranspose,
            WorldViewInverse,
            WorldViewInverseTranspose,
            ViewInverse,
            ViewInverseTranspose,
            Ambient,
            Time
        }
        #endregion
    }
}
