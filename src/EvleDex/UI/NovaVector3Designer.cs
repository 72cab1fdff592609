/*
 * Edits a Vector3 in a property-grid drop-down of three numeric boxes, one per axis, and builds a
 * new vector from their values once the drop-down closes.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Microsoft.DirectX;

namespace EvleDex.UI
{
	/// <summary>
	/// Property-grid editor of a Vector3: a drop-down with one numeric box per axis.
	/// </summary>
	public class NovaVector3Designer : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			// A null provider, a missing service or a value that is not a Vector3 returns the
			// value untouched.
			if (service == null || !(value is Vector3))
				return value;

			Vector3 vector = (Vector3)value;
			float[] axes = { vector.X, vector.Y, vector.Z };
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.AutoSize = true;
			NumericUpDown[] boxes = new NumericUpDown[3];
			for (int i = 0; i < 3; i++)
			{
				boxes[i] = new NumericUpDown();
				boxes[i].DecimalPlaces = 3;
				boxes[i].Minimum = decimal.MinValue;
				boxes[i].Maximum = decimal.MaxValue;
				boxes[i].Width = 70;
				// Each box starts at its axis value; with three decimal places, an X of 1.5 shows
				// as 1.500.
				boxes[i].Value = (decimal)axes[i];
				panel.Controls.Add(boxes[i]);
			}

			// DropDownControl blocks until the drop-down closes, so the boxes hold their final
			// values when the next line reads them.
			service.DropDownControl(panel);
			// A new Vector3 is always returned, even when no box was changed.
			return new Vector3((float)boxes[0].Value, (float)boxes[1].Value, (float)boxes[2].Value);
		}
	}
}
