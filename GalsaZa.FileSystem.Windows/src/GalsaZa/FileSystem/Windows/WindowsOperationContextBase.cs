using System.Diagnostics;
using aea;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Base class for operation context.
    /// </summary>
    public class WindowsOperationContextBase : IOperationContext
    {

        /// <summary>
        /// Backing fields are hidden from the debugger so only the public properties show.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICustomData properties;

        /// <summary>
        /// Nothing in this class assigns these two fields. ProcessInfo stays null and PriorityHint
        /// stays 0 unless a derived class overrides the getters.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly IProcessInfo processInfo;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly byte priorityHint;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        byte[] remoteStorageItemId;

        /// <inheritdoc/>
        public virtual ICustomData Properties { get => properties; private set => properties = value; }

        /// <inheritdoc/>
        public IFileSystemFilter Filter { get; set ; }

        /// <inheritdoc/>
        public virtual IProcessInfo ProcessInfo { get => processInfo; }

        /// <inheritdoc/>
        public virtual byte PriorityHint { get => priorityHint; }

        /// <inheritdoc/>
        public virtual byte[] RemoteStorageItemId { get => remoteStorageItemId; internal set => remoteStorageItemId = value; }

        /// <summary>
        /// Initializes a new instance of a context for a file operation.
        /// </summary>
        /// <param name="remoteStorageItemId">Remote storage item ID.</param>
        /// <param name="properties">Properties for the file or folder.</param>
        public WindowsOperationContextBase(byte[] remoteStorageItemId, ICustomData properties)
        {
            // Both values are stored as given, with no copy or null check. RemoteStorageItemId may
            // later be replaced through its internal setter. DeleteLockInfo relies on Properties
            // also being an IDictionary of string to IDataItem.
            RemoteStorageItemId = remoteStorageItemId;
            Properties = properties;
        }

        /// <inheritdoc/>
        public void DeleteLockInfo()
        {
            Properties.Remove(LocalizedStrings.LockInfoKey());
        }

    }

}
