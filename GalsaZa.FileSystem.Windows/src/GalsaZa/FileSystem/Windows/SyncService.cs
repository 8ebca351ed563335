using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Synchronization;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Brings remote changes in, every polling interval while it runs.
    /// </summary>
    public class SyncService : IDisposable
    {
        private readonly string path;
        private readonly EngineWindows engine;
        /// <summary>
        /// Milliseconds, as passed to Task.Delay.
        /// </summary>
        private readonly int pollingInterval;
        private readonly ILogger logger;
        private SynchronizationState state = SynchronizationState.Stopped;
        private CancellationTokenSource stopSource;
        private Task running = Task.CompletedTask;

        /// <summary>Compares remote metadata with the placeholders.</summary>
        public IncomingPoolingSync IncomingPooling { get; }

        /// <summary>How remote changes are found.</summary>
        public IncomingSyncMode IncomingSyncMode { get; set; } = IncomingSyncMode.TimerPooling;

        /// <summary>True when the remote root reports its changes by sync token.</summary>
        public bool IsSyncIdSupported { get; set; }

        /// <summary>Paths of the files open in the user file system.</summary>
        public ICollection<string> OpenFiles { get; } = new PathSet();

        /// <summary>Occurs when the synchronization state changes.</summary>
        public event EventHandler<SynchEventArgs> StateChanged;

        internal SyncService(string path, EngineWindows engine, int pollingInterval, ILogger logger)
        {
            this.path = path;
            this.engine = engine;
            this.pollingInterval = pollingInterval;
            this.logger = logger.CreateLogger(nameof(SyncService));
            IncomingPooling = new IncomingPoolingSync(engine, int.MaxValue, logger);
        }

        private void SetState(SynchronizationState newState)
        {
            SynchronizationState oldState = state;
            state = newState;
            // The event fires only on a real change, so the Idle set after every round raises
            // nothing after the first.
            if (oldState != newState)
                StateChanged?.Invoke(this, new SynchEventArgs(oldState, newState));
        }

        /// <summary>Runs until <paramref name="cancellationToken"/> is cancelled or <see cref="StopAsync"/> is called.</summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            stopSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            CancellationToken token = stopSource.Token;
            // running completes only when the loop exits, so StopAsync waits for the current round
            // to end.
            TaskCompletionSource done = new TaskCompletionSource();
            running = done.Task;
            SetState(SynchronizationState.Idle);
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await SynchronizeAsync(token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex) when (engine.State == EngineState.Running)
                    {
                        logger.LogError(ex.Message, path, null, ex);
                    }
                    catch (Exception)
                    {
                        // The engine is stopping: the round ends without an error.
                    }
                    SetState(SynchronizationState.Idle);
                    // ContinueWith swallows the delay's cancellation, so a stop during the wait
                    // ends the loop normally.
                    await Task.Delay(pollingInterval, token).ContinueWith(_ => { });
                }
            }
            finally
            {
                // finally sets Stopped and completes running, whether the loop ended by
                // cancellation or by an exception.
                SetState(SynchronizationState.Stopped);
                done.SetResult();
            }
        }

        private async Task SynchronizeAsync(CancellationToken token)
        {
            // Any other mode, or SyncId without IsSyncIdSupported, makes the round do nothing; the
            // state stays Idle.
            switch (IncomingSyncMode)
            {
                case IncomingSyncMode.TimerPooling:
                    SetState(SynchronizationState.Synchronizing);
                    await IncomingPooling.ProcessAsync(token);
                    break;
                case IncomingSyncMode.SyncId when IsSyncIdSupported:
                    // A new sync token means the remote storage changed; the placeholders are then
                    // compared with it and the token is kept for the next round.
                    PlaceholderFolder root = engine.Placeholders.GetRootItem();
                    root.TryGetRemoteStorageItemId(out byte[] rootId);
                    // A root that is not an ISynchronizationCollection is never polled in this
                    // mode.
                    if (await engine.GetFileSystemItemAsync(rootId, FileSystemItemType.Folder, new ContextWindows(path), logger) is ISynchronizationCollection collection)
                    {
                        root.Properties.TryGetValue(SyncIdSchema.PROPERTY_KEY, out IDataItem tokenItem);
                        string syncToken = null;
                        // syncToken stays null when the root has no stored token, and null is then
                        // passed as the token.
                        tokenItem?.TryGetValue(out syncToken);
                        IChanges changes = await collection.GetChangesAsync(syncToken, true, null, token);
                        // The new token is stored only after ProcessAsync returns. If ProcessAsync
                        // throws, the old token stays and the next round compares again.
                        if (changes != null && !string.IsNullOrEmpty(changes.NewSyncToken) && changes.NewSyncToken != syncToken)
                        {
                            SetState(SynchronizationState.Synchronizing);
                            await IncomingPooling.ProcessAsync(token);
                            root.Properties.AddOrUpdate(SyncIdSchema.PROPERTY_KEY, changes.NewSyncToken);
                        }
                    }
                    break;
            }
        }

        public async Task StopAsync()
        {
            stopSource?.Cancel();
            // Before any StartAsync, running is already completed and this returns at once.
            await running;
        }

        public void Dispose()
        {
            stopSource?.Cancel();
            // Cancels without waiting for the loop; await StopAsync to wait for it.
            stopSource?.Dispose();
        }

        /// <summary>Set of paths that callbacks on several threads change at once.</summary>
        private sealed class PathSet : ICollection<string>
        {
            /// <summary>
            /// Paths that differ only in letter case count as one entry.
            /// </summary>
            private readonly ConcurrentDictionary<string, bool> paths = new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

            public int Count => paths.Count;

            public bool IsReadOnly => false;

            /// <summary>
            /// Adding a path that is already present does nothing.
            /// </summary>
            public void Add(string item) => paths.TryAdd(item, true);

            public void Clear() => paths.Clear();

            public bool Contains(string item) => paths.ContainsKey(item);

            /// <summary>
            /// Copies the keys as they are at the time of the call.
            /// </summary>
            public void CopyTo(string[] array, int arrayIndex) => paths.Keys.CopyTo(array, arrayIndex);

            public bool Remove(string item) => paths.TryRemove(item, out _);

            /// <summary>
            /// Enumeration does not block writers, and it may or may not show changes made while it
            /// runs.
            /// </summary>
            public IEnumerator<string> GetEnumerator() => paths.Keys.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
