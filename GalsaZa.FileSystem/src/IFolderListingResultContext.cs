using GalsaZa.FileSystem;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Provides optional methods enabling the <see cref="IFolder.GetChildrenAsync"/> operation to inform the platform about the completion of its execution.
    /// </summary>
    public interface IFolderListingResultContext : IResultContext, IResultContextBase
    {

        /// <summary>
        /// Returns a chunk of the folder children to the client.
        /// </summary>
        /// <param name="aChildrenBlock">Folder children metadata.</param>
        /// <param name="childrenTotalCount">Number of children in the folder.</param>
        /// <param name="disableOnDemandPopulation">Optional. The default value is true.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<OperationResult> ReturnChildrenAsync(IMetadata[] aChildrenBlock, long childrenTotalCount, bool disableOnDemandPopulation = true, CancellationToken cancellationToken = default);

    }
}
