/*
 * Returns a type's DisplayName attribute text, searching inherited attributes too, or the type's
 * own name when there is none.
 */
using System;
using System.Linq;

namespace Diagnostics
{
	class DisplayNameHelper
	{
		public static string GetDisplayName(Type type)
		{
			return type
				.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), true)
				.Cast<System.ComponentModel.DisplayNameAttribute>()
				.Select(attribute => attribute.DisplayName)
				.FirstOrDefault() ?? type.Name;
		}
	}
}
