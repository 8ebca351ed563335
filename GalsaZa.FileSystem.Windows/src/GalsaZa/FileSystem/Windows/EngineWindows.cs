using App.Sync;
using GalsaZa.FileSystem.Synchronization;
using GalsaZa.FileSystem.Windows.Explorer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <inheritdoc />
    public abstract class EngineWindows : Engine
    {

        /// <summary>
        /// Contains human readable file system items.
        /// </summary>
        public Placeholders Placeholders;

        /// <summary>
        /// <see cref="SyncService"/> that runs synchronization.
        /// </summary>
        public SyncService SyncService;

        /// <summary>
        /// Controls chnages in Windows Explorer.
        /// </summary>
        public WindowsExplorer WindowsExplorer;

        /// <summary>
        /// Automatically locks user files when opening them for reading/writing 
        /// to prevent incomplete data and concurrent synchronization issues.
        /// </summary>
        public bool AutoLock { get; set; } = false;

        internal PathLockManager connectionRegistry;

        internal ConcurrencyLimiter concurrencyLimiter;

        private CloudProviderCallbacks cloudProviderCallbacks;

        internal StorageCache storageCache;

        /// <summary>
        /// Used to cancel synchronous operations.  
        /// </summary>
        public CancellationTokenSource CancellationTokenSource = null;

        private ShellExtensionsServer shellExtensionsServer;

        private bool disposed;

        /// <summary>
        /// Folder object invalidation. Folders that are currently open in Windows File Explorer are always kept up to date.
        /// If folder is open, but was updated on the server, calling folder enumeration will always return latest information from the server.
        /// Increase value to decrease HTTP request count issued due to user folger browsing.
        /// Decrease value to decrease the update interval of an open folder. 
        /// </summary>
        public double FolderInvalidationIntervalMs = 2000;

        internal DataStorageBase dataStore = null;

        internal readonly int pollingInterval = 1000;

        private bool initialized = false;

        /// <summary>
        /// Indicates the maximum number of concurrent requests for downloading and uploading files. 
        /// </summary>
        public int MaxTransferConcurrentRequests
        {
            get
            {
                return concurrencyLimiter.GetMaxTransferConcurrentRequests();
            }
            set
            {
                concurrencyLimiter.SetMaxTransferConcurrentRequests(value);
            }
        }

        /// <summary>
        /// Indicates the maximum number of concurrent operation notifications the engine can process. 
        /// </summary>
        public int MaxOperationsConcurrentRequests
        {
            get
            {
                return concurrencyLimiter.GetMaxOperationsConcurrentRequests();
            }
            set
            {
                concurrencyLimiter.SetMaxOperationsConcurrentRequests(value);
            }
        }

        /// <summary>
        /// <para>
        /// Indicates whether Context Menu Handler and Thumbnail Handler COM+ proxy server 
        /// should start listening RPC requests over named pipe.
        /// </para>
        /// <para>Enable this setting only if the mentioned handlers are installed.</para>
        /// </summary>
        public bool ShellExtensionsComServerRpcEnabled
        {
            get
            {
                return shellExtensionsServer.IsRunning();
            }
            set
            {
                if (value)
                    shellExtensionsServer.Start();
                else
                    shellExtensionsServer.Stop();
            }
        }

        /// <summary>
        /// Creates an engine.
        /// </summary>
        public EngineWindows()
        {
        }

        /// <summary>
        /// Creates an engine for the specified user file system root folder.
        /// </summary>
        /// <param name="license">License.</param>
        /// <param name="userFileSystemRootPath">Path to the user file system root folder.</param>
        public EngineWindows(string license, string userFileSystemRootPath) : base(license, userFileSystemRootPath)
        {
            InitializeIfNotAlready();
        }

        /// <summary>
        /// Both the parameterless path, through StartAsync, and the path-taking constructor end up
        /// here; the lock and the flag make sure the components are created once.
        /// </summary>
        private void InitializeIfNotAlready()
        {
            lock (this)
            {
                if (!initialized)
                {
                    // Settings are validated before any component is built, since every component
                    // below takes the engine Path; a failed validation leaves the flag unset, so a
                    // later start tries again.
                    ValidateSettings();
                    initialized = true;
                    string channelName = RpcChannel.GetChannelName(Path);
                    shellExtensionsServer = new ShellExtensionsServer(channelName, this, Logger);
                    cloudProviderCallbacks = new CloudProviderCallbacks(this, Path);
                    storageCache = new StorageCache(Path, this, Logger);
                    connectionRegistry = new PathLockManager(Logger);
                    // The data store is created before Placeholders, because Placeholders receives
                    // it.
                    dataStore = new CacheFolderProvider(Path, true, pollingInterval, Logger);
                    Placeholders = new Placeholders(this, dataStore, Path);
                    SyncService = new SyncService(Path, this, pollingInterval, Logger);
                    // Transfers default to 6 concurrent requests; operation notifications are not
                    // limited.
                    concurrencyLimiter = new ConcurrencyLimiter(6, int.MaxValue);
                    WindowsExplorer = new WindowsExplorer(Path, Logger);
                }
            }
        }

        /// <inheritdoc />
        public event ItemsChangeEventHandler ItemsChanging;

        /// <inheritdoc/>
        public virtual async Task<OperationResult> OnItemsChangingAsync(ItemsChangeEventArgs e)
        {
            OperationResult res = new OperationResult(OperationStatus.Success);
            try
            {
                // Only pre-operation client changes other than Populate require authentication;
                // server changes, post notifications and folder population skip the check.
                if (e.Source == OperationSource.Client && (e.NotificationTime & NotificationTime.Post) == 0 && e.OperationType != OperationType.Populate)
                {
                    // CancellationTokenSource is assigned only in StartAsync, so a client change
                    // arriving before the engine starts fails here and is reported as an error.
                    if (!await IsAuthenticatedAsync(e, CancellationTokenSource.Token))
                    {
                        if (!await AuthenticateAsync(e, CancellationTokenSource.Token))
                        {
                            // The Cloud Files status is reported only when a result context is
                            // present; the failure result is returned either way.
                            if (e.ResultContext != null && e.ResultContext is IResultContext)
                                (e.ResultContext as IResultContext).ReportStatus(CloudFileStatus.STATUS_CLOUD_FILE_AUTHENTICATION_FAILED);
                            return res.SetFailed(OperationStatus.AccessDeniedByUser);
                        }
                    }
                }
                ItemsChanging?.Invoke(this, e);
                return res.SetSucess();
            }
            catch (Exception ex)
            {
                res.SetException(ex);
                // e is dereferenced directly for OperationType and OperationContext, so the
                // null-conditional operators on Items do not guard against a null e.
                RiseError($"{nameof(OnItemsChangingAsync)} {e.OperationType}", e?.Items?.FirstOrDefault()?.Path, e?.Items?.FirstOrDefault()?.NewPath, ex, e.OperationContext);
                return res;
            }
        }

        /// <inheritdoc />
        public event ItemsChangeEventHandler ItemsChanged;

        /// <inheritdoc/>
        public virtual async Task OnItemsChangedAsync(ItemsChangeEventArgs e)
        {
            try
            {
                // This guard makes the after-event fire at most once per result, even when the
                // method is called more than once for the same change.
                if (e.Result.AfterEventFired)
                    return;

                e.Result.AfterEventFired = true;
                // ETags are written into item properties before SaveItemPropertiesAsync runs, so
                // the saved properties already include them.
                UpdatePropsCache(e);
                await SaveItemPropertiesAsync(e);
                ItemsChanged?.Invoke(this, e);
                // The folder refresh runs after ItemsChanged handlers, so the file browser shows
                // the state that the handlers leave behind.
                ForceFolderRefresh(e);
            }
            catch (Exception ex)
            {
                RiseError("Error notifying on local changes.", e?.Items?.FirstOrDefault()?.Path, e?.Items?.FirstOrDefault()?.NewPath, ex, e.OperationContext);
            }
        }

        /// <inheritdoc />
        public event ItemsChangeProgressEventHandler ItemsProgress;

        /// <inheritdoc/>
        public virtual async Task<OperationResult> OnItemsProgressAsync(ItemsChangeProgressEventArgs e)
        {
            OperationResult res = new OperationResult(OperationStatus.Success);
            try
            {
                ItemsProgress?.Invoke(this, e);
                return res.SetSucess();
            }
            catch (Exception ex)
            {
                res.SetException(ex);
                RiseError($"{nameof(OnItemsProgressAsync)} {e.OperationType}", e?.Items?.FirstOrDefault()?.Path, e?.Items?.FirstOrDefault()?.NewPath, ex, e.OperationContext);
                return res;
            }
        }

        private static readonly Type[] commandTypes = AssemblyTypeLoader.GetAllTypesFromAssemblies().Where(t =>
            t.GetCustomAttribute<GuidAttribute>() != null &&
            t.GetCustomAttribute<MenuCommandAttribute>() != null
        ).ToArray(); // Cache command types on class load.

        /// <inheritdoc />
        public override async Task<IMenuCommand> GetMenuCommandAsync(Guid menuGuid, IOperationContext operationContext = null)
        {
            Logger.LogDebug("Configuring menu command", menuGuid.ToString(), null, operationContext);

            Type[] commandTypesFromCache = commandTypes;
            foreach (Type commandType in commandTypesFromCache)
            {
                var guidAttribute = commandType.GetCustomAttribute<GuidAttribute>();
                if (guidAttribute != null && Guid.TryParse(guidAttribute.Value, out Guid guid) && guid == menuGuid)
                {
                    MenuCommandAttribute menuCommandAttribute = commandType.GetCustomAttribute<MenuCommandAttribute>();
                    if (menuCommandAttribute == null)
                    {
                        Logger.LogError("No implementation or incorrect implementation of interface IMenuCommandWindows. Attribute MenuCommandAttribute not found", Path, menuGuid.ToString(), null, operationContext);
                        throw new NotImplementedException();
                    }
                    Type cmdType = menuCommandAttribute.CommandType;
                    return (IMenuCommandWindows)Activator.CreateInstance(cmdType, new object[] { this, Logger });
                }

            }

            Logger.LogError("No implementation or incorrect implementation of interface IMenuCommandWindows. Attribute GuidAttribute not found", Path, menuGuid.ToString(), null, operationContext);
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public override async Task StartAsync(bool processChanges = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                InitializeIfNotAlready();

                // Placeholders is used here, so initialization has to run first on this line's
                // path.
                Placeholders.GetRootItem().SetInSync(true);

                State = EngineState.Starting;

                // A restart replaces the previous token source, and the old one is disposed first
                // so its resources are released.
                CancellationTokenSource?.Dispose();
                // Linking to the caller's token means that either StopAsync or the caller can
                // cancel every started component.
                CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                CancellationToken token = CancellationTokenSource.Token;

                byte[] id = PlaceholderItem.CfConvertPlaceholderPathToRootId(Path);
                // When the root has no usable ID, the stored remote ID is cleared so the root is
                // treated as having no content.
                if (id == null || id.Length == 0)
                {
                    Placeholders.GetRootItem().SetRemoteStorageItemId(null);
                }

                // The offline schema has to exist before sync-ID detection, because that step
                // reads and writes root properties.
                await dataStore.GetOrCreateOfflineSchemaAsync(token);

                if (SyncService.IncomingSyncMode == IncomingSyncMode.SyncId)
                {
                    // Sync-ID support is checked only in SyncId mode; in any other mode
                    // IsSyncIdSupported keeps its current value.
                    this.SyncService.IsSyncIdSupported = await this.GetIsSyncIdSupportedAsync(token);
                }

                cloudProviderCallbacks.Start(token);

                await storageCache.StartAsync(token);

                if (processChanges)
                    _ = Task.Run(() => SyncService.StartAsync(token));

                // Explorer handlers are attached only after the engine is running, so refreshes
                // never run before start.
                State = EngineState.Running;

                WindowsExplorer.FolderNavigation += WindowsExplorer_FolderListing;
                WindowsExplorer.FolderListing += WindowsExplorer_FolderListing;
            }
            catch (Exception e)
            {
                // Any startup failure is reported through RiseError instead of being thrown, so
                // State may stay Starting.
                RiseError(Errors.E511(), Path, null, e);
            }      
        }

        /// <summary>
        /// Sets ID that uniquely identifies content currently stored in the folder that this engine handles.
        /// Set this to NULL or empty byte array if the folder this engine handles does not have any content.      
        /// For example folder content was not yet downloaded or deleted locally.
        /// </summary>
        public override void SetRemoteStorageRootItemId(byte[] remoteStorageRootItemId)
        {
            Placeholders.GetRootItem().SetRemoteStorageItemId(remoteStorageRootItemId);
        }


        /// <summary>
        /// Returns true if a sync token is already stored on the root, or if the root collection
        /// returns a non-empty token, which is then stored. Any other outcome returns false.
        /// </summary>
        private async Task<bool> GetIsSyncIdSupportedAsync(CancellationToken token)
        {
            Placeholders.GetRootItem().TryGetRemoteStorageItemId(out byte[] remoteStorageItemId);
            IFileSystemItem itemsChecker = await GetFileSystemItemAsync(remoteStorageItemId, FileSystemItemType.Folder, new ContextWindows(Path), Logger);
            // A root that does not implement ISynchronizationCollection cannot supply sync tokens.
            if (!(itemsChecker is ISynchronizationCollection collection))
                return false;

            Logger.LogDebug("Checking Sync ID support with root folder", Path);

            // Checking if sync ID already applied 
            if (Placeholders.GetRootItem().Properties.TryGetValue(SyncIdSchema.PROPERTY_KEY, out IDataItem cacheEntry)
                && cacheEntry.TryGetValue(out string syncId))
            {
                return true;
            }

            IChanges changes = null;
            try
            {
                // A null token asks for the current state, and a limit of 0 requests the token
                // itself rather than the changes.
                changes = await collection.GetChangesAsync(null, true, 0, token);
            }
            catch (Exception e)
            {
                RiseError(Errors.E525(), Path, null, e);
                return false;
            }
    
            if (changes == null)
            {
                RiseError(Errors.E526(), Path);
                return false;
            }

            if (string.IsNullOrEmpty(changes.NewSyncToken))
            {
                RiseError(Errors.E527(), Path);
                return false;
            }
            Placeholders.GetRootItem().Properties.AddOrUpdate(SyncIdSchema.PROPERTY_KEY, changes.NewSyncToken);
        
            return true;
        }

        /// <inheritdoc />
        public override async Task StopAsync()
        {
            try
            {
                State = EngineState.Stopping;

                // The token is cancelled first, so in-flight work sees cancellation before its
                // services are stopped.
                try
                {
                    CancellationTokenSource?.Cancel();              
                }
                catch (ObjectDisposedException) { /* When Engine is stopped immeadiately after start.*/ }

                // Each component is stopped in its own try block, so one failure is logged and
                // does not keep the remaining components running.
                try
                {
                    await SyncService.StopAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError(Errors.E533(), Path, null, ex);
                }

                try
                {
                    await storageCache.StopAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError(Errors.E534(), Path, null, ex);
                }

                try
                {
                    cloudProviderCallbacks.Stop();
                }
                catch (Exception ex)
                {
                    Logger.LogError(Errors.E535(), Path, null, ex);
                }

                try
                {
                    shellExtensionsServer.Stop();
                }
                catch (Exception ex)
                {
                    Logger.LogError(Errors.E536(), Path, null, ex);
                }

                // The state becomes Stopped even when individual components fail to stop.
                State = EngineState.Stopped;

                WindowsExplorer.FolderNavigation -= WindowsExplorer_FolderListing;
                WindowsExplorer.FolderListing -= WindowsExplorer_FolderListing;
            }
            catch (Exception ex)
            {
                RiseError(null, Path, null, ex);
            }
        }

        /// <inheritdoc />
        public override async Task<bool> FilterAsync(
            SyncDirection direction, OperationType operationType, string path,
            FileSystemItemType itemType, string newPath, IOperationContext operationContext)
        {
            return false;
        }

        /// <summary>
        /// <para>
        /// Creates a class that allows to listen for server notifications within the
        /// specified <paramref name="userFileSystemPath"/>.
        /// </para> 
        /// 
        /// </summary> 
        /// <param name="userFileSystemPath">
        /// Path to user file system to monitor.
        /// Usually this is <see cref="Engine.Path"/> folder.
        /// </param>
        /// <param name="logger">To log to the specific logger.</param>
        public override IServerCollectionNotifications ServerNotifications(string userFileSystemPath = null, ILogger logger = null)
        {
            return CreateServerNotifications(OperationSource.Server, userFileSystemPath, logger);
        }

        internal IServerCollectionNotifications CreateServerNotifications(OperationSource operationSource, string userFileSystemPath = null, ILogger logger = null)
        {
            // Logger name "0" is used for server notifications, while client notifications use
            // "1".
            logger = logger ?? Logger.CreateLogger("0");
            userFileSystemPath = userFileSystemPath ?? Path;
            return new ServerNotificationsCollection(operationSource, userFileSystemPath, this, SyncService.IsSyncIdSupported, logger);
        }

        /// <inheritdoc />
        public override IServerCollectionNotifications ServerNotifications(byte[] remoteStorageItemId, ILogger logger = null )
        {
            // Only the ID is checked here; the path overload falls back to the engine Path when
            // the path is null.
            if (remoteStorageItemId == null)
                throw new ArgumentNullException(nameof(remoteStorageItemId));

            logger = logger ?? Logger.CreateLogger("0");

            return new ServerNotificationsCollection(remoteStorageItemId, this, SyncService.IsSyncIdSupported, logger);
        }

        /// <summary>
        /// Creates a class that allows to listen for client notifications within the
        /// specified <paramref name="userFileSystemPath"/>.
        /// </summary>
        /// <param name="userFileSystemPath">
        /// Path to user file system to monitor.
        /// Usually this is <see cref="Engine.Path"/> folder.
        /// </param>
        /// <param name="logger">To log to the specific logger.</param>
        public virtual IClientNotifications ClientNotifications(string userFileSystemPath, ILogger logger = null)
        {
            logger = logger ?? Logger.CreateLogger("1");
            return CreateClientNotifications(userFileSystemPath, logger);
        }

        private void WindowsExplorer_FolderListing(object sender, string path)
        {
            // This is fire-and-forget: the event handler does not wait for the refresh, and
            // RefreshFolderAsync logs its own errors.
            _ = RefreshFolderAsync(path);
        }

        private async Task RefreshFolderAsync(string path)
        {
            try
            {
                // A value of zero or less turns off refreshing of open folders altogether.
                if (FolderInvalidationIntervalMs <= 0)
                    return;

                // Before StartAsync or after disposal, the refresh runs with no cancellation.
                await SyncService.IncomingPooling.RefreshChildrenAsync(path, null, CancellationTokenSource?.Token ?? CancellationToken.None);
            }
            catch (Exception ex)
            {
                Logger?.LogError(Errors.E449() + path, path, null, ex);
            }
        }

        internal virtual ClientNotificationsBase CreateClientNotifications(string userFileSystemPath, ILogger logger)
        {
            logger = logger ?? Logger;
            return new ClientNotificationsImpl(userFileSystemPath, this, logger);
        }

        /// <summary>
        /// Path to internal engine data folder.
        /// </summary>
        public string DataPath
        {
            get
            {
                return dataStore.GetOfflineSchemaRootFolderPath();
            }
        }

        internal bool IsRootPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // Windows can send notifications with this prefix.
            if (path.StartsWith("\\\\?\\"))
            {
                path = path.Remove(0, 4); 
            }

            // Trailing separators are trimmed on both sides, so "X:\Drive\" and "X:\Drive" compare
            // as equal, ignoring case.
            return path.TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Checks if file belongs to the same drive that this engine handles.
        /// </summary>
        /// <param name="path">Absolute path.</param>
        /// <returns>True if path belongs to the same drive. Otherwise - false.</returns>
        public bool IsThisDrivePath(string path)
        {         
            return IsPathUnder(Path, path);
        }

        internal static bool IsPathUnder(string drive, string path)
        {
            // Windows can send notifications with this prefix.
            if (path.StartsWith("\\\\?\\"))
            {
                path = path.Remove(0, 4);
            }

            // This is a plain prefix match, so a sibling folder whose name begins with the root
            // name also matches, for example "C:\Drive2" under "C:\Drive". A null path throws.
            return path.StartsWith(drive.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Authenticates the user before a client change is processed.
        /// </summary>
        /// <param name="itemsChange">Change that requires authentication.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>True if the user is authenticated. Otherwise - false.</returns>
        public virtual async Task<bool> AuthenticateAsync(IItemsChange itemsChange, CancellationToken cancellationToken)
        {
            return true;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Each member is null-checked, because Dispose may run on an engine created
                    // with the parameterless constructor that was never initialized.
                    SyncService?.Dispose();
                    shellExtensionsServer?.Dispose();
                    cloudProviderCallbacks?.Dispose();
                    CancellationTokenSource?.Dispose();
                    dataStore?.Dispose();
                    WindowsExplorer?.Dispose();
                }
                disposed = true;
            }
            // The base engine is disposed on every call; only this class's own resources are
            // guarded by the disposed flag.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stores ETags of changed items in their properties.
        /// </summary>
        private void UpdatePropsCache(ItemsChangeEventArgs args)
        {
            foreach (ChangeEventItem change in args.Items)
            {
                if (change?.Metadata == null) continue;

                bool isMetadataChange = false;
                bool isContentChange = false;
                // Create and CreateCompletion store both ETags, Update stores only the metadata
                // ETag and Write stores only the content ETag; other operations store neither.
                switch (args.OperationType)
                {
                    case OperationType.Create:
                    case OperationType.CreateCompletion:
                        isMetadataChange = true;
                        isContentChange = true;
                        break;
                    case OperationType.Update:
                        isMetadataChange = true;
                        break;
                    case OperationType.Write:
                        isContentChange = true;
                        break;
                }

                if (change.Metadata.MetadataETag != null && isMetadataChange)
                {
                    CustomDataExtensions.SetMetadataETag(change.Properties, change.Metadata.MetadataETag);
                }

                // Only file metadata carries a content ETag; folders get at most a metadata ETag.
                if (change.Metadata is IFileMetadata fileMetadata)
                {
                    string contentETag = fileMetadata.ContentETag;
                    if (contentETag != null && isContentChange)
                    {
                        CustomDataExtensions.SetContentETag(change.Properties, contentETag);
                    }
                }
            }
        }

        private void ForceFolderRefresh(ItemsChangeEventArgs args)
        {
            // Throttled and InternalError also refresh the UI, so the file browser reflects the
            // item state after a partial or failed attempt.
            switch (args.Result.Status)
            {
                case OperationStatus.Success:
                case OperationStatus.Throttled:
                case OperationStatus.InternalError:
                    string path = null;
                    List<string> paths = new List<string>();

                    switch (args.OperationType)
                    {
                        case OperationType.Write:
                        case OperationType.Update:
                        case OperationType.Lock:
                        case OperationType.Unlock:
                            path = args?.Items?.FirstOrDefault()?.Path;
                            paths.Add(path);
                            break;
                        case OperationType.Move:
                        case OperationType.Rename:
                            ChangeEventItem changeEventItem = args?.Items?.FirstOrDefault();
                            // A Count of 0 is taken to mean nothing was moved, so the old path is
                            // refreshed; otherwise the new path is refreshed.
                            path = args.Result.Count == 0 ? changeEventItem?.Path : changeEventItem?.NewPath;
                            paths.Add(path);
                            break;
                        case OperationType.Create:
                        case OperationType.CreateCompletion:
                        case OperationType.DeleteCompletion:
                        case OperationType.MoveCompletion:
                            path = args?.Items?.FirstOrDefault()?.Path;                          
                            // For creations and completions the parent folder is refreshed, so the
                            // listing picks up the added or removed entry.
                            path = path == null ? null : System.IO.Path.GetDirectoryName(path);
                            paths.Add(path);
                            break;
                        case OperationType.Delete:
                            ChangeEventItem[] items = args.Items;
                            // Every deleted item is refreshed; for the other operations only the
                            // first item is.
                            foreach (ChangeEventItem item in items)
                            {
                                paths.Add(item.Path);
                            }
                            break;
                    }

                    foreach (string itemPath in paths)
                    {
                        // Null paths, from empty item lists or a missing parent, are skipped.
                        if (itemPath != null)
                        {
                            PlaceholderItem.UpdateUI(itemPath);
                        }
                    }

                    break;
            }
        }

        private async Task SaveItemPropertiesAsync(ItemsChangeEventArgs args)
        {
            ChangeEventItem[] items = args.Items;
            foreach (ChangeEventItem item in items)
            {
                if (item is null)
                    continue;

                // Properties are saved only for successful changes in the Local direction.
                if (args.Direction == SyncDirection.Local
                   && args.Result.IsSuccess)
                {
                    switch (args.OperationType)
                    {
                        // Only new items or updated items.
                        case OperationType.Create:
                        case OperationType.Update:
                            if (item.Metadata is null || item.Metadata.Properties is null)
                                continue;

                            await item.Metadata.Properties.TrySaveAsync(item.Properties, item?.Path, this, Logger);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Represents a method that handles item change events.
        /// </summary>
        /// <param name="sender">Engine that raised the event.</param>
        /// <param name="e">Change details.</param>
        public delegate void ItemsChangeEventHandler(Engine sender, ItemsChangeEventArgs e);

        /// <summary>
        /// Represents a method that handles item change progress events.
        /// </summary>
        /// <param name="sender">Engine that raised the event.</param>
        /// <param name="e">Progress details.</param>
        public delegate void ItemsChangeProgressEventHandler(Engine sender, ItemsChangeProgressEventArgs e);
    }
}
