/*
 * One test a reporter that runs here: its section, summary rows, log lines or output files from
 * the fixture's run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Diagnostics.Reporters;
using Xunit;
using static Diagnostics.Tests.MachineFixture;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Tests in the xUnit collection named "Machine" run one after another rather than in parallel.
    /// The MachineFixture constructor argument is supplied by xUnit.
    /// </summary>
    [Collection("Machine")]
    public class ReporterTests
    {
        const string Uninstall = @"HKEY_LOCAL_MACHINE\software\microsoft\windows\currentversion\uninstall";
        readonly MachineFixture _machine;

        public ReporterTests(MachineFixture machine)
        {
            _machine = machine;
        }

        /// <summary>
        /// Builds a path under the fixture's output folder by putting OutputPath in front of the
        /// parts, so that Path.Combine receives a single array. For example, Output("HostsFile",
        /// "hosts") gives OutputPath/HostsFile/hosts.
        /// </summary>
        string Output(params string[] parts)
        {
            return Path.Combine(new[] { _machine.OutputPath }.Concat(parts).ToArray());
        }

        [Fact]
        public void OperatingSystem()
        {
            var summary = Pairs(_machine.Tables("Summary")[0]);
            // The 64-bit row is compared against Environment.Is64BitOperatingSystem, so the test
            // holds on either kind of operating system.
            Assert.Equal(new[] { "ProductName=Windows 11 Pro", "UBR=2861", "CurrentBuild=22631", "DisplayVersion=23H2", "64-bit=" + Environment.Is64BitOperatingSystem }, summary.Take(5));
            var table = _machine.Table("Operating System", "currentversion");
            Assert.Contains("EditionID=Professional", Pairs(table));
            // The note element right after a registry table carries the "Path: " line for the key
            // that the table shows.
            Assert.Equal(@"Path: HKEY_LOCAL_MACHINE\software\microsoft\windows nt\currentversion", table.NextSibling.InnerText);
        }

        [Fact]
        public void Computer()
        {
            // The first three rows come from Environment, so they match whatever machine runs the
            // test. The rest must equal the fixture's values exactly and in this order.
            Assert.Equal(new[] { "Name=" + Environment.MachineName, "User=" + Environment.UserName, "Processors=" + Environment.ProcessorCount, "Manufacturer=Contoso", "Model=Box 9", "Memory=16.0 GB", "Processor=Example CPU @ 3.0GHz" },
                Pairs(_machine.Tables("Computer").Single()));
        }

        [Fact]
        public void DotNetVersions()
        {
            var table = _machine.Tables(".NET versions").Single();
            // Each version row must have exactly one cell, because Single throws otherwise. The
            // order of the versions is part of the assertion.
            Assert.Equal(new[] { "3.5.30729.4926", "4.8.09032", "10.0.1" }, Rows(table).Select(cells => cells.Single()));
        }

        [Fact]
        public void Certificates()
        {
            // Picks the one table whose Thumbprint row matches the fixture's certificate. Single
            // throws if no table matches or if several do.
            var table = _machine.Tables("Certificates").Single(t => Pairs(t).Contains("Thumbprint=" + _machine.Thumbprint));
            Assert.Contains("CN=Diagnostics Test Publisher", Caption(table));
            // The first cell of each row is its label, so this checks both which rows exist and
            // their order.
            Assert.Equal(new[] { "Issuer", "Thumbprint", "Valid from", "Valid to" }, Rows(table).Select(cells => cells[0]));
        }

        [Fact]
        public void DeviceFilters()
        {
            // An empty value still produces a row, for example "LowerFilters=" with nothing after
            // the equals sign.
            Assert.Equal(new[] { "UpperFilters=PartMgr, EhStorClass", "LowerFilters=" }, Pairs(_machine.Table("Device Filters", "DiskDrive")));
            var volumes = _machine.Table("Device Filters", "Volume");
            Assert.Equal(new[] { "UpperFilters=", "LowerFilters=volsnap" }, Pairs(volumes));
            Assert.Equal(@"Path: HKEY_LOCAL_MACHINE\system\currentcontrolset\control\class\{71a27cdd-812a-11d0-bec7-08002be2f30b}", volumes.NextSibling.InnerText);
        }

        [Fact]
        public void Disks()
        {
            var table = _machine.Tables("Disks").Single();
            // The column headers come from the th elements, while Rows returns only the body
            // cells.
            Assert.Equal(new[] { "Index", "Size", "Description", "Status", "Write Cache", "Removal Policy" }, table.Descendants("th").Select(th => th.InnerText));
            // The expected rows follow one disk row of six cells with shorter rows for its
            // partitions and then its volume. The whole sequence is compared in order, so a change
            // in row order or cell count fails the test.
            Assert.Equal(new[]
            {
                new[] { "0", "465.8 GB", "Example SSD", "OK", "Enabled", "Quick removal" },
                new[] { "0", "100.0 MB", "GPT: System" },
                new[] { "1", "464.7 GB", "GPT: Basic Data" },
                new[] { "C:", "464.7 GB", "System" }
            }, Rows(table));
        }

        [Fact]
        public void FileAssociations()
        {
            var pairs = Pairs(_machine.Tables("File Associations").Single());
            Assert.Equal(new[] { ".log=logfile", ".txt=txtfile" }, pairs);
        }

        [Fact]
        public void Hosts()
        {
            Assert.Equal(new[] { "127.0.0.1=localhost", "::1=ip6-localhost" }, Pairs(_machine.Tables("Hosts").Single()));
            // The hosts file must be copied unchanged. The source is read from a path relative to
            // the current directory.
            Assert.Equal(File.ReadAllText("drivers/etc/hosts"), File.ReadAllText(Output("HostsFile", "hosts")));
        }

        [Fact]
        public void InstalledPrograms()
        {
            var tables = _machine.Tables("Installed Programs");
            Assert.Equal(new[] { "Name", "Version", "User" }, tables[0].Descendants("th").Select(th => th.InnerText));
            Assert.Contains(new[] { "Example Tool", "1.2.3", "All users" }, Rows(tables[0]));
            // A program with no version still gets a row, with an empty Version cell.
            Assert.Contains(new[] { "onlyuninstall", "", "All users" }, Rows(tables[0]));
            // Each view's Uninstall key, then its entries, captioned with their DisplayName.
            var captions = tables.Skip(1).Select(Caption).ToList();
            // Indexes 0–1 are the 32-bit header and its Uninstall key, and indexes 4–5 are the
            // same for 64-bit. The two entries in the first view sit at indexes 2–3, which is why
            // the 64-bit captions start at index 4.
            Assert.Equal(new[] { "32-bit", "uninstall", "64-bit", "uninstall" }, new[] { captions[0], captions[1], captions[4], captions[5] });
            // The two entries are sorted before comparison, so the test does not depend on the
            // order in which they are listed.
            Assert.Equal(new[] { "Example Tool", "onlyuninstall" }, captions.Skip(2).Take(2).OrderBy(c => c));
            // An entry's note holds the Uninstall path with the entry's own subkey name appended.
            Assert.Equal(@"Path: " + Uninstall + @"\{a1b2}", tables.First(t => Caption(t) == "Example Tool").NextSibling.InnerText);
        }

        [Fact]
        public void IXDEFENDrivers()
        {
            var rows = Rows(_machine.Tables("IXDEFEN Drivers").Single());
            // The version cell is empty here, while the second driver shows "Not found" in the
            // same column.
            Assert.Equal(new[] { "MDHFS.SYS", "File system driver (HFS+)", "", "not running" }, rows[0]);
            Assert.Equal(new[] { "MDDISK.SYS", "Disk filter", "Not found", "not running" }, rows[1]);
            Assert.Contains("MDHFS.SYS=Version: , not running", Pairs(_machine.Tables("Summary")[0]));
            // Only the first driver appears in the Summary table. No Summary row may start with
            // the second driver's name.
            Assert.DoesNotContain(Pairs(_machine.Tables("Summary")[0]), p => p.StartsWith("MDDISK.SYS"));
        }

        [Fact]
        public void IXDEFENRegistry()
        {
            var tables = _machine.Tables("IXDEFEN Registry");
            // For each view, the captions run in this order: the view header, then the key, then
            // its subkey.
            Assert.Equal(new[] { "32-bit", "ixdefen", "settings", "64-bit", "ixdefen", "settings" }, tables.Select(Caption));
            Assert.Equal(new[] { "Version=11.0" }, Pairs(tables[1]));
            // Binary values are written as hex bytes separated by spaces.
            Assert.Equal(new[] { "Blob=0A FF" }, Pairs(tables[2]));
            Assert.Equal(@"Path: HKEY_LOCAL_MACHINE\software\ixdefen\settings", tables[2].NextSibling.InnerText);
        }

        [Fact]
        public void RegistrySecurity()
        {
            var tables = _machine.Tables("Registry Security");
            // The captions follow the key walk in order, and some service keys are followed by a
            // table whose caption is empty.
            Assert.Equal(new[] { "CurrentControlSet", "Control", "Class", "{4d36e967-e325-11ce-bfc1-08002be10318}", "Services", "MDFSYSNT", "MDPMGRNT", "", "MDRAID", "", "MDMOUNT", "", "MDDISK", "" }, tables.Select(Caption));
            // Index 5 is the table for the first service key. Its note shows the path without a
            // hive prefix.
            Assert.Equal(@"Path: SYSTEM\CurrentControlSet\Services\MDFSYSNT", tables[5].NextSibling.InnerText);
            // Index 7 is the table with the empty caption that follows the second service key. It
            // holds a single "( not found )" row with an empty value.
            Assert.Equal(new[] { "( not found )=" }, Pairs(tables[7]));
            // Mono has no registry ACLs: each key that exists logs its error.
            Assert.Equal(6, _machine.LogLines.Count(line => line.StartsWith("Error: <br>")));
        }

        [Fact]
        public void RestartActions()
        {
            var tables = _machine.Tables("Restart Actions");
            Assert.Equal(new[] { "session manager", "rebootpending", "package" }, tables.Select(Caption));
            // The multi-string value is joined with ", ", so an empty last item leaves a trailing
            // ", ".
            Assert.Equal(new[] { "PendingFileRenameOperations=a.tmp, " }, Pairs(tables[0]));
            Assert.Equal(new[] { "State=7" }, Pairs(tables[2]));
        }

        [Fact]
        public void ServiceRegistration()
        {
            var table = _machine.Tables("Service Registration").Single();
            Assert.Equal("hfsplus", Caption(table));
            Assert.Equal(new[] { "Start=3" }, Pairs(table));
        }

        [Fact]
        public void ShellIconOverlays()
        {
            var tables = _machine.Tables("Shell Icon Overlays");
            // There are 13 overlays in total: the first 11 are listed as active and the last 2 as
            // ignored.
            Assert.Equal(new[] { "11 active overlays:", "2 ignored overlays:" }, tables.Select(Caption));
            // The triple braces in the interpolated string produce literal braces around i. For
            // example, i = 3 gives "overlay03={3}", so the expected values run from overlay00={0}
            // to overlay10={10}.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => $"overlay{i:00}={{{i}}}"), Pairs(tables[0]));
            Assert.Equal(new[] { "overlay11={11}", "overlay12={12}" }, Pairs(tables[1]));
            // The note below the ignored table explains the limit of 11 overlays.
            Assert.StartsWith("Windows supports up to 11", tables[1].NextSibling.InnerText);
        }

        [Fact]
        public void StartupTasks()
        {
            Assert.Equal(new[] { "Alpha=alpha.exe", "Zeta=zeta.exe /quiet" }, Pairs(_machine.Tables("Startup Tasks").Single()));
        }

        [Fact]
        public void SystemRegistration()
        {
            var summary = Pairs(_machine.Tables("Summary")[0]);
            // SkipWhile drops rows up to the first BIOSVersion row. Comparing what remains means
            // these three rows must be the last rows of the Summary table, in this order.
            Assert.Equal(new[] { "BIOSVersion=1.0.7", "Manufacturer=Contoso Boards", "Model=B-100" }, summary.SkipWhile(p => !p.StartsWith("BIOSVersion")));
            var tables = _machine.Tables("System Registration");
            Assert.Equal(new[] { "32-bit", "systeminformation", "oeminformation", "64-bit", "systeminformation", "oeminformation" }, tables.Select(Caption));
            // Index 5 is the 64-bit oeminformation table.
            Assert.Equal(new[] { "Manufacturer=Contoso" }, Pairs(tables[5]));
        }

        [Fact]
        public void TimeMachineFolderRegistration()
        {
            // This is the fixture's own run, in which the folder "/" has the expected CLSID.
            Assert.Equal(new[] { "Namespace=Correctly assigned" }, Pairs(_machine.Table("Time Machine Folder Registration", "/")));

            // Writes a different CLSID to desktop.ini so that a new run of the reporter finds a
            // mismatch. The finally block puts TimeMachineCLSID back so that other tests in the
            // collection see the original file.
            _machine.WriteDesktopIni("{10357FC2-5463-402F-AEF0-988155CCC3D2}");
            try
            {
                // A new writer keeps this run's output apart from the fixture's page.
                var writer = NewWriter();
                new TimeMachineFolderRegistrationReporter().Report(new ReporterContext(writer, typeof(TimeMachineFolderRegistrationReporter), _machine.OutputPath));
                // Save writes the page under the fixture's Root folder and returns the parsed page
                // for the assertions below.
                var page = Save(writer, Path.Combine(_machine.Root, "timemachine.html"));
                Assert.Equal(new[] { "Namespace=Not correctly assigned" }, Pairs(Tables(page, "Time Machine Folder Registration").Single(t => Caption(t) == "/")));
                // The log line names the folder and the CLSID that it expected.
                Assert.Contains("/, " + TimeMachineCLSID, Log(page));
            }
            finally
            {
                _machine.WriteDesktopIni(TimeMachineCLSID);
            }
        }

        [Fact]
        public void WindowsErrorReporting()
        {
            Assert.Equal("crash", File.ReadAllText(Output("Windows Error Reporting", "ReportArchive", "Report1", "Report.wer")));
            // The queue folder is created in the output even though nothing is copied into it.
            Assert.Empty(Directory.GetFileSystemEntries(Output("Windows Error Reporting", "ReportQueue")));
        }

        [Fact]
        public void SollazaLogs()
        {
            Assert.Equal("trace", File.ReadAllText(Output("Sollaza Logs", "Trace", "Sub", "trace.log")));
            Assert.Equal("common", File.ReadAllText(Output("Sollaza Logs", "Common", "common.log")));
        }

        [Fact]
        public void SetupApiLogs()
        {
            // Exactly these two files are copied; the names are sorted so that directory listing
            // order does not matter.
            Assert.Equal(new[] { "setupapi.app.log", "setupapi.dev.log" }, Directory.GetFiles(Output("SetupApiLogs")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("device install\n", File.ReadAllText(Output("SetupApiLogs", "setupapi.dev.log")));
        }

        [Fact]
        public void SetupLogsTakeTheTenNewestPerPrefix()
        {
            var copied = Directory.GetFiles(Output("SetupLogs"), "SoftRAID_diagnostics_*").Select(Path.GetFileName).OrderBy(n => n);
            // Range(2, 10) gives the numbers 02 to 11, so exactly ten files must be copied and
            // none with a lower number.
            Assert.Equal(Enumerable.Range(2, 10).Select(i => $"SoftRAID_diagnostics_{i:00}.log"), copied);
        }

        [Fact]
        public void Hardware()
        {
            var devices = XDocument.Load(Output("Hardware", "SavedHardware.xdevexp")).Root.Elements().Select(e => (string)e.Attribute("Name"));
            // Each block device under /sys/block must appear once as a Name attribute. Both lists
            // are sorted, so the order does not matter.
            Assert.Equal(Directory.GetDirectories("/sys/block").Select(Path.GetFileName).OrderBy(n => n), devices.OrderBy(n => n));
        }

        [Fact]
        public void SystemInfo()
        {
            var html = File.ReadAllText(Output("SystemInformation.html"));
            Assert.Contains("System Summary", html);
            Assert.Contains(Environment.MachineName, html);
            // Only the HTML form of the system information is written; no .nfo file may exist.
            Assert.False(File.Exists(Output("SystemInformation.nfo")));
        }
    }
}
