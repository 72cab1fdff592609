using System;
using System.ComponentModel;
using System.Globalization;

namespace EvleDex.UI
{
	/// <summary>
	/// Shows an engine object in the property grid by its type name, expandable into its
	/// properties; "(none)" when there is none.
	/// </summary>
	public class NovaGeneralTypeConverter : ExpandableObjectConverter
	{
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
				return value == null ? "(none)" : value.GetType().Name;
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
