/*
 * Acknowledges a CloudFiles rename callback at most once, either as success or with a
 * caller-supplied status. ReturnConfirmationResult, ReturnErrorResult and ReportStatus share the
 * m_returned flag, so whichever runs first sends the single ACK_RENAME and any later call does
 * nothing.
 */
using FileSystemAdapter;
using Handlers;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using System.Threading;

namespace App.Placeholders
{
    /// <summary>
    /// Confirms or rejects an operation to the file system.
    /// </summary>
    internal class ConfirmationResult : OperationResultContext, IConfirmationResultContext, IInSyncStatusResultContext, IInSyncResultContext, IResultContextBase, IResultContext
    {
        /// <summary>
        /// Set by the first acknowledgment so that a second one is never sent for the same
        /// callback.
        /// </summary>
        private bool m_returned = false;

        internal ConfirmationResult(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, EngineWindows engine, CancellationToken cancellationToken)
            : base(callbackInfo, engine, cancellationToken) { }


        /// <summary>
        /// Confirms to the CloudFiles API that the current operation is being fulfilled.
        /// </summary>
        public void ReturnConfirmationResult()
        {
            // Only the first call sends anything; a later confirmation or error is silently
            // ignored.
            if (!m_returned)
            {
                // The flag is set before the native call, so even if ExecuteOperation throws, no
                // second acknowledgment is attempted.
                m_returned = true;
                // A successful rename acknowledgment carries no flags.
                CloudFilterApi.CF_OPERATION_PARAMETERS.AckRename param = new CloudFilterApi.CF_OPERATION_PARAMETERS.AckRename()
                {
                    CompletionStatus = NativeStatus.SUCCESS,
                    Flags = CloudFilterApi.CF_OPERATION_ACK_RENAME_FLAGS.NONE
                };
                CloudFilterApi.CF_OPERATION_PARAMETERS opParams = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(param);
                base.ExecuteOperation(ref opParams, CloudFilterApi.CF_OPERATION_TYPE.ACK_RENAME);
            }
        }

        /// <summary>
        /// Reports to the CloudFiles API that the current operation failed with the given status.
        /// </summary>
        public void ReturnErrorResult(CloudFileStatus status = default(CloudFileStatus))
        {
            if (!m_returned)
            {
                m_returned = true;
                // The status code is cast straight to the native status, so the caller's code
                // reaches the driver unchanged.
                CloudFilterApi.CF_OPERATION_PARAMETERS.AckRename param = new CloudFilterApi.CF_OPERATION_PARAMETERS.AckRename()
                {
                    CompletionStatus = (NativeStatus)status.Code,
                    Flags = CloudFilterApi.CF_OPERATION_ACK_RENAME_FLAGS.NONE
                };
                CloudFilterApi.CF_OPERATION_PARAMETERS opParams = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(param);
                // The completion status is passed again as a plain uint along with the parameters.
                base.ExecuteOperationWithStatus(opParams, CloudFilterApi.CF_OPERATION_TYPE.ACK_RENAME, (uint)param.CompletionStatus);
            }
        }

        ///<inheritdoc/>
        public override void ReportStatus(CloudFileStatus status)
        {
            // Any status reported through the shared result contract becomes an error
            // acknowledgment, and after it ReturnConfirmationResult has no effect.
            this.ReturnErrorResult(status);
        }

    }
}
