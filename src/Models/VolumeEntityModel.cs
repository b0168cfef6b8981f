/*
 * Builds one volume row for a report table with Index, Size and Description columns, each labelled
 * by its Header and shifted right by the class padding.
 */
using Diagnostics.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class VolumeEntityModel : BaseTableModel, IEntityTableModel
    {
        /// <summary>
        /// Through PaddingLeft this gives "Padding-Left: 4em;", deeper than the 2em partition rows.
        /// </summary>
        const int _indent = 4;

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

        public VolumeEntityModel(string index, object size, string description)
        {
            Index = index;
            Size = size.ToString();
            Description = description;
            bUseHeaders = true;
        }
    }
}
