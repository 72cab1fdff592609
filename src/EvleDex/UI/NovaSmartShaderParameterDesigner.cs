/*
 * Opens a modal dialog over a List<NovaSmartShaderParameter> from a property grid, hands the
 * dialog that same list instance and returns it unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace EvleDex.UI
{
	/// <summary>
	/// Property-grid editor of a smart shader's parameters: opens the parameter dialog on the list.
	/// </summary>
	public class NovaSmartShaderParameterDesigner : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			List<NovaSmartShaderParameter> parameters = value as List<NovaSmartShaderParameter>;
			// A null provider, a missing editor service or a value of any other type shows nothing
			// and passes the value straight through.
			if (service == null || parameters == null)
				return value;

			using (NovaSmartShaderParametersEditor editor = new NovaSmartShaderParametersEditor())
			{
				editor.Parameters = parameters;
				service.ShowDialog(editor);
			}
			// The same reference is returned whatever the dialog result, so the grid never
			// receives a new object from this editor.
			return value;
		}
	}
}
