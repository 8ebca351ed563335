/*
 * Result context carrying a settable flag for whether the item should be marked in sync.
 */
namespace GalsaZa.FileSystem
{
    public interface IInSyncResultContext : IResultContextBase
    {
        bool SetInSync { get; set; }
    }
}
