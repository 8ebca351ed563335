/*
 * Result context that lets an operation answer with a confirmation or with an error, optionally
 * passing a status.
 */
using GalsaZa.FileSystem;

namespace GalsaZa.FileSystem
{
    public interface IConfirmationResultContext : IInSyncStatusResultContext, IInSyncResultContext, IResultContext
    {
        void ReturnConfirmationResult();

        void ReturnErrorResult(CloudFileStatus status = default);
    }
}
