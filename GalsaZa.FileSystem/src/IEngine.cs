using System.Threading.Tasks;
using System;
using System.Runtime.CompilerServices;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// User file system engine.
    /// </summary>
    /// <seealso cref="ILogger"/>
    public interface IEngine : IFileSystemFilter, IDisposable
    {
        /// <summary>
        /// Represents the license string.
        /// </summary>
        string License { get; set; }

        bool ThrowExceptions { get; set; }

        /// <summary>Occurs when a fatal error raises.</summary>
        event EngineErrorEventHandler Error;

        /// <summary>Occurs when an user file system access event happens.</summary>
        event EngineMessageEventHandler Message;

        /// <summary>Occurs in debug mode only.</summary>
        event EngineMessageEventHandler Debug;

        /// <summary>
        /// Looks up an item by remote storage ID. The item type is passed separately because a byte
        /// ID alone carries no file or folder type.
        /// </summary>
        Task<IFileSystemItem> GetFileSystemItemAsync(byte[] remoteStorageItemId, FileSystemItemType itemType, IContext context, ILogger logger = null);

        /// <summary>
        /// Provides a way to receive events once synchronization with server state occurs.
        /// </summary>
        /// <param name="userFileSystemPath">Absolute local path to a folder to receive events for.</param>
        IServerCollectionNotifications ServerNotifications(string userFileSystemPath = null, ILogger logger = null);

        /// <summary>
        /// Provides a way to receive events once synchronization with server state occurs.
        /// </summary>
        /// <param name="remoteStorageItemId">Id of the remote storage collection to receive events for.</param>
        IServerCollectionNotifications ServerNotifications(byte[] remoteStorageItemId, ILogger logger = null);

        /// <summary>
        /// Signals that an engine error has occurred in a component of the user file system.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="sourcePath">Source user file system path of the file that the operation is performed on.</param>
        /// <param name="targetPath">Target user file system path of the file that the operation is performed on.</param>
        /// <param name="ex">Exception that caused the error.</param>
        /// <param name="operationContext">Operation context. May be null.</param>
        void RiseError(string message, string sourcePath = null, string targetPath = null, Exception ex = null, IOperationContext operationContext = null, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null);

        /// <summary>
        /// Returns a handler to invoke custom action when user clicks on menu item inside the menu.
        /// </summary>
        /// <param name="menuGuid">Menu Guid.</param>
        /// <param name="operationContext">Context of the operation. Contains OS calling process info.</param>
        Task<IMenuCommand> GetMenuCommandAsync(Guid menuGuid, IOperationContext operationContext = null);

        /// <summary>
        /// Takes the root's raw byte ID, the same form as IMetadata.RemoteStorageItemId and the IDs
        /// given to GetFileSystemItemAsync.
        /// </summary>
        void SetRemoteStorageRootItemId(byte[] remoteStorageRootItemId);

        /// <summary>
        /// Checks whether the remote storage authentication is required and, if needed,
        /// prompts the user to authenticate before proceeding with the sync request.
        /// </summary>
        /// <param name="itemsChange">Information about the sync placeholder state change.</param>
        /// <param name="cancellationToken">Cancellation token for the operation.</param>
        /// <returns>True if operations should be processed, otherwise false.</returns>
        Task<bool> IsAuthenticatedAsync(IItemsChange itemsChange, System.Threading.CancellationToken cancellationToken);
    }
}
