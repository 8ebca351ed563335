/*
 * Returns hydration data for a transfer-data callback through the CloudFiles API and raises
 * download progress for it. ReturnDataAsync copies each block into unmanaged memory and issues
 * TRANSFER_DATA at the given file offset. It then builds a progress event from progressArgs, whose
 * first item supplies the path and metadata. ReportStatus ends a transfer with a status code by
 * sending a zeroed 4096-byte block. ChunkedWriteStream, which works with any
 * ITransferDataResultContext, calls ReturnDataAsync with blocks already aligned.
 */
using FileSystemAdapter;
using Handlers;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace App.Placeholders
{
    /// <summary>
    /// Returns file data to the file system during hydration.
    /// </summary>
    internal class TransferDataResult : OperationResultContext, ITransferDataResultContext, IResultContext, IResultContextBase
    {
        /// <summary>
        /// The transfer parameters from the callback; the field is protected so that subclasses can
        /// read them.
        /// </summary>
        protected readonly CloudFilterApi.CF_CALLBACK_PARAMETERS.TransferData request;
        /// <summary>
        /// Must be assigned before ReturnDataAsync runs. If it is null, the progress step throws
        /// after the data was already sent, and that exception is returned in the result.
        /// </summary>
        internal ItemsChangeProgressEventArgs progressArgs;

        internal TransferDataResult(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS.TransferData transferData, EngineWindows engine, System.Threading.CancellationToken cancellationToken)
            : base(callbackInfo, engine, cancellationToken)
        {
            request = transferData;
        }

        /// <summary>
        /// Returns data to filter driver.
        /// This method may be called multiple times, if you have large data that does not fit into 2 GB
        /// or if you have data that is being read from a stream in blocks.
        /// </summary>
        /// <param name="buffer">Block of data to report to the sync engine.</param>
        /// <param name="offset">Block offset in a file.</param>
        /// <param name="length">Length of the block.</param>
        /// <returns>Returns <see cref="OperationResult"/> with data.</returns>
        public async Task<OperationResult> ReturnDataAsync(byte[] buffer, long offset, long length)
        {
            // Starts as success and is replaced only by a failed progress result or marked with a
            // caught exception.
            OperationResult result = new OperationResult(OperationStatus.Success);
            // Starts at zero so the finally block can run even if allocation throws;
            // Marshal.FreeHGlobal does nothing for IntPtr.Zero.
            IntPtr unmanagedPointer = IntPtr.Zero;
            try
            {
                // The native call reads from the start of this copy. The offset is therefore a
                // file offset, not a position inside the buffer, and length should not exceed
                // buffer.Length.
                unmanagedPointer = UnmanagedMemory.Allocate(buffer);
                CloudFilterApi.CF_OPERATION_PARAMETERS.TransferData param = new CloudFilterApi.CF_OPERATION_PARAMETERS.TransferData()
                {
                    CompletionStatus = NativeStatus.SUCCESS,
                    Buffer = unmanagedPointer,
                    Offset = offset,
                    Length = length,
                };
                CloudFilterApi.CF_OPERATION_PARAMETERS opParams = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(param);
                base.ExecuteOperation(ref opParams, CloudFilterApi.CF_OPERATION_TYPE.TRANSFER_DATA);

                // Records one processed item for this block.
                result.SetSucess(1);

                // Report event.
                ItemsChangeProgressEventArgs args = new ItemsChangeProgressEventArgs(
                      SyncDirection.Incoming, OperationType.Download, progressArgs.Items[0].Path,
                      FileSystemItemType.File, new IMetadata[] { progressArgs.Items[0].Metadata }, this.progressArgs.ComponentName, 
                      progressArgs.RemoteStorageItemID, Engine, null, 
                      progressArgs.OperationContext, this, OperationSource.Unknown, null);
                // The position is the end of the block. For example, offset 8192 with length 4096
                // reports 12288 out of the file size.
                args.Position = offset + length;
                args.Length = CallbackInfo.FileSize;

                // A failed progress handler replaces the success result even though the driver has
                // already received the data.
                OperationResult progressResult = await Engine.OnItemsProgressAsync(args);
                if (!progressResult.IsSuccess)
                {
                    result = progressResult;
                }
            }
            catch (Exception ex)
            {
                // Failures from allocation, the native call or the progress handler are returned
                // in the result rather than thrown.
                result.SetException(ex);
            }
            finally
            {
                // The unmanaged copy is freed only after the progress await completes.
                Marshal.FreeHGlobal(unmanagedPointer);
            }
            return result;
        }

        public override void ReportStatus(CloudFileStatus status)
        {
            // The base class handles the status before the driver receives the failing
            // TRANSFER_DATA.
            base.ReportStatus(status);

            // A zero-filled block of one aligned size that is sent at offset 0 together with the
            // status.
            byte[] buffer = new byte[4096];
            IntPtr unmanagedPointer = IntPtr.Zero;
            try
            {
                unmanagedPointer = UnmanagedMemory.Allocate(buffer);
                CloudFilterApi.CF_OPERATION_PARAMETERS.TransferData param = new CloudFilterApi.CF_OPERATION_PARAMETERS.TransferData()
                {
                    CompletionStatus = (NativeStatus)status.Code,
                    Buffer = unmanagedPointer,
                    Offset = 0,
                    Length = buffer.Length,
                };
                CloudFilterApi.CF_OPERATION_PARAMETERS opParams = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(param);
                this.ExecuteOperationWithStatus(opParams, CloudFilterApi.CF_OPERATION_TYPE.TRANSFER_DATA, (uint)status);
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedPointer);
            }
        }
    }
}
