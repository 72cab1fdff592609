using System;
using System.ComponentModel;
using System.Globalization;
using System.ComponentModel.Design.Serialization;
using Microsoft.DirectX;

namespace EvleDex.UI
{
	/// <summary>
	/// Creates a customized single-precision float type converter for the Direct3D Vector3 class,
	/// for use in the <see cref="System.Windows.Forms.PropertyGrid"/>.
	/// </summary>
	internal class NovaVector3TypeConverter : TypeConverter
	{
		/// <summary>
		/// Determines if a conversion from a specific type is possible.
		/// </summary>
		/// <param name="context">The Context object.</param>
		/// <param name="sourceType">A Type object that represents the type you want to convert from.</param>
		/// <returns>true if this converter can perform the conversion; otherwise, false.</returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
			// Only string is added as a source type. Everything else goes to the base converter.
			if (sourceType == typeof(string)) {
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		/// <summary>
		/// Determines if a conversion to a specific type is possible.
		/// </summary>
		/// <param name="context">The Context object.</param>
		/// <param name="destinationType">A Type that represents the type you want to convert to.</param>
		/// <returns>true if this converter can perform the conversion; otherwise, false.</returns>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			if (destinationType == typeof(string)) {
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		/// <summary>
		/// Converts the given object to the type of this converter, using the specified context and
		/// culture information.
		/// </summary>
		/// <param name="context">The Context object.</param>
		/// <param name="culture">The <see cref="System.Globalization.CultureInfo"/> to use as the current culture.</param>
		/// <param name="value">The object to convert.</param>
		/// <returns>The object with the converted values.</returns>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			if (value is string) {
			    string str = (string)value;
				// The text is split on ';'. ConvertTo writes "; " with a trailing space, which
				// float.Parse accepts as leading whitespace.
				string[] data = str.Split(new char[]{';'});
				// float.Parse uses the current thread culture, not the culture argument. Fewer
				// than three parts throws, and extra parts are ignored.
				return new Vector3(float.Parse(data[0]), float.Parse(data[1]), float.Parse(data[2]));
			}
			return base.ConvertFrom(context, culture, value);
		}
	
		/// <summary>
		/// Converts the given value object to the Vector3 type using the specified context and culture information.
		/// </summary>
		/// <param name="context">The Context object.</param>
		/// <param name="culture">The <see cref="System.Globalization.CultureInfo"/> to use as the current culture.</param>
		/// <param name="value">The <see cref="object"/> to convert.</param>
		/// <param name="destinationType">The Type to convert the value parameter to.</param>
		/// <returns>An <see cref="object"/> that represents the converted value.</returns>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
		    // value must be a Vector3, or the cast throws. For example, (1, 2.5, 3) becomes "1;
		    // 2.5; 3", formatted with the current culture, which matches ConvertFrom.
		    if (destinationType == typeof(string))
		        return
		            ((Vector3)value).X +
		            "; " +
		            ((Vector3)value).Y +
		            "; " +
		            ((Vector3)value).Z;
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
