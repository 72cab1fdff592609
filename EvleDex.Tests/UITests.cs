/*
 * Exercises the designer-facing parts of the library (type editors, type converters and the
 * smart-shader parameter dialog), driven the way a property grid drives them. The nested Grid
 * class supplies both the descriptor context and the editor service. Its Show callback runs test
 * code while a dialog or drop-down is open, so controls are inspected and edited before the editor
 * returns its value. Fx declares one parameter per widget kind plus a hidden one and one without a
 * widget, and Compiled builds a shader from it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using EvleDex;
using EvleDex.UI;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace EvleDex.Tests
{
    public class UITests
    {
        // Plays the property grid: the context of the edited property and the editor service.
        class Grid : ITypeDescriptorContext, IWindowsFormsEditorService
        {
            /// <summary>
            /// Read by converters that need the edited object, such as the technique and slot
            /// converters.
            /// </summary>
            public object Instance { get; set; }
            /// <summary>
            /// Receives the dialog or drop-down control in place of showing it, so a test can read
            /// and change it.
            /// </summary>
            public Action<Control> Show;
            public IContainer Container => null;
            public PropertyDescriptor PropertyDescriptor => null;
            /// <summary>
            /// Only the editor service is offered, and it is this object.
            /// </summary>
            public object GetService(Type type) => type == typeof(IWindowsFormsEditorService) ? this : null;
            public bool OnComponentChanging() => true;
            public void OnComponentChanged() { }
            public void CloseDropDown() { }
            public void DropDownControl(Control control) => Show(control);
            /// <summary>
            /// Reports OK so the editor treats the dialog as accepted and keeps its changes.
            /// </summary>
            public DialogResult ShowDialog(Form dialog)
            {
                Show(dialog);
                return DialogResult.OK;
            }
        }

        /// <summary>
        /// In order: Tint, Gloss, Count, Scale and BaseMap have widgets, Secret is hidden and Wvp
        /// has none, so the dialog should build five rows.
        /// </summary>
        const string Fx = @"
float4 Tint < string SasUiLabel = ""Tint""; string SasUiControl = ""ColorPicker""; string SasUiDescription = ""Surface colour""; > = {1, 0, 0.5, 0.2};
float Gloss < string UIName = ""Glossiness""; string UIWidget = ""Slider""; float UIMin = 0; float UIMax = 10; float UIStep = 0.5; string SasUiDescription = ""Specular power""; > = 4;
int Count < string UIWidget = ""IntSpinner""; float UIMin = 1; float UIMax = 8; float UIStep = 1; > = 3;
float Scale < string SasUiLabel = ""Scale""; string SasUiControl = ""Numeric""; float SasUiStride = 0.25; > = 2;
texture BaseMap < string SasUiLabel = ""Base map""; string SasUiControl = ""FilePicker""; >;
float Secret < bool SasUiVisible = false; string UIWidget = ""Slider""; > = 1;
float4x4 Wvp : WorldViewProjection;
technique Main { pass P0 { } }
technique Other { pass P0 { } }";

        static NovaSmartShader Compiled(NovaScene scene)
        {
            NovaSmartShader shader = new NovaSmartShader("smart", scene);
            // The compile errors become the assertion message.
            Assert.True(shader.Compile(Fx), shader.CompilationErrors);
            return shader;
        }

        static PropertyDescriptor Property(object owner, string name) => TypeDescriptor.GetProperties(owner)[name];

        [Fact]
        public void ParameterDialogBuildsOneRowPerWidgetAndWritesValuesBack()
        {
            NovaSmartShader shader = Compiled(Host.NewScene());
            PropertyDescriptor property = Property(shader, "Parameters");
            UITypeEditor designer = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
            Assert.IsType<NovaSmartShaderParameterDesigner>(designer);
            // Modal means the editor opens a dialog through ShowDialog.
            Assert.Equal(UITypeEditorEditStyle.Modal, designer.GetEditStyle(null));
            Assert.Equal(new Size(16, 16), ((Icon)new ComponentResourceManager(typeof(NovaSmartShaderParametersEditor)).GetObject("$this.Icon")).Size);

            // The dialog is looked at while it is shown: the designer disposes of it afterwards.
            bool shown = false;
            Grid grid = new Grid { Instance = shader, Show = c => { Inspect((NovaSmartShaderParametersEditor)c); shown = true; } };
            // EditValue hands back the same collection, because the parameters were changed in
            // place.
            Assert.Same(shader.Parameters, designer.EditValue(grid, grid, shader.Parameters));
            Assert.True(shown);
            // Gloss: slider position 6 times step 0.5 from minimum 0 gives 3f. Count: position 4
            // times step 1 from minimum 1 gives 5, kept as an int. Scale: 3.5m from the numeric
            // box becomes 3.5f.
            Assert.Equal(3f, shader.Parameters[1].Value);
            Assert.Equal(5, shader.Parameters[2].Value);
            Assert.Equal(3.5f, shader.Parameters[3].Value);

            void Inspect(NovaSmartShaderParametersEditor dialog)
            {
                // Rows of 50 px: the label, then the control 20 px below it; hidden and unwidgeted
                // parameters get none.
                Label[] labels = dialog.Controls.OfType<Label>().ToArray();
                // Every non-label control, in the dialog's order, is one parameter's editor.
                Control[] controls = dialog.Controls.Cast<Control>().Where(c => !(c is Label)).ToArray();
                Assert.Equal(new[] { "Tint:", "Glossiness:", "Count:", "Scale:", "Base map:" }, labels.Select(l => l.Text));
                Assert.Equal(new[] { 10, 60, 110, 160, 210 }, labels.Select(l => l.Top));
                Assert.Equal(new[] { 30, 80, 130, 180, 230 }, controls.Select(c => c.Top));
                // Each control must end before the next row's label starts.
                for (int i = 1; i < 5; i++) Assert.True(controls[i - 1].Bottom <= labels[i].Top, labels[i].Text + " is covered");
                // Each control's Tag is its parameter, in the same order as the parameters that
                // have widgets.
                Assert.Equal(shader.Parameters.Where(p => p.UIType != NovaSmartShaderParameter.NovaSmartShaderParameterUIType.None).Cast<object>(), controls.Select(c => c.Tag));

                // The tooltip component is a private field, read by reflection; its texts come
                // from SasUiDescription.
                ToolTip tip = (ToolTip)typeof(NovaSmartShaderParametersEditor).GetField("toolTip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                Assert.Equal("Surface colour", tip.GetToolTip(controls[0]));
                Assert.Equal("Specular power", tip.GetToolTip(controls[1]));

                // The colour button is shown opaque; the file button shows "..." with no file.
                Color tint = controls[0].BackColor;
                // Tint's alpha of 0.2 is not shown: the button is opaque, with red 255 and green
                // 0.
                Assert.Equal((255, 255, 0), (tint.A, tint.R, tint.G));
                Assert.Equal("...", controls[4].Text);

                NovaFloatEditor gloss = (NovaFloatEditor)controls[1], count = (NovaFloatEditor)controls[2];
                NumericUpDown scale = (NumericUpDown)controls[3];
                // UIMin, UIMax and UIStep become the slider's range and step.
                Assert.Equal(new[] { 0f, 10f, 0.5f, 4f }, new[] { gloss.Minimum, gloss.Maximum, gloss.Steps, gloss.Value });
                // SasUiStride 0.25 becomes the box's increment.
                Assert.Equal(0.25m, scale.Increment);
                Assert.Equal(2m, scale.Value);
                // Building the rows wrote nothing back.
                Assert.All(shader.Parameters, p => Assert.Null(p.AffectedValue));

                // The user moves the sliders and the numeric box: each parameter keeps its own type.
                gloss.Controls.OfType<TrackBar>().Single().Value = 6;
                count.Controls.OfType<TrackBar>().Single().Value = 4;
                scale.Value = 3.5m;
                Assert.Equal(3f, gloss.Value);
            }
        }

        [Fact]
        public void ParameterDialogTakesNumericValuesBelowZeroAboveHundredAndIntegers()
        {
            NovaSmartShader shader = new NovaSmartShader("smart", Host.NewScene());
            Assert.True(shader.Compile(@"float Offset < string UIWidget = ""Numeric""; > = -5;
int Count < string UIWidget = ""Numeric""; > = 300;
technique T { pass P { } }"), shader.CompilationErrors);
            // The dialog is built but never shown; assigning Parameters creates the rows.
            using (NovaSmartShaderParametersEditor dialog = new NovaSmartShaderParametersEditor { Parameters = shader.Parameters })
            {
                NumericUpDown[] boxes = dialog.Controls.OfType<NumericUpDown>().ToArray();
                // A NumericUpDown ranges from 0 to 100 by default, so these values only appear if
                // the box's range was widened.
                Assert.Equal(new[] { -5m, 300m }, boxes.Select(b => b.Value));
                boxes[1].Value = 7;
                // The change is written back at once, as an int for the int parameter.
                Assert.Equal(7, shader.Parameters[1].Value);
            }
        }

        [Fact]
        public void Vector3PropertyConvertsInTheCurrentCultureAndTheDesignerEditsIt()
        {
            NovaTarget target = new NovaTarget(new Vector3(1.5f, -2, 3));
            PropertyDescriptor property = Property(target, "GlobalPosition");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                // French culture uses a comma as the decimal separator, and the components are
                // joined by a semicolon and a space.
                Assert.Equal("1,5; -2; 3", property.Converter.ConvertToString(target.GlobalPosition));
                // Parsing accepts components with or without a space after the semicolon.
                property.SetValue(target, property.Converter.ConvertFromString("4,25;0; -1"));
                Assert.Equal(new Vector3(4.25f, 0, -1), target.GlobalPosition);
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Equal("4.25; 0; -1", property.Converter.ConvertToString(target.GlobalPosition));
                // A string with only two components is refused.
                Assert.ThrowsAny<Exception>(() => property.Converter.ConvertFromString("1; 2"));
            }
            finally
            {
                // Restored so that later tests on this thread run in their original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            UITypeEditor designer = (UITypeEditor)property.GetEditor(typeof(UITypeEditor));
            Assert.IsType<NovaVector3Designer>(designer);
            Assert.Equal(UITypeEditorEditStyle.DropDown, designer.GetEditStyle(null));
            decimal[] shownValues = null;
            Grid grid = new Grid
            {
                Instance = target,
                Show = c =>
                {
                    NumericUpDown[] boxes = c.Controls.OfType<NumericUpDown>().ToArray();
                    shownValues = boxes.Select(b => b.Value).ToArray();
                    // The shown values are read first, then replaced with 7.5, 8.5 and 9.5.
                    for (int i = 0; i < 3; i++) boxes[i].Value = 7 + i + 0.5m;
                }
            };
            // EditValue returns the vector built from the three boxes once the drop-down callback
            // returns.
            Assert.Equal(new Vector3(7.5f, 8.5f, 9.5f), designer.EditValue(grid, grid, target.GlobalPosition));
            Assert.Equal(new[] { 4.25m, 0m, -1m }, shownValues);
        }

        [Fact]
        public void ConvertersOfferTechniquesAndShowPostProcessMaterialsAndLensFlare()
        {
            NovaScene scene = Host.NewScene();
            NovaSmartShader shader = Compiled(scene);
            PropertyDescriptor technique = Property(shader, "ActiveTechnique");
            Grid grid = new Grid { Instance = shader };
            Assert.True(technique.Converter.GetStandardValuesSupported(grid));
            // The standard values list the compiled techniques in source order.
            Assert.Equal(new[] { "Main", "Other" }, technique.Converter.GetStandardValues(grid).Cast<string>());
            technique.SetValue(shader, technique.Converter.ConvertFromString("Other"));
            Assert.Equal("Other", technique.Converter.ConvertToString(shader.ActiveTechnique));
            Assert.Equal("Other", shader.ActiveTechnique);

            NovaCamera camera = scene.CreateCamera("camera");
            camera.PostProcess = scene.CreateBlacknWhitePostProcess();
            TypeConverter post = Property(camera, "PostProcess").Converter;
            // The converter shows the post-process by its type name and cannot parse one from
            // text, but it expands into the post-process's properties.
            Assert.Equal("NovaBlacknWhitePostProcess", post.ConvertToString(camera.PostProcess));
            Assert.False(post.CanConvertFrom(typeof(string)));
            Assert.True(post.GetPropertiesSupported());
            Assert.NotNull(post.GetProperties(camera.PostProcess)["Level"]);

            // Each sub-object shows the material its attribute id picks from a multi-material.
            Mesh mesh = new Mesh(2, 6, MeshFlags.Managed, VertexFormats.Position, DranoLiaCore.D3DDevice);
            // Two separate triangles, nine floats each, one per face.
            mesh.SetVertexBufferData(new float[18] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 0, 1, 1 }, LockFlags.None);
            mesh.SetIndexBufferData(new short[] { 0, 1, 2, 3, 4, 5 }, LockFlags.None);
            // Face 0 gets attribute 0 and face 1 gets attribute 1, which pick the first and second
            // material of the multi-material.
            mesh.SetAttributeTable(new[] { new AttributeRange { AttributeId = 0, FaceCount = 1, VertexCount = 3 }, new AttributeRange { AttributeId = 1, FaceStart = 1, FaceCount = 1, VertexStart = 3, VertexCount = 3 } });
            NovaObject obj = scene.CreateObject("box", mesh);
            NovaMultiMaterial multi = scene.CreateMultiMaterial("multi");
            multi.Add(scene.CreateFVFMaterial("wood"));
            multi.Add(scene.CreateFVFMaterial("stone"));
            obj.Material = multi;
            Assert.Equal(new[] { "wood", "stone" }, obj.SubObjects.Select(s => Property(s, "Material").Converter.ConvertToString(s.Material)));
            // A null material shows as an empty string.
            Assert.Equal("", Property(obj, "Material").Converter.ConvertToString(null));

            // Additionnal material slots are offered from 0 to the object's count, inclusive.
            obj.AdditionnalsMaterialsCount = 2;
            TypeConverter slots = new NovaAdditionnalMaterialTypeConverter();
            Assert.Equal(new[] { 0, 1, 2 }, slots.GetStandardValues(new Grid { Instance = obj }).Cast<int>());
            // A slot parses from text as an int.
            Assert.Equal(2, slots.ConvertFromString("2"));

            NovaLight light = scene.CreateLight("sun");
            TypeConverter flare = Property(light, "LensFlare").Converter;
            Assert.IsType<NovaGeneralTypeConverter>(flare);
            // With no lens flare the converter shows (none); with one set, it shows the type name.
            Assert.Equal("(none)", flare.ConvertToString(light.LensFlare));
            light.LensFlare = new NovaLensFlare();
            Assert.Equal("NovaLensFlare", flare.ConvertToString(light.LensFlare));
            Assert.True(flare.GetPropertiesSupported());
        }
    }
}
