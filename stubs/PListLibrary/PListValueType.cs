/*
 * Stand-in for the maker's PListLibrary, which no package registry serves. The kinds of value a
 * property-list entry holds: a dictionary or an array of entries, or a single string or integer
 * value kept as text.
 */
namespace PListLibrary
{
	public enum PListValueType
	{
		Dictionary,
		Array,
		String,
		Integer
	}
}
