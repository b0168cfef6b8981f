/*
 * One disk record of a TSRModel (DiskRecs); nothing reads a member of it, so it holds none.
 */
namespace Diagnostics.Models
{
    class TSRDiskRecordModel
    {
    }
}
