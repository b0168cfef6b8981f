/*
 * Lists the certificates of the local machine's Trusted Publishers store, one table per
 * certificate captioned with its subject. With none, a single table says so.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Diagnostics.Reporters
{
    [DisplayName("Certificates")]
    internal class CertificatesReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            // The machine-wide store is read, not the current user's, and the using closes it even
            // when reading a certificate throws.
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                {
                    // Subject is the caption, so two certificates with the same subject give two
                    // tables with equal captions.
                    context.CreatePropertyTableBuilder()
                        .SetCaption(certificate.Subject)
                        .AddRow("Issuer", certificate.Issuer)
                        .AddRow("Thumbprint", certificate.Thumbprint)
                        .AddRow("Valid from", certificate.NotBefore)
                        .AddRow("Valid to", certificate.NotAfter)
                        .Build();
                }

                // This is checked after the loop, so an empty store gives exactly one caption-only
                // table, and a store with certificates gives one table for each and nothing after
                // them.
                if (store.Certificates.Count == 0)
                {
                    context.CreatePropertyTableBuilder()
                        .SetCaption("There are no trusted publishers.")
                        .Build();
                }
            }
        }
    }
}
