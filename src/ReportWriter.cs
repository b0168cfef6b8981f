/*
 * Builds an HTML report in memory and writes it out in one step. The constructor finds the reports
 * and reports-nav elements in the template document and creates the Summary entry first. Reporters
 * then add nav links and sections through CreateNav and CreateSection, which only collect nodes in
 * lists, and log lines are buffered with UTC times. SaveAs builds the summary table, adds a Report
 * logs section, replaces the template's nav and report contents with the collected nodes, and
 * fills in the machine name and time.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using HtmlAgilityPack;
using IXDEFEN.Core;
using Diagnostics.Models;


namespace Diagnostics
{
	public class ReportWriter : Disposable
	{
		private readonly HtmlDocument _document;

		private readonly HtmlNode _reportsNode;

		private readonly HtmlNode _reportsNavNode;

		private readonly HtmlNode _summarySectionNode;

		/// <summary>
		/// Kept in creation order, which becomes display order, with Summary first.
		/// </summary>
		private readonly List<HtmlNode> _reportSectionNodes = new List<HtmlNode>();

		private readonly List<HtmlNode> _reportNavNodes = new List<HtmlNode>();

		private readonly List<Tuple<DateTime, string>> _logEntries = new List<Tuple<DateTime, string>>();

		public ReportWriter(HtmlDocument document)
		{
			_document = document;
			_reportsNode = _document.GetElementbyId("reports");
			_reportsNavNode = _document.GetElementbyId("reports-nav");

			CreateNav("Summary", "summary",false);
			_summarySectionNode = CreateSection("Summary", "summary");
			SummaryTable = new TableBuilder<IPropertyModel>(_summarySectionNode, TableType.EntityProperties);
		}

		public TableBuilder<IPropertyModel> SummaryTable { get; }

		/// <summary>
		/// The link is only collected here and joins the page when SaveAs runs.
		/// </summary>
		internal HtmlNode CreateNav(string title, string forID, bool separate)
		{
			// Create a new nav node
			HtmlNode node = _document.CreateElement("a");

			// Add the link target and title
			node.SetAttributeValue("href", "section-" + forID);
			node.InnerHtml = title;
			// If separate is set, we should add a horizontal line seperator before adding the entry.
			if (separate)
			{
				_reportNavNodes.Add(_document.CreateElement("hr"));
			}
			// Add the entry - Yes it is the tag, not the section.
			_reportNavNodes.Add(node);
			return node;
		}
		/// <summary>
		/// Returns the inner content div, not the section, so tables land below the h2 heading.
		/// </summary>
		internal HtmlNode CreateSection(string title, string id)
		{
			var sectionNode = _document.CreateElement("section");
			sectionNode.SetAttributeValue("id", "section-" + id);
			var titleNode = _document.CreateElement("h2");
			titleNode.InnerHtml = title;
			sectionNode.AppendChild(titleNode);
			var divNode = _document.CreateElement("div");
			divNode.AddClass("content");
			sectionNode.AppendChild(divNode);
			_reportSectionNodes.Add(sectionNode);
			return divNode;
		}

		public void Log(string message)
		{
			// Entries are kept in call order with UTC timestamps and are written out only by
			// SaveAs.
			_logEntries.Add(new Tuple<DateTime, string>(DateTime.UtcNow, message));
		}

		/// <summary>
		/// Each call appends another Report logs entry and section and another summary table, so
		/// one call gives the expected page.
		/// </summary>
		public void SaveAs(string filePath)
		{
			string machineName = Environment.MachineName;
			var timestamp = DateTime.UtcNow;

			SummaryTable.Build();

			// Order matters: UpdateLog must add its nav entry and section before the lists are
			// copied into the page, which keeps Report logs last.
			UpdateLog();
			UpdateNavNodes();
			UpdateReportNodes();

			_document.GetElementbyId("computerName").InnerHtml = machineName;
			// The time is UTC, written in the current culture's general date-time pattern.
			_document.GetElementbyId("timestamp").InnerHtml = timestamp.ToString("G");
			_document.Save(filePath);
		}

		private void UpdateLog()
		{

			CreateNav("Report logs", "Log",false);
			var sectionNode = CreateSection("Report logs", "Log");

			var tableNode = _document.CreateElement("table");
			tableNode.AddClass("properties");
			sectionNode.AppendChild(tableNode);

			var tableBodyNode = _document.CreateElement("tbody");
			tableNode.AppendChild(tableBodyNode);

			foreach (var tuple in _logEntries)
			{
				var rowNode = _document.CreateElement("tr");
				tableBodyNode.AppendChild(rowNode);

				var dateNode = _document.CreateElement("td");
				dateNode.InnerHtml = tuple.Item1.ToString("O");
				rowNode.AppendChild(dateNode);

				var logNode = _document.CreateElement("td");
				logNode.InnerHtml = HtmlDocument.HtmlEncode(tuple.Item2);

				// Host prefixes reporter failures with "Error: ", so those rows are indented and
				// bold.
				if (tuple.Item2.StartsWith("Error"))
				{
					logNode.SetAttributeValue("Style", "Padding-Left: 2em; Font-Weight: bold;");
				}

				rowNode.AppendChild(logNode);
			}
		}

		private void UpdateReportNodes()
		{
			_reportsNode.RemoveAllChildren();
			foreach (var reportSectionNode in _reportSectionNodes)
			{
				_reportsNode.AppendChild(reportSectionNode);
			}
			// The constructor always adds Summary, so FirstChild exists and Summary is the section
			// marked as selected.
			_reportsNode.FirstChild.AddClass("selected");
		}

		private void UpdateNavNodes()
		{
			_reportsNavNode.RemoveAllChildren();
			foreach (var reportNavNode in _reportNavNodes)
			{
				_reportsNavNode.AppendChild(reportNavNode);
			}
			_reportsNavNode.FirstChild.AddClass("selected");

			// Add a separator after Summary, which is always at 0, and one before the report logs entry
			if (_reportsNavNode.ChildNodes.Count > 1)
			{
				// Example: for Summary, three reporter links and Report logs (5 nodes), an hr goes
				// in at index 1 after Summary; the count is then 6, so a second hr goes in at
				// index 5, before Report logs.
				_reportsNavNode.ChildNodes.Insert(1, _document.CreateElement("hr"));
			}
			if (_reportsNavNode.ChildNodes.Count > 3)
			{
				_reportsNavNode.ChildNodes.Insert(_reportsNavNode.ChildNodes.Count - 1, _document.CreateElement("hr"));
			}
		}

		

		/// <summary>
		/// Nothing held needs releasing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}
	}
}
