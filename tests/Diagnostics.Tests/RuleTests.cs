/*
 * The rules that the reporters rest on: TableBuilder's rows, labels, formats, styles, caption and
 * note; RegistryOutput's hives, options and skipped keys; IniFile; FileHelper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;
using HtmlAgilityPack;
using Xunit;
using static Diagnostics.Reporters.Helpers.RegistryOutput;
using static Diagnostics.Tests.MachineFixture;

namespace Diagnostics.Tests
{
    public class TableBuilderTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own empty div
        /// and Element("table") finds only that test's table.
        /// </summary>
        readonly HtmlNode _parent = new HtmlDocument().CreateElement("div");

        [Fact]
        public void PropertyTablesTakeNameValueRowsWithCaptionAndNote()
        {
            // Only rows with a name and a value survive in a property table; the rows with one or
            // three values leave no trace. The later empty caption does not replace "Caption".
            new TableBuilder<IPropertyModel>(_parent, TableType.EntityProperties)
                .AddRow("Name", 42).AddRow("one").AddRow("a", "b", "c")
                .SetCaption("Caption").SetCaption("")
                .SetNote("Note")
                .Build();

            var table = _parent.Element("table");
            Assert.Equal("properties", table.GetAttributeValue("class", ""));
            Assert.Equal(new[] { "Name=42" }, Pairs(table));
            Assert.Equal("Caption", Caption(table));
            Assert.Equal("note", table.NextSibling.GetAttributeValue("class", ""));
            Assert.Equal("Note", table.NextSibling.InnerText);
        }

        [Fact]
        public void EntityTablesWriteHeaderLabelsFormattedCellsAndStyles()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Dates are parsed and formatted with the current culture, so it is fixed to en-US and
            // restored in the finally block.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                new TableBuilder<IEntityTableModel>(_parent, new List<IEntityTableModel>
                {
                    new IXDEFENInstalledFileModel("a.sys", "1536", "1/2/2024 1:04:05 PM", "yesterday", "1.0", @"C:\a.sys"),
                    new IXDEFENInstalledFileModel("b.sys", "lots", "", "12/31/2023 11:59:59 PM", "", "b")
                }).Build();
                new TableBuilder<IEntityTableModel>(_parent, new List<IEntityTableModel>
                {
                    new IXDEFENSoftwareModel("Tool", "1.0", "20240102", "{1}"),
                    new IXDEFENSoftwareModel("Other", "2.0", "2024", "{2}")
                }).AddRow("Added", "3.0", "20240103", "{3}").AddRow("Too few").Build();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var tables = _parent.Elements("table").ToList();
            Assert.Equal("entities", tables[0].GetAttributeValue("class", ""));
            Assert.Equal(new[] { "File Name", "Size", "Created", "Modified", "Version", "Path" }, tables[0].Descendants("th").Select(th => th.InnerText));
            // The size 1536 / 1024 gives "1.5 KB". The date "1/2/2024 1:04:05 PM" becomes
            // "01/02/24 01:04 PM", while text that cannot be parsed, such as "yesterday", is kept
            // unchanged.
            Assert.Equal(new[] { "a.sys", "1.5 KB", "01/02/24 01:04 PM", "yesterday", "1.0", @"C:\a.sys" }, Rows(tables[0])[0]);
            // A size that is not a number shows as "0 bytes", and an empty date stays empty.
            Assert.Equal(new[] { "b.sys", "0 bytes", "", "12/31/23 11:59 PM", "", "b" }, Rows(tables[0])[1]);
            // "20240102" and "20240103" are read as yyyyMMdd dates, while "2024" is kept
            // unchanged.
            Assert.Equal(new[] { "01/02/24", "2024", "01/03/24" }, Rows(tables[1]).Select(cells => cells[2]));

            var styles = tables[0].Element("tbody").Element("tr").Elements("td").Select(td => td.GetAttributeValue("style", null));
            // GetAttributeValue returns null for a missing attribute, so "" means each cell has an
            // empty style attribute. Only the Path column gets the wrapping style.
            Assert.Equal(new[] { "", "", "", "", "", "white-space: normal; word-wrap: break-word;" }, styles);
        }

        [Fact]
        public void IndentedRowsCarryTheirPadding()
        {
            new TableBuilder<IEntityTableModel>(_parent, new List<IEntityTableModel> { new PartitionEntityModel("0", 1024, "Basic") }).Build();

            var cells = _parent.Element("table").Element("tbody").Element("tr").Elements("td");
            // Partition rows are indented, so every cell carries the same left padding.
            Assert.All(cells, td => Assert.Equal("Padding-Left: 2em;", td.GetAttributeValue("style", null)));
        }
    }

    [Collection("Machine")]
    public class RegistryOutputTests
    {
        readonly MachineFixture _machine;
        readonly ReportWriter _writer = NewWriter();
        readonly ReporterContext _context;

        public RegistryOutputTests(MachineFixture machine)
        {
            _machine = machine;
            _context = new ReporterContext(_writer, typeof(RegistryOutputTests), machine.OutputPath);
        }

        [Fact]
        public void LongAndShortHiveNamesReadTheSameKeyAndAMissingKeyIsSkipped()
        {
            // The paths cover a long and a short hive name, backslashes and forward slashes, a
            // missing key, HKCR and an unknown hive.
            var models = OutputKeys(_context, OutputOptions.None, @"HKLM\Software\IXDEFEN", @"HKEY_LOCAL_MACHINE/Software/IXDEFEN", @"HKLM\Software\Missing", @"HKCR\.txt", @"HKXX\Software");

            // Only three models come back: the missing key and the unknown hive produce none.
            Assert.Equal(new[] { "ixdefen", "ixdefen", ".txt" }, models.Select(m => m.Key));
            Assert.All(models.Take(2), m => Assert.Equal(("Version", "11.0"), m.Properties.Single()));
            Assert.All(models.Take(2), m => Assert.Equal("settings", m.SubKeys.Single().Key));
            Assert.Equal(("(Default)", "txtfile"), models[2].Properties.Single());
            // Without IncludeKeyPathsInOutput, no model carries a path.
            Assert.All(models, m => Assert.Null(m.Path));
            // Of the two keys that are skipped, only one logs an error.
            Assert.Single(Log(Save(_writer, Path.Combine(_machine.Root, "registry.html"))), line => line.StartsWith("Error: "));
        }

        [Fact]
        public void PathsComeOnlyWhenAskedAndNonRecursiveLeavesOutSubkeys()
        {
            var model = OutputKeys(_context, OutputOptions.IncludeKeyPathsInOutput | OutputOptions.NonRecursive, @"HKLM\Software\IXDEFEN").Single();

            // The short hive name is expanded, while the key names are given in lowercase.
            Assert.Equal(@"HKEY_LOCAL_MACHINE\software\ixdefen", model.Path);
            Assert.Empty(model.SubKeys);
        }

        [Fact]
        public void BothViewsComeUnderTheirOwnModels()
        {
            var models = OutputKeys(_context, OutputOptions.IncludeBoth32And64Bit, @"HKLM\Software\IXDEFEN");

            // With both views, each view gets a parent model keyed "32" or "64", and the requested
            // key is its only subkey.
            Assert.Equal(new[] { "32", "64" }, models.Select(m => m.Key));
            Assert.All(models, m => Assert.Equal("ixdefen", m.SubKeys.Single().Key));
        }
    }

    public class FileTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits with no hyphens) gives each test instance its own
        /// folder, which Dispose deletes recursively.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "diagnostics-files-" + Guid.NewGuid().ToString("N"));

        public FileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void IniFileReadsAUtf16FileWithoutRegardToCase()
        {
            var path = Path.Combine(_folder, "desktop.ini");
            // Encoding.Unicode writes UTF-16 with a byte order mark. The text includes a comment
            // line, an earlier section with the same key, a commented-out key, and a lowercase key
            // with spaces around it.
            File.WriteAllText(path, "; comment\r\n[Other]\r\nCLSID=wrong\r\n[.ShellClassInfo]\r\n;CLSID=commented\r\n clsid = {X} \r\n", Encoding.Unicode);

            // Both the section and the key are matched without regard to case, and the value is
            // trimmed. Neither the commented line nor the [Other] section is used.
            Assert.Equal("{X}", IniFile.GetString(".shellclassinfo", "CLSID", path));
            Assert.Null(IniFile.GetString(".ShellClassInfo", "IconFile", path));
            Assert.Null(IniFile.GetString("Missing", "CLSID", path));
            // A missing section or key returns null, but a missing file throws.
            Assert.Throws<FileNotFoundException>(() => IniFile.GetString(".ShellClassInfo", "CLSID", path + ".missing"));
        }

        [Fact]
        public void FileHelperCopiesASourceHeldOpenForWritingOverAnOlderCopy()
        {
            var source = Path.Combine(_folder, "setup.log");
            var destination = Path.Combine(_folder, "copy.log");
            File.WriteAllText(destination, "an older and longer copy");
            // FileShare.Read allows reading while this stream still holds the source open for
            // writing, and the copy happens before the stream closes.
            using (var writer = new StreamWriter(new FileStream(source, FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                writer.Write("written");
                writer.Flush();

                FileHelper.CopyFile(source, destination);
            }

            // The shorter new content replaces the older and longer copy completely, with nothing
            // left over from its tail.
            Assert.Equal("written", File.ReadAllText(destination));
        }
    }
}
