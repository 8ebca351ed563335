using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents a batch operation processor for file system and remote storage synchronization.
    /// </summary>
    public interface IBatch
    {
        /// <summary>
        /// Handles create file or folder operations.
        /// </summary>
        /// <param name="operationList">List of create operations to process.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        Task CreateAsync(IEnumerable<Operation> operationList, CancellationToken cancellationToken);

        /// <summary>
        /// Handles update file or folder operations (rename or change attributes and times).
        /// </summary>
        /// <param name="operationList">List of update operations to process.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        Task UpdateAsync(IEnumerable<Operation> operationList, CancellationToken cancellationToken);

        /// <summary>
        /// Handles delete file or folder operations.
        /// </summary>
        /// <param name="operationList">List of delete operations to process.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        Task DeleteAsync(IEnumerable<Operation> operationList, CancellationToken cancellationToken);

        /// <summary>
        /// Processes move file or folder operations.
        /// </summary>
        /// <param name="operationList">List of move operations to process.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        Task MoveAsync(IEnumerable<MoveOperation> operationList, CancellationToken cancellationToken);
    }
}
