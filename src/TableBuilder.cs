/*
 * Collects rows for one HTML table and renders them under a parent node when Build is called. The
 * table type, either given or inferred from the rows, sets the CSS class and decides which AddRow
 * forms are accepted. Build writes an optional caption, a header row for entity lists, one cell
 * per property marked with HeaderAttribute, and an optional note. Cell text comes from
 * GetFormattedValue, which reformats dates and capacities by DataTypeAttribute, and it is
 * HTML-encoded before it is inserted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;

using Diagnostics.Attributes;
using Diagnostics.Models;

using HtmlAgilityPack;
using IXDEFEN.Helpers;

namespace Diagnostics
{
	public class TableBuilder<TRow>
	{
		private readonly HtmlNode _parentNode;
		private readonly TableType _tableType;
		
		private readonly List<TRow> _rows = new List<TRow>();

		public TableBuilder(HtmlNode parentNode, TableType tableType)
		{
			_parentNode = parentNode;
			_tableType = tableType;

			SetClass();
		}

		/// <summary>
		/// Infers the type from the rows' runtime types: any IEntityTableModel row gives
		/// EntityList, otherwise any IPropertyModel row gives EntityProperties, otherwise List,
		/// which also covers an empty sequence.
		/// </summary>
		public TableBuilder(HtmlNode parentNode, IEnumerable<TRow> rows)
		{
			_parentNode = parentNode;

			_rows = rows.ToList();

			if(_rows.OfType<Models.IEntityTableModel>().Any())
			{
				_tableType = TableType.EntityList;
			}
			else if(_rows.OfType<Models.IPropertyModel>().Any())
			{
				_tableType = TableType.EntityProperties;
			}
			else
			{
				_tableType = TableType.List;
			}

			SetClass();
		}

		public string Caption { get; private set; }
		public string Class { get; private set; }
		public string Note { get; private set; }

		/// <summary>
		/// Null or empty text is ignored, so a caption once set cannot be cleared; returns this so
		/// calls can be chained.
		/// </summary>
		public TableBuilder<TRow> SetCaption(string caption)
		{
			if (!string.IsNullOrEmpty(caption))
			{
				Caption = caption;
			}
			return this;
		}

		/// <summary>
		/// Same rule as SetCaption.
		/// </summary>
		public TableBuilder<TRow> SetNote(string note)
		{
			if (!string.IsNullOrEmpty(note))
			{
				Note = note;
			}
			return this;
		}

		/// <summary>
		/// Two values on a property table become a PropertyModel pair, converted with ToString (a
		/// null value stays null); values on an entity list, as many as its first row's Header
		/// values, become a new row of that row's type; one value on a List table becomes a
		/// ListModel. Values that match no branch are dropped without notice.
		/// </summary>
		public TableBuilder<TRow> AddRow(params object[] values)
		{
			// Just a key/value pair
			if (_tableType == TableType.EntityProperties && values.Length == 2)
			{
				_rows.Add((TRow)(object)new PropertyModel(values[0].ToString(), values[1]?.ToString()));
			}
			// To add a row the values must be as many as the first row's Header values, which its type's
			// constructor takes in the same order
			else if (_tableType == TableType.EntityList && _rows.OfType<IEntityTableModel>().FirstOrDefault() is IEntityTableModel first && values.Length == first.GetPropertyValues().Count)
			{
				_rows.Add((TRow)Activator.CreateInstance(first.GetType(), values));
			}
			// Just add a value to the list with 1 parameter
			else if (_tableType == TableType.List && values.Length == 1)
			{
				_rows.Add((TRow)(object)new ListModel(values[0].ToString()));
			}
			return this;
		}

		/// <summary>
		/// Adds the rows as given, with no check against the table type.
		/// </summary>
		public TableBuilder<TRow> AddRow(IEnumerable<TRow> row)
		{
			_rows.AddRange(row);
			return this;

		}

		internal IEnumerable<TRow> Rows => _rows;

		/// <summary>
		/// Appends a new table on every call; rows, caption and note are kept afterwards.
		/// </summary>
		public void Build()
		{
			HtmlNode tableNode = _parentNode.OwnerDocument.CreateElement("table");
			_parentNode.AppendChild(tableNode);

			if (Class != null)
			{
				tableNode.AddClass(Class);
			}

			if (Caption != null)
			{
				var captionNode = _parentNode.OwnerDocument.CreateElement("caption");
				tableNode.AppendChild(captionNode);

				var headingNode = _parentNode.OwnerDocument.CreateElement("h3");
				headingNode.InnerHtml = Caption;
				captionNode.AppendChild(headingNode);
			}

			if (_tableType == TableType.EntityList && _rows.Any())
			{
				// Header names are the HeaderAttribute properties of the first row's runtime type,
				// in reflection order, each written as its Header label.
				var headers = _rows.First().GetType().GetProperties().Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(HeaderAttribute)));

				// The header row appears only when the first IEntityTableModel row has bUseHeaders
				// set.
				if (headers.Any() && _rows.OfType<IEntityTableModel>().Any() && _rows.OfType<IEntityTableModel>().First().bUseHeaders)
				{
					var theadNode = _parentNode.OwnerDocument.CreateElement("thead");
					tableNode.AppendChild(theadNode);

					var theadTrNode = _parentNode.OwnerDocument.CreateElement("tr");
					theadNode.AppendChild(theadTrNode);

					foreach (var header in headers)
					{
						var theadThNode = _parentNode.OwnerDocument.CreateElement("th");
						theadTrNode.AppendChild(theadThNode);
						theadThNode.InnerHtml = AttributeHelpers.GetHeaderName(header);
					}
				}
			}


			var tBodyNode = _parentNode.OwnerDocument.CreateElement("tbody");
			tableNode.AppendChild(tBodyNode);

			foreach (var row in _rows)
			{
				var rowNode = _parentNode.OwnerDocument.CreateElement("tr");
				tBodyNode.AppendChild(rowNode);

				// Every row, whatever the table type, is rendered from its own HeaderAttribute
				// properties; properties without that attribute get no cell.
				foreach (var rowProperty in row.GetType().GetProperties().Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(HeaderAttribute))))
				{
					var cellNode = _parentNode.OwnerDocument.CreateElement("td");
					cellNode.InnerHtml = HtmlDocument.HtmlEncode(GetFormattedValue(row, rowProperty));
					rowNode.AppendChild(cellNode);

					var styleEntries = new List<string>();
					foreach (var attribute in rowProperty.GetCustomAttributes().OfType<IStyle>())
					{
						styleEntries.Add(attribute.CSS);
					}
					// The style attribute is always set, and is an empty string when no IStyle
					// attribute applies.
					cellNode.SetAttributeValue("style", String.Join(" ", styleEntries));
				}
			}

			if (Note != null)
			{
				// The note is a footer element placed after the table in the parent, not inside
				// it.
				var footerNode = _parentNode.OwnerDocument.CreateElement("footer");
				footerNode.InnerHtml = Note;
				footerNode.AddClass("note");
				tableNode.ParentNode.AppendChild(footerNode);
			}
		}

		private static string GetFormattedValue(TRow row, PropertyInfo propertyInfo)
		{
			// A null value gives an empty cell.
			string text = propertyInfo.GetValue(row)?.ToString() ?? "";
			var dataTypeAttribute = propertyInfo.GetCustomAttribute<DataTypeAttribute>();
			if (dataTypeAttribute != null)
			{
				switch (dataTypeAttribute.DataType)
				{
					case DataType.DateTime:
						try
						{
							// The value's text must match M/d/yyyy h:mm:ss tt exactly under the
							// invariant culture and is then shown as MM/dd/yy hh:mm tt; text that
							// does not match is returned unchanged by the catch.
							DateTime parsedDatetime = DateTime.ParseExact(text, "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
							return parsedDatetime.ToString("MM/dd/yy hh:mm tt");
						}
						catch (Exception)
						{
							return text;
						}

					case DataType.Date:
						try
						{
							// Dates are read as yyyyMMdd text and shown as MM/dd/yy, and any other
							// text is returned as it is.
							DateTime parsedDate = DateTime.ParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture);
							return parsedDate.ToString("MM/dd/yy");
						}
						catch (Exception)
						{
							return text;
						}
					default:
						{
							if (dataTypeAttribute.CustomDataType == "Capacity")
							{
								// Text that does not parse as a 64-bit integer is shown as the
								// formatted size of 0.
								return ByteSize.ToString(Int64.TryParse(text, out long bytes) ? bytes : 0);
							}
							else
							{
								return text;
							}
						}
				}
			}

			return text;
		}

		/// <summary>
		/// Maps the table type to a CSS class name; a type not listed leaves Class null, so Build
		/// adds no class.
		/// </summary>
		private void SetClass()
		{
			switch (_tableType)
			{
				case TableType.List:
					Class = "list";
					break;
				case TableType.EntityList:
					Class = "entities";
					break;
				case TableType.EntityProperties:
					Class = "properties";
					break;
				default:
					Class = null;
					break;
			}
		}
	}
}
