/*
 * Builds one installed software row with Name, Version, Installed and Product Code columns and
 * keeps the strings unchanged; Installed is tagged as a date only, with no time part, unlike the
 * DateTime columns elsewhere.
 */
using Diagnostics.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class IXDEFENSoftwareModel : BaseTableModel, IEntityTableModel
    {
        [Header("Name")]
        public string Name { get; }

        [Header("Version")]
        public string Version { get; }

        [Header("Installed")]
        [DataType(DataType.Date)]
        public string Installed { get; }

        [Header("Product Code")]
        public string ProductCode { get; }

        public bool bUseHeaders { get; }

        public IXDEFENSoftwareModel(string name, string version, string installed, string productCode)
        {
            Name = name;
            Version = version;
            Installed = installed;
            ProductCode = productCode;
            bUseHeaders = true;
        }
    }
}
