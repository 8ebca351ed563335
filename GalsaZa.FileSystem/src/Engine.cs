using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Base of the user file system engines.
    /// </summary>
    public abstract class Engine : IEngine
    {
        /// <summary>
        /// Every engine starts Stopped.
        /// </summary>
        private EngineState state = EngineState.Stopped;

        /// <inheritdoc />
        public string License { get; set; }

        /// <summary>
        /// Path to the user file system root folder.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Logger that raises this engine's <see cref="Error"/>, <see cref="Message"/> and <see cref="Debug"/> events.
        /// </summary>
        public ILogger Logger { get; }

        /// <inheritdoc />
        public bool ThrowExceptions { get; set; }

        /// <summary>
        /// Engine state. Each change raises <see cref="StateChanged"/>.
        /// </summary>
        public EngineState State
        {
            get => state;
            // Only subclasses change the state. The field is set before StateChanged runs, so
            // handlers read the new value; setting the same value raises nothing.
            protected set
            {
                EngineState oldState = state;
                state = value;
                if (oldState != value)
                {
                    StateChanged?.Invoke(this, new StateChangeEventArgs(oldState, value));
                }
            }
        }

        /// <inheritdoc />
        public event EngineErrorEventHandler Error;

        /// <inheritdoc />
        public event EngineMessageEventHandler Message;

        /// <inheritdoc />
        public event EngineMessageEventHandler Debug;

        /// <summary>
        /// Occurs when <see cref="State"/> changes.
        /// </summary>
        public event StateChangeEventHandler StateChanged;

        protected Engine()
        {
            // The engine's own logger has no component name. CreateLogger rejects null, so only
            // this logger has none.
            Logger = new EngineLogger(this, null);
        }

        protected Engine(string license, string userFileSystemRootPath) : this()
        {
            License = license;
            // Path is set only here; the parameterless constructor leaves it null, which
            // ValidateSettings rejects.
            Path = userFileSystemRootPath;
        }

        /// <summary>
        /// Checks the settings every component of the engine depends on.
        /// </summary>
        protected void ValidateSettings()
        {
            // An empty path is rejected as well, with the same exception type as null.
            if (string.IsNullOrEmpty(Path))
                throw new ArgumentNullException(nameof(Path));
        }

        /// <inheritdoc />
        public void RiseError(string message, string sourcePath = null, string targetPath = null, Exception ex = null, IOperationContext operationContext = null, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null)
        {
            // Caller details and operationContext reach the logger, but the Error event carries
            // only the message, the paths, the component name and the exception.
            Logger.LogError(message, sourcePath, targetPath, ex, operationContext, null, callerLineNumber, callerMemberName, callerFilePath);
        }

        /// <inheritdoc />
        public abstract Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext);

        /// <inheritdoc />
        public abstract Task<IFileSystemItem> GetFileSystemItemAsync(byte[] remoteStorageItemId, FileSystemItemType itemType, IContext context, ILogger logger = null);

        /// <inheritdoc />
        public abstract Task<IMenuCommand> GetMenuCommandAsync(Guid menuGuid, IOperationContext operationContext = null);

        /// <inheritdoc />
        public abstract IServerCollectionNotifications ServerNotifications(string userFileSystemPath = null, ILogger logger = null);

        /// <inheritdoc />
        public abstract IServerCollectionNotifications ServerNotifications(byte[] remoteStorageItemId, ILogger logger = null);

        /// <inheritdoc />
        public abstract void SetRemoteStorageRootItemId(byte[] remoteStorageRootItemId);

        /// <summary>
        /// Starts the engine.
        /// </summary>
        public abstract Task StartAsync(bool processChanges = true, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Stops the engine.
        /// </summary>
        public abstract Task StopAsync();

        /// <inheritdoc />
        public virtual async Task<bool> IsAuthenticatedAsync(IItemsChange itemsChange, CancellationToken cancellationToken)
        {
            // By default every change counts as authenticated; subclasses override this to check.
            return true;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            // Engine has no finalizer; the call is for subclasses that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true when called from Dispose. Subclasses release their managed resources
        /// there.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Data of a <see cref="StateChanged"/> event.
        /// </summary>
        public class StateChangeEventArgs : EventArgs
        {
            /// <summary>State before the change.</summary>
            public EngineState OldState { get; }

            /// <summary>State after the change.</summary>
            public EngineState NewState { get; }

            public StateChangeEventArgs(EngineState oldState, EngineState newState)
            {
                OldState = oldState;
                NewState = newState;
            }
        }

        /// <summary>
        /// Represents a method that handles engine state changes.
        /// </summary>
        public delegate void StateChangeEventHandler(Engine sender, StateChangeEventArgs e);

        /// <summary>
        /// Logger that passes each entry to the engine's events.
        /// </summary>
        private class EngineLogger : ILogger
        {
            private readonly Engine engine;

            public string ComponentName { get; }

            public EngineLogger(Engine engine, string componentName)
            {
                this.engine = engine;
                ComponentName = componentName;
            }

            public ILogger CreateLogger(string componentName)
            {
                // A null name is rejected, so loggers made here always carry a component name.
                return new EngineLogger(engine, componentName ?? throw new ArgumentNullException(nameof(componentName)));
            }

            public void LogError(string message, string sourcePath = null, string targetPath = null, Exception ex = null, IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null)
            {
                // Handlers run synchronously on the logging thread. With no handler attached, the
                // entry is dropped.
                engine.Error?.Invoke(engine, new EngineErrorEventArgs(message, sourcePath, targetPath, ComponentName, ex));
            }

            public void LogMessage(string message, string sourcePath = null, string targetPath = null, IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null)
            {
                engine.Message?.Invoke(engine, new EngineMessageEventArgs(message, sourcePath, targetPath, ComponentName));
            }

            public void LogDebug(string message, string sourcePath = null, string targetPath = null, IOperationContext operationContext = null, IMetadata metadata = null, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null)
            {
                engine.Debug?.Invoke(engine, new EngineMessageEventArgs(message, sourcePath, targetPath, ComponentName));
            }
        }
    }
}
