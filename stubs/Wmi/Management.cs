/*
 * Stand-in for WMI (System.Management), used under Mono, whose System.Management throws
 * NotImplementedException for every query. Only the members the Diagnostics code calls are here.
 * Instances come from the XML repository file named by the environment variable WMI_REPOSITORY,
 * read each time a query runs; see Repository.cs for its format and for the queries understood.
 * This assembly is named Wmi, not System.Management; only its namespace matches.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	/// <summary>One instance: its property values, all strings, named without regard to case.</summary>
	public class ManagementBaseObject
	{
		readonly Dictionary<string, string> _properties;

		internal ManagementBaseObject(Dictionary<string, string> properties)
		{
			_properties = properties;
		}

		/// <summary>The property's value as a string, or null when the instance lacks it.</summary>
		public object this[string propertyName]
		{
			get
			{
				string value;
				return _properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}

	/// <summary>Every instance a query returns is of this type.</summary>
	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, string> properties)
			: base(properties)
		{
		}
	}

	/// <summary>The instances one query returned, in repository order.</summary>
	public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
	{
		readonly List<ManagementBaseObject> _items;

		internal ManagementObjectCollection(List<ManagementBaseObject> items)
		{
			_items = items;
		}

		public IEnumerator<ManagementBaseObject> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Holds a query text; Get evaluates it against the repository file as it is at that moment.
	/// </summary>
	public class ManagementObjectSearcher : IDisposable
	{
		readonly string _scope;
		readonly string _query;

		public ManagementObjectSearcher(string query)
			: this(@"root\cimv2", query)
		{
		}

		/// <summary>Queries the namespace scope, such as root\CIMV2\Security\MicrosoftVolumeEncryption.</summary>
		public ManagementObjectSearcher(string scope, string query)
		{
			_scope = scope;
			_query = query;
		}

		/// <summary>Throws NotSupportedException for a query form the stand-in does not know.</summary>
		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection(Repository.Run(_scope, _query));
		}

		public void Dispose()
		{
		}
	}
}
