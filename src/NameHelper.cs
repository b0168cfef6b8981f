/*
 * Gives the report title for a type: the text of its own DisplayName attribute if present,
 * otherwise the type name. ReporterContext uses it for nav and section titles.
 */
using System;
using System.Reflection;

namespace Diagnostics
{
	internal static class NameHelper
	{
		public static string GetNameForType(Type type)
		{
			var displayNameAttribute = type.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>();
			if (displayNameAttribute != null)
			{
				return displayNameAttribute.DisplayName;
			}

			return type.Name;
		}
	}
}
