/*
 * Holds one name and value pair; both Header labels are empty, so AttributeHelpers.GetHeaderNames
 * returns an empty array for this type.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
    internal class PropertyModel : IPropertyModel
    {
        [Header("")]
        public string Name { get; }

        [Header("")]
        public string Value { get; }

        public PropertyModel(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
