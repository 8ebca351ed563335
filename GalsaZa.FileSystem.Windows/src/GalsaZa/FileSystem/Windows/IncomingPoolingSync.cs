using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using Contexts;
using Handlers;
using GalsaZa.FileSystem.Windows.Synchronization;

namespace GalsaZa.FileSystem.Windows;

/// <summary>
/// Provides functionality to handle incoming synchronization tasks in a pooling manner.
/// </summary>
public class IncomingPoolingSync
{
    private readonly EngineWindows engine;
    private readonly ILogger logger;
    private readonly int depth;

    ConcurrentDictionary<string, DateTimeOffset> invalidatedFolders = new();

    ConcurrentDictionary<string, bool> pendingContent = new();


    internal IncomingPoolingSync(EngineWindows engine, int depth, ILogger logger)
    {
        this.engine = engine;
        this.depth = depth;
        this.logger = logger.CreateLogger(nameof(IncomingPoolingSync));
    }

    /// <summary>
    /// Processes the incoming pooling synchronization asynchronously.
    /// </summary>
    /// <param name="cancellationToken">A token that can be used to request cancellation of the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the operation result.</returns>
    public async Task<OperationResult> ProcessAsync(CancellationToken cancellationToken = default)
    {
        return await ProcessAsync(engine.Path, ProcessingDepth.Infinity, this.logger, cancellationToken);
    }

    /// <summary>
    /// Processes the incoming pooling synchronization asynchronously for the specified user file system path.
    /// </summary>
    /// <param name="userFileSystemPath">The user file system path to process.</param>
    /// <param name="processingDepth">The depth of processing.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">A token that can be used to request cancellation of the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the operation result.</returns>
    /// <exception cref="ArgumentNullException">Thrown if the <paramref name="userFileSystemPath"/> is null or empty.</exception>
    public async Task<OperationResult> ProcessAsync(string userFileSystemPath, ProcessingDepth processingDepth = ProcessingDepth.Infinity, 
        ILogger? logger = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(userFileSystemPath))
            throw new ArgumentNullException(nameof(userFileSystemPath));

        logger = logger ?? this.logger;

        OperationResult result = new(OperationStatus.InProgress);

        // Links the engine's token with the caller's, so that stopping the engine also cancels
        // this operation.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(engine.CancellationTokenSource.Token, cancellationToken);

        var linkedToken = linkedCts.Token;
        if (linkedToken.IsCancellationRequested)
            return result.SetFailed(OperationStatus.Cancelled);

        // Cancellation returns a result, but a stopping or stopped engine throws, so callers must
        // handle both outcomes.
        if (engine.State == EngineState.Stopping || engine.State == EngineState.Stopped)
            throw new Exception(Resources.Strings.EngineIsStopped);

        // Make sure provided path is a virtual folder.
        if (!WindowsFileSystemItem.TryGetAttributes(userFileSystemPath, out var attributes))
            return result.SetFailed(OperationStatus.DoesNotExist);

        // Offline items have no local content to reconcile, so this is reported as success with a
        // count of zero, not as a failure.
        if ((attributes & FileAttributes.Offline) != 0)
            return result.SetSucess(0, Resources.Strings.NothingToSynchronize);

        // Without a reparse point the path is not a cloud placeholder, so it is ignored and
        // counted as success.
        if ((attributes & FileAttributes.ReparsePoint) == 0)
            return result.SetSucess(0, Resources.Strings.CloudMirrorIgnored);


        logger.LogDebug(Resources.Strings.IncomingProcessingStarted, engine.Path);

        var sw = Stopwatch.StartNew();

        // The item's own state is synchronized first; its children are listed afterwards only for
        // directories and when the depth is greater than One.
        var currentResult = await GetIncoming(userFileSystemPath, logger, linkedToken);
        result = currentResult;

        if (processingDepth != ProcessingDepth.One && (attributes & FileAttributes.Directory) != 0)
        {
            // Infinity descends through all subfolders; any other depth except One lists only the
            // immediate children.
            currentResult = await GetIncoming(userFileSystemPath, processingDepth == ProcessingDepth.Infinity, logger, linkedToken);
            result.Merge(currentResult);
        }

