using GalsaZa.FileSystem;

namespace Contexts
{
    /// <summary>
    /// Result of an operation whose outcome also decides the item's in-sync state.
    /// </summary>
    internal class InSyncResultContext : IInSyncResultContext
    {
        /// <inheritdoc />
        public bool SetInSync { get; set; } = true;

        /// <summary>Result the application reported through this context.</summary>
        public OperationResult Result { get; } = new OperationResult(OperationStatus.Success);
    }

    /// <summary>
    /// Result context that keeps the platform status of an operation.
    /// </summary>
    internal interface ISyncStatusResult : IResultContext
    {
        bool IsSuccess();

        uint GetStatus();

        void SetStatus(uint status);
    }
}
