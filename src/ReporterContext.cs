/*
 * Gives one reporter its place in the report. The first time a table is requested, it creates that
 * reporter's navigation entry and content section in the shared ReportWriter, and it hands out
 * TableBuilders that write into that section. Logging and the summary table pass straight through
 * to the writer, so all reporters share them.
 */
using System;
using System.Linq;
using Diagnostics.Models;

namespace Diagnostics
{
    /// <summary>
    /// The reporter context is given to each diagnostic. It sets up all the necessary items for each diagnostic.
    /// </summary>
	public class ReporterContext
	{
		private readonly ReportWriter _writer;
		private readonly Type _type;
		private readonly string _outputPath;

		/// <summary>
		/// Both nodes stay null until ContextNode is first read, so a reporter that builds no table
		/// adds no nav entry and no section.
		/// </summary>
		private HtmlAgilityPack.HtmlNode _navNode;
		
		private HtmlAgilityPack.HtmlNode _node;

		internal string OutputPath => _outputPath;

		internal ReporterContext(ReportWriter reportWriter, Type type, string outputPath)
		{
			_writer = reportWriter;
			_type = type;
			_outputPath = outputPath;
		}

		private HtmlAgilityPack.HtmlNode ContextNode
		{
			get
			{
				if (_navNode == null)
				{
					// Nav entry and section both take the type name as id, so the link's href
					// matches the section id; a NavSepAttribute on the reporter type puts a
					// separator before its entry.
					_navNode = _writer.CreateNav(NameHelper.GetNameForType(_type), _type.Name, _type.GetCustomAttributes(false).Any(t => t.GetType() == typeof(Diagnostics.Attributes.NavSepAttribute)));
				}
				if (_node == null)
				{
					_node = _writer.CreateSection(NameHelper.GetNameForType(_type),_type.Name);
				}
				return _node;
			}
		}

		public TableBuilder<Diagnostics.Models.IEntityTableModel> CreateListTableBuilder()
		{
			return new TableBuilder<Diagnostics.Models.IEntityTableModel>(ContextNode, TableType.List);
		}

		public TableBuilder<IPropertyModel> CreatePropertyTableBuilder()
		{
			return new TableBuilder<IPropertyModel>(ContextNode, TableType.EntityProperties);
		}

		public TableBuilder<IPropertyModel> CreatePropertyTableBuilder(System.Collections.Generic.IEnumerable<IPropertyModel> propertyTableModel)
		{
			return new TableBuilder<IPropertyModel>(ContextNode, propertyTableModel);
		}

		public TableBuilder<Diagnostics.Models.IEntityTableModel> CreateEntityTableBuilder(System.Collections.Generic.IEnumerable<Diagnostics.Models.IEntityTableModel> entityTableModels)
		{
			return new TableBuilder<Diagnostics.Models.IEntityTableModel>(ContextNode, entityTableModels);
		}

		public void Log(string message)
		{
			_writer.Log(message);
		}

		public TableBuilder<IPropertyModel> SummaryTable => _writer.SummaryTable;
	}
}
