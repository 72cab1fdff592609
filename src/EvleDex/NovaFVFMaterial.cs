/*
 * Sets up the Direct3D fixed-function pipeline for a flexible-vertex-format subobject and then
 * issues its draw calls. It turns the stored colours, self-illumination and texture slots into a
 * device material and a chain of texture stages. Render runs PreparePipeline, then AffectTextures
 * and AffectMaterial, draws, and then handles each effect that needs its own blend or did not fit
 * in the available stages as an extra blended pass. That pass is drawn either at once or after
 * queuing the subobject in a static list that ProcessAdditionnalsPasses later drains.
 * AffectTextures writes the need-pass flags, diffuseUsed, opacityUsed and reflectionLevel as
 * instance state, and Render reuses them from an earlier call when nothing changed. LoadMXB and
 * SaveMXB read and write the colours, physics values, texture slots and self-illumination
 * animation in matching order.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.Direct3D;
using System.ComponentModel;
using System.IO;

namespace EvleDex
{
  /// <summary>
  /// Material dedicated to FVFSubObject.
  /// </summary>
  public class NovaFVFMaterial : NovaMaterial 
  {         
    /// <summary>
    /// Set by AffectTextures when a diffuse texture took a stage; AffectMaterial then skips dimming
    /// the diffuse colour by self-illumination.
    /// </summary>
    bool diffuseUsed = false;
    /// <summary>
    /// Set by AffectTextures when an opacity texture took a stage; the emissive extra pass reads it
    /// to pick its blend mode and add an opacity stage.
    /// </summary>
    bool opacityUsed = false;
    /// <summary>
    /// Shared fallback with a white diffuse colour, created by the static constructor and bound by
    /// AffectMaterial whenever this material is disabled.
    /// </summary>
    static NovaFVFMaterial emptyMaterial = null;
    /// <summary>
    /// Holds the stored colours and specular sharpness behind the colour properties; AffectMaterial
    /// never binds it directly but builds a per-draw copy from it.
    /// </summary>
    protected Material material = new Material();
    /// <summary>
    /// Per the property docs 0 keeps lit colours and 1 is fully self-lit; Animate overwrites it
    /// whenever the interpolator is ready.
    /// </summary>
    float selfIllumination = 0.0f;
    NovaTexture ambientTexture = null;
    NovaTexture diffuseTexture = null;
    NovaTexture specularTexture = null;
    NovaTexture opacityTexture = null;
    NovaTexture bumpTexture = null;
    /// <summary>
    /// Signed-offset copy of the bump map, built lazily by AffectTextures for environment bump
    /// mapping; the BumpTexture setter disposes and clears it.
    /// </summary>
    NovaTexture bumpEnvTexture = null;
    NovaTexture reflectionTexture = null;
    NovaTexture refractionTexture = null;
    NovaTexture emissiveTexture = null;
    /// <summary>
    /// Lighting state saved by AffectTextures when vertex paint without shading turns lighting off;
    /// RestorePipeline puts it back.
    /// </summary>
    bool oldLightState = false;
    /// <summary>
    /// True when the Dot3 path needs the light direction packed into TFactor; Render then calls
    /// GenerateBumpLightVector, and the bump-environment path clears it again.
    /// </summary>
    bool needBumpVectorGeneration = false;
    /// <summary>
    /// Cleared only around Render's unlit AffectMaterial call, so the material built there gets no
    /// ambient colour.
    /// </summary>
    bool useAmbient = true;
    /// <summary>
    /// Index of the texture stage holding the reflection, or -1 when no stage was given to it; read
    /// by Render's unlit branch and by RestorePipeline.
    /// </summary>
    int reflectionLevel = -1;
    /// <summary>
    /// When true, LoadMXB reads the extra legacy fields and a refraction texture.
    /// </summary>
    bool isConverted = false;
    NovaFloatInterpolator itpSelfIllumination = new NovaFloatInterpolator();
    /// <summary>
    /// The five need-pass flags are reset and set by AffectTextures when an effect has no free
    /// stage or needs its own blend; Render turns them into extra passes.
    /// </summary>
    bool needAmbientPass = false;
    bool needEmissivePass = false;
    bool needSpecularPass = false;
    bool needReflectionPass = false;
    bool needBumpPass = false;

    /// <summary>
    /// Shared by every instance: subobjects whose parent defers extra passes wait here until
    /// ProcessAdditionnalsPasses draws and clears them, and flags on each subobject say which
    /// passes it still needs.
    /// </summary>
    static List<NovaSubObject> subobjectForAdditionnalsPasses = new List<NovaSubObject>();

    #region Construction
    /// <summary>
    /// Create a NovaFVFMaterial.
    /// </summary>
    /// <param name="name">Name.</param>
    /// <param name="parent">Parent scene.</param>
    protected internal NovaFVFMaterial(string name, NovaScene parent)
      :
      base(name, parent)
    {
      // default
      Diffuse = System.Drawing.Color.FromArgb(255, 255, 255, 255);
    }

    /// <summary>
    /// Runs once before the type is first used, so EmptyMaterial is available to AffectMaterial;
    /// this instance has no parent scene.
    /// </summary>
    static NovaFVFMaterial()
    {
      // create an empty material
      emptyMaterial = new NovaFVFMaterial("EmptyMaterial", null);
      emptyMaterial.material.DiffuseColor = new ColorValue(1.0f, 1.0f, 1.0f);
    }
    #endregion

    #region Accessors
    /// <summary>
    /// Indicate if the material was converted to an older version of NOVA Ω format
    /// </summary>
    internal bool IsConverted
    {
      get
      {
        return isConverted;
      }
      set
      {
        isConverted = value;
      }
    }
    #endregion

    #region Utility Method
    /// <summary>
    /// Process additionnals passes needed by the subobject.
    /// </summary>
    internal static void ProcessAdditionnalsPasses()
    {
      // With nothing queued since the last call, the blend state is left untouched.
      if (subobjectForAdditionnalsPasses.Count == 0) return;

      // Save rendering modes to restore them
      DranoLiaCore.AlphaBlendTypes oldalphatype = DranoLiaCore.AlphaBlendType;
      // Saved here and restored after the loop, because the passes below override blend type,
      // alpha test and alpha blend.
      bool oldAlphaTest = DranoLiaCore.AlphaTest, oldAlphaBlend = DranoLiaCore.AlphaBlend;

      // Reset modes
      DranoLiaCore.AlphaBlend = true;
      // Extra passes are blended over what the first draw left, so blending is forced on and alpha
      // test off for the whole batch.
      DranoLiaCore.AlphaTest = false;

      NovaFVFMaterial mat;
      foreach (NovaSubObject sb in subobjectForAdditionnalsPasses)
      {
        // Only Render in this class adds to the private list, so each queued subobject carries a
        // NovaFVFMaterial.
        mat = (NovaFVFMaterial)sb.Material;
        mat.PreparePipeline(sb);

        // Skinned objects get the bone-aware world matrix setup; others just their stored world
        // matrix.
        if (sb.Parent.HasBones) DranoLiaCore.SetWorldMatrix(sb.Parent);
        else DranoLiaCore.SetWorldMatrix(sb.Parent.WorldMatrix, false);

        // An Equal depth test limits the passes to pixels the first draw already wrote for an
        // opaque surface; transparent ones keep the current test.
        if (!sb.IsTransparent) DranoLiaCore.DepthBufferFunction = Compare.Equal;
        // Passes run in the order bump, ambient, reflection, and each flag is cleared so that
        // Render can queue the subobject again in a later frame.
        if (sb.NeedBumpPass)
        {
          mat.ProcessAdditionnalPass(sb, AdditionnalPasses.Bump);
          sb.NeedBumpPass = false;
        }
        if (sb.NeedAmbientPass)
        {
          mat.ProcessAdditionnalPass(sb, AdditionnalPasses.Ambient);
          sb.NeedAmbientPass = false;
        }
        if (sb.NeedReflectionPass)
        {
          mat.ProcessAdditionnalPass(sb, AdditionnalPasses.Reflection);
          sb.NeedReflectionPass = false;
        }
        if (!sb.IsTransparent) DranoLiaCore.DepthBufferFunction = Compare.LessEqual;
        mat.RestorePipeline(sb);
      }
      
      // Restore rendering modes
      DranoLiaCore.AlphaBlend = oldAlphaBlend;
      DranoLiaCore.AlphaTest = oldAlphaTest;
      DranoLiaCore.AlphaBlendType = oldalphatype;

      // The list is emptied to end the batch, and the cached subobject kept by NovaMaterial is
      // cleared after the passes changed textures and blend state.
      subobjectForAdditionnalsPasses.Clear();
      NovaMaterial.CachedSubobject = null;
    }

    /// <summary>
    /// Generate a bump light vector.
    /// </summary>
    /// <param name="obj">NovaObject which need it.</param>
    void GenerateBumpLightVector(NovaObject obj)
    {
      Microsoft.DirectX.Vector3 lvector;
      // The scene's bump light gives the direction: a directional light's own direction, or for
      // other light types the vector from the light to the object; with no bump light a fixed
      // default is used.
      if (ParentScene.EmitBumpLight != null)
      {
        NovaLight light = ParentScene.EmitBumpLight;
        if (light.Type == LightType.Directional)
        {
          lvector = light.Direction;
        }
        else
        {
          lvector = obj.GlobalPosition - light.GlobalPosition;
        }
      }
      else lvector = new Microsoft.DirectX.Vector3(0.0f, 0.7f, 1.0f);

      // After normalising, each component in -1..1 is mapped to 1..255 by 127x + 128 and cast to
      // int. The default (0, 0.7, 1) normalises to about (0, 0.574, 0.819) and packs as (128, 200,
      // 232) with alpha 0 in the texture factor.
      lvector.Normalize();
      DranoLiaCore.TFactor =
        new ColorValue((int)(127.0f * lvector.X + 128.0f),
                        (int)(127.0f * lvector.Y + 128.0f),
                        (int)(127.0f * lvector.Z + 128.0f), 0).ToArgb();
    }

    /// <summary>
    /// Builds a fresh material on each call from the stored one, so per-draw changes for
    /// visibility, self-illumination or disabled channels never alter the stored colours. When
    /// enabled, diffuse alpha is multiplied by the subobject's visibility: alpha 0.8 at visibility
    /// 0.5 draws at 0.4.
    /// </summary>
    void AffectMaterial(NovaSubObject subobject)
    {
      Material mat = new Material();

      // Materials
      if (!Enabled)
      {
        // A disabled material draws with the shared white fallback instead.
        DranoLiaCore.Material = EmptyMaterial.material;
      }
      else
      {
        if (useAmbient && DranoLiaCore.AmbientChannel) mat.AmbientColor = material.AmbientColor; // Ambient (attenuated with SelfIllumination)
        // With the diffuse channel off the colour goes black but keeps its alpha, so transparency
        // still follows Alpha and visibility.
        if (DranoLiaCore.DiffuseChannel)
          mat.DiffuseColor = new ColorValue(material.DiffuseColor.Red, material.DiffuseColor.Green,
                                            material.DiffuseColor.Blue, material.DiffuseColor.Alpha * subobject.Visibility);
        else mat.DiffuseColor = new ColorValue(0.0f, 0.0f, 0.0f, material.DiffuseColor.Alpha * subobject.Visibility);

        if (DranoLiaCore.EmissiveChannel)
        {
          // Self-illumination shifts weight from lit colour to emissive. At 0.25, ambient and the
          // untextured diffuse colour are scaled by 0.75 and the emissive colour by 0.25.
          float attenuate = 1.0f - selfIllumination;

          if (!diffuseUsed && DranoLiaCore.DiffuseChannel) // Don't attenuate if a diffuse texture is used
          {
            mat.DiffuseColor = new ColorValue(attenuate * material.DiffuseColor.Red, attenuate * material.DiffuseColor.Green,
                                              attenuate * material.DiffuseColor.Blue, material.DiffuseColor.Alpha * subobject.Visibility);
          }
          // Ambient attenuation
          if (DranoLiaCore.AmbientChannel)
            mat.AmbientColor = new ColorValue(attenuate * material.AmbientColor.Red, attenuate * material.AmbientColor.Green,
                                              attenuate * material.AmbientColor.Blue);

          // Emissive (SelfIllumination)
          mat.EmissiveColor = new ColorValue(material.EmissiveColor.Red * selfIllumination, material.EmissiveColor.Green * selfIllumination,
                                             material.EmissiveColor.Blue * selfIllumination);
        }
        else
        {
          // Without the emissive channel, emissive is zeroed and diffuse and ambient stay
          // undimmed, so self-illumination has no effect.
          mat.EmissiveColor = new ColorValue(0, 0, 0, 0);
        }

        // Specular colour and sharpness pass through unchanged; AffectTextures decides separately
        // whether specular lighting is on.
        mat.SpecularColor = material.SpecularColor;
        mat.SpecularSharpness = material.SpecularSharpness;

        DranoLiaCore.Material = mat;
      }
    }

    /// <summary>
    /// Assigns texture stages in a fixed order, with currentTexture counting the stages in use;
    /// each SetTexture binds at that index and moves the counter on. Optional layers only take a
    /// stage while currentTexture is below MaxSimultaneousTextures; otherwise a need-pass flag is
    /// set and Render draws that layer as a separate blended pass. A final None call closes the
    /// stage chain.
    /// </summary>
    void AffectTextures(NovaSubObject subobject)
    {
      // First, all channels are disabled
      int currentTexture = 0;
      bool bumpCubed = false;
      bool withBumpEnvTexture = false;

      // All per-render results are reset first, so flags from the previous subobject never carry
      // over to this one.
      diffuseUsed = false;
      opacityUsed = false;

      needAmbientPass = false;
      needEmissivePass = false;
      needSpecularPass = false;
      needReflectionPass = false;
      needBumpPass = false;
      needBumpVectorGeneration = false;

      reflectionLevel = -1;

      // If a material or textures are disabled, cancel all settings
      if (!DranoLiaCore.Textures || !Enabled)
      {
        // With textures off or the material disabled, stage 0 is set to None and every flag stays
        // cleared, so no extra pass is requested.
        DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
      }
      else
      {
        // Check if we gonna use reflection
        bool useReflection = (reflectionTexture != null && (reflectionTexture.DirectXTexture != null || reflectionTexture.IsCubeRender)
                           || (subobject.Parent.Mirror && DranoLiaCore.Mirrors)) && DranoLiaCore.ReflectionChannel;

        // Activate specular
        DranoLiaCore.Specular = (DranoLiaCore.SpecularChannel && IsSpecular);

        // Activate VertexColors
        if (subobject.Parent.VertexPaint && DranoLiaCore.VertexPaintChannel)
        {
          // ShadeAndPaint keeps lighting and lets vertex colours feed it. Otherwise lighting is
          // switched off so vertex colours show as painted, and the previous lighting state is
          // kept for RestorePipeline.
          if (subobject.Parent.ShadeAndPaint)
          {
            DranoLiaCore.ColorVertex = true;
          }
          else
          {
            oldLightState = DranoLiaCore.Lighting;
            DranoLiaCore.Lighting = false;
            DranoLiaCore.ColorVertex = false;
          }
        }

        // Activate Bump
        if (DranoLiaCore.BumpChannel)
        {
          // The Dot3 bump path needs a loaded bump map and Dot3 support. It is taken only when
          // environment bump mapping will not be used instead: no reflection, no EMBM support, or
          // EMBM disabled on the object.
          if (bumpTexture != null && bumpTexture.DirectXTexture != null)
          {
            // Dot3 ?
            if (DranoLiaCore.IsDOT3Present)
            {
              if (!useReflection || !DranoLiaCore.IsEMBMPresent || subobject.Parent.DisableEMBM)
              {
                // Diffuse plus opacity textures add one more stage to the bump chain, which
                // matters for the fit test below.
                bool isDot3Cubed = (DranoLiaCore.DiffuseChannel && DranoLiaCore.OpacityChannel && diffuseTexture != null && diffuseTexture.DirectXTexture != null &&
                  OpacityTexture != null && OpacityTexture.DirectXTexture != null);
                needBumpVectorGeneration = true;

                // The bump chain uses a bump stage, the diffuse and opacity stages, and a closing
                // DiffuseColorOnly stage. With 3 stages, diffuse alone fits (bump, diffuse,
                // DiffuseColorOnly) but diffuse plus opacity would need 4, so the bump is deferred
                // to its own pass. With exactly 2 stages it is always deferred.
                if (DranoLiaCore.MaxSimultaneousTextures == 2 || (DranoLiaCore.MaxSimultaneousTextures == 3 && isDot3Cubed))
                  needBumpPass = true;
                else
                {
                  // The bump goes into stage 0, ahead of diffuse, and bumpCubed requests the
                  // closing stage after diffuse and opacity.
                  DranoLiaCore.SetTexture(ref currentTexture, bumpTexture, DranoLiaCore.NovaTextureOperations.Bump);
                  bumpCubed = true;
                }
              }
            }
          }
        }

        // Select diffuse texture
        if (diffuseTexture != null && diffuseTexture.DirectXTexture != null && DranoLiaCore.DiffuseChannel)
        {
          // A diffuse texture with alpha carries opacity itself when the opacity channel is on.
          diffuseUsed = true;
          DranoLiaCore.SetTexture(ref currentTexture, diffuseTexture,
            (DranoLiaCore.OpacityChannel && diffuseTexture.HasAlpha) ? DranoLiaCore.NovaTextureOperations.DiffuseWithOpacity : DranoLiaCore.NovaTextureOperations.Diffuse);
        }

        // Set Opacity
        if (OpacityTexture != null && OpacityTexture.DirectXTexture != null && DranoLiaCore.OpacityChannel)
        {
          opacityUsed = true;
          DranoLiaCore.SetTexture(ref currentTexture, OpacityTexture, DranoLiaCore.NovaTextureOperations.Opacity);
        }

        // Bump only to DiffuseColor (be sure of opacity if present)
        if (bumpCubed) DranoLiaCore.SetTexture(ref currentTexture, bumpTexture, DranoLiaCore.NovaTextureOperations.DiffuseColorOnly);

        // Select ambient Texture
        if (AmbientTexture != null && AmbientTexture.DirectXTexture != null && DranoLiaCore.AmbientChannel)
        {
          // The ambient texture is stacked only if a stage remains; otherwise it becomes a
          // modulated extra pass.
          if (currentTexture < DranoLiaCore.MaxSimultaneousTextures)
            DranoLiaCore.SetTexture(ref currentTexture, AmbientTexture, DranoLiaCore.NovaTextureOperations.Diffuse);
          else needAmbientPass = true;
        }

        // Activate Bump environement
        if (DranoLiaCore.BumpChannel && DranoLiaCore.IsEMBMPresent)
        {
          if (bumpTexture != null && bumpTexture.DirectXTexture != null)
          {
            if (useReflection && !subobject.Parent.DisableEMBM)
            {
              // Built on first use by cloning the bump texture and reloading its file with the
              // GenerateV8U8 conversion; later calls reuse it until BumpTexture is set again.
              if (bumpEnvTexture == null)
              {
                bumpEnvTexture = (NovaTexture)bumpTexture.Clone();
                // The working directory points at the scene directory during the load so a
                // relative texture filename resolves there, then it is put back; an empty scene
                // directory leaves it as is.
                string wd = System.Environment.CurrentDirectory;
                if (ParentScene.Directory != "") System.Environment.CurrentDirectory = ParentScene.Directory;
                bumpEnvTexture.Load(bumpTexture.LoadedTexture.Filename, NovaTexture.NovaConvertTextureType.GenerateV8U8);
                System.Environment.CurrentDirectory = wd;
              }
              DranoLiaCore.SetTexture(ref currentTexture, bumpEnvTexture, DranoLiaCore.NovaTextureOperations.BumpEnv);
              // Lets the reflection below take a stage even when currentTexture has reached the
              // stage limit.
              withBumpEnvTexture = true;
              // Environment bump mapping replaces Dot3 here, so no light vector is packed.
              needBumpVectorGeneration = false;
            }
          }
        }

        // Select Specular Texture
        if (SpecularTexture != null && SpecularTexture.DirectXTexture != null && DranoLiaCore.SpecularChannel)
        {
          // A specular map is always drawn in its own pass, so per-vertex specular is turned off
          // for the main draw.
          DranoLiaCore.Specular = false;
          needSpecularPass = true;
        }

        // Select reflection Texture
        if (DranoLiaCore.ReflectionChannel && useReflection)
        {
          // Mirrors and true cube reflections draw from the parent object's render texture; other
          // reflections use the material's own texture. With mirroring off, useReflection was only
          // true with a reflection texture present, so reflectionTexture is not null here.
          if ((subobject.Parent.Mirror && DranoLiaCore.Mirrors) || (reflectionTexture.IsCubeRender && DranoLiaCore.IsCubeMapPresent && subobject.Parent.UseTrueReflection))
          {
            // Without a render texture, nothing is drawn for this reflection, not even an extra
            // pass.
            if (subobject.Parent.RenderTexture != null)
            {
              // A render-texture reflection never shares stages with the Dot3 bump chain; in that
              // case it goes to an extra pass.
              if (!bumpCubed && (currentTexture < DranoLiaCore.MaxSimultaneousTextures || withBumpEnvTexture))
              {
                // Additive or Alpha Blending ?
                if (subobject.Parent.RenderTexture.ReflectionType == NovaTexture.NovaTextureReflectionType.Additive)
                  DranoLiaCore.SetTexture(ref currentTexture, subobject.Parent.RenderTexture, DranoLiaCore.NovaTextureOperations.ReflectionAdd);
                else
                {
                  // The blend strength comes from the texture's Level, copied into all four
                  // channels of the texture factor.
                  DranoLiaCore.TFactor = new ColorValue(subobject.Parent.RenderTexture.Level, subobject.Parent.RenderTexture.Level,
                    subobject.Parent.RenderTexture.Level, subobject.Parent.RenderTexture.Level).ToArgb();
                  DranoLiaCore.SetTexture(ref currentTexture, subobject.Parent.RenderTexture, DranoLiaCore.NovaTextureOperations.ReflectionWithFactor);
                }
                // Records the stage just taken, since SetTexture has already moved the counter
                // past it.
                reflectionLevel = currentTexture - 1;
              }
              else needReflectionPass = true;
            }
          }
          else
          {
            if (ReflectionTexture != null && ReflectionTexture.DirectXTexture != null)
            {
              if (currentTexture < DranoLiaCore.MaxSimultaneousTextures || withBumpEnvTexture)
              {
                // Level sets the texture factor the same way as for render-texture reflections.
                DranoLiaCore.TFactor = new ColorValue(ReflectionTexture.Level, ReflectionTexture.Level,
                  ReflectionTexture.Level, ReflectionTexture.Level).ToArgb();
                DranoLiaCore.SetTexture(ref currentTexture, ReflectionTexture, DranoLiaCore.NovaTextureOperations.ReflectionWithFactor);
                reflectionLevel = currentTexture - 1;
              }
              else needReflectionPass = true;
            }
          }
        }

        // Select Emissive Texture
        if (EmissiveTexture != null && EmissiveTexture.DirectXTexture != null && DranoLiaCore.EmissiveChannel)
        {
          // The emissive map takes a free stage or falls back to an extra pass, which Render only
          // draws when lights are enabled.
          if (currentTexture < DranoLiaCore.MaxSimultaneousTextures)
            DranoLiaCore.SetTexture(ref currentTexture, EmissiveTexture, DranoLiaCore.NovaTextureOperations.Emissive);
          else needEmissivePass = true;
        }

        // Set to None the rest
        DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
      }
    }
    #endregion

    #region General properties exposable
    /// <summary>
    /// Get/set global Alpha : 0 -> transparent, 1 -> opaque.
    /// </summary>
    [Category("Options")]
    public float Alpha
    {
      get
      {
        // Alpha lives in the diffuse colour's alpha, which AffectMaterial multiplies by
        // visibility.
        return material.DiffuseColor.Alpha;
      }
      set
      {
        // ColorValue is a struct, so the colour is copied, changed and assigned back.
        ColorValue col = material.DiffuseColor;
        col.Alpha = value;
        material.DiffuseColor = col;
      }
    }

    /// <summary>
    /// Diffuse color.
    /// </summary>
    [Category("Options")]
    public System.Drawing.Color Diffuse
    {
      get { return material.Diffuse; }
      set { material.Diffuse = value; }
    }

    /// <summary>
    /// Ambient color.
    /// </summary>
    [Category("Options")]
    public System.Drawing.Color Ambient
    {
      get { return material.Ambient; }
      set { material.Ambient = value; }
    }

    /// <summary>
    /// Specular color. It is the reflect of the light in the surface.
    /// </summary>
    [Category("Options")]
    public System.Drawing.Color Specular
    {
      get { return material.Specular; }
      set { material.Specular = value; }
    }

    /// <summary>
    /// Emissive color. Is mixed with diffuse and ambient colors.
    /// </summary>
    [Category("Options")]
    public System.Drawing.Color Emissive
    {
      get { return material.Emissive; }
      set { material.Emissive = value; }
    }

    /// <summary>
    /// Self illumination. 1 is full luminous ; 0 is physical luminosity.
    /// </summary>
    [Category("Options")]
    public float SelfIllumination
    {
      get
      {
        return selfIllumination;
      }
      set
      {
        // The value is not clamped, and Animate overwrites it whenever the interpolator is ready.
        selfIllumination = value;
      }
    }

    /// <summary>
    /// Indicate if the material has an alpha texture.
    /// </summary>
    [Category("Infos")]
    public bool HasAlphaTexture
    {
      get
      {
        // With the opacity channel off nothing counts as alpha. Otherwise a diffuse texture with
        // alpha comes first, then a loaded opacity texture.
        if (!DranoLiaCore.OpacityChannel) return false;
        else if (diffuseTexture != null && diffuseTexture.HasAlpha) return true;
        else if (opacityTexture == null) return false;
        else if (opacityTexture.DirectXTexture != null) return true;
        return false;
      }
    }
    #endregion

    #region Textures properties
    /// <summary>
    /// Texture for Bump.
    /// </summary>
    [Browsable(false)]
    public NovaTexture BumpTexture
    {
      get
      {
        return bumpTexture;
      }
      set
      {
        bumpTexture = value;
        // The bump-environment texture is made from the bump map: it is made again for the new one.
        if (bumpEnvTexture != null) bumpEnvTexture.Dispose();
        bumpEnvTexture = null;
      }
    }

    /// <summary>
    /// Texture for reflection.
    /// </summary>
    [Browsable(false)]
    public override NovaTexture ReflectionTexture
    {
      get
      {
        return reflectionTexture;
      }
      set
      {
        reflectionTexture = value;
      }
    }

    /// <summary>
    /// Texture for emissive.
    /// </summary>
    [Browsable(false)]
    public NovaTexture EmissiveTexture
    {
      get
      {
        return emissiveTexture;
      }
      set
      {
        emissiveTexture = value;
      }
    }

    /// <summary>
    /// Texture for ambient.
    /// </summary>
    [Browsable(false)]
    public NovaTexture AmbientTexture
    {
      get
      {
        return ambientTexture;
      }
      set
      {
        ambientTexture = value;
      }
    }

    /// <summary>
    /// Texture for specular.
    /// </summary>
    [Browsable(false)]
    public NovaTexture SpecularTexture
    {
      get
      {
        return specularTexture;
      }
      set
      {
        specularTexture = value;
      }
    }

    /// <summary>
    /// Texture for opacity.
    /// </summary>
    [Browsable(false)]
    public NovaTexture OpacityTexture
    {
      get
      {
        return opacityTexture;
      }
      set
      {
        opacityTexture = value;
      }
    }

    /// <summary>
    /// Texture for diffuse.
    /// </summary>
    [Browsable(false)]
    public NovaTexture DiffuseTexture
    {
      get
      {
        return diffuseTexture;
      }
      set
      {
        diffuseTexture = value;
      }
    }
    #endregion

    #region Override Methods
    /// <summary>
    /// Indicate if the material is transparent. 
    /// </summary>
    [Category("Options")]
    public override bool IsTransparent
    {
      get
      {
        // Exact comparison: any stored alpha other than 1.0, even 0.999, makes the material
        // transparent.
        return !(Alpha == 1.0f);
      }
    }

    /// <summary>
    /// Indicate if the material is an opacity.
    /// </summary>
    [Category("Options")]
    public override bool IsOpacity
    {
      get
      {
        return HasAlphaTexture;
      }
    }

    /// <summary>
    /// Indicate if the material is specular.
    /// </summary>
    [Category("Infos")]
    public bool IsSpecular
    {
      get
      {
        bool result;

        // LoadMXB stores the specular colour already multiplied by its strength, so a loaded
        // strength of 0 makes this false.
        if (material.SpecularColor.Red == 0.0f && material.SpecularColor.Green == 0.0f &&
            material.SpecularColor.Blue == 0.0f) result = false; else result = true;

        return result;
      }
    }
    #endregion

    #region Other properties
    /// <summary>
    /// Empty material.
    /// </summary>
    [Browsable(false)]
    public static NovaFVFMaterial EmptyMaterial
    {
      get
      {
        return emptyMaterial;
      }
    }

    /// <summary>
    /// Direct X Material.
    /// </summary>
    internal Material DirectXMaterial
    {
      get
      {
        return material;
      }
      set
      {
        // Every colour property reads and writes this field, so replacing it replaces all of their
        // values at once.
        material = value;
      }
    }

    /// <summary>
    /// Selft illumination floating interpolator.
    /// </summary>
    [Browsable(false)]    
    public NovaFloatInterpolator SelfIlluminationInterpolator
    {
      get
      {
        return itpSelfIllumination;
      }
      set
      {
        itpSelfIllumination = value;
      }
    }
    #endregion

    #region Override Main methods
    /// <summary>
    /// Render the subobject width.
    /// </summary>
    /// <param name="subobject">Subobject where is the material.</param>
    /// <param name="enableLights">Enable light or not.</param>
    /// <param name="previousSubobject">Previous subobject (to optimize).</param>
    public override void Render(NovaSubObject subobject, bool enableLights, NovaSubObject previousSubobject)
    {
      // PreparePipeline runs before any state is chosen, and RestorePipeline near the end undoes
      // what it and AffectTextures changed.
      PreparePipeline(subobject);
      NovaObject parent = subobject.Parent;
      bool oldAlphaBlend = false, oldAlphaTest = false;
      bool oldfog = DranoLiaCore.Fog;

      if (enableLights)
      {
        // With lights enabled, previousSubobject must be non-null since its Parent is read here.
        // hasChange is true when NeedChange reports a difference or vertex painting differs
        // between the two objects.
        bool hasChange = NeedChange(subobject, previousSubobject) || (previousSubobject.Parent.VertexPaint != subobject.Parent.VertexPaint);

        // Textures are also rebuilt when the EMBM setting differs, or when either object mirrors,
        // since each object has its own render texture. Otherwise the stage setup and need-pass
        // flags from the last AffectTextures call are reused.
        if (hasChange || (previousSubobject.Parent.DisableEMBM != parent.DisableEMBM && DranoLiaCore.IsEMBMPresent) ||
          (previousSubobject.Parent.Mirror) || parent.Mirror)
        {
          AffectTextures(subobject);
        }
        // Affect material
        if (hasChange || previousSubobject.Visibility != subobject.Visibility) AffectMaterial(subobject);

        // Active Additionnals lights
        foreach (NovaLight light in subobject.Parent.AdditionnalsLights)
        {
          // The parent's extra lights are on only for this draw and are switched off again at the
          // end of Render.
          light.Actived = true;
        }
      }
      else
      {
        // The unlit branch always rebuilds textures and material with emissive and ambient
        // suppressed, and both settings are put back right after.
        bool oldEmissiveChannel = DranoLiaCore.EmissiveChannel;
        DranoLiaCore.EmissiveChannel = false; // no emissive for shadow
        useAmbient = false;
        AffectTextures(subobject);
        AffectMaterial(subobject);

        DranoLiaCore.EmissiveChannel = oldEmissiveChannel;
        useAmbient = true;

        // The reflection stage is switched to LightLevel with a zero texture factor. This is
        // skipped when Dot3 needs TFactor for the light vector or when the object uses true
        // reflection.
        if (!needBumpVectorGeneration && reflectionLevel > -1 && !parent.UseTrueReflection)
        {
          DranoLiaCore.TFactor = 0x0; // Disable scaliad textures
          DranoLiaCore.SetTextureType(reflectionLevel, DranoLiaCore.NovaTextureOperations.LightLevel, 0, null);
        }

        if (DranoLiaCore.Fog)
        {
          // Fog is turned off for the unlit draw and restored from oldfog at the end of Render.
          DranoLiaCore.Fog = false;
        }
      }

      // The light vector is packed just before the draw, after AffectTextures and the unlit branch
      // have done their own TFactor writes.
      if (needBumpVectorGeneration) GenerateBumpLightVector(parent);
      DranoLiaCore.SendDrawOrder(subobject);

      // Opacity two passes trick ('Depth write for transparents' trick)
      if (!parent.DisableDepthWrite && DranoLiaCore.OpacityChannel && subobject.IsOpacity && parent.MultiPass && !subobject.IsTransparent && !parent.FirstRender)
      {
        // The second draw only writes depth: alpha test against the parent's threshold, colour
        // writes off, and blending off where colour writes can be disabled. Afterwards depth
        // writes are left off and blending and colour writes on.
        DranoLiaCore.AlphaTest = true;
        DranoLiaCore.AlphaTestValue = parent.AlphaTestValue;
        DranoLiaCore.DepthWrite = true;
        if (DranoLiaCore.CanDisableColorWrite) DranoLiaCore.AlphaBlend = false;
        DranoLiaCore.ColorWrite = false;
        DranoLiaCore.SendDrawOrder(subobject);
        DranoLiaCore.AlphaTest = false;
        if (DranoLiaCore.CanDisableColorWrite) DranoLiaCore.AlphaBlend = true;
        DranoLiaCore.ColorWrite = true;
        DranoLiaCore.DepthWrite = false;
      }

      // Additionnals Passes
      if (needAmbientPass || needEmissivePass || needSpecularPass || needReflectionPass || needBumpPass)
      {
        // Extra passes are blended over the first draw, with an Equal depth test for opaque
        // surfaces; blend and test states saved here are restored after RestorePipeline.
        if (!subobject.IsTransparent) DranoLiaCore.DepthBufferFunction = Compare.Equal;
        oldAlphaBlend = DranoLiaCore.AlphaBlend; oldAlphaTest = DranoLiaCore.AlphaTest;
        DranoLiaCore.AlphaBlend = true; DranoLiaCore.AlphaTest = false;
      }
      // The else pairs with the inner if, so the pass is drawn now only when the parent does not
      // defer passes. When it does, the Contains check and the subobject flag keep repeated
      // renders from queuing it twice.
      if (needBumpPass) if (parent.NeedAdditionnalsPasses)
      {
        if (!subobject.NeedBumpPass)
        {
          if (!subobjectForAdditionnalsPasses.Contains(subobject)) subobjectForAdditionnalsPasses.Add(subobject);
          subobject.NeedBumpPass = true;
        }
      }
      else ProcessAdditionnalPass(subobject, AdditionnalPasses.Bump);

      if (needAmbientPass) if (parent.NeedAdditionnalsPasses)
      {
        if (!subobject.NeedAmbientPass)
        {
          if (!subobjectForAdditionnalsPasses.Contains(subobject)) subobjectForAdditionnalsPasses.Add(subobject);
          subobject.NeedAmbientPass = true;
        }
      }
      else ProcessAdditionnalPass(subobject, AdditionnalPasses.Ambient);

      if (needReflectionPass) if (parent.NeedAdditionnalsPasses)
      {
        if (!subobject.NeedReflectionPass)
        {
          if (!subobjectForAdditionnalsPasses.Contains(subobject)) subobjectForAdditionnalsPasses.Add(subobject);
          subobject.NeedReflectionPass = true;
        }
      }
      else ProcessAdditionnalPass(subobject, AdditionnalPasses.Reflection);

      // Emissive and specular passes are never deferred and are skipped entirely in the unlit
      // branch.
      if (needEmissivePass && enableLights) ProcessAdditionnalPass(subobject, AdditionnalPasses.Emissive);

      if (needSpecularPass && enableLights) ProcessAdditionnalPass(subobject, AdditionnalPasses.Specular);

      RestorePipeline(subobject);

      if (needAmbientPass || needEmissivePass || needSpecularPass || needReflectionPass || needBumpPass)
      {
        if (!subobject.IsTransparent) DranoLiaCore.DepthBufferFunction = Compare.LessEqual;
        DranoLiaCore.AlphaBlend = oldAlphaBlend; DranoLiaCore.AlphaTest = oldAlphaTest;
        NovaMaterial.CachedSubobject = null;
      }

      // Enable lights 
      if (!enableLights) DranoLiaCore.Fog = oldfog;
      else
      {
        // Deactive Additionnals lights
        foreach (NovaLight light in subobject.Parent.AdditionnalsLights)
        {
          light.Actived = false;
        }
      }
    }

    /// <summary>
    /// Prepare the pipeline to render the subobject.
    /// </summary>
    /// <param name="subobject">Subobject to render.</param>
    protected override void PreparePipeline(NovaSubObject subobject)
    {
      base.PreparePipeline(subobject);
      DranoLiaCore.SetWorldMatrix(subobject.Parent);
      // Objects at infinite distance use the view matrix without translation; RestorePipeline
      // switches back to the full one.
      if (subobject.Parent.InfiniteDistance)
      {
        DranoLiaCore.D3DDevice.Transform.View = DranoLiaCore.ViewMatrixNoTrans;
      }
      DranoLiaCore.FVF = subobject.Parent.FVF;
    }

    /// <summary>
    /// Restore the pipeline to render an other subobject with a different material.
    /// </summary>
    /// <param name="subobject">Subobject rendered with the material.</param>
    protected override void RestorePipeline(NovaSubObject subobject)
    {
      base.RestorePipeline(subobject);
      if (subobject.Parent.InfiniteDistance)
      {
        DranoLiaCore.D3DDevice.Transform.View = DranoLiaCore.ViewMatrix;
      }

      // Lighting
      if (subobject.Parent.VertexPaint && !subobject.Parent.ShadeAndPaint && DranoLiaCore.VertexPaintChannel && DranoLiaCore.Textures && Enabled)
      {
        // This matches the condition under which AffectTextures saved oldLightState, so lighting
        // is restored only after that branch switched it off.
        DranoLiaCore.Lighting = oldLightState;
        NovaMaterial.CachedSubobject = null;
      }

      if (subobject.Parent.UseTrueReflection && reflectionLevel > -1)
        NovaMaterial.CachedSubobject = null;
    }

    /// <summary>
    /// Load NOVA Ω FVFMaterial from a MXB stream.
    /// </summary>
    /// <param name="reader">BinaryReader containing the stream of data.</param>
    protected internal override void LoadMXB(BinaryReader reader)
    {
      base.LoadMXB(reader);

      // Converted files carry four strings and two floats, which are read and discarded.
      if (isConverted)
      {
        NovaResourceManager.ReadString(reader);
        NovaResourceManager.ReadString(reader);
        NovaResourceManager.ReadString(reader);
        NovaResourceManager.ReadString(reader);
        reader.ReadSingle(); reader.ReadSingle(); 
      }

      // Bit 1 disables culling, bit 2 selects flat shading and bit 4 wireframe, so 5 means no
      // culling in wireframe; clear bits leave the current values untouched.
      int flags = reader.ReadInt32();
      if ((flags & 1) != 0) CullMode = Cull.None;
      if ((flags & 2) != 0) ShadeMode = ShadeMode.Flat;
      if ((flags & 4) != 0) FillMode = FillMode.WireFrame;

      material.AmbientColor = NovaResourceManager.ReadColorValue(reader);
      material.DiffuseColor = NovaResourceManager.ReadColorValue4(reader);
      // Sharpness is stored as a fraction of 128: 0.5 loads as 64, and SaveMXB divides by 128
      // again.
      material.SpecularSharpness = reader.ReadSingle() * 128.0f;
      // The specular colour is multiplied by the stored strength: strength 0.5 and colour (1, 0.8,
      // 0) give (0.5, 0.4, 0). SaveMXB then writes strength 1 with the multiplied colour, so a
      // saved file reloads to the same values.
      float specularStrength = reader.ReadSingle();
      float sr = reader.ReadSingle() * specularStrength;
      float sg = reader.ReadSingle() * specularStrength;
      float sb = reader.ReadSingle() * specularStrength;
      material.SpecularColor = new ColorValue(sr, sg, sb);
      material.EmissiveColor = NovaResourceManager.ReadColorValue(reader);
      selfIllumination = reader.ReadSingle();
      slidingFriction = reader.ReadSingle();
      friction = reader.ReadSingle();
      restitution = reader.ReadSingle();

      // Each slot gets a new texture object, so after loading these fields are non-null; the slot
      // order must match SaveMXB.
      ambientTexture = new NovaTexture();
      ambientTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);
      diffuseTexture = new NovaTexture();
      diffuseTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);
      specularTexture = new NovaTexture();
      specularTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, true);
      opacityTexture = new NovaTexture();
      opacityTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, true);
      bumpTexture = new NovaTexture();
      bumpTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.GenerateNormalMap);
      reflectionTexture = new NovaTexture();
      reflectionTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.None);
      // Refraction exists only in converted files. SaveMXB writes neither it nor the discarded
      // legacy fields, so a saved file uses the unconverted layout.
      if (isConverted)
      {
        refractionTexture = new NovaTexture();
        refractionTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, NovaTexture.NovaConvertTextureType.None);
      }
      emissiveTexture = new NovaTexture();
      emissiveTexture.LoadMXB(reader, ParentScene.AnimationKeyMax, false);

      // Animation
      itpSelfIllumination.Init(reader.ReadInt32(), ParentScene.AnimationKeyMax, reader);
    }

    /// <summary>
    /// Save NOVA Ω FVFMaterial to a MXB stream.
    /// </summary>
    /// <param name="writer">BinaryWriter where saving data.</param>
    /// <param name="options">Extra options for saving.</param>
    protected internal override void SaveMXB(BinaryWriter writer, NovaScene.SaveOptions options)
    {
      base.SaveMXB(writer, options);

      // Attributes
      int flags = 0;
      flags += (CullMode == Cull.None) ? 1 : 0;
      flags += (ShadeMode == ShadeMode.Flat) ? 2 : 0;
      flags += (FillMode == FillMode.WireFrame) ? 4 : 0;
      writer.Write(flags);

      NovaResourceManager.WriteColorValue(writer, material.AmbientColor);
      NovaResourceManager.WriteColorValue4(writer, material.DiffuseColor);
      // Strength is written as 1 because the colour written next already includes it.
      writer.Write(material.SpecularSharpness / 128.0f); writer.Write(1.0f);
      NovaResourceManager.WriteColorValue(writer, material.SpecularColor);
      NovaResourceManager.WriteColorValue(writer, material.EmissiveColor);
      writer.Write(selfIllumination);
      writer.Write(slidingFriction);
      writer.Write(friction);
      writer.Write(restitution);

      // Textures    
      if (ambientTexture != null) ambientTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      // An empty slot is written as a short None texture type, so every slot keeps its place in
      // the stream.
      if (diffuseTexture != null) diffuseTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      if (specularTexture != null) specularTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      if (opacityTexture != null) opacityTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      if (bumpTexture != null) bumpTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      if (reflectionTexture != null) reflectionTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);
      if (emissiveTexture != null) emissiveTexture.SaveMXB(writer, options, ParentScene); else writer.Write((short)NovaTexture.NovaTextureType.None);

      // Animation
      itpSelfIllumination.SaveMXB(writer);
    }
    #endregion

    #region Override animation methods
    /// <summary>
    /// Returns the texture supplying alpha: nothing unless IsOpacity, then the diffuse texture if
    /// it has alpha, else the opacity texture only if it has alpha.
    /// </summary>
    public override NovaTexture AlphaTexture
    {
      get
      {
        // In use ?
        if (!IsOpacity) return null;
        else if (diffuseTexture != null && diffuseTexture.HasAlpha) return diffuseTexture;
        else if (opacityTexture != null && opacityTexture.HasAlpha) return opacityTexture;
        return null;
      }
    }

    /// <summary>
    /// Animate the NovaFVFMaterial to the specified step and level.
    /// </summary>
    /// <param name="level">Animation level.</param>
    /// <param name="step">Key frame where animating.</param>
    /// <returns>true if it fetchs new data.</returns>
    public override bool Animate(int level, int step)
    {
      // Stops when the base class reports no new data; otherwise each present texture, the
      // bump-environment copy included, moves to animationActualKey.
      if (!base.Animate(level, step)) return false;

      // Textures
      if (ambientTexture != null) ambientTexture.Animate(animationActualKey);
      if (diffuseTexture != null) diffuseTexture.Animate(animationActualKey);
      if (specularTexture != null) specularTexture.Animate(animationActualKey);
      if (opacityTexture != null) opacityTexture.Animate(animationActualKey);
      if (bumpTexture != null) bumpTexture.Animate(animationActualKey);
      if (bumpEnvTexture != null) bumpEnvTexture.Animate(animationActualKey);
      if (reflectionTexture != null) reflectionTexture.Animate(animationActualKey);
      if (emissiveTexture != null) emissiveTexture.Animate(animationActualKey);

      // Interpolators
      if (itpSelfIllumination.Ready) selfIllumination = itpSelfIllumination.GetValue(animationActualKey);
      return true;
    }

    /// <summary>
    /// Reset interpolators to default value.
    /// </summary>
    public override void ResetInterpolators()
    {
      // Textures
      if (ambientTexture != null) ambientTexture.ResetInterpolators();
      if (diffuseTexture != null) diffuseTexture.ResetInterpolators();
      if (specularTexture != null) specularTexture.ResetInterpolators();
      if (opacityTexture != null) opacityTexture.ResetInterpolators();
      if (bumpTexture != null) bumpTexture.ResetInterpolators();
      if (bumpEnvTexture != null) bumpEnvTexture.ResetInterpolators();
      if (reflectionTexture != null) reflectionTexture.ResetInterpolators();
      if (emissiveTexture != null) emissiveTexture.ResetInterpolators();

      // Interpolators
      itpSelfIllumination.Reset();
    }
    #endregion

    #region Override disposable methods
    /// <summary>
    /// Clean up all DirectX ressources in this material.
    /// </summary>
    public override void Dispose()
    {
      // Releases each texture slot, including the bump-environment copy and the refraction
      // texture; the fields keep their references afterwards.
      if (ambientTexture != null) ambientTexture.Dispose();
      if (diffuseTexture != null) diffuseTexture.Dispose();
      if (specularTexture != null) specularTexture.Dispose();
      if (opacityTexture != null) opacityTexture.Dispose();
      if (bumpTexture != null) bumpTexture.Dispose();
      if (bumpEnvTexture != null) bumpEnvTexture.Dispose();
      if (reflectionTexture != null) reflectionTexture.Dispose();
      if (refractionTexture != null) refractionTexture.Dispose();
      if (emissiveTexture != null) emissiveTexture.Dispose();
    }
    #endregion

    #region Additionnals methods
    /// <summary>
    /// Process an additionnal pass.
    /// </summary>
    /// <param name="subobject">Subobject to process.</param>
    /// <param name="pass">Pass id.</param>
    void ProcessAdditionnalPass(NovaSubObject subobject, AdditionnalPasses pass)
    {
      // Each pass binds its texture at stage 0, closes the chain with None, draws once, then
      // restores lighting and fog. Callers enable blending and set the depth test beforehand.
      bool oldlight = DranoLiaCore.Lighting;
      bool oldfog = DranoLiaCore.Fog;
      int currentTexture = 0;
      NovaObject parent = subobject.Parent;

      // Fog is off for the pass and is turned back on at the end only if it was on before.
      if (oldfog) DranoLiaCore.Fog = false;
      switch (pass)
      {
        case AdditionnalPasses.Bump:
          DranoLiaCore.Lighting = false;
          // Modulate blending multiplies the bump result into the colour already drawn, with
          // lighting off so only the texture result counts.
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Modulate;
          GenerateBumpLightVector(parent);
          DranoLiaCore.SetTexture(ref currentTexture, bumpTexture, DranoLiaCore.NovaTextureOperations.Bump);
          DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
          DranoLiaCore.SendDrawOrder(subobject);
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
          break;

        case AdditionnalPasses.Ambient:
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Modulate;
          DranoLiaCore.Lighting = false;
          DranoLiaCore.SetTexture(ref currentTexture, ambientTexture, DranoLiaCore.NovaTextureOperations.TextureOnly);
          DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
          DranoLiaCore.SendDrawOrder(subobject);
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
          break;

        case AdditionnalPasses.Emissive:
          // Emissive is added with OneOne blending. If an opacity texture was used in the main
          // draw, blending switches to SourceOne and the opacity texture takes stage 0, moving the
          // emissive map to stage 1.
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.OneOne;
          DranoLiaCore.Lighting = false;
          if (opacityUsed)
          {
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.SourceOne;
            DranoLiaCore.SetTexture(ref currentTexture, opacityTexture, DranoLiaCore.NovaTextureOperations.Opacity);
          }
          DranoLiaCore.SetTexture(ref currentTexture, emissiveTexture, DranoLiaCore.NovaTextureOperations.Diffuse);
          DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
          DranoLiaCore.SendDrawOrder(subobject);
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
          break;

        case AdditionnalPasses.Specular:
          // Lighting is left as it was and vertex specular is turned on, with TFactor zeroed and
          // SourceOne blending adding the result onto the frame.
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.SourceOne;
          DranoLiaCore.Specular = true;
          DranoLiaCore.TFactor = 0;
          DranoLiaCore.SetTexture(ref currentTexture, SpecularTexture, DranoLiaCore.NovaTextureOperations.Specular);
          DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
          DranoLiaCore.SendDrawOrder(subobject);
          DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.Standard;
          break;

        case AdditionnalPasses.Reflection:
          NovaTexture reflectionSource = null;
          // Picks the source with the same test as AffectTextures, so this pass draws the
          // reflection that did not fit there.
          if ((subobject.Parent.Mirror && DranoLiaCore.Mirrors) || (reflectionTexture.IsCubeRender && DranoLiaCore.IsCubeMapPresent && subobject.Parent.UseTrueReflection))
            reflectionSource = subobject.Parent.RenderTexture;
          else reflectionSource = ReflectionTexture;

          // reflectionSource is dereferenced without a check, so this pass assumes that
          // AffectTextures found a usable reflection source.
          DranoLiaCore.TFactor = new ColorValue(reflectionSource.Level, reflectionSource.Level, reflectionSource.Level, reflectionSource.Level).ToArgb();
          DranoLiaCore.Lighting = false;
          // Additive reflections are added as they are; others are weighted by the Level packed
          // into TFactor.
          if (reflectionSource.ReflectionType == NovaTexture.NovaTextureReflectionType.Additive)
          {
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.OneOne;
            DranoLiaCore.SetTexture(ref currentTexture, reflectionSource, DranoLiaCore.NovaTextureOperations.TextureOnly);
          }
          else
          {
            DranoLiaCore.AlphaBlendType = DranoLiaCore.AlphaBlendTypes.SourceOne;
            DranoLiaCore.SetTexture(ref currentTexture, reflectionSource, DranoLiaCore.NovaTextureOperations.ReflectionWithAlphaFactor);
          }
          DranoLiaCore.SetTexture(ref currentTexture, null, DranoLiaCore.NovaTextureOperations.None);
          DranoLiaCore.SendDrawOrder(subobject);
          break;
      }
      DranoLiaCore.Lighting = oldlight;
      if (oldfog) DranoLiaCore.Fog = true;
    }

    /// <summary>
    /// Identifies one extra pass. ProcessAdditionnalsPasses runs the deferrable ones in the order
    /// Bump, Ambient, Reflection, whatever the declaration order here.
    /// </summary>
    internal enum AdditionnalPasses
    {
      Ambient,
      Emissive,
      Specular,
      Reflection,
      Bump
    }
    #endregion
  }
}
