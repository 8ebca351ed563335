using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Describes methods for locking and unlocking of files and folders in a remote storage.
    /// Remote storage provider that supports file locking should implement this interface.
    /// </summary>
    public interface ILock
    {
        /// <summary>
        /// Locks the file or folder in the remote storage.
        /// </summary>
        /// <param name="lockMode">Lock mode.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task LockAsync(LockMode lockMode, IOperationContext operationContext, CancellationToken cancellationToken);

        /// <summary>
        /// Returns file or folder lock mode.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<LockMode> GetLockModeAsync(IOperationContext operationContext, CancellationToken cancellationToken);

        /// <summary>
        /// Unlocks item in the remote storage.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task UnlockAsync(IOperationContext operationContext, CancellationToken cancellationToken);
    }
}
