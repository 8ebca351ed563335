using App.Sync;
using Contexts;
using FileSystemAdapter;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace Handlers
{
    /// <summary>
    /// Context of a file data transfer request.
    /// </summary>
    internal class TransferDataContext : FileOperationContext, ITransferDataOperationContext, IOperationContext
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

        internal TransferDataContext(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS.TransferData transferData, EngineWindows engine, ItemRecord itemRecord)
            : base(callbackInfo, engine, itemRecord, null)
        {
            // The native request reports required offsets and lengths; they are stored here under
            // the "Optional" names the interface uses.
            this.OptionalFileOffset = transferData.RequiredFileOffset;
            this.OptionalLength = transferData.RequiredLength;
            // The file size comes from the callback info, not from the transfer request.
            this.FileSize = callbackInfo.FileSize;
        }
    }
}
