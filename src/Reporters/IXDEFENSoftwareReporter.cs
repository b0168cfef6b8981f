/*
 * Looks up installed Windows Installer products for each upgrade code in a fixed table through the
 * Installer COM object. It adds one table row per related product with its name, version, install
 * date and product code. It also adds a summary row listing the found product names in
 * alphabetical order. A failure for one upgrade code or one product is logged, and the loop
 * carries on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Diagnostics.Models;
using WindowsInstaller;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN software")]
    internal class IXDEFENSoftwareReporter : IReporter
    {
        /// <summary>
        /// Keys are the upgrade codes passed to RelatedProducts; the rows show the ProductName that
        /// Windows Installer reports for each installed product.
        /// </summary>
        private static readonly Dictionary<string, string> _productNamesByUpgradeCodes = new Dictionary<string, string>()
        {
            {"{B6916668-60EA-4EE6-AC3E-DA8989868EC0}", "MacDrive Standard"},
            {"{CDBC564A-BC3D-4608-956D-F10B651261A0}", "MacDrive Pro"},
            {"{194AA4CE-5A97-47B4-98EA-5A6901144BEC}", "Disk Aware"},
            {"{DC51E9BA-E11F-4B12-BFF7-2A2F8957DF59}", "XPlay"},
            {"{0C276E01-30E3-47D6-9FB9-67B6CA60E7F1}", "Media SOS"},
            {"{7F6D82C5-66CF-4488-A1F9-A1B39079C777}", "IXDEFEN Disk Performance"},
            {"{8332CCE9-10E3-4CF9-8408-79C72037F02F}", "IXDEFEN Disk Health"},
            {"{FEAE9997-562F-4F49-B4F3-D67B814F1D79}", "IXDEFEN Dock Ejector"},
            {"{7fed3ab7-4085-4390-bef4-a7c04c5326ed}", "Innergize"},
            {"{1cb07c1a-a837-442f-8acb-50c3d6da7c7e}", "SoftRAID"},
        };
        
        public void Report(ReporterContext context)
        {
            var models = new List<IXDEFENSoftwareModel>();
            // The Installer COM object is created from its ProgID and cast to the interop
            // Installer interface.
            var installer = (Installer)Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
            var productNames = new List<string>();
            foreach (var kp in _productNamesByUpgradeCodes)
            {
                try
                {
                    string upgradeCode = kp.Key;

                    // RelatedProducts yields the product codes of installed products that share
                    // this upgrade code, so one code can produce several rows.
                    var productCodes = installer.get_RelatedProducts(upgradeCode);

                    if (productCodes.Count > 0)
                    {
                        foreach (string productCode in productCodes)
                        {
                            try
                            {
                                // The inner try means that an exception while reading one product
                                // skips only that product, and the others under the same upgrade
                                // code are still listed.
                                var productName = installer[productCode, "ProductName"];
                                productNames.Add(productName);

                                models.Add(new IXDEFENSoftwareModel(productName, installer[productCode, "VersionString"], installer[productCode, "InstallDate"], productCode));
                            }
                            catch (Exception e)
                            {
                                context.Log("Error: " + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    context.Log("Error: " + e.Message);
                }
            }

            // Names are sorted before joining: "B" and "A" become "A, B", and if no product is
            // found the summary cell is an empty string.
            context.SummaryTable.AddRow("IXDEFEN software", string.Join(", ", productNames.OrderBy(n => n)));
            context.CreateEntityTableBuilder(models).Build();
        }

        /// <summary>
        /// Writes "\t\tname: value" to the writer; if the callback throws, the value becomes
        /// "(error: message)", so the line is still written.
        /// </summary>
        private void WriteProperty(StreamWriter writer, string propertyName, Func<object> valueCallback)
        {
            object value;
            try
            {
                value = valueCallback();
            }
            catch (Exception ex)
            {
                value = string.Format("(error: {0})", ex.Message);
            }
            writer.WriteLine("\t\t{0}: {1}", propertyName, value);
        }
    }
}
