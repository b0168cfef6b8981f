/*
 * Stores the column title that AttributeHelpers reads for a table property.
 */
using System;

namespace Diagnostics.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    class HeaderAttribute : Attribute
    {
        public string Name;
        public HeaderAttribute(string name)
        {
            this.Name = name;
        }
    }
}
