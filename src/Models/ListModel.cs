/*
 * Wraps one value for a plain list; bUseHeaders is never set, so it stays false.
 */
namespace Diagnostics.Models
{
    class ListModel : BaseTableModel, IEntityTableModel
    {
        public string Value { get; }
        public bool bUseHeaders { get; }

        public ListModel(string value)
        {
            Value = value;
        }
    }
}
