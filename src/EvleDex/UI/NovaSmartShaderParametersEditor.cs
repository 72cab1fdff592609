/*
 * Builds a dialog with one editing control per shader parameter, from the list passed to the
 * write-only Parameters property, and writes the user's edits straight back into those parameter
 * objects. Each control keeps its parameter in Tag, so the shared event handlers find which
 * parameter to update from the sender. Color and file parameters are edited through buttons that
 * open dialogs, while slider and numeric parameters update on every value change. The setter
 * relies on the tooltip that the constructor creates through InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;


namespace EvleDex.UI
{
    public class NovaSmartShaderParametersEditor : System.Windows.Forms.Form
    {
        #region Members
        /// <summary>
        /// Created as a balloon tooltip in InitializeComponent and filled by the Parameters setter
        /// with each parameter's description.
        /// </summary>
        private System.Windows.Forms.ToolTip toolTip;
        private System.ComponentModel.IContainer components = null;
        #endregion


        #region Constructors

        public NovaSmartShaderParametersEditor()
        {
            InitializeComponent();
        }

        #endregion


        #region Properties
        public List<NovaSmartShaderParameter> Parameters
        {
            set
            {
                // Each parameter takes a 50-pixel row, with its label at currTop and its control
                // 20 pixels lower. The first label sits at 10 and its control at 30, and the
                // second label at 60 and its control at 80.
                int currTop = 10;
                foreach (NovaSmartShaderParameter param in value)
                {
                    Control control = null;

                    switch (param.UIType)
                    {
                        case NovaSmartShaderParameter.NovaSmartShaderParameterUIType.ColorPicker:
                            Button btnColor = new Button();
                            Microsoft.DirectX.Direct3D.ColorValue color = (Microsoft.DirectX.Direct3D.ColorValue)param.Value;
                            // The alpha is forced to 255 so the button shows the stored color
                            // fully opaque, whatever alpha the stored value carries.
                            btnColor.BackColor = Color.FromArgb(255, Color.FromArgb(color.ToArgb()));
                            btnColor.Click += new EventHandler(PickColor);
                            control = btnColor;
                            break;

                        case NovaSmartShaderParameter.NovaSmartShaderParameterUIType.Slider:
                            NovaFloatEditor floatEditor = new NovaFloatEditor();
                            floatEditor.Minimum = Convert.ToSingle(param.Minimum);
                            floatEditor.Maximum = Convert.ToSingle(param.Maximum);
                            floatEditor.Value = Convert.ToSingle(param.Value);
                            floatEditor.Steps = Convert.ToSingle(param.Steps);
                            floatEditor.ValueChanged += new EventHandler(floatEditor_ValueChanged);
                            control = floatEditor;
                            break;

                        case NovaSmartShaderParameter.NovaSmartShaderParameterUIType.Numeric:
                            NumericUpDown nup = new NumericUpDown();
                            nup.DecimalPlaces = 2;
                            nup.Increment = Convert.ToDecimal(param.Steps);
                            // The control's default range of 0 to 100 is widened so that any
                            // value of the parameter, float or int, fits.
                            nup.Minimum = decimal.MinValue;
                            nup.Maximum = decimal.MaxValue;
                            nup.Value = Convert.ToDecimal(param.Value);
                            nup.ValueChanged += new EventHandler(nup_ValueChanged);
                            control = nup;
                            break;

                        case NovaSmartShaderParameter.NovaSmartShaderParameterUIType.FilePicker:
                            Button btnFile = new Button();
                            // An empty path shows the "..." placeholder. Otherwise only the file
                            // name appears on the button, and the full path stays in Value.
                            if (param.Value.ToString() == "")
                                btnFile.Text = "...";
                            else
                                btnFile.Text = Path.GetFileName(param.Value.ToString());
                            btnFile.Click += new EventHandler(PickTexture);
                            control = btnFile;
                            break;

                        // Unsupported UI types get neither a control nor a label, and currTop is
                        // not advanced, so they leave no gap in the layout.
                        default:
                            //skip it...
                            continue;
                    }

                    control.Top = currTop + 20;
                    control.Left = 25;
                    control.Width = 250;
                    // The event handlers read this Tag to find the parameter they must update.
                    control.Tag = param;
                    Controls.Add(control);
                    // Anchoring to the right edge lets the control widen along with the form.
                    control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                    // A tooltip is attached only when the parameter has a description.
                    if (param.Description != "")
                    {
                        toolTip.SetToolTip(control, param.Description);
                    }

                    Label lbl = new Label();
                    lbl.Text = param.Label + ":";
                    lbl.Top = currTop;
                    lbl.Left = 5;
                    lbl.AutoEllipsis = true;
                    lbl.AutoSize = true;
                    Controls.Add(lbl);

                    currTop += 50;
                }
            }
        }
        #endregion



        #region Event Handlers

        void nup_ValueChanged(object sender, EventArgs e)
        {
            NumericUpDown nup = sender as NumericUpDown;
            NovaSmartShaderParameter param = nup.Tag as NovaSmartShaderParameter;
            // The decimal is converted back to the parameter's current runtime type. For an int
            // parameter, Convert rounds to the nearest even number, so 2.50 becomes 2 and 3.50
            // becomes 4.
            param.Value = Convert.ChangeType(nup.Value, param.Value.GetType());
        }

        void floatEditor_ValueChanged(object sender, EventArgs e)
        {
            NovaFloatEditor floatEditor = sender as NovaFloatEditor;
            NovaSmartShaderParameter param = floatEditor.Tag as NovaSmartShaderParameter;
            // ChangeType keeps the parameter's existing runtime type, as the numeric box does.
            param.Value = Convert.ChangeType(floatEditor.Value, param.Value.GetType());
        }

        void PickColor(object sender, EventArgs e)
        {
            ColorDialog dialog = new ColorDialog();
            // On cancel, neither the button nor the parameter changes. The dialog is disposed on
            // both paths.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Button btn = sender as Button;
                NovaSmartShaderParameter param = btn.Tag as NovaSmartShaderParameter;

                btn.BackColor = dialog.Color;
                // The value is stored as a ColorValue, the type the Parameters setter casts to
                // when the list is loaded again.
                param.Value = Microsoft.DirectX.Direct3D.ColorValue.FromColor(dialog.Color) ;
            }
            dialog.Dispose();
        }

        void PickTexture(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Please select a texture file...";
            // Image formats are listed first, with an all-files fallback.
            dialog.Filter = "All supported format|*.bmp;*.jpg;*.tga;*.png;*.dds|All files(*.*)|*.*";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Button btn = sender as Button;
                NovaSmartShaderParameter param = btn.Tag as NovaSmartShaderParameter;

                btn.Text = Path.GetFileName(dialog.FileName);
                // The full path is kept in the parameter, while the button shows only the file
                // name.
                param.Value = dialog.FileName;
            }
            dialog.Dispose();
        }


        private void NovaSmartShaderParametersEditor_Load(object sender, EventArgs e)
        { }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The components container owns the tooltip, so disposing it frees the tooltip as
            // well.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoScroll lets the form scroll when the stacked parameter rows grow taller than its
        /// 605-pixel client height.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NovaSmartShaderParametersEditor));
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // toolTip
            // 
            this.toolTip.IsBalloon = true;
            // 
            // NovaSmartShaderParametersEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(315, 605);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(200, 400);
            this.Name = "NovaSmartShaderParametersEditor";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Parameters Editor";
            this.Load += new System.EventHandler(this.NovaSmartShaderParametersEditor_Load);
            this.ResumeLayout(false);

        }
    }
}
