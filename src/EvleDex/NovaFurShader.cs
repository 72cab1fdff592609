/*
 * Draws a fur material as a stack of shells. The mesh is rendered once per layer (extrusionsCount
 * times) through a Direct3D effect, with a different ScaleFactor per layer and a generated texture
 * of fur-coloured speckles on a fully transparent ground. Each option setter rebuilds only what it
 * affects: the speckle texture (ComputeTexture), the per-layer factors (ComputeScaleFactors) or
 * the texture matrix (ComputeTextureMatrix). LoadMXB and SaveMXB move the settings in one fixed
 * order. The light is stored as an ID and resolved from the scene only while drawing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Vector3 = Microsoft.DirectX.Vector3;

namespace EvleDex
{
  public class NovaFurShader : NovaShaderMaterial
  {
    /// <summary>
    /// Complete makes ComputeTexture scatter speckles at random over the whole texture; any other
    /// value, including the field's default 0, which matches neither member, takes the
    /// one-speckle-per-grid-cell path.
    /// </summary>
    public enum RepartitionTypes
    {
      Complete = 1,
      Uniform = 2,
    }

    private RepartitionTypes repartition;
    /// <summary>
    /// Number of shells drawn per Render call, and the length of scaleFactors.
    /// </summary>
    private int extrusionsCount = 16;
    private float furLength = 1.0f;
    /// <summary>
    /// MinExp and MaxExp bound the exponents that ComputeScaleFactors turns into per-shell factors.
    /// </summary>
    private float minExp = -0.7f;
    private float maxExp = 0.1f;
    private int textureWidth = 256;
    private int textureHeight = 256;
    /// <summary>
    /// Size in pixels of the speckle grid; it also divides the texture size to give the random
    /// speckle count.
    /// </summary>
    private int dispersion = 10;
    private float furAlpha = 0.8f;
    private float uscale = 1.5f;
    private float vscale = 1.5f;
    /// <summary>
    /// Its Alpha is overwritten by both buffer builders and ends at furAlpha, so the FurColor
    /// getter reports that alpha.
    /// </summary>
    private ColorValue furColor = new ColorValue(0.4f, 0.4f, 0.4f);
    /// <summary>
    /// One value per shell, indexed by Render from 0 to extrusionsCount - 1; only ever replaced
    /// whole, so its length follows the count.
    /// </summary>
    private float[] scaleFactors;

    [Browsable(false)]
    public NovaLight Light
    {
      get => light;
      set
      {
        // The technique switch reads lightID, so a light set here is kept under both.
        light = value;
        lightID = value == null ? 0 : value.ID;
      }
    }

    [Category("Options")]
    public Color FurColor
    {
      get => Color.FromArgb(furColor.ToArgb());
      set
      {
        furColor = ColorValue.FromColor(value);
        // Rebuilds the texture, which also draws a new random speckle pattern.
        ComputeTexture();
      }
    }

    [Category("Options")]
    public int TextureWidth
    {
      get => textureWidth;
      set
      {
        textureWidth = value;
        ComputeTexture();
      }
    }

    [Category("Options")]
    public int TextureHeight
    {
      get => textureHeight;
      set
      {
        textureHeight = value;
        ComputeTexture();
      }
    }

    [Category("Options")]
    public int Dispersion
    {
      get => dispersion;
      set
      {
        // Refused below 1, as CheckLoadedSizes refuses it in a file: no speckle cell has a size of 0.
        if (value <= 0) throw new ArgumentOutOfRangeException(nameof(Dispersion));
        dispersion = value;
        ComputeTexture();
      }
    }

    [Category("Options")]
    public float FurAlpha
    {
      get => furAlpha;
      set
      {
        furAlpha = value;
        ComputeTexture();
      }
    }

    [Category("Options")]
    public float UScale
    {
      get => uscale;
      set
      {
        uscale = value;
        // Leaves the texture pixels alone; only the texture's scale and the effect's FurMatrix
        // change.
        ComputeTextureMatrix();
      }
    }

    [Category("Options")]
    public float VSCale
    {
      get => vscale;
      set
      {
        vscale = value;
        ComputeTextureMatrix();
      }
    }

    [Category("Options")]
    public RepartitionTypes Repartition
    {
      get => repartition;
      set
      {
        repartition = value;
        ComputeTexture();
      }
    }

    [Category("Options")]
    public int ExtrusionsCount
    {
      get => extrusionsCount;
      set
      {
        // Refused below 1, as CheckLoadedSizes refuses it in a file.
        if (value <= 0) throw new ArgumentOutOfRangeException(nameof(ExtrusionsCount));
        extrusionsCount = value;
        // Rebuilding here keeps scaleFactors as long as the loop bound in Render.
        ComputeScaleFactors();
      }
    }

    [Category("Options")]
    public float FurLength
    {
      get => furLength;
      set
      {
        furLength = value;
        ComputeScaleFactors();
      }
    }

    [Category("Options")]
    public float MinExp
    {
      get => minExp;
      set
      {
        minExp = value;
        ComputeScaleFactors();
      }
    }

    [Category("Options")]
    public float MaxExp
    {
      get => maxExp;
      set
      {
        maxExp = value;
        ComputeScaleFactors();
      }
    }

    /// <summary>
    /// Effect parameter and technique handles, looked up once in the constructor and reused by
    /// every PreparePipeline call.
    /// </summary>
    private EffectHandle worldViewProjectionHandle, worldHandle, scaleHandle;
    private EffectHandle furTextureHandle, mainTechnique, lightTechnique;
    private EffectHandle eyePosHandle = null, fogStartHandle = null, fogEndHandle = null;
    private EffectHandle omniLightHandle, lightWSHandle, lightColorHandle;

    private NovaTexture furTexture = null;
    private NovaLight light = null;
    /// <summary>
    /// Zero means no light. Otherwise PreparePipeline looks the light up in the scene the first
    /// time it draws and caches it in light.
    /// </summary>
    private int lightID = 0;

    /// <summary>
    /// The order is needed: vertexElements must exist before ComputeVertexDeclaration, and
    /// ComputeTexture must run before ComputeTextureMatrix, which returns early while furTexture is
    /// null.
    /// </summary>
    public NovaFurShader(string name, NovaScene scene)
      : base(name, "EvleDex.Materials.Shaders.Fx.fur.fx", null, scene, true)
    {
      worldViewProjectionHandle
        = effect.GetParameter(null, "WorldViewProj");
      worldHandle
        = effect.GetParameter(null, "World");

      // Position at byte 0 and normal at byte 12; texture coordinates are read from byte 36, so
      // bytes 24 to 35 of each vertex are not part of this declaration.
      vertexElements = new[]
      {
        new VertexElement(0, 0, DeclarationType.Float3,
          DeclarationMethod.Default,
          DeclarationUsage.Position, 0),
        new VertexElement(0, 12, DeclarationType.Float3,
          DeclarationMethod.Default,
          DeclarationUsage.Normal, 0),
        new VertexElement(0, 36, DeclarationType.Float2,
          DeclarationMethod.Default,
          DeclarationUsage.TextureCoordinate, 0),
        VertexElement.VertexDeclarationEnd
      };
      ComputeVertexDeclaration();
      SelectActiveTechnique();

      scaleHandle
        = effect.GetParameter(null, "ScaleFactor");

      furTextureHandle
        = effect.GetParameter(null, "FurTexture");

      omniLightHandle
        = effect.GetParameter(null, "OmniLight");
      lightWSHandle
        = effect.GetParameter(null, "Light_WS");
      lightColorHandle
        = effect.GetParameter(null, "LightColor");

      eyePosHandle
        = effect.GetParameter(null, "eyePos");
      fogStartHandle
        = effect.GetParameter(null, "fogStart");
      fogEndHandle
        = effect.GetParameter(null, "fogEnd");

      mainTechnique
        = effect.GetTechnique("FurTechnique");
      lightTechnique
        = effect.GetTechnique("FurTechniqueLight");

      // The shells and fur texture of the default settings, as LoadMXB builds them.
      ComputeTexture();
      ComputeScaleFactors();
      ComputeTextureMatrix();
    }

    [Category("Infos")]
    public override bool IsTransparent => true;

    [Category("Infos")]
    public override bool IsOpacity => false;

    [Category("Infos")]
    public override bool IsSupported
    {
      get
      {
        // Needs a technique chosen by SelectActiveTechnique, vertex shader 1.1 or higher and pixel
        // shader 2.0 or higher; Render falls back to the empty material otherwise.
        if (activeTechnique == null)
          return false;
        else if (DranoLiaCore.VertexShaderVersion < new Version(1, 1))
          return false;
        else if (DranoLiaCore.PixelShaderVersion < new Version(2, 0))
          return false;
        else
          return true;
      }
    }

    public override bool Animate(int level, int step)
    {
      // Adds nothing to the base animation; the base result is passed through.
      if (!base.Animate(level, step))
        return false;
      return true;
    }

    /// <summary>
    /// Loads the matrices, the camera position and fog range (the camera's near and far planes)
    /// into the effect, then picks the lit or unlit technique.
    /// </summary>
    protected override void PreparePipeline(NovaSubObject subobject)
    {
      base.PreparePipeline(subobject);

      var world = ComputeWorldMatrix(subobject.Parent);
      effect.SetValue(worldViewProjectionHandle,
        world * DranoLiaCore.TransformMatrix);
      effect.SetValue(worldHandle, world);

      Vector3 cameraWorldPos = ParentScene.ActiveCamera.GlobalPosition;
      AffectVector3(eyePosHandle, cameraWorldPos);
      effect.SetValue(fogStartHandle, ParentScene.ActiveCamera.NearPlane);
      effect.SetValue(fogEndHandle, ParentScene.ActiveCamera.FarPlane);

      // The lit technique is used only when a light ID is set, global lighting is on, the light
      // exists and it is enabled; every other case uses the plain technique.
      if (lightID == 0 || !DranoLiaCore.Lighting)
      {
        effect.Technique = mainTechnique;
      }
      else
      {
        // Looked up once; a value set through Light replaces this cache.
        if (light == null)
          light = ParentScene.GetLight(lightID);

        if (light == null || !light.Enabled)
        {
          effect.Technique = mainTechnique;
        }
        else
        {
          // Light colour is the diffuse colour times the multiplier, with alpha fixed at 1.
          // Example: red 0.5 with multiplier 2 gives red 1.0.
          ColorValue color;
          color = new ColorValue();
          color.Alpha = 1.0f;
          color.Red = light.Diffuse.Red * light.Multiplicator;
          color.Green = light.Diffuse.Green * light.Multiplicator;
          color.Blue = light.Diffuse.Blue * light.Multiplicator;
          effect.SetValue(lightColorHandle, color);

          effect.Technique = lightTechnique;

          // Directional lights pass their direction with OmniLight false; all other types pass a
          // position with OmniLight true.
          if (Light.Type == LightType.Directional)
          {
            AffectVector3(lightWSHandle, light.DirectionForPipeline);
            effect.SetValue(omniLightHandle, false);
          }
          else
          {
            AffectVector3(lightWSHandle, light.PositionForPipeline);
            effect.SetValue(omniLightHandle, true);
          }
        }
      }

      DranoLiaCore.CleanTextureStages();
    }

    protected override void RestorePipeline(NovaSubObject subobject)
    {
      base.RestorePipeline(subobject);
      DranoLiaCore.ResetTexturesCaches();
    }

    /// <summary>
    /// Draws the whole shell stack for one subobject, or hands it to the empty material when the
    /// shader is unsupported or disabled.
    /// </summary>
    public override void Render(NovaSubObject subobject,
      bool enableLights, NovaSubObject previousSubobject)
    {
      if ((!IsSupported) || (!Enabled))
      {
        NovaFVFMaterial.EmptyMaterial.Render(subobject,
          enableLights, previousSubobject);
      }
      else
      {
        // A mesh whose vertex stride differs from the expected layout is skipped entirely, with
        // nothing drawn.
        if (subobject.Parent.StrideSize != legalStrideSize)
          return;

        PreparePipeline(subobject);

        int numPasses;

        // The alpha-test switch is saved and restored after drawing; the reference value 1 set
        // below is left in place.
        bool previousAlphaTest = DranoLiaCore.AlphaTest;
        DranoLiaCore.AlphaTest = true;
        DranoLiaCore.AlphaTestValue = 1;

        numPasses = effect.Begin(0);

        // Each shell gets its own ScaleFactor and then every effect pass, so a call issues
        // extrusionsCount × numPasses draws.
        for (int i = 0; i < extrusionsCount; i++)
        {
          effect.SetValue(scaleHandle, scaleFactors[i]);

          Render(numPasses, subobject);
        }

        effect.End();
        RestorePipeline(subobject);

        DranoLiaCore.AlphaTest = previousAlphaTest;
      }
    }

    public override VertexFormats GetFVF(ref int strideSize)
    {
      // Reports the stride and format this material expects; Render compares the mesh stride with
      // the same legalStrideSize.
      strideSize = legalStrideSize;
      fvf = (VertexFormats.Position |
             VertexFormats.Normal |
             VertexFormats.Texture1);
      return fvf;
    }

    /// <summary>
    /// Half-open pixel ranges [imin, imax) and [jmin, jmax), matching Random.Next's exclusive upper
    /// bound.
    /// </summary>
    struct Cell
    {
      public int imin;
      public int imax;
      public int jmin;
      public int jmax;
    }

    /// <summary>
    /// The fields are read in exactly the order SaveMXB writes them; any change must be made on
    /// both sides.
    /// </summary>
    protected override internal void LoadMXB(System.IO.BinaryReader reader)
    {
      base.LoadMXB(reader);
      textureWidth = reader.ReadInt32();
      textureHeight = reader.ReadInt32();
      uscale = reader.ReadSingle();
      vscale = reader.ReadSingle();
      furLength = reader.ReadSingle();
      furColor = NovaResourceManager.ReadColorValue(reader);
      furAlpha = reader.ReadSingle();
      extrusionsCount = reader.ReadInt32();
      minExp = reader.ReadSingle();
      maxExp = reader.ReadSingle();
      dispersion = reader.ReadInt32();
      repartition = (RepartitionTypes) reader.ReadInt32();
      // Stored IDs are shifted by the scene's InternalIDDecal. A stored 0 becomes the decal
      // itself, which the next check maps back to 0, meaning no light.
      lightID = reader.ReadInt32() + ParentScene.InternalIDDecal;

      if (lightID == ParentScene.InternalIDDecal)
        lightID = 0;

      // Runs before any buffer is allocated, so bad sizes from a file fail with
      // InvalidDataException instead of during texture generation.
      CheckLoadedSizes();

      ComputeTexture();
      ComputeScaleFactors();
      ComputeTextureMatrix();
    }

    protected override internal void SaveMXB(System.IO.BinaryWriter writer,
      NovaScene.SaveOptions options)
    {
      // Writes the same fields in the same order that LoadMXB reads them.
      base.SaveMXB(writer, options);
      writer.Write(textureWidth);
      writer.Write(textureHeight);
      writer.Write(uscale);
      writer.Write(vscale);
      writer.Write(furLength);
      NovaResourceManager.WriteColorValue(writer, furColor);
      writer.Write(furAlpha);
      writer.Write(extrusionsCount);
      writer.Write(minExp);
      writer.Write(maxExp);
      writer.Write(dispersion);
      writer.Write((int) repartition);

      // A light not yet resolved (it is resolved only while drawing) keeps its loaded ID.
      if (light != null)
        writer.Write(light.ID);
      else
        writer.Write(lightID);
    }

    private void CheckLoadedSizes()
    {
      // The product is computed in long because an int would wrap: 65536 × 65536 exceeds
      // int.MaxValue. ComputeFurBufferUniform sizes an array by that product.
      if (textureWidth <= 0 || textureHeight <= 0 || dispersion <= 0 ||
          extrusionsCount <= 0 ||
          (long) textureWidth * textureHeight > int.MaxValue)
        throw new System.IO.InvalidDataException(
          "Invalid fur settings in scene file.");
    }

    /// <summary>
    /// Pushes the U/V scale into the fur texture and sends the resulting matrix to FurMatrix, which
    /// is looked up by name on every call.
    /// </summary>
    private void ComputeTextureMatrix()
    {
      if (furTexture == null)
        return;

      furTexture.UScale = uscale;
      furTexture.VScale = vscale;
      var mat = furTexture.ComputeTextureMatrix();
      effect.SetValue(effect.GetParameter(null, "FurMatrix"), mat);
    }

    private void ComputeScaleFactors()
    {
      // Depends on extrusionsCount being positive: zero makes factors[0] throw, and a negative count
      // makes the array allocation throw.
      var factors = new float[extrusionsCount];
      // Step between exponents. Example with the defaults (-0.7, 0.1, 16 layers): step = 0.8 / 16 =
      // 0.05, so the exponents run -0.7, -0.65, ... up to -0.05 and never reach maxExp itself.
      float step = Math.Abs(maxExp - minExp) / extrusionsCount;
      float lmax = (float) Math.Exp(maxExp);
      float val = minExp;

      for (int i = 0; i < extrusionsCount; i++)
      {
        factors[i] = val;
        val += step;
      }

      for (int i = 0; i < extrusionsCount; i++)
      {
        // Dividing by e^maxExp keeps every value below furLength, since the largest exponent used
        // is maxExp - step. With the defaults the last value is about e^-0.05 / e^0.1 ≈ 0.86 times
        // furLength.
        factors[i] =
          (float) Math.Exp(factors[i]) * furLength / lmax;
      }

      // Subtracting the first factor puts shell 0 at 0. With the defaults the first value is about
      // e^-0.8 ≈ 0.45, so the last shell ends near 0.86 - 0.45 ≈ 0.41 times furLength.
      var first = factors[0];

      for (int i = 0; i < extrusionsCount; i++)
      {
        factors[i] = factors[i] - first;
      }

      scaleFactors = factors;
    }

    /// <summary>
    /// Builds the pixel buffer for the chosen distribution, which replaces furTexture, then binds
    /// the new texture to the effect's FurTexture.
    /// </summary>
    private void ComputeTexture()
    {
      if (repartition == RepartitionTypes.Complete)
      {
        ComputeFurBufferRandom();
      }
      else
      {
        ComputeFurBufferUniform();
      }

      effect.SetValue(furTextureHandle, furTexture.DirectXTexture);
    }

    /// <summary>
    /// Fills the buffer with the fur colour at alpha 0, then stamps speckleCount random pixels at
    /// furAlpha.
    /// </summary>
    private void ComputeFurBufferRandom()
    {
      var map = new int[textureWidth, textureHeight];

      furColor.Alpha = 0.0f;
      var emptyPixVal = furColor.ToArgb();

      int i;
      int j;

      for (i = 0; i < textureWidth; i++)
      {
        j = 0;

        while (j < textureHeight)
        {
          map[i, j] = emptyPixVal;
          j++;
        }
      }

      furColor.Alpha = furAlpha;

      var pixVal = furColor.ToArgb();
      // A new Random for each rebuild, so every rebuild gives a different pattern.
      var rand = new Random();
      // Integer divisions: with the defaults, 256 / 10 = 25 gives 25 × 25 = 625 draws. Positions
      // may repeat, so fewer distinct pixels can result. A texture side smaller than dispersion
      // gives 0.
      int speckleCount = textureHeight / dispersion *
                (textureWidth / dispersion);
      var placed = 0;

      while (placed < speckleCount)
      {
        i = rand.Next(0, textureWidth);
        j = rand.Next(0, textureHeight);
        map[i, j] = pixVal;
        placed++;
      }

      ComputeTextureFromBuffer(map);
    }

    private void ComputeFurBufferUniform()
    {
      // Sized for one cell per pixel, which is enough for any dispersion of 1 or more. Only the
      // first cellCount entries get filled.
      var cells = new Cell[textureHeight * textureWidth];
      int i, j;
      int cellCount = 0;

      // Tiles the texture into dispersion-sized cells and clips the last row and column. Example:
      // width 256 with dispersion 10 gives starts 0 to 250, so 26 columns, the last one 6 pixels
      // wide.
      for (i = 0; i < textureWidth; i += dispersion)
      {
        for (j = 0; j < textureHeight; j += dispersion)
        {
          cells[cellCount].imin = i;
          cells[cellCount].jmin = j;
          cells[cellCount].imax = Math.Min(textureWidth,
            i + dispersion);
          cells[cellCount].jmax = Math.Min(textureHeight,
            j + dispersion);
          cellCount++;
        }
      }

      var buffer = new int[textureWidth, textureHeight];

      furColor.Alpha = 0.0f;

      var nullColor = furColor.ToArgb();

      for (i = 0; i < textureWidth; i++)
      {
        j = 0;

        while (j < textureHeight)
        {
          buffer[i, j] = nullColor;
          j++;
        }
      }

      var rand = new Random();

      furColor.Alpha = furAlpha;

      var color = furColor.ToArgb();
      var index = 0;

      // Exactly one speckle per cell. The cells do not overlap, so the texture gets cellCount
      // distinct fur pixels (676 with the defaults).
      while (index < cellCount)
      {
        i = rand.Next(cells[index].imin, cells[index].imax);
        j = rand.Next(cells[index].jmin, cells[index].jmax);
        buffer[i, j] = color;
        index++;
      }

      ComputeTextureFromBuffer(buffer);
    }

    /// <summary>
    /// Replaces furTexture with a new A8R8G8B8 texture of the buffer's size and copies the buffer
    /// into mip level 0, one ToArgb value per 4-byte texel.
    /// </summary>
    private void ComputeTextureFromBuffer(int[,] buffer)
    {
      if (furTexture != null)
        furTexture.Dispose();

      var pitch = 0;

      furTexture = new NovaTexture(
        buffer.GetLength(0),
        buffer.GetLength(1),
        false, Format.A8R8G8B8);

      var texture = furTexture.DirectXTexture as Texture;

      var gs = texture.LockRectangle(0,
        0, out pitch);

      // Row by row at the texture's pitch; the buffer is indexed [x, y].
      var row = new int[buffer.GetLength(0)];
      // Each row is copied from the [x, y] buffer into a contiguous array, then written at y ×
      // pitch. The locked rows can be wider than width × 4 bytes, so writing them back to back
      // would shift the rows.
      for (var y = 0; y < buffer.GetLength(1); y++)
      {
        for (var x = 0; x < row.Length; x++)
          row[x] = buffer[x, y];
        gs.Seek(y * pitch, System.IO.SeekOrigin.Begin);
        gs.Write(row);
      }

      texture.UnlockRectangle(0);
    }

    /// <summary>
    /// The base resources are released first, then the generated fur texture.
    /// </summary>
    public override void Dispose()
    {
      base.Dispose();

      if (furTexture != null)
        furTexture.Dispose();
    }
  }
}
