/*
 * Stand-in for WMI (System.Management) under Mono: evaluates the WQL queries the Diagnostics code
 * sends against the XML repository file named by the environment variable WMI_REPOSITORY. The file
 * is read each time a query runs; when the variable is unset or the file is missing there are no
 * instances at all.
 * Repository format: every element directly under the root is one instance. The element name is
 * its class name and its attributes are its properties, all values being strings. An association
 * instance (such as Win32_DiskDriveToDiskPartition) holds object paths in its attributes, e.g.
 *   <Win32_DiskDriveToDiskPartition Antecedent="Win32_DiskDrive.DeviceID='\\.\PHYSICALDRIVE0'"
 *     Dependent="Win32_DiskPartition.DeviceID='Disk #0, Partition #0'" />
 * An object path is Class.KeyProperty='value', and the value is written literally, without any
 * escaping: everything between the first =' and the last ' is the value, so the Antecedent above
 * holds \\.\PHYSICALDRIVE0 as is.
 * An instance lies in the namespace root\cimv2 unless a __NAMESPACE attribute names another, as
 * WMI's own system property does; a query sees only the instances of its searcher's namespace.
 * Queries understood (class and property names compare without regard to case, values exactly):
 *   SELECT * | Prop1, Prop2 FROM Class [WHERE Prop = 'text' | WHERE Prop = number | WHERE Prop IS NOT NULL]
 *   ASSOCIATORS OF {Class.KeyProp='value'} WHERE AssocClass = AssocClass
 * Inside a WQL string literal a backslash takes the next character literally, so \\ stands for
 * one backslash and \' for a quote. A number matches a property whose text parses to the same
 * number. Any other query form throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
	internal static class Repository
	{
		static readonly Regex Select = new Regex(
			@"^\s*SELECT\s+(?<columns>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
			@"(?:\s+WHERE\s+(?<property>\w+)\s*(?:(?<notNull>IS\s+NOT\s+NULL)|=\s*(?:'(?<text>(?:[^'\\]|\\.)*)'|(?<number>[-+]?\d+(?:\.\d+)?))))?\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		static readonly Regex Associators = new Regex(
			@"^\s*ASSOCIATORS\s+OF\s+\{\s*(?<class>\w+)\.(?<key>\w+)\s*=\s*'(?<value>(?:[^'\\]|\\.)*)'\s*\}\s+WHERE\s+AssocClass\s*=\s*(?<assocClass>\w+)\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		static readonly Regex ObjectPath = new Regex(
			@"^\s*(?<class>\w+)\.(?<key>\w+)\s*=\s*'(?<value>.*)'\s*$",
			RegexOptions.Singleline);

		internal static List<ManagementBaseObject> Run(string scope, string query)
		{
			Match match = Select.Match(query ?? "");
			if (match.Success)
				return RunSelect(scope, match);
			match = Associators.Match(query ?? "");
			if (match.Success)
				return RunAssociators(scope, match);
			throw new NotSupportedException("The WMI stand-in does not understand this query: " + query);
		}

		static List<ManagementBaseObject> RunSelect(string scope, Match match)
		{
			string columns = match.Groups["columns"].Value;
			string[] selected = columns == "*" ? null : columns.Split(',').Select(c => c.Trim()).ToArray();
			string property = match.Groups["property"].Value;
			List<ManagementBaseObject> result = new List<ManagementBaseObject>();
			foreach (XElement instance in OfClass(Load(scope), match.Groups["class"].Value))
			{
				string value = Value(instance, property);
				if (property.Length == 0
					|| (match.Groups["notNull"].Success && value != null)
					|| (match.Groups["text"].Success && value == Unescape(match.Groups["text"].Value))
					|| (match.Groups["number"].Success && IsNumber(value, match.Groups["number"].Value)))
					result.Add(ToObject(instance, selected));
			}
			return result;
		}

		/// <summary>
		/// For each instance of the association class one of whose object paths names the given
		/// object, returns the instances named by its other object paths.
		/// </summary>
		static List<ManagementBaseObject> RunAssociators(string scope, Match match)
		{
			string className = match.Groups["class"].Value;
			string key = match.Groups["key"].Value;
			string value = Unescape(match.Groups["value"].Value);
			List<XElement> all = Load(scope);
			List<ManagementBaseObject> result = new List<ManagementBaseObject>();
			foreach (XElement association in OfClass(all, match.Groups["assocClass"].Value))
			{
				List<Match> ends = association.Attributes().Select(a => ObjectPath.Match(a.Value)).Where(p => p.Success).ToList();
				Match self = ends.FirstOrDefault(p => SameName(p.Groups["class"].Value, className)
					&& SameName(p.Groups["key"].Value, key) && p.Groups["value"].Value == value);
				if (self == null)
					continue;
				foreach (Match other in ends.Where(p => p != self))
				{
					result.AddRange(OfClass(all, other.Groups["class"].Value)
						.Where(e => Value(e, other.Groups["key"].Value) == other.Groups["value"].Value)
						.Select(e => ToObject(e, null)));
				}
			}
			return result;
		}

		static List<XElement> Load(string scope)
		{
			string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return new List<XElement>();
			return XDocument.Load(path).Root.Elements().Where(e => SameName(Value(e, "__NAMESPACE") ?? @"root\cimv2", scope)).ToList();
		}

		static IEnumerable<XElement> OfClass(List<XElement> all, string className)
		{
			return all.Where(e => SameName(e.Name.LocalName, className));
		}

		static string Value(XElement instance, string property)
		{
			XAttribute attribute = instance.Attributes().FirstOrDefault(a => !a.IsNamespaceDeclaration && SameName(a.Name.LocalName, property));
			return attribute?.Value;
		}

		/// <summary>Copies the instance's properties, only the selected ones unless selected is null.</summary>
		static ManagementObject ToObject(XElement instance, string[] selected)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (XAttribute attribute in instance.Attributes())
			{
				if (!attribute.IsNamespaceDeclaration && (selected == null || selected.Any(s => SameName(s, attribute.Name.LocalName))))
					properties[attribute.Name.LocalName] = attribute.Value;
			}
			return new ManagementObject(properties);
		}

		static bool SameName(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		static string Unescape(string literal)
		{
			return Regex.Replace(literal, @"\\(.)", "$1", RegexOptions.Singleline);
		}

		static bool IsNumber(string value, string number)
		{
			decimal parsed;
			return value != null
				&& decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
				&& parsed == decimal.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
