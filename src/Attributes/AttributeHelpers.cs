/*
 * Reads the Header attributes on a table type's public properties to get its column titles in
 * reflection order, and skips properties that have none.
 */
using System;
using System.Reflection;

namespace Diagnostics.Attributes
{
     class AttributeHelpers
     {
        /// <summary>
        /// Get all the Header names.
        /// </summary>
        /// <param name="tableType">Type of table</param>
        /// <returns>Header names.</returns>
        public static string[] GetHeaderNames(Type tableType)
        {
            //Collect the "Header" attribute names as a comma-separated list.
            String topHeaders = String.Empty;
            foreach (PropertyInfo property in tableType.GetProperties())
            {
                string name = GetHeaderName(property);
                if (name != null)
                {
                    // Names are joined with commas and split again, so a name that contains a
                    // comma becomes two titles, and empty names before the first non-empty one add
                    // nothing; PropertyModel's two "" headers therefore give an empty array.
                    topHeaders += (topHeaders.Length == 0 ? "" : ",") + name;
                }
            }

            if (topHeaders.Length > 0)
                return topHeaders.Split(',');

            return Array.Empty<string>();
        }

        public static string GetHeaderName(PropertyInfo property)
        {
            // Only attributes declared on the property itself are read, and the first
            // HeaderAttribute found wins.
            foreach (object attribute in property.GetCustomAttributes(false))
            {
                HeaderAttribute header = attribute as HeaderAttribute;
                if (header != null)
                {
                    return header.Name;
                }
            }
            return null;
        }
    }
}
