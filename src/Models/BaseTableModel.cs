/*
 * Base of every table row model: gives IEntityTableModel's values, read from the row's Header
 * properties in declaration order.
 */
using System.Collections.Generic;
using System.Linq;
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
    public abstract class BaseTableModel
    {
        public List<object> GetPropertyValues()
        {
            return GetType().GetProperties()
                .Where(p => AttributeHelpers.GetHeaderName(p) != null)
                .OrderBy(p => p.MetadataToken)
                .Select(p => p.GetValue(this))
                .ToList();
        }
    }
}
