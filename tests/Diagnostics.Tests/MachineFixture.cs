/*
 * Prepares one machine's worth of input for the reporters, runs Host over Providers.Reporters the
 * way the example does, saves the page with ReportWriter.SaveAs and keeps what came out for the
 * tests: the saved page, the progress callbacks and the output folder. Registry keys go into a
 * temporary Mono registry, WMI instances into a temporary repository, and the Windows and System
 * folders are the temporary working directory; what has to lie outside it is removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using HtmlAgilityPack;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diagnostics.Tests
{
    [CollectionDefinition("Machine")]
    public class MachineCollection : ICollectionFixture<MachineFixture>
    {
    }

    public class MachineFixture : IDisposable
    {
        public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string TimeMachineCLSID = "{55AE37AE-5B1D-46E9-8250-6DA1886800D5}";
        const string CertificateBase64 = "MIICSjCCAbOgAwIBAgIUKgAp802CVj1UpVEYB52EpkcZbA0wDQYJKoZIhvcNAQELBQAwNzEjMCEGA1UEAwwaRGlhZ25vc3RpY3MgVGVzdCBQdWJsaXNoZXIxEDAOBgNVBAoMB0V4YW1wbGUwHhcNMjYxMjE4MDM0MTQ3WhcNMzYxMjE1MDM0MTQ3WjA3MSMwIQYDVQQDDBpEaWFnbm9zdGljcyBUZXN0IFB1Ymxpc2hlcjEQMA4GA1UECgwHRXhhbXBsZTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAvIZ/tnR2YGqm87EsmD91NRoYD3sHjTtq9LkTVokFjWhBNFuudCizYPN7HARzixdeSXmJpTDviU+ufjemtxmJhVbNufl4+qde4cGw48xxk6aNNih2mHX1AC8crPVIAyLQkTD8ntcsAXJQKCYNdYqWPqFGBY9qkSlMhtGQPfiJiMECAwEAAaNTMFEwHQYDVR0OBBYEFLDs60Vv1AinYQkEQ+R0jv8WRo+zMB8GA1UdIwQYMBaAFLDs60Vv1AinYQkEQ+R0jv8WRo+zMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEApsqPoecXRcsZOzgHGDYtiysM05ty/geNaPH5W2cvbZ7binFLuokPNweTWd5O0gHrFd3Ha6dJsdXIZg+6pNEyjCLfzo4N/Oy3ga5EBVOIKXZiO8fm22xbqszheE1wC2RV1HtRi7J7Jaj8r53MU8DqREuX9xjTty2M9KHIFxW8P/k=";

        readonly string _previousDirectory = Directory.GetCurrentDirectory();
        readonly List<string> _outside = new List<string>();
        readonly X509Certificate2 _certificate = new X509Certificate2(Convert.FromBase64String(CertificateBase64));

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "diagnostics-tests-" + Guid.NewGuid().ToString("N"));
        public string OutputPath => Path.Combine(Root, "output");
        public HtmlDocument Page { get; }
        public List<(string Message, double Progress)> Callbacks { get; } = new List<(string, double)>();
        public string Thumbprint => _certificate.Thumbprint;

        public MachineFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "windows"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Root, "wmi.xml"));
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(Path.Combine(Root, "windows"));

            WriteRegistry();
            File.WriteAllText(Path.Combine(Root, "wmi.xml"), Wmi);
            WriteFiles();
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_certificate);
            }

            // A setup log stays open for writing, as its owner would hold it, while the run copies it.
            var writer = NewWriter();
            using (new FileStream("INF/setupapi.dev.log", FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var host = new Host(writer, OutputPath))
            {
                host.RunAsync((message, progress) => Callbacks.Add((message, progress)), new CancellationTokenSource());
            }
            Page = Save(writer, Path.Combine(OutputPath, "Report.html"));
        }

        public static HtmlDocument Save(ReportWriter writer, string path)
        {
            writer.SaveAs(path);
            var page = new HtmlDocument();
            page.Load(path);
            return page;
        }

        public static ReportWriter NewWriter()
        {
            var document = new HtmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Report.html"));
            return new ReportWriter(document);
        }

        static void SetValues(RegistryKey root, string path, params object[] namesAndValues)
        {
            using (var key = root.CreateSubKey(path))
            {
                for (var i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        void WriteRegistry()
        {
            var lm = Registry.LocalMachine;
            SetValues(lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 11 Pro", "DisplayVersion", "23H2", "CurrentBuild", "22631", "UBR", 2861, "EditionID", "Professional");
            SetValues(lm, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client", "Version", "4.8.09032");
            SetValues(lm, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "10.0.1");
            SetValues(lm, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Version", "3.5.30729.4926");
            SetValues(lm, @"SYSTEM\CurrentControlSet\Control\Class\{4d36e967-e325-11ce-bfc1-08002be10318}", "Class", "DiskDrive", "UpperFilters", new[] { "PartMgr", "EhStorClass" });
            SetValues(lm, @"SYSTEM\CurrentControlSet\Control\Class\{71a27cdd-812a-11d0-bec7-08002be2f30b}", "Class", "Volume", "LowerFilters", new[] { "volsnap" });
            SetValues(lm, @"SYSTEM\CurrentControlSet\Enum\SCSI\Disk0\Device Parameters\Disk", "UserWriteCacheSetting", 1);
            SetValues(lm, @"SYSTEM\CurrentControlSet\Enum\SCSI\Disk0", "RemovalPolicy", 3);
            SetValues(lm, Uninstall + @"\{A1B2}", "DisplayName", "Example Tool", "DisplayVersion", "1.2.3");
            SetValues(lm, Uninstall + @"\OnlyUninstall", "UninstallString", "remove.exe");
            SetValues(lm, @"Software\IXDEFEN", "Version", "11.0");
            SetValues(lm, @"Software\IXDEFEN\Settings", "Blob", new byte[] { 0x0A, 0xFF });
            SetValues(lm, @"SYSTEM\CurrentControlSet\Services\mdfsysnt", "Start", 1);
            SetValues(lm, @"SYSTEM\CurrentControlSet\Services\hfsplus", "Start", 3);
            SetValues(lm, @"SYSTEM\CurrentControlSet\Services\hfsplus\Parameters", "Hidden", 1);
            SetValues(lm, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", new[] { "a.tmp", "" });
            SetValues(lm, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles", "x");
            SetValues(lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending\Package", "State", 7);
            SetValues(lm, @"SYSTEM\CurrentControlSet\Control\SystemInformation", "BIOSVersion", "1.0.7", "SystemProductName", "Box");
            SetValues(lm, @"Software\Microsoft\Windows\CurrentVersion\OEMInformation", "Manufacturer", "Contoso");
            for (var i = 0; i < 13; i++)
            {
                SetValues(lm, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\Overlay{i:00}", "", "{" + i + "}");
            }
            SetValues(Registry.ClassesRoot, ".txt", "", "txtfile");
            SetValues(Registry.ClassesRoot, ".log", "", "logfile");
            SetValues(Registry.ClassesRoot, "txtfile", "", "Text Document");
            SetValues(Registry.ClassesRoot, @"CLSID\" + TimeMachineCLSID, "", "Time Machine");
        }

        const string Wmi = @"<Repository>
  <Win32_BaseBoard Manufacturer='Contoso Boards' Product='B-100' />
  <Win32_StartupCommand Name='Zeta' Command='zeta.exe /quiet' />
  <Win32_StartupCommand Name='Alpha' Command='alpha.exe' />
  <Win32_ComputerSystem Manufacturer='Contoso' Model='Box 9' TotalPhysicalMemory='17179869184' />
  <Win32_Processor Name='Example CPU @ 3.0GHz' />
  <Win32_DiskDrive DeviceID='\\.\PHYSICALDRIVE0' Index='0' Size='500107862016' Caption='Example SSD' Status='OK' PNPDeviceID='SCSI\Disk0' InterfaceType='SCSI' />
  <Win32_DiskPartition DeviceID='Disk #0, Partition #0' Index='0' Size='104857600' Type='GPT: System' />
  <Win32_DiskPartition DeviceID='Disk #0, Partition #1' Index='1' Size='499000000000' Type='GPT: Basic Data' />
  <Win32_LogicalDisk DeviceID='C:' Size='498999000000' VolumeName='System' />
  <Win32_DiskDriveToDiskPartition Antecedent=""Win32_DiskDrive.DeviceID='\\.\PHYSICALDRIVE0'"" Dependent=""Win32_DiskPartition.DeviceID='Disk #0, Partition #0'"" />
  <Win32_DiskDriveToDiskPartition Antecedent=""Win32_DiskDrive.DeviceID='\\.\PHYSICALDRIVE0'"" Dependent=""Win32_DiskPartition.DeviceID='Disk #0, Partition #1'"" />
  <Win32_LogicalDiskToPartition Antecedent=""Win32_DiskPartition.DeviceID='Disk #0, Partition #1'"" Dependent=""Win32_LogicalDisk.DeviceID='C:'"" />
</Repository>";

        /// <summary>
        /// Files relative to the working directory stand in the Windows and System folders; the
        /// temp, application-data and drive-root files lie outside and are listed for removal.
        /// </summary>
        void WriteFiles()
        {
            Write("drivers/etc/hosts", "# hosts\n127.0.0.1 localhost \n\n::1\tip6-localhost\t# loopback\n  # indented comment\n");
            Write("INF/setupapi.dev.log", "device install\n");
            Write("INF/setupapi.app.log", "app install\n");
            Write("INF/other.log", "not copied\n");
            Write("drivers/MDHFS.SYS", "driver");
            for (var i = 0; i < 12; i++)
            {
                var path = Outside(Path.Combine(Path.GetTempPath(), $"SoftRAID_diagnostics_{i:00}.log"));
                File.WriteAllText(path, "setup " + i);
                File.SetLastWriteTimeUtc(path, new DateTime(2090, 1, 1).AddDays(i));
            }

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Write(Path.Combine(Outside(Path.Combine(local, "Sollaza")), "Trace", "Logs", "Sub", "trace.log"), "trace");
            Write(Path.Combine(Outside(Path.Combine(common, "Sollaza")), "Common", "Logs", "common.log"), "common");
            Write(Path.Combine(Outside(Path.Combine(common, "Microsoft")), "Windows", "WER", "ReportArchive", "Report1", "Report.wer"), "crash");
            WriteDesktopIni(TimeMachineCLSID);
        }

        public void WriteDesktopIni(string clsid)
        {
            Directory.CreateDirectory(Outside("/Backups.backupdb"));
            File.WriteAllText("/Backups.backupdb/desktop.ini", $"; Time Machine\r\n[.ShellClassInfo]\r\nCLSID = {clsid}\r\n", Encoding.Unicode);
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Notes a path outside the temporary folder for removal, unless it was there before.
        /// </summary>
        string Outside(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path) && !_outside.Contains(path))
            {
                _outside.Add(path);
            }
            return path;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            using (var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_certificate);
            }
            foreach (var path in _outside)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
            Directory.Delete(Root, true);
        }

        public List<HtmlNode> Tables(string title)
        {
            return Tables(Page, title);
        }

        public static List<HtmlNode> Tables(HtmlDocument page, string title)
        {
            var section = page.DocumentNode.Descendants("section").FirstOrDefault(s => s.Element("h2")?.InnerText == title);
            return section?.Descendants("table").ToList() ?? new List<HtmlNode>();
        }

        public HtmlNode Table(string title, string caption)
        {
            return Tables(title).Single(t => Caption(t) == caption);
        }

        public static string Caption(HtmlNode table)
        {
            return HtmlEntity.DeEntitize(table.Element("caption")?.InnerText ?? "");
        }

        public static List<string[]> Rows(HtmlNode table)
        {
            return table.Element("tbody").Elements("tr").Select(tr => tr.Elements("td").Select(td => HtmlEntity.DeEntitize(td.InnerText)).ToArray()).ToList();
        }

        /// <summary>
        /// The name/value rows of a property table, as "name=value".
        /// </summary>
        public static List<string> Pairs(HtmlNode table)
        {
            return Rows(table).Select(cells => string.Join("=", cells)).ToList();
        }

        public List<string> LogLines => Log(Page);

        public static List<string> Log(HtmlDocument page)
        {
            return Rows(Tables(page, "Report logs")[0]).Select(cells => cells[1]).ToList();
        }
    }
}
