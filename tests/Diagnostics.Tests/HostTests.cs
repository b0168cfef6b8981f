/*
 * Host's runs and the page that ReportWriter.SaveAs writes from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HtmlAgilityPack;
using Xunit;

namespace Diagnostics.Tests
{
    [Collection("Machine")]
    public class HostTests
    {
        readonly MachineFixture _machine;

        public HostTests(MachineFixture machine)
        {
            _machine = machine;
        }

        static string DisplayName(int index)
        {
            return DisplayNameHelper.GetDisplayName(Providers.Reporters[index].GetType());
        }

        [Fact]
        public void RunAsyncCallsBackWithEachReporterThenFinished()
        {
            var count = Providers.Reporters.Length;
            Assert.Equal(count + 1, _machine.Callbacks.Count);
            for (var i = 0; i < count; i++)
            {
                Assert.Equal((DisplayName(i), (double)i / count), _machine.Callbacks[i]);
            }
            Assert.Equal(("Finished.", 1.0), _machine.Callbacks[count]);
            Assert.Equal("Starting report.", _machine.LogLines.First());
            Assert.Equal("Finished report.", _machine.LogLines.Last());
        }

        [Fact]
        public void RunRaisesProgressFromZeroToTheReporterCount()
        {
            var events = new List<ProgressEventArgs>();
            using (var host = new Host(MachineFixture.NewWriter(), Path.Combine(_machine.Root, "run")))
            {
                host.Progress += (sender, e) => events.Add(e);
                host.Run();
            }

            var count = Providers.Reporters.Length;
            Assert.Equal(2 * count, events.Count);
            for (var i = 0; i < count; i++)
            {
                Assert.Equal((i, count, DisplayName(i)), (events[2 * i].Current, events[2 * i].Total, events[2 * i].Message));
                Assert.Equal((i + 1, count, DisplayName(i)), (events[2 * i + 1].Current, events[2 * i + 1].Total, events[2 * i + 1].Message));
            }
        }

        [Fact]
        public void ACancelledTokenEndsTheRunAndTheLogStillFinishes()
        {
            var writer = MachineFixture.NewWriter();
            var callbacks = new List<(string, double)>();
            var tokenSource = new CancellationTokenSource();
            tokenSource.Cancel();
            using (var host = new Host(writer, Path.Combine(_machine.Root, "cancelled")))
            {
                Assert.Throws<OperationCanceledException>(() => host.RunAsync((message, progress) => callbacks.Add((message, progress)), tokenSource));
            }

            Assert.Equal(new[] { ("Finished.", 1.0) }, callbacks);
            var page = MachineFixture.Save(writer, Path.Combine(_machine.Root, "cancelled", "Report.html"));
            Assert.Equal(new[] { "Starting report.", "Finished report." }, MachineFixture.Log(page));
        }

        [Fact]
        public void AReportersErrorIsLoggedAndTheReportersAfterItStillRun()
        {
            var log = _machine.LogLines;
            var start = log.IndexOf("Starting IXDEFENSoftwareReporter.");
            Assert.StartsWith("Error: ", log[start + 1]);
            Assert.Equal("Finished IXDEFENSoftwareReporter.", log[start + 2]);
            Assert.Equal("Starting DotNetVersionsReporter.", log[start + 3]);
        }

        [Fact]
        public void SaveAsWritesSummaryFirstThenAReporterSectionsInOrderThenTheLogs()
        {
            var nav = _machine.Page.GetElementbyId("reports-nav").ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element).ToList();
            var links = nav.Where(n => n.Name == "a").ToList();
            var sections = _machine.Page.GetElementbyId("reports").Elements("section").ToList();

            Assert.Equal(new[] { "a", "hr" }, nav.Take(2).Select(n => n.Name));
            Assert.Equal(new[] { "hr", "a" }, nav.Skip(nav.Count - 2).Select(n => n.Name));
            Assert.Equal(links.Count + 2, nav.Count);
            Assert.Equal(links.Select(a => a.GetAttributeValue("href", "")), sections.Select(s => s.Id));
            Assert.Equal(links.Select(a => a.InnerText), sections.Select(s => s.Element("h2").InnerText));
            Assert.True(links[0].HasClass("selected") && sections[0].HasClass("selected"));
            Assert.Equal("Summary", links[0].InnerText);
            Assert.Equal("Report logs", links.Last().InnerText);

            // The reporters that built a table, in Providers order.
            var reporterSections = Providers.Reporters.Select(r => "section-" + r.GetType().Name).Where(id => sections.Any(s => s.Id == id));
            Assert.Equal(18, reporterSections.Count());
            Assert.Equal(reporterSections, sections.Skip(1).Take(sections.Count - 2).Select(s => s.Id));

            Assert.Equal(Environment.MachineName, _machine.Page.GetElementbyId("computerName").InnerText);
            Assert.True(DateTime.TryParse(_machine.Page.GetElementbyId("timestamp").InnerText, out _));
        }
    }
}
