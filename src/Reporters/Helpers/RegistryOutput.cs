/*
 * Reads registry keys into RegistryItemModel trees for the registry reporters. A key path starts
 * with a hive, long or short (HKEY_LOCAL_MACHINE or HKLM, and so on), and may use '/' as well as
 * '\' between its parts. Each key gives its values as (name, text) pairs and, unless NonRecursive
 * is asked for, its subkeys the same way. A missing key is skipped, and an error on one path is
 * logged while the next path goes on.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Diagnostics.Models;

namespace Diagnostics.Reporters.Helpers
{
    internal static class RegistryOutput
    {
        [Flags]
        public enum OutputOptions
        {
            None = 0,
            IncludeKeyPathsInOutput = 1,
            IncludeBoth32And64Bit = 2,
            NonRecursive = 4
        }

        private static readonly Dictionary<string, RegistryHive> _hives = new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
            { "HKLM", RegistryHive.LocalMachine },
            { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
            { "HKCU", RegistryHive.CurrentUser },
            { "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot },
            { "HKCR", RegistryHive.ClassesRoot },
            { "HKEY_USERS", RegistryHive.Users },
            { "HKU", RegistryHive.Users }
        };

        /// <summary>
        /// With IncludeBoth32And64Bit the result is two models, "32" and "64", whose subkeys are
        /// the keys read from that view; otherwise it is the keys read from the default view.
        /// </summary>
        public static List<RegistryItemModel> OutputKeys(ReporterContext context, OutputOptions options, params string[] keyPaths)
        {
            if (options.HasFlag(OutputOptions.IncludeBoth32And64Bit))
            {
                return new List<RegistryItemModel>
                {
                    new RegistryItemModel("32", null) { SubKeys = ReadKeys(context, options, RegistryView.Registry32, keyPaths) },
                    new RegistryItemModel("64", null) { SubKeys = ReadKeys(context, options, RegistryView.Registry64, keyPaths) }
                };
            }

            return ReadKeys(context, options, RegistryView.Default, keyPaths);
        }

        private static List<RegistryItemModel> ReadKeys(ReporterContext context, OutputOptions options, RegistryView view, string[] keyPaths)
        {
            var models = new List<RegistryItemModel>();
            foreach (var keyPath in keyPaths)
            {
                try
                {
                    var parts = keyPath.Replace('/', '\\').Split(new[] { '\\' }, 2);
                    using (var baseKey = RegistryKey.OpenBaseKey(_hives[parts[0]], view))
                    using (var key = baseKey.OpenSubKey(parts.Length > 1 ? parts[1] : ""))
                    {
                        if (key != null)
                        {
                            models.Add(ReadKey(key, options));
                        }
                    }
                }
                catch (Exception e)
                {
                    context.Log("Error: " + e.Message);
                }
            }
            return models;
        }

        private static RegistryItemModel ReadKey(RegistryKey key, OutputOptions options)
        {
            var model = new RegistryItemModel(key.Name.Substring(key.Name.LastIndexOf('\\') + 1), options.HasFlag(OutputOptions.IncludeKeyPathsInOutput) ? key.Name : null);
            foreach (var valueName in key.GetValueNames())
            {
                model.Properties.Add((string.IsNullOrEmpty(valueName) ? "(Default)" : valueName, FormatValue(key.GetValue(valueName))));
            }

            if (!options.HasFlag(OutputOptions.NonRecursive))
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using (var subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            model.SubKeys.Add(ReadKey(subKey, options));
                        }
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// A multi-string is joined with ", " and binary data is written as hex bytes separated by
        /// spaces, for example "0A FF".
        /// </summary>
        private static string FormatValue(object value)
        {
            switch (value)
            {
                case string[] strings:
                    return string.Join(", ", strings);
                case byte[] bytes:
                    return BitConverter.ToString(bytes).Replace('-', ' ');
                default:
                    return value?.ToString() ?? "";
            }
        }
    }
}
