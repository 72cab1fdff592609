/*
 * Lets a property grid edit an integer index as text and offers a drop-down of every value from 0
 * up to and including the edited object's AdditionnalsMaterialsCount. Text becomes an int through
 * int.Parse, and ToString turns the value back into text. Any other source or target type goes to
 * the base converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace EvleDex.UI
{
	class NovaAdditionnalMaterialTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
		{
			if(sourceType == typeof(string))
				return true;
			return base.CanConvertFrom (context, sourceType);
		}

		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
		{
			if(destinationType == typeof(string))
				return true;
			return base.CanConvertTo (context, destinationType);
		}

		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if(value is string)
			{
				// int.Parse uses the current culture rather than the culture argument, and throws
				// on text that is not a number.
				return int.Parse(value.ToString());
			}
			return base.ConvertFrom (context, culture, value);
		}

		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			if(destinationType == typeof(string))
			{
				return value.ToString();
			}
			return base.ConvertTo (context, culture, value, destinationType);
		}
		public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context)
		{
			// Because GetStandardValuesExclusive is not overridden, the grid also accepts typed
			// values outside the list.
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
		{
			List<int> list = new List<int>();
			// The instance being edited must be a NovaObject for this cast to succeed.
			NovaObject obj = (NovaObject) context.Instance;
			// The upper bound is inclusive: a count of 3 gives 0, 1, 2 and 3, four entries in all.
			for(int i=0;i<=obj.AdditionnalsMaterialsCount;i++)
				list.Add(i);
			return new TypeConverter.StandardValuesCollection(list);
		}
	}
}
