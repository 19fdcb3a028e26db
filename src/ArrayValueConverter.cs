/*
 * Shortens a list value to at most a count read from the format string. Values that are not lists,
 * and formats that do not start with the limit prefix, come back unchanged.
 */
using System;
using System.Collections;

namespace Templating
{
	internal sealed class ArrayValueConverter : IValueTransformer
	{
		public object Transform(object source, object value, string name, string format)
		{
			IList list = value as IList;
			if (list == null)
			{
				return value;
			}
			if (!format.StartsWith(Resources.LimitPrefix, StringComparison.Ordinal) || format.Length <= 5)
			{
				return value;
			}
			// Skips the first four characters and drops the last one. For a six-character format,
			// only the character at index 4 is parsed. A non-numeric middle makes int.Parse throw.
			int limit = int.Parse(format.Substring(4, format.Length - 5));
			if (limit < 0 || list.Count == 0)
			{
				return new object[0];
			}
			// The new array's element type comes from the first item, so later items must fit that
			// type. A null first item gives object[].
			Type arrayType = list[0] != null
				? list[0].GetType()
				: typeof(object);
			int length = Math.Min(limit, list.Count);
			Array array = Array.CreateInstance(arrayType, length);
			for (int i = 0; i < length; i++)
			{
				array.SetValue(list[i], i);
			}
			return array;
		}
	}
}
