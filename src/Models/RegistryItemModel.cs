/*
 * Represents one registry key as a tree node holding its name/value pairs and child keys; both
 * lists start empty, so nesting can be built without null checks.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
    public class RegistryItemModel
    {
        public List<(string name, string value)> Properties { get; set; } = new List<(string name, string value)>();

        public List<RegistryItemModel> SubKeys { get; set; } = new List<RegistryItemModel>();

        public string Key { get; set; }

        public string Path { get; set; }

        public RegistryItemModel(string key, string path)
        {
            Key = key;
            Path = path;
        }
    }
}
