/*
 * For a fixed list of registry locations under HKLM, writes the access rules of every key along
 * each path, from the first part down to the full key. Each entry is an array of path parts, and
 * OutputSecurity joins them step by step so that every prefix is examined. For each key it writes
 * a captioned table holding the path, then one table per access rule, or a single "not found" row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    [DisplayName("Registry Security")]
    internal class RegistrySecurityReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            // A one-element array examines only that key, while extra parts also report the parent
            // keys; the first entry yields three keys and the second yields two.
            foreach (var parts in new[]
            {
                new[] { @"SYSTEM\CurrentControlSet", "Control", "Class", "{4d36e967-e325-11ce-bfc1-08002be10318}" },
                new[] { @"SYSTEM\CurrentControlSet\Services", "MDFSYSNT" },
                new[] { @"SYSTEM\CurrentControlSet\Services\MDPMGRNT" },
                new[] { @"SYSTEM\CurrentControlSet\Services\MDRAID" },
                new[] {  @"SYSTEM\CurrentControlSet\Services\MDMOUNT" },
                new[] { @"SYSTEM\CurrentControlSet\Services\MDDISK" }
            })
            {
                OutputSecurity(context, parts);
            }
        }

        /// <summary>
        /// Parts {"A\B", "C", "D"} build the paths "A\B", "A\B\C" and "A\B\C\D", each of which is
        /// reported in that order.
        /// </summary>
        private void OutputSecurity(ReporterContext context, params string[] parts)
        {
            var paths = new List<string>();
            string path = null;
            foreach (var chunk in parts)
            {
                if (path == null)
                    path = chunk;
                else
                    path = path + @"\" + chunk;

                paths.Add(path);
            }

            foreach (var descendingPath in paths)
            {
                // The caption is the last path segment, for example "MDFSYSNT" for
                // "...\Services\MDFSYSNT"; it is written before the key is opened, so it appears
                // even when opening fails.
                context.CreatePropertyTableBuilder()
                    .SetCaption(descendingPath.Split('\\').Last())
                    .SetNote(
                        "Path: " + descendingPath
                    )
                    .Build();
                
                try
                {
                    // OpenSubKey opens read-only and returns null for a missing key, which leads
                    // to the "( not found )" row; an exception such as denied access is logged,
                    // and the next path is still processed.
                    var key = Registry.LocalMachine.OpenSubKey(descendingPath);
                    if (key != null)
                    {
                        using (key)
                        {
                            {
                                var acl = key.GetAccessControl();
                                // Both explicit and inherited rules are included, and identities
                                // are translated to account names rather than SIDs.
                                var rules = acl.GetAccessRules(true, true, typeof(NTAccount));

                                foreach (RegistryAccessRule rule in rules)
                                {
                                    // Each rule gets its own six-row table, so a key with four
                                    // rules produces four tables after its caption.
                                    context.CreatePropertyTableBuilder()
                                            .AddRow("User", rule.IdentityReference)
                                            .AddRow("Type", rule.AccessControlType)
                                            .AddRow("Rights", rule.RegistryRights)
                                            .AddRow("Inheritance", rule.InheritanceFlags)
                                            .AddRow("Propagation", rule.PropagationFlags)
                                            .AddRow("Inherited", rule.IsInherited.ToString())
                                            .Build();
                                }
                            }
                        }
                    }
                    else
                    {
                        context.CreatePropertyTableBuilder()
                            .AddRow("( not found )", "")
                            .Build();
                    }
                }
                catch (Exception e)
                {
                    context.Log("Error: <br>" + e.Message);
                }
            }
        }
    }
}
