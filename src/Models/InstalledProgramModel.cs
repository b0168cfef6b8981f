/*
 * Builds one installed program row with Name, Version and User columns, keeps all three strings
 * unchanged, and turns headers on for the table.
 */
using Diagnostics.Attributes;

namespace Diagnostics.Models
{
    class InstalledProgramModel : BaseTableModel, IEntityTableModel
    {
        [Header("Name")]
        public string Name { get; }

        [Header("Version")]
        public string Version { get; }

        [Header("User")]
        public string User { get; }

        public bool bUseHeaders { get; }

        public InstalledProgramModel(string name, string version, string user) 
        {
            Name = name;
            Version = version;
            User = user;
            bUseHeaders = true;
        }
    }
}
