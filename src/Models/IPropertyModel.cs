/*
 * Contract for a read-only name and value pair.
 */
namespace Diagnostics.Models
{
    public interface IPropertyModel
    {
        string Name { get; }
        string Value { get; }
    }
}
