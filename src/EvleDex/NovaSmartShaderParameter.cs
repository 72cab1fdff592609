/*
 * Wraps one parameter of a Direct3D effect so that a UI can show and edit it, and so that its
 * value can be saved to and restored from a binary stream. The UI type given at construction
 * decides how Value works. Colour pickers read and write the effect directly. File pickers load a
 * texture from a path through NovaResourceManager and keep it until it is replaced or disposed.
 * The other types send a bool, float or int, chosen by the effect's declared parameter type.
 * Handle must be set before Value, SaveMXB or LoadMXB are used, because its setter fills the
 * cached description that their switches read.
 */
using System;
using System.IO;

namespace EvleDex
{
    /// <summary>
    /// Owns the texture loaded through a file-picker Value and frees it in Dispose; the effect
    /// passed to the constructor is only used, never disposed here.
    /// </summary>
    public class NovaSmartShaderParameter : IDisposable
    {
        private NovaSmartShaderParameterUIType uiType;
        /// <summary>
        /// Refreshed from the effect each time Handle is set; until then it holds the struct
        /// default, and its Type drives the bool/float/int/texture branches below.
        /// </summary>
        private Microsoft.DirectX.Direct3D.ParameterDescription parameterDescription;
        private Microsoft.DirectX.Direct3D.Effect effect = null;
        private Microsoft.DirectX.Direct3D.EffectHandle handle = null;
        private NovaSmartShaderParameterBindType bindType = NovaSmartShaderParameterBindType.Unbind;
        private int internalID = 0;
        private NovaEntity internalEntity = null;
        private string name = "";
        private string description = "";
        private string label = "";
        /// <summary>
        /// Last value that got through the Value setter without an exception; for file pickers it
        /// is the path string, not the texture.
        /// </summary>
        private object value = null;
        /// <summary>
        /// Minimum, maximum and steps are only stored and exposed; nothing in this class clamps or
        /// rounds Value to them.
        /// </summary>
        private float minimum = 1.0f;
        private float maximum = 100.0f;
        private float steps = 0.01f;
        /// <summary>
        /// Texture built from the last file-picker path; released when a new path is assigned and
        /// in Dispose.
        /// </summary>
        Microsoft.DirectX.Direct3D.BaseTexture loadedTexture = null;

        /// <summary>
        /// The handle starts null, so Value reads return null and writes are ignored until Handle
        /// is assigned.
        /// </summary>
        internal NovaSmartShaderParameter(Microsoft.DirectX.Direct3D.Effect effect, string name, NovaSmartShaderParameterUIType uiType)
        {
            this.uiType = uiType;
            this.effect = effect;
            this.name = name;
        }

        /// <summary>
        /// Nothing in this class reads bindType; it is only stored, with Unbind as the default.
        /// </summary>
        public enum NovaSmartShaderParameterBindType
        {
            Unbind,
            Time,
            PreviousTime,
            Frame,
            CameraPosition,
            CameraWorldToView,
            CameraProjection,
            CameraNearFarClipping,
            NumAmbientLights,
            NumDirectionalLights,
            NumPointLights,
            NumSpotLights,
            LightColor,
            LightPosition,
            LightDirection,
            LightRange,            
            LightTheta,
            LightPhi

        }
        public NovaSmartShaderParameterBindType BindType
        {
            get { return bindType; }
            set { bindType = value; }
        }

        public float Minimum { get { return minimum; } set { minimum = value; } }
        public float Maximum { get { return maximum; } set { maximum = value; } }
        public float Steps { get { return steps; } set { steps = value; } }

        public enum NovaSmartShaderParameterUIType
        {
            ColorPicker,
            Slider,
            FilePicker,
            Numeric,
            None
        }
        public NovaSmartShaderParameterUIType UIType
        {
            get { return uiType; }
            set { uiType = value; }
        }
        public string Name { get { return name; } }
        /// <summary>
        /// Falls back to the name only when label is exactly ""; assigning "" restores the
        /// fallback.
        /// </summary>
        public string Label { get { if (label == "")return name;return label; } set { label = value; } }
        public string Description { get { return description; } set { description = value; } }
        public Microsoft.DirectX.Direct3D.EffectHandle Handle 
        { 
            get { return handle; } 
            set 
            {
                handle = value; 
                // The effect must be non-null here, because the description is fetched on every
                // assignment, even for a handle equal to the current one.
                parameterDescription = effect.GetParameterDescription(handle);
            } 
        }

        /// <summary>
        /// Returns the stored field without touching the effect, unlike Value, which reads colours
        /// live from the effect.
        /// </summary>
        internal object AffectedValue { get { return value; } }
        public NovaEntity InternalEntity { get { return internalEntity; } set { internalEntity = value; } }
        public int InternalID { get { return internalID; } set { internalID = value; } }

