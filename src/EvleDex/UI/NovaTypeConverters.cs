/*
 * Property grid converters for three kinds of values. A smart shader's technique name is picked
 * from a drop-down of its available techniques. A post process is shown by its runtime type name
 * and its properties can be expanded. A material is shown read-only by its name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using EvleDex;

namespace EvleDex.UI
{
	/// <summary>
	/// Lists the techniques available for a smart shader.
	/// </summary>
	internal class NovaSmartShaderTechniqueTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string)) return true;
			return base.CanConvertFrom(context, sourceType);
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string)) return true;
			return base.CanConvertTo(context, destinationType);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Technique names are plain strings, so conversion in both directions passes the value
			// through unchanged.
			if (value is string) return value;
			return base.ConvertFrom(context, culture, value);
		}
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string)) return value;
			return base.ConvertTo(context, culture, value, destinationType);
		}
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// The drop-down lists the AvailableTechniques of the object being edited, so
			// context.Instance must be a NovaSmartShader.
			return new StandardValuesCollection((context.Instance as NovaSmartShader).AvailableTechniques);
		}
	}

	/// <summary>
	/// Shows a post process by its type name and exposes its properties.
	/// </summary>
	internal class NovaPostProcessTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			// Returning false keeps the grid from accepting typed text for a post process.
			return false;
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string)) return true;
			return base.CanConvertTo(context, destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// A null post process falls through to the base conversion, which yields an empty
			// string.
			if ((value != null) && (destinationType == typeof(string))) return value.GetType().Name;
			return base.ConvertTo(context, culture, value, destinationType);
		}
		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			// Properties come from the value's runtime type, so each post process subclass shows
			// its own; value must not be null here.
			return TypeDescriptor.GetProperties(value.GetType(), attributes);
		}
	}

	/// <summary>
	/// Shows a material by its name.
	/// </summary>
	internal class NovaMaterialTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return false;
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string)) return true;
			return base.CanConvertTo(context, destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// A null material is shown as an empty string; any other value must be a NovaMaterial,
			// as the cast requires.
			if (value == null) return "";
			if (destinationType == typeof(string)) return ((NovaMaterial)value).Name;
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
