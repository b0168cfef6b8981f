/*
 * Builds one partition row with Index, Size and Description columns, each headed and indented by
 * the class padding; Size is stored in its string form.
 */
using Diagnostics.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class PartitionEntityModel : BaseTableModel, IEntityTableModel
    {
        const int _indent = 2;

        [Header("Index")]
        [PaddingLeft(_indent)]
        public string Index { get; }

        [Header("Size")]
        [DataType("Capacity")]
        [PaddingLeft(_indent)]
        public string Size { get; }

        [Header("Description")]
        [PaddingLeft(_indent)]
        public string Description { get; }

        public bool bUseHeaders { get; }

        public PartitionEntityModel(string index, object size, string description)
        {
            Index = index;
            // size.ToString() throws a NullReferenceException if size is null, so callers must
            // pass a value.
            Size = size.ToString();
            Description = description;
            bUseHeaders = true;
        }
    }
}
