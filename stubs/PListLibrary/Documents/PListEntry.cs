/*
 * Stand-in for the maker's PListLibrary, which no package registry serves. One node of a property
 * list: a string or integer entry carries its value as text, a dictionary or array entry carries
 * children in the order they were added. Dictionary children have keys, array children a null key.
 * Keys are not checked for repeats: a key added twice appears twice.
 */
using System.Collections.Generic;

namespace PListLibrary.Documents
{
	public class PListEntry
	{
		readonly List<KeyValuePair<string, PListEntry>> _children = new List<KeyValuePair<string, PListEntry>>();

		public PListEntry(PListValueType type)
			: this(type, null)
		{
		}

		public PListEntry(PListValueType type, string value)
		{
			Type = type;
			Value = value;
			Children = _children.AsReadOnly();
		}

		public PListValueType Type { get; }

		public string Value { get; }

		public IReadOnlyList<KeyValuePair<string, PListEntry>> Children { get; }

		/// <summary>
		/// Adds a keyed child to a dictionary entry.
		/// </summary>
		public void AddChild(string key, PListEntry child)
		{
			_children.Add(new KeyValuePair<string, PListEntry>(key, child));
		}

		/// <summary>
		/// Adds a child to an array entry; its key is null.
		/// </summary>
		public void AddChild(PListEntry child)
		{
			AddChild(null, child);
		}
	}
}
