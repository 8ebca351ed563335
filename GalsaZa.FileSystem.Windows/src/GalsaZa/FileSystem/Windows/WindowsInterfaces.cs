using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// File with the Windows-only notifications: data validation, open and close.
    /// </summary>
    public interface IFileWindows : IFile
    {
        /// <summary>Checks a range of file content; answers through <paramref name="resultContext"/>.</summary>
        Task ValidateDataAsync(long offset, long length, IValidateDataOperationContext operationContext, IValidateDataResultContext resultContext);

        /// <summary>Called after a handle to the file was opened.</summary>
        Task OpenCompletionAsync(IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken);

        /// <summary>Called after the last handle to the file was closed.</summary>
        Task CloseCompletionAsync(IOperationContext operationContext, IResultContext resultContext, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Context of a data validation request.
    /// </summary>
    public interface IValidateDataOperationContext : IOperationContext
    {
        /// <summary>True when the data is validated because of an explicit hydration.</summary>
        bool ExplicitHydration { get; }
    }

    /// <summary>
    /// Answers a data validation request.
    /// </summary>
    public interface IValidateDataResultContext : IResultContext
    {
        /// <summary>Reports whether the range is valid.</summary>
        void ReturnValidationResult(long offset, long length, bool isValid);
    }

    /// <summary>
    /// Context of an operation raised by the platform for an item.
    /// </summary>
    public interface IWindowsOperationContext : IOperationContext
    {
    }

    /// <summary>
    /// Context of a move or rename.
    /// </summary>
    public interface IWindowsMoveContext : IOperationContext
    {
        /// <summary>Path before the move.</summary>
        string SourcePath { get; }

        /// <summary>Path after the move.</summary>
        string TargetPath { get; }
    }

    /// <summary>
    /// Menu command created by <see cref="EngineWindows.GetMenuCommandAsync"/>.
    /// </summary>
    public interface IMenuCommandWindows : IMenuCommand
    {
    }

    /// <summary>
    /// Receives the children found while a folder is listed.
    /// </summary>
    public interface IOperationObserver
    {
    }

    /// <summary>
    /// Folder listing answered to the platform.
    /// </summary>
    public interface IFolderListing
    {
    }

    /// <summary>
    /// Folder listing compared with the local folder.
    /// </summary>
    public interface IFolderListingState
    {
    }

    /// <summary>
    /// Custom data of a placeholder, with private values.
    /// </summary>
    public interface ICustomDataWindows : ICustomData
    {
    }

    /// <summary>
    /// Shell verbs run on an item.
    /// </summary>
    public enum Verb
    {
        /// <summary>Opens the item with its default application.</summary>
        Open,

        /// <summary>Shows the item selected in its folder.</summary>
        Reveal,
    }

    /// <summary>
    /// Calls into the application for changes made in the user file system.
    /// </summary>
    public interface IClientNotifications
    {
        /// <summary>Reads the item's metadata from the remote storage.</summary>
        Task<IMetadata> GetMetadataAsync(IResultContextBase resultContext, CancellationToken cancellationToken = default);

        /// <summary>Runs a shell verb on the item; false when the shell refused it.</summary>
        bool ExecVerb(Verb verb);
    }

    /// <summary>
    /// Applies remote storage changes to the user file system.
    /// </summary>
    public interface IServerNotifications
    {
        /// <summary>Creates placeholders for new remote items in the folder.</summary>
        Task<OperationResult> CreateAsync(IMetadata[] metadata);

        /// <summary>Updates the item from remote metadata.</summary>
        Task<OperationResult> UpdateAsync(IMetadata metadata);

        /// <summary>Deletes the item.</summary>
        Task<OperationResult> DeleteAsync();
    }

    /// <summary>
    /// How remote changes are found.
    /// </summary>
    public enum IncomingSyncMode
    {
        /// <summary>Remote changes are not looked for.</summary>
        Disabled,

        /// <summary>Folders are listed and compared with the placeholders.</summary>
        TimerPooling,

        /// <summary>Changes are read by sync token.</summary>
        SyncId,
    }

    /// <summary>
    /// State of the synchronization service.
    /// </summary>
    public enum SynchronizationState
    {
        /// <summary>Not running.</summary>
        Stopped,

        /// <summary>Waiting for changes.</summary>
        Idle,

        /// <summary>Processing changes.</summary>
        Synchronizing,
    }

    /// <summary>
    /// Data of a <see cref="SyncService.StateChanged"/> event.
    /// </summary>
    public class SynchEventArgs : EventArgs
    {
        /// <summary>State before the change.</summary>
        public SynchronizationState OldState { get; }

        /// <summary>State after the change.</summary>
        public SynchronizationState NewState { get; }

        public SynchEventArgs(SynchronizationState oldState, SynchronizationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}

namespace GalsaZa.FileSystem.Windows.Synchronization
{
    /// <summary>
    /// How deep incoming processing goes below a folder.
    /// </summary>
    public enum ProcessingDepth
    {
        /// <summary>The item only.</summary>
        One,

        /// <summary>The item and its children.</summary>
        Children,

        /// <summary>The item and all its descendants.</summary>
        Infinity,
    }
}