        public object Value
        {
            get
            {
                // Needs both the effect and a handle; before Handle is set, the getter yields
                // null.
                if (effect == null || handle == null) return null;
                try
                {
                    switch (UIType)
                    {
                        case NovaSmartShaderParameterUIType.ColorPicker:
                            // Read from the effect each time, so it reflects colours set on the
                            // effect elsewhere, not the stored field.
                            return effect.GetValueColor(handle);
                        case NovaSmartShaderParameterUIType.FilePicker:
                            // Returns the stored path, or "" when no path has been assigned.
                            if (value != null)return value.ToString();
                            return "";
                        case NovaSmartShaderParameterUIType.None:
                        case NovaSmartShaderParameterUIType.Numeric:
                        case NovaSmartShaderParameterUIType.Slider:                        
                        default:
                            // A stored value wins; the effect is queried only when nothing has
                            // been set through Value. For example, a Float parameter never
                            // assigned returns the effect's current float.
                            if (value != null) return value;
                            switch (parameterDescription.Type)
                            {
                                case Microsoft.DirectX.Direct3D.ParameterType.Bool:
                                    return effect.GetValueBoolean(handle);
                                case Microsoft.DirectX.Direct3D.ParameterType.Float:
                                    return effect.GetValueFloat(handle);
                                case Microsoft.DirectX.Direct3D.ParameterType.Int:
                                    return effect.GetValueInteger(handle);
                                default:
                                    // Textures, matrices and other non-scalar types give null
                                    // here.
                                    return null;
                            }
                    }
                }
                catch
                {
                    // Any exception from the effect falls back to the stored value.
                    return value;
                }

            }
            set
            {
                // With no handle, the assignment is dropped and the stored value stays as it was.
                if (effect == null || handle == null) return;
                try
                {
                    switch (UIType)
                    {
                        case NovaSmartShaderParameterUIType.ColorPicker:
                            // The object must be a boxed ColorValue; a failed cast is caught below
                            // and nothing is stored.
                            effect.SetValue(handle, (Microsoft.DirectX.Direct3D.ColorValue)value);
                            break;
                        case NovaSmartShaderParameterUIType.FilePicker:
                            // The previous texture is released and unbound before the new one is
                            // loaded, so each parameter holds at most one texture.
                            if (loadedTexture != null)
                            {
                                loadedTexture.Dispose();
                                loadedTexture = null;
                                effect.SetValue(handle, loadedTexture);
                            }
                            // An empty string or "none" in any letter case, such as "None", only
                            // releases the previous texture and leaves the parameter unbound.
                            if (!string.IsNullOrEmpty(value.ToString()) && value.ToString().ToLower() != "none")
                            {
                                // The stream is disposed once loading ends; a null stream leaves
                                // the parameter unbound while the path is still stored.
                                using (Stream texStream = NovaResourceManager.LoadData(value.ToString()))
                                if (texStream != null)
                                {
                                    // Parameter types outside these cases load nothing, so
                                    // loadedTexture stays null and null is bound below.
                                    switch (parameterDescription.Type)
                                    {
                                        case Microsoft.DirectX.Direct3D.ParameterType.Texture:
                                        case Microsoft.DirectX.Direct3D.ParameterType.Texture1D:
                                        case Microsoft.DirectX.Direct3D.ParameterType.Texture2D:
                                            loadedTexture = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(DranoLiaCore.D3DDevice, texStream);
                                            break;
                                        case Microsoft.DirectX.Direct3D.ParameterType.Texture3D:
                                            loadedTexture = Microsoft.DirectX.Direct3D.TextureLoader.FromVolumeStream(DranoLiaCore.D3DDevice, texStream);
                                            break;
                                        case Microsoft.DirectX.Direct3D.ParameterType.TextureCube:
                                            loadedTexture = Microsoft.DirectX.Direct3D.TextureLoader.FromCubeStream(DranoLiaCore.D3DDevice, texStream);
                                            break;

                                    }
                                    // Binds the new texture, or null if the description type
                                    // matched no loader.
                                    effect.SetValue(handle, loadedTexture);
                                }
                            }
                            break;
                        case NovaSmartShaderParameterUIType.None:
                        case NovaSmartShaderParameterUIType.Numeric:
                        case NovaSmartShaderParameterUIType.Slider:
                        default:
                            // These casts unbox, so the boxed type must match exactly. A double
                            // passed for a Float parameter throws, is caught, and changes neither
                            // the effect nor the stored value. Types other than bool, float or int
                            // send nothing to the effect, but the value is still stored.
                            switch (parameterDescription.Type)
                            {
                                case Microsoft.DirectX.Direct3D.ParameterType.Bool:
                                    effect.SetValue(handle, (bool)value);
                                    break;
                                case Microsoft.DirectX.Direct3D.ParameterType.Float:
                                    effect.SetValue(handle, (float)value);
                                    break;
                                case Microsoft.DirectX.Direct3D.ParameterType.Int:
                                    effect.SetValue(handle, (int)value);
                                    break;
                            }
                            break;
                    }
                    // Reached only when every step above succeeded, so the stored value and the
                    // effect stay in step.
                    this.value = value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Layout: the name, then for any UI type other than None a one-character tag (0 for
        /// colour, float or int, 1 for bool, 2 for file) followed by the value. None, and a
        /// numeric or slider whose type is not bool, float or int, write the name alone.
        /// </summary>
        internal void SaveMXB(BinaryWriter writer)
        {
            // The name always comes first, so a reader can locate the parameter before this
            // method's counterpart reads the rest.
            NovaResourceManager.Write(writer, name);
            if (UIType == NovaSmartShaderParameterUIType.None) return;
            switch (UIType)
            {
                case NovaSmartShaderParameterUIType.ColorPicker:
                    writer.Write((char)0);
                    // The colour goes through the Value getter, so it is whatever the effect
                    // currently holds, packed as a 32-bit ARGB integer.
                    writer.Write(((Microsoft.DirectX.Direct3D.ColorValue)Value).ToArgb());
                    break;
                case NovaSmartShaderParameterUIType.FilePicker:
                    writer.Write((char)2);
                    // Only the file name survives. For example, "textures/wood.dds" is written as
                    // "wood.dds"; an unassigned path gives "".
                    NovaResourceManager.Write(writer, Path.GetFileName((string)Value));
                    break;
                case NovaSmartShaderParameterUIType.None:
                case NovaSmartShaderParameterUIType.Numeric:
                case NovaSmartShaderParameterUIType.Slider:
                default:
                    switch (parameterDescription.Type)
                    {
                        case Microsoft.DirectX.Direct3D.ParameterType.Bool:
                            writer.Write((char)1);
                            // Value may come from the effect rather than the stored field when
                            // nothing was assigned, so the effect's default is what gets saved.
                            writer.Write((bool)Value);
                            break;
                        case Microsoft.DirectX.Direct3D.ParameterType.Float:
                            writer.Write((char)0);
                            writer.Write((float)Value);
                            break;
                        case Microsoft.DirectX.Direct3D.ParameterType.Int:
                            writer.Write((char)0);
                            writer.Write((int)Value);
                            break;
                    }
                    break;
            }
        }

        internal void LoadMXB(BinaryReader reader)
        {
            // Reads only what follows the name written by SaveMXB, so the reader must already sit
            // just past it.
            if (UIType == NovaSmartShaderParameterUIType.None) return;
            // The tag is read and discarded; this condition matches exactly the cases in which
            // SaveMXB writes one, and the branch below follows the current UI type and parameter
            // type, not the tag.
            if (UIType == NovaSmartShaderParameterUIType.ColorPicker || UIType == NovaSmartShaderParameterUIType.FilePicker || parameterDescription.Type == Microsoft.DirectX.Direct3D.ParameterType.Bool
                || parameterDescription.Type == Microsoft.DirectX.Direct3D.ParameterType.Float || parameterDescription.Type == Microsoft.DirectX.Direct3D.ParameterType.Int) reader.ReadChar();
            switch (UIType)
            {
                case NovaSmartShaderParameterUIType.ColorPicker:
                    // Assigning through Value updates the effect as well, so a file-picker name is
                    // loaded as a texture right away via NovaResourceManager.
                    Value = Microsoft.DirectX.Direct3D.ColorValue.FromArgb(reader.ReadInt32());
                    break;
                case NovaSmartShaderParameterUIType.FilePicker:
                    Value = NovaResourceManager.ReadString(reader);
                    break;
                case NovaSmartShaderParameterUIType.None:
                case NovaSmartShaderParameterUIType.Numeric:
                case NovaSmartShaderParameterUIType.Slider:
                default:
                    switch (parameterDescription.Type)
                    {
                        case Microsoft.DirectX.Direct3D.ParameterType.Bool:
                            Value = reader.ReadBoolean();
                            break;
                        case Microsoft.DirectX.Direct3D.ParameterType.Float:
                            Value = reader.ReadSingle();
                            break;
                        case Microsoft.DirectX.Direct3D.ParameterType.Int:
                            Value = reader.ReadInt32();
                            break;
                    }
                    break;
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Only the texture is released; the field is nulled, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (loadedTexture != null)
            {
                loadedTexture.Dispose();
                loadedTexture = null;
            }
        }

        #endregion
    }
}
