// Stand-in for Managed DirectX 9: Direct3DX effects (Effect, BaseEffect, EffectHandle, their descriptions,
// ShaderLoader, TextureShader). Nothing is compiled: an effect reports what its source declares at top level
// (parameters, annotations, initial values, techniques, passes) and keeps the values set on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>
    /// Effects here are parsed rather than compiled: FromString hands the source to EffectParser,
    /// takes the parameter and technique handles it records and selects the first technique. Values
    /// set later are stored in those handles and read back by the Get methods. BeginPass and
    /// EndPass only mark the effect as the device's active one, unlike D3DX, which applies the
    /// pass's render states and shaders to the device.
    /// </summary>
    public enum FX { None = 0, DoNotSaveState = 1, DoNotSaveShaderState = 2, DoNotSaveSamplerState = 4 }

    [Flags]
    public enum ShaderFlags
    {
        None = 0, Debug = 1, SkipValidation = 2, SkipOptimization = 4, PackMatrixRowMajor = 8, PackMatrixColumnMajor = 16,
        PartialPrecision = 32, NotCloneable = 0x800
    }

    public enum ParameterType
    {
        Void, Bool, Int, Float, String, Texture, Texture1D, Texture2D, Texture3D, TextureCube,
        Sampler, Sampler1D, Sampler2D, Sampler3D, SamplerCube, PixelShader, VertexShader
    }

    public enum ParameterClass { Scalar, Vector, MatrixRows, MatrixColumns, Object, Struct }

    public struct Macro { }

    public abstract class Include { }

    public sealed class EffectPool { }

    public struct EffectDescription
    {
        public int Parameters, Techniques;
    }

    public struct ParameterDescription
    {
        public string Name, Semantic;
        public ParameterType Type;
        public ParameterClass Class;
        public int Rows, Columns, Elements;
    }

    public struct TechniqueDescription
    {
        public string Name;
        public int Passes;
    }

    // One instance per parameter, annotation, technique or pass, so identity is equality.
    public sealed class EffectHandle
    {
        internal string Name, Semantic;
        internal ParameterType Type;
        internal ParameterClass Class;
        internal int Rows, Columns, Elements;
        internal object Value;  // float[] for bool/int/float data, string, or the texture set
        internal readonly List<EffectHandle> Annotations = new List<EffectHandle>();
        internal readonly List<EffectHandle> Passes = new List<EffectHandle>();

        internal EffectHandle() { }
    }

    public class BaseEffect
    {
        internal readonly List<EffectHandle> parameters = new List<EffectHandle>(), techniques = new List<EffectHandle>();

        internal BaseEffect() { }

        public EffectDescription Description => new EffectDescription { Parameters = parameters.Count, Techniques = techniques.Count };

        static EffectHandle At(List<EffectHandle> list, int index) => index >= 0 && index < list.Count ? list[index] : null;

        static EffectHandle Named(List<EffectHandle> list, string name) => list.Find(h => h.Name == name);

        /// <summary>
        /// A non-null parent gives null in this stub (here and in the overloads below), unlike
        /// D3DX, which returns the member of a struct parameter.
        /// </summary>
        public EffectHandle GetParameter(EffectHandle parent, int index) => parent == null ? At(parameters, index) : null;

        public EffectHandle GetParameter(EffectHandle parent, string name) => parent == null ? Named(parameters, name) : null;

        public EffectHandle GetParameterBySemantic(EffectHandle parent, string semantic) =>
            parent == null ? parameters.Find(h => string.Equals(h.Semantic, semantic, StringComparison.OrdinalIgnoreCase)) : null;

        public EffectHandle GetAnnotation(EffectHandle handle, string name) => handle == null ? null : Named(handle.Annotations, name);

        public EffectHandle GetTechnique(int index) => At(techniques, index);

        public EffectHandle GetTechnique(string name) => Named(techniques, name);

        public EffectHandle GetPass(EffectHandle technique, int index) => At(technique.Passes, index);

        public ParameterDescription GetParameterDescription(EffectHandle h) => new ParameterDescription
        {
            Name = h.Name, Semantic = h.Semantic, Type = h.Type, Class = h.Class, Rows = h.Rows, Columns = h.Columns, Elements = h.Elements
        };

        public TechniqueDescription GetTechniqueDescription(EffectHandle h) => new TechniqueDescription { Name = h.Name, Passes = h.Passes.Count };

        // Numeric data reads as D3DX converts it: nonzero is true, integers truncate, missing components are 0.
        static float Get(EffectHandle h, int i)
        {
            float[] a = (float[])h.Value;
            return i < a.Length ? a[i] : 0;
        }

        public bool GetValueBoolean(EffectHandle h) => Get(h, 0) != 0;

        public float GetValueFloat(EffectHandle h) => Get(h, 0);

        public int GetValueInteger(EffectHandle h) => (int)Get(h, 0);

        public int[] GetValueIntegerArray(EffectHandle h, int count)
        {
            int[] r = new int[count];
            for (int i = 0; i < count; i++) r[i] = (int)Get(h, i);
            return r;
        }

        public string GetValueString(EffectHandle h) => (string)h.Value;

        public Vector4 GetValueVector(EffectHandle h) => new Vector4(Get(h, 0), Get(h, 1), Get(h, 2), Get(h, 3));

        public ColorValue GetValueColor(EffectHandle h) => new ColorValue(Get(h, 0), Get(h, 1), Get(h, 2), Get(h, 3));

        // A null handle (a parameter the effect lacks) sets nothing.
        static void Set(EffectHandle h, params float[] v)
        {
            if (h == null) return;
            float[] a = (float[])h.Value;
            Array.Copy(v, a, Math.Min(v.Length, a.Length));
        }

        public void SetValue(EffectHandle h, bool value) => Set(h, value ? 1 : 0);

        public void SetValue(EffectHandle h, int value) => Set(h, value);

        public void SetValue(EffectHandle h, float value) => Set(h, value);

        public void SetValue(EffectHandle h, float[] value) => Set(h, value);

        public void SetValue(EffectHandle h, ColorValue c) => Set(h, c.Red, c.Green, c.Blue, c.Alpha);

        public void SetValue(EffectHandle h, Matrix m) => Set(h, m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

        public void SetValue(EffectHandle h, BaseTexture texture)
        {
            if (h != null) h.Value = texture;
        }
    }

    public sealed class Effect : BaseEffect
    {
        Device device;

        Effect() { }

        public EffectHandle Technique { get; set; }

        public static Effect FromStream(Device device, Stream stream, Macro[] preprocessorDefines, Include includeFile, ShaderFlags flags,
            EffectPool pool, out string compilationErrors) =>
            FromString(device, new StreamReader(stream).ReadToEnd(), preprocessorDefines, includeFile, flags, pool, out compilationErrors);

        // A source that does not parse gives null and the errors ("memory(line,column): error X3000: message").
        public static Effect FromString(Device device, string sourceData, Macro[] preprocessorDefines, Include includeFile, ShaderFlags flags,
            EffectPool pool, out string compilationErrors)
        {
            EffectParser parser;
            try
            {
                parser = new EffectParser(sourceData);
            }
            catch (EffectParser.SyntaxError e)
            {
                compilationErrors = e.Message;
                return null;
            }
            compilationErrors = "";
            Effect effect = new Effect { device = device };
            effect.parameters.AddRange(parser.Parameters);
            effect.techniques.AddRange(parser.Techniques);
            effect.Technique = effect.GetTechnique(0);
            return effect;
        }

        // The stand-in device runs shader model 3, so every technique is valid.
        public bool IsTechniqueValid(EffectHandle technique) => techniques.Contains(technique);

        public EffectHandle FindNextValidTechnique(EffectHandle technique) =>
            technique == null ? GetTechnique(0) : GetTechnique(techniques.IndexOf(technique) + 1);

        /// <summary>
        /// The flags are ignored and no device state is saved for End to restore, unlike D3DX,
        /// where Begin saves state unless the FX flags say otherwise; the pass count is returned as
        /// in D3DX.
        /// </summary>
        public int Begin(FX flags) => Technique == null ? 0 : Technique.Passes.Count;

        // While a pass is open, the device's draws record the values the effect holds.
        public void BeginPass(int pass)
        {
            if (device != null) device.ActiveEffect = this;
        }

        public void EndPass()
        {
            if (device != null) device.ActiveEffect = null;
        }

        internal Dictionary<string, object> Values()
        {
            var values = new Dictionary<string, object>();
            foreach (EffectHandle h in parameters)
                values[h.Name] = h.Value is float[] a ? a.Clone() : h.Value;
            return values;
        }

        public void End() { }

        public void OnLostDevice() { }

        public void OnResetDevice() { }

        public void Dispose() { }
    }

    public static class ShaderLoader
    {
        // Compiles nothing: checks that the source parses and declares the function, and returns the source text.
        public static GraphicsStream CompileShader(string sourceData, string functionName, Macro[] defines, string profile, ShaderFlags flags)
        {
            // The profile, defines and flags are ignored, and the stream holds the UTF-8 source
            // text instead of shader bytecode.
            if (!new EffectParser(sourceData).Functions.Contains(functionName))
                throw new InvalidOperationException("error X3501: '" + functionName + "': entrypoint not found");
            byte[] code = Encoding.UTF8.GetBytes(sourceData);
            IntPtr p = Marshal.AllocHGlobal(code.Length);
            Marshal.Copy(code, 0, p, code.Length);
            return new OwnedStream(p, code.Length);
        }

        sealed class OwnedStream : GraphicsStream
        {
            IntPtr memory;

            internal OwnedStream(IntPtr p, long length) : base(p, length, true, false) { memory = p; }

            protected override void Dispose(bool disposing)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
                base.Dispose(disposing);
            }
        }
    }

    public class TextureShader
    {
        /// <summary>
        /// The stream is ignored, so this object evaluates nothing, unlike the D3DX texture shader,
        /// which runs the compiled function to fill textures.
        /// </summary>
        public TextureShader(GraphicsStream functionStream) { }

        public void Dispose() { }
    }
}
