/*
 * Contract for a table row that gives its values and whether headers show; TableType names three
 * table layouts.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
    public interface IEntityTableModel
    {
        bool bUseHeaders { get; }
        List<object> GetPropertyValues();
    }
}

namespace Diagnostics
{
    public enum TableType
    {
        EntityProperties,
        EntityList,
        List
    }
}
