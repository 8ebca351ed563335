using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Base of the result contexts handed to the application.
    /// </summary>
    public interface IResultContextBase
    {
    }

    /// <summary>
    /// Result context that reports status and progress to the platform.
    /// </summary>
    public interface IResultContext : IResultContextBase
    {
        void ReportStatus(CloudFileStatus status);
    }

    /// <summary>
    /// Result context of an operation that confirms the in-sync state.
    /// </summary>
    public interface IInSyncStatusResultContext
    {
    }

    /// <summary>
    /// Result context of a file content transfer.
    /// </summary>
    public interface ITransferDataResultContext : IResultContext
    {
        Task<OperationResult> ReturnDataAsync(byte[] buffer, long offset, long length);
    }

    /// <summary>
    /// Context of a file content transfer.
    /// </summary>
    public interface ITransferDataOperationContext : IOperationContext
    {
        long OptionalFileOffset { get; }

        long OptionalLength { get; }

        long FileSize { get; set; }
    }
}
