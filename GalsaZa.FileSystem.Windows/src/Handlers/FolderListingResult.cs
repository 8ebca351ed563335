using Contexts;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Handlers
{
    /// <summary>
    /// Returns a directory listing to the file system.
    /// </summary>
    internal class FolderListingResult : SyncStatusResultContext, IOperationObserver, IFolderListingResultContext, IResultContext, IResultContextBase, IFolderListingState
    {
        private readonly string m_folderFullPath;
        private readonly EngineWindows m_engine;
        internal ILogger Logger;

        private List<IMetadata> m_aChildren = new List<IMetadata>();
        private List<IMetadata> m_aListed = new List<IMetadata>();
        private bool m_childrenReported = false;

        /// <summary>
        /// Children created as placeholders in this folder.
        /// </summary>
        public List<IMetadata> GetChildren() => m_aChildren;

        /// <summary>
        /// True if the folder contained no items after the children were created.
        /// </summary>
        public bool GetFolderEmpty() => m_childrenReported;

        internal FolderListingResult(EngineWindows engine, string folderFullPath, ILogger logger)
        {
            this.m_engine = engine;
            this.m_folderFullPath = folderFullPath;
            this.Logger = logger;
        }


        /// <summary>
        /// Returns a chunk (block) of folder children to the file system.
        /// </summary>
        /// <param name="aChildrenBlock">Array of children metadata to report to the sync engine. This parameter must not be null.</param>
        /// <param name="childrenTotalCount">The total number of items. This can be more than the size of the block in <paramref name="aChildrenBlock"/>.</param>
        /// <param name="disableOnDemandPopulation">Reserved for future use.</param>
        /// <param name="cancellationToken">Task cancellation signal.</param>
        /// <returns><see cref="OperationResult"/> of the operation.</returns>
        /// <exception cref="ArgumentNullException">aChildrenBlock is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Length of the aChildrenBlock array is greater than childrenTotalCount.</exception>
        public async Task<OperationResult> ReturnChildrenAsync(IMetadata[] aChildrenBlock, long childrenTotalCount, bool disableOnDemandPopulation = true, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // Starts as success so that a block which creates nothing and syncs nothing still
            // reports success; any exception below replaces it through SetException.
            OperationResult result = new OperationResult(OperationStatus.Success);
            if (aChildrenBlock == null)
            {
                throw new ArgumentNullException(nameof(aChildrenBlock));
            }
            // A block can never hold more items than the declared total; equal counts are allowed,
            // so a single block may carry the whole listing.
            if (aChildrenBlock.Length > childrenTotalCount)
            {
                throw new ArgumentOutOfRangeException(nameof(childrenTotalCount), childrenTotalCount, string.Format(GalsaZa.FileSystem.Windows.Resources.Strings.ChildrenTotalCountCanNotBeLessThanBlockCount, aChildrenBlock.Length, childrenTotalCount));
            }

            try
            {
                // The children that no filter skips are prepared first so the follow-up sync below
                // can compare them against what is already on disk in this folder.
                IMetadata[] createdItems = await PlaceholderItem.PrepareChildrenAsync(m_engine, m_folderFullPath, aChildrenBlock, OperationType.Populate, cancellationToken);
                // Children accumulate across calls, so a listing returned in several blocks ends
                // with all prepared items in GetChildren.
                m_aChildren.AddRange(createdItems);

                // The enumeration is lazy: Any here and UpdateExistingAsync below each walk the
                // directory again, so they can see different contents if the folder changes in
                // between.
                IEnumerable<string> existingItems = Directory.EnumerateFileSystemEntries(m_folderFullPath, Utils.AllFilter); 
                m_childrenReported = !existingItems.Any();

                // Incoming sync.
                result = await IncomingPoolingSync.UpdateExistingAsync(existingItems, createdItems, m_engine, Logger, cancellationToken);

                OperationResult operationResultOut = await IncomingPoolingSync.CreateMissingAsync(m_folderFullPath, createdItems, m_engine, Logger, cancellationToken);

                // Merging keeps the outcome of both sync steps in one result, so a failure in
                // either is not lost.
                result.Merge(operationResultOut);

                // Once the whole listing is in, placeholders that the remote storage no longer lists are deleted.
                m_aListed.AddRange(aChildrenBlock);
                if (m_aListed.Count >= childrenTotalCount)
                    result.Merge(await IncomingPoolingSync.DeleteStaleAsync(m_folderFullPath, m_aListed, m_engine, Logger, cancellationToken));
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }

            // Each block's result is also folded into the context-wide Result, which then reflects
            // every block returned so far.
            Result.Merge(result);
            return result;
        }

        /// <summary>
        /// Status reports are ignored for folder listings; the outcome travels only through the
        /// returned OperationResult.
        /// </summary>
        public override void ReportStatus(CloudFileStatus status)
        {
        }
    }
}
