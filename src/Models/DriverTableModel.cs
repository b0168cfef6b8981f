/*
 * Builds one driver table row with Name, Description, Version and Started columns; unlike most
 * rows here, its column properties have setters.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
    class DriverTableModel : BaseTableModel, IEntityTableModel
    {
        [Header("Name")]
        public string Name { get; set; }

        [Header("Description")]
        public string Description { get; set; }

        [Header("Version")]
        public string Version { get; set; }

        [Header("Started")]
        public string Started { get; set; }
        public bool bUseHeaders { get; }

        public DriverTableModel(string name, string description, string version, bool started)
        {
            Name = name;
            Description = description;
            Version = version;
            // The running flag becomes text: true gives "Running" and false gives "not running".
            Started = started ? "Running": "not running";
            bUseHeaders = true;
        }
    }
}
