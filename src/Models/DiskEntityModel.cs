/*
 * Builds one top-level disk row with six headed columns: Index, Size, Description, Status, Write
 * Cache and Removal Policy. None of them carries PaddingLeft, so disks sit unindented above
 * partition rows at 2em and volume rows at 4em.
 */
using Diagnostics.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class DiskEntityModel : BaseTableModel, IEntityTableModel
    {
        [Header("Index")]
        public string Index { get; }

        [Header("Size")]
        [DataType("Capacity")]
        public string Size { get; }

        [Header("Description")]
        public string Description { get; }

        [Header("Status")]
        public string Status { get; }

        [Header("Write Cache")]
        public string WriteCache { get; }

        [Header("Removal Policy")]
        public string RemovalPolicy { get; }

        public bool bUseHeaders { get; }

        public DiskEntityModel(string index, object size, string description, string status, string writeCache, string removalPolicy) 
        {
            Index = index;
            Size = size.ToString();
            Description = description;
            Status = status;
            WriteCache = writeCache;
            RemovalPolicy = removalPolicy;
            bUseHeaders = true;
        }
    }
}
