/*
 * Queries WMI Win32_Product for installed products with the given vendor. It builds one property
 * table per product, captioned by its identifying number, listing its name, version, language,
 * install state and install details. ConvertInstallState turns the numeric install state into
 * text.
 */
using System;
using System.ComponentModel;
using System.Management;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Products")]
    internal class IxdefenProductsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT IdentifyingNumber, Caption, Version, Vendor, Language, InstallState, InstallLocation, InstallSource, InstallDate, LocalPackage FROM Win32_Product WHERE Vendor = 'IXDEFEN'"))
            using (var all = searcher.Get())
            {
                foreach (var result in all)
                {
                    context.CreatePropertyTableBuilder()
                            .SetCaption(result["IdentifyingNumber"].ToString())
                            .AddRow("Name", result["Caption"])
                            .AddRow("Version", result["Version"])
                            .AddRow("Vendor", result["Vendor"])
                            .AddRow("Language", result["Language"])
                            .AddRow("Install State", ConvertInstallState(result["InstallState"]))
                            .AddRow("Install Location", result["InstallLocation"] ?? "")
                            .AddRow("Install Source", result["InstallSource"])
                            .AddRow("Install Date", result["InstallDate"])
                            .AddRow("Local Package", result["LocalPackage"])
                            .Build();
                }
            }
        }


        /// <summary>
        /// Only a boxed short, the sint16 that WMI gives, or int is mapped; any other type, and any
        /// number without a case, returns "".
        /// The codes -5, -4, -3 and 0 break out of the switch, so they also return "": for example
        /// 5 gives "Installed", while 0 and 3 both give "".
        /// </summary>
        private static string ConvertInstallState(object stateId)
        {
            if (stateId is short || stateId is int)
            {
                switch (Convert.ToInt32(stateId))
                {
                    case -6:
                        return "Bad Configuration";
                    case -5:
                        break;
                    case -4:
                        break;
                    case -3:
                        break;
                    case -2:
                        return "Invalid Argument";
                    case -1:
                        return "Unknown Package";
                    case 0:
                        break;
                    case 1:
                        return "Advertised";
                    case 2:
                        return "Absent";
                    case 5:
                        return "Installed";
                }
            }

            return ""; // Other
        }
    }
}
