/*
 * Reads the overlay handler registrations under Explorer's ShellIconOverlayIdentifiers key and
 * maps each subkey name to that subkey's default value. In sorted name order, the first eleven are
 * shown in an active table and the rest in an ignored table. With no registrations, a single table
 * says so.
 */
using Diagnostics.Reporters.Helpers;
using Microsoft.Win32;
using System.ComponentModel;
using System.Linq;

namespace Diagnostics.Reporters
{
    [DisplayName("Shell Icon Overlays")]
    class ShellIconOverlaysReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var activeTable = context.CreatePropertyTableBuilder();
            var ignoredTable = context.CreatePropertyTableBuilder();
            var dict = new System.Collections.Generic.Dictionary<string, string>();
            using (var shellIconOverlayIdentifiersKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers"))
            {
                foreach (var subKeyName in shellIconOverlayIdentifiersKey.GetSubKeyNames().OrderBy(subkey => subkey))
                {
                    using (var shellIconOverlayKey = shellIconOverlayIdentifiersKey.OpenSubKey(subKeyName))
                    {
                        // The default value may be unset, in which case null is stored for that
                        // name.
                        var guid = shellIconOverlayKey.GetValue(null)?.ToString();
                        dict.Add(subKeyName, guid);
                    }
                }
            }

            // The names are sorted here because the active/ignored split depends on this order,
            // not on the enumeration order above.
            var keys = from key in dict.Keys orderby key select key;
            if (keys.Any())
            {
                // With 14 entries, the first 11 names go to the active table and the remaining 3
                // go to the ignored table.
                var active = keys.Take(11);
                var ignored = keys.Skip(11);

                activeTable.SetCaption($"{active.Count()} active overlays:");
                foreach (var key in active)
                {
                    activeTable.AddRow(key, dict[key]);
                }
                activeTable.Build();

                // The ignored table is built even when it is empty, so with 11 or fewer overlays
                // it still shows "0 ignored overlays:" together with the note.
                ignoredTable.SetCaption($"{ignored.Count()} ignored overlays:").SetNote("Windows supports up to 11 active icon overlays. Any additional overlays will be ignored.");
                foreach (var key in ignored)
                {
                    ignoredTable.AddRow(key, dict[key]);
                }
                ignoredTable.Build();
            }
            else
            {
                context.CreatePropertyTableBuilder()
                    .SetCaption("There are no registered overlays.")
                    .SetNote("Windows supports up to 11 active icon overlays. Any additional overlays will be ignored.")
                    .Build();
            }
        }
    }
}
