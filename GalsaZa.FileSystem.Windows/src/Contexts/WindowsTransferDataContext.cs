using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace Contexts
{
    /// <summary>
    /// Context of a file data transfer request.
    /// </summary>
    internal class WindowsTransferDataContext : WindowsOperationContextBase, ITransferDataOperationContext, IOperationContext
    {
        /// <summary>
        /// Optional byte offset, at which to start populating the file. Offset is relative to the beginning of the file.
        /// </summary>
        public long OptionalFileOffset { get; private set; }

        /// <summary>
        /// Optional number of bytes to populate, starting from <see cref="OptionalFileOffset"/>.
        /// </summary>
        public long OptionalLength { get; private set; }

        /// <summary>
        /// The size of the file, in bytes.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Unlike TransferDataContext, this is built from plain values, so the caller decides the
        /// offset, length and size.
        /// </summary>
        internal WindowsTransferDataContext(byte[] remoteStorageItemId, long optionalFileOffset, long optionalLength, long fileSize, ICustomData customData)
            : base(remoteStorageItemId, customData)
        {
            this.OptionalFileOffset = optionalFileOffset;
            this.OptionalLength = optionalLength;
            this.FileSize = fileSize;
        }
    }
}