        sw.Stop();
        logger.LogDebug(string.Format(Resources.Strings.IncomingProcessingFinished, result.Count, TimeSpanExtensions.ToFormattedString(sw.Elapsed)), engine.Path);
        return result;
    }




    /// <summary>
    /// Reads the remote state of a single item. With metadata, the placeholder is updated; when the
    /// remote reports the item as missing, or succeeds without returning metadata, it is deleted;
    /// any other failure is returned unchanged.
    /// </summary>
    private async Task<OperationResult> GetIncoming(string userFileSystemPath, ILogger logger, CancellationToken cancellationToken)
    {
        OperationResult result = new(OperationStatus.InProgress);
        if (cancellationToken.IsCancellationRequested)
            return result.SetFailed(OperationStatus.Cancelled);

        var remoteStorage = new SyncStatusResultContext();
        IMetadata? metadata = await engine.ClientNotifications(userFileSystemPath, logger).GetMetadataAsync(remoteStorage, cancellationToken);

        if (remoteStorage.Result.IsSuccess && metadata != null)
        {
            return await ((IServerNotifications)engine.CreateServerNotifications(OperationSource.Server, userFileSystemPath, logger)).UpdateAsync(metadata);
        }
        else if ((metadata == null && remoteStorage.Result.IsSuccess) || remoteStorage.Result.Status == OperationStatus.DoesNotExist)
        {
            return await ((IServerNotifications)engine.CreateServerNotifications(OperationSource.Server, userFileSystemPath, logger)).DeleteAsync();
        }

        return remoteStorage.Result;
    }


    /// <summary>
    /// Asynchronously refreshes the children of a directory if it has not been refreshed recently.
    /// </summary>
    /// <param name="userFileSystemFolderPath">The path of the user file system folder.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An operation result indicating the success or failure of the refresh operation.</returns>
    public async Task<OperationResult> RefreshChildrenAsync(string userFileSystemFolderPath, ILogger? logger = null, CancellationToken cancellationToken = default)
    {
        OperationResult result = new(OperationStatus.InProgress);
        logger = logger ?? engine.Logger.CreateLogger(nameof(RefreshChildrenAsync));
        // A folder listed within the interval is skipped; the entry holds the time until which its
        // last listing counts as current.
        if (invalidatedFolders.TryGetValue(userFileSystemFolderPath, out var validUntil))
        {
            if (validUntil > DateTimeOffset.Now)
               return new OperationResult(OperationStatus.SynchronizedRecently);
        }

        // Set interval before requesting metadata to avoid race condition.
        AddInvalidatedFolder(userFileSystemFolderPath);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(engine.CancellationTokenSource.Token, cancellationToken);
        var linkedToken = linkedCts.Token;

        if (linkedToken.IsCancellationRequested)
            return result.SetFailed(OperationStatus.Cancelled);
            

        var currentResult = await GetIncoming(userFileSystemFolderPath, false, logger, linkedToken);
        result = currentResult;

        return result;
    }

    /// <summary>
    /// Lists the folder contents and, if requested, processes its subfolders recursively.
    /// </summary>
    /// <param name="userFileSystemFolderPath">The user file system folder path.</param>
    /// <param name="recursive">True to process all subfolders; otherwise, false.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of the operation.</returns>
    private async Task<OperationResult> GetIncoming(string userFileSystemFolderPath, bool recursive, ILogger logger, CancellationToken cancellationToken)
    {
        OperationResult result = new(OperationStatus.Success);
        if (cancellationToken.IsCancellationRequested)
            return result.SetFailed(OperationStatus.Cancelled);

        if (!WindowsFileSystemItem.TryGetAttributes(userFileSystemFolderPath, out var attributes))
            return result.SetFailed(OperationStatus.DoesNotExist);

        if ((attributes & FileAttributes.Offline) != 0)
            return result.SetSucess(0, Resources.Strings.NothingToSynchronize);

        if ((attributes & FileAttributes.ReparsePoint) == 0)
            return result.SetSucess(0, Resources.Strings.CloudMirrorIgnored);

        logger.LogDebug(Resources.Strings.RefreshingFolder, userFileSystemFolderPath);

        PlaceholderFolder folder = engine.Placeholders.GetFolder(userFileSystemFolderPath);
        // A placeholder whose item record cannot be read cannot be listed, because the listing
        // context needs the record's remote id.
        if (!PlaceholderItem.TryGetItemRecord(userFileSystemFolderPath, engine.dataStore.GetOptions(), out ItemRecord itemRecord, out ErrorInfo error))
            return result.SetException(error.ToException(null), Resources.Strings.FailedToReadPlaceholder);

        var operationContext = new WindowsOperationContextBase(itemRecord.RemoteId, folder.Properties);
        var listingResult = new FolderListingResult(engine, userFileSystemFolderPath, logger);
        result = await ProcessItemAsync(userFileSystemFolderPath, itemRecord, logger, Resources.Strings.StarSearchMask, operationContext, listingResult, cancellationToken);

        if (!result.IsSuccess)
            return result;

        if (recursive)
        {
            // Subfolders are enumerated from the local disk after the listing, so folders created
            // by the listing are visited too.
            foreach (var subFolderPath in Directory.EnumerateDirectories(userFileSystemFolderPath, Resources.Strings.StarSearchMask))
            {
                try
                {
                    var childrenResult = await GetIncoming(subFolderPath, recursive, logger, cancellationToken);
                    result.Merge(childrenResult);
                }
                catch (Exception ex)
                {
                    logger.LogError(Resources.Strings.ErrorRefreshingFolder, subFolderPath, null, ex);
                    result.SetException(ex);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Marks the parent of a changed item as recently refreshed, so the next poll does not list it
    /// again within the interval.
    /// </summary>
    internal void InvalidateParentFolder(string userFileSystemFolderPath)
    {
        string? parentFolder = Path.GetDirectoryName(userFileSystemFolderPath);
        // A root path has no parent and GetDirectoryName returns null or empty for it, so nothing
        // is recorded.
        if (!String.IsNullOrEmpty(parentFolder))
        {
            AddInvalidatedFolder(parentFolder);
        }
    }

    private void AddInvalidatedFolder(string fileSystemFolderPath)
    {
        // An interval of zero or less turns the skip off completely: no folder is recorded, so
        // RefreshChildrenAsync always lists.
        if (engine.FolderInvalidationIntervalMs > 0)
        {
            // For example, with an interval of 5000 ms, a folder stamped at 10:00:00.000 is
            // skipped until 10:00:05.000; a later stamp replaces the earlier one rather than
            // extending it.
            var updateAt = DateTimeOffset.Now.AddMilliseconds(engine.FolderInvalidationIntervalMs);
            invalidatedFolders.AddOrUpdate(fileSystemFolderPath, updateAt, (key, oldValue) => updateAt);
        }
    }



    /// <summary>
    /// Lists the contents of the specified folder and removes expired entries from the refresh list.
    /// </summary>
    /// <param name="userFileSystemPath">The user file system folder path.</param>
    /// <param name="placeholderInfo">The placeholder data of the folder.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="subPath">The search pattern.</param>
    /// <param name="operationContext">The operation context.</param>
    /// <param name="progressReporter">The observer that receives the listing.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// An <see cref="OperationResult"/> representing the operation result.
    /// </returns>
    internal async Task<OperationResult> ProcessItemAsync(string userFileSystemPath,
        ItemRecord placeholderInfo, ILogger logger, string subPath, 
        IOperationContext operationContext, IOperationObserver progressReporter, CancellationToken cancellationToken)
    {
        // Stamping again here also covers folders reached through recursion, not only those
        // entering through RefreshChildrenAsync.
        AddInvalidatedFolder(userFileSystemPath);

        OperationResult result = await new ClientNotificationsImpl(userFileSystemPath, placeholderInfo, engine, logger)
            .ListChildrenAsync(Resources.Strings.StarSearchMask, operationContext, progressReporter, cancellationToken);

        // Expired entries are pruned only after a listing and only when the interval is enabled;
        // with an interval of zero or less nothing is ever added, so there is nothing to prune.
        if (engine.FolderInvalidationIntervalMs > 0)
        {
            var cutoff = DateTimeOffset.Now;
            // Enumerating a ConcurrentDictionary while removing from it does not throw; entries
            // added or changed during the loop may or may not be seen.
            foreach (var expired in invalidatedFolders.Where(x => x.Value <= cutoff))
            {
                invalidatedFolders.TryRemove(expired.Key, out _);
            }
        }

        return result;
    }


    /// <summary>
    /// Creates the items that exist in the remote storage but are missing in the user file system folder.
    /// </summary>
    /// <param name="userFileSystemFolderPath">The user file system folder path.</param>
    /// <param name="metadata">The metadata of the remote items.</param>
    /// <param name="engine">The engine.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An <see cref="OperationResult"/> representing the operation result.</returns>
    internal static async Task<OperationResult> CreateMissingAsync(string userFileSystemFolderPath,
        IEnumerable<IMetadata> metadata, EngineWindows engine, ILogger logger, CancellationToken cancellationToken)
    {
        OperationResult result = new(OperationStatus.Success);

        foreach (var item in metadata)
        {
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Cancelled);

            string itemFullPath = Path.Combine(userFileSystemFolderPath, item.Name);
            try
            {
                // Only names missing locally are created; existing items are left for
                // UpdateExistingAsync.
                if (!FileSystemHelper.Exists(itemFullPath))
                {
                    var createResult = await ((IServerNotifications)engine.CreateServerNotifications(OperationSource.Server, userFileSystemFolderPath, logger)).CreateAsync(new IMetadata[] { item });
                    result.Count += createResult.Count;
                    result.History.Add(createResult);
                    // A failed create marks the whole result as failed but the loop keeps creating
                    // the remaining items.
                    if (!createResult.IsSuccess) result.SetFailed(createResult.Status, createResult.Message);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(Resources.Strings.ErrorCreatingItem, itemFullPath, null, ex);
                result.SetException(ex);
            }
        }

        return result;
    }


    /// <summary>
    /// Updates the user file system items that exist in the remote storage.
    /// </summary>
    /// <param name="userFileSystemFolderPath">The paths of the user file system items.</param>
    /// <param name="clientServerItems">The metadata of the remote items.</param>
    /// <param name="engine">The engine.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An <see cref="OperationResult"/> representing the operation result.</returns>
    internal static async Task<OperationResult> UpdateExistingAsync(IEnumerable<string> userFileSystemFolderPath,
        IEnumerable<IMetadata> clientServerItems, EngineWindows engine, ILogger logger, CancellationToken cancellationToken)
    {
        OperationResult result = new(OperationStatus.Success);
        
        foreach (var itemFullPath in userFileSystemFolderPath)
        {
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Cancelled);

            try
            {
                // Names are matched case-insensitively, as Windows paths are. Each item costs a
                // linear scan, so a folder with n local and m remote items does n*m comparisons.
                IMetadata? item = clientServerItems.FirstOrDefault(x => x.Name.Equals(Path.GetFileName(itemFullPath), StringComparison.InvariantCultureIgnoreCase));

                // Only placeholders that are in sync are overwritten, so local changes not yet
                // uploaded are never replaced. When the in-sync state cannot be read, the item is
                // skipped.
                if (item != null && PlaceholderItem.TryGetInSync(itemFullPath, out bool? inSync, out _) && inSync == true)
                {
                    var updateResult = await ((IServerNotifications)engine.CreateServerNotifications(OperationSource.Server, itemFullPath, logger)).UpdateAsync(item);
                    result.Count += updateResult.Count;
                    result.History.Add(updateResult);
                    // A failed update marks the result as failed, as a failed create or delete does.
                    if (!updateResult.IsSuccess) result.SetFailed(updateResult.Status, updateResult.Message);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(Resources.Strings.ErrorProcessingFile, itemFullPath, null, ex);
                result.SetException(ex);
            }
        }

        return result;

    }

    /// <summary>
    /// Deletes the user file system items that no longer exist in the remote storage.
    /// </summary>
    /// <param name="userFileSystemFolderPath">The user file system folder path.</param>
    /// <param name="metadata">The metadata of the remote items.</param>
    /// <param name="engine">The engine.</param>
    /// <param name="logger">The logger used for logging.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The result of the operation.</returns>
    internal static async Task<OperationResult> DeleteStaleAsync(string userFileSystemFolderPath,
        IEnumerable<IMetadata> metadata, EngineWindows engine, ILogger logger, CancellationToken cancellationToken)
    {
        // The enumeration is lazy, so entries deleted during the loop can affect which names are
        // still returned.
        var entries = Directory.EnumerateFileSystemEntries(userFileSystemFolderPath, Resources.Strings.StarSearchMask);

        OperationResult result = new(OperationStatus.Success);

        foreach (var itemFullPath in entries)
        {
            if (cancellationToken.IsCancellationRequested)
                return result.SetFailed(OperationStatus.Cancelled);

            try
            {
                string fileName = Path.GetFileName(itemFullPath);

                IMetadata? item = metadata.FirstOrDefault(x => x.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));

                if (item == null)
                {
                    // If file does not exist on the server.
                    if (PlaceholderItem.TryGetInSync(itemFullPath, out bool? inSync, out _) && inSync == true)
                    {
                        var deleteResult = await ((IServerNotifications)engine.CreateServerNotifications(OperationSource.Server, itemFullPath, logger)).DeleteAsync();

                        result.Count += deleteResult.Count;
                        result.History.Add(deleteResult);
                        // A failed delete marks the result as failed, but the remaining entries
                        // are still processed.
                        if (!deleteResult.IsSuccess) result.SetFailed(deleteResult.Status, deleteResult.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(Resources.Strings.ErrorProcessingFolder, itemFullPath, null, ex);
                result.SetException(ex);
            }
        }

        return result;
    }



    /// <summary>
    /// Lists a folder that the platform asked to populate: the application's children reach
    /// <paramref name="resultContext"/>, which creates the placeholders.
    /// </summary>
    internal async Task PopulateAsync(string userFileSystemPath, ItemRecord itemRecord, ILogger logger, string operationName,
        FileOperationContext operationContext, App.Placeholders.FolderListingContext resultContext, CancellationToken cancellationToken)
    {
        OperationResult result = await ProcessItemAsync(userFileSystemPath, itemRecord, logger, Resources.Strings.StarSearchMask, operationContext, resultContext, cancellationToken);
        if (!result.IsSuccess)
            logger.LogError(operationName, userFileSystemPath, null, result.Exception);
    }

    /// <summary>Marks a file whose content is being downloaded.</summary>
    internal void Add(string path)
    {
        pendingContent.TryAdd(path, true);
    }

    /// <summary>Marks a file whose content download is done.</summary>
    internal void Complete(string path)
    {
        pendingContent.TryRemove(path, out _);
    }
}
