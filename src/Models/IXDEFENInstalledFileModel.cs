/*
 * Builds one row for an installed file with File Name, Size, Created, Modified, Version and Path
 * columns. Every value arrives as a string and is stored unchanged; the two dates are tagged
 * DateTime, Size is tagged Capacity, and Path wraps so long folder paths break across lines.
 */
using Diagnostics.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class IXDEFENInstalledFileModel : BaseTableModel, IEntityTableModel
    {
        [Header("File Name")]
        public string FileName { get; }

        [Header("Size")]
        [DataType("Capacity")]
        public string Size { get; }

        [Header("Created")]
        [DataType(DataType.DateTime)]
        public string Created { get; }

        [Header("Modified")]
        [DataType(DataType.DateTime)]
        public string Modified { get; }
        [Header("Version")]
        public string Version { get; }
        
        [Header("Path")]
        [WrapWord]
        public string Path { get; }
        public bool bUseHeaders { get; }

        public IXDEFENInstalledFileModel(string fileName, string size, string created, string modified, string version, string path)
        {
            FileName = fileName;
            Size = size;
            Created = created;
            Modified = modified;
            Version = version;
            Path = path;
            bUseHeaders = true;
        }
    }
}
