/*
 * Sends a provider's answer to one platform callback back through CfExecute, reusing the
 * connection, transfer and request keys and the correlation vector taken from that callback. The
 * constructor copies the vector out of unmanaged memory once. Each execute method then marshals
 * that vector into a freshly allocated unmanaged buffer, along with a sync status in the status
 * variant, and calls CfExecute. The buffers are freed in a finally block even when the result
 * check throws. A cancelled token makes either method return without sending anything.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GalsaZa.FileSystem.Windows;
using Contexts;
using static FileSystemAdapter.CloudFilterApi;

namespace Handlers
{
    internal class OperationResultContext : SyncStatusResultContext
    {
        protected readonly CF_CALLBACK_INFO CallbackInfo;
        protected readonly CF_CORRELATION_VECTOR? ExtraData;
        protected readonly EngineWindows Engine;
        protected readonly CancellationToken CancelToken;

        internal OperationResultContext(CF_CALLBACK_INFO callbackInfo, EngineWindows engine, CancellationToken cancel)
        {
            CallbackInfo = callbackInfo;
            // Copies the correlation vector from the callback's pointer into managed memory at
            // construction. When that pointer is zero, nothing is read and a default-filled vector
            // is stored instead.
            ExtraData = ((Func<CF_CORRELATION_VECTOR?>)(() =>
            {
                if (callbackInfo.CorrelationVector == IntPtr.Zero) return default(CF_CORRELATION_VECTOR);
                var vector = new CF_CORRELATION_VECTOR();
                vector = Marshal.PtrToStructure<CF_CORRELATION_VECTOR>(callbackInfo.CorrelationVector);
                return vector;
            }))();
            Engine = engine;
            CancelToken = cancel;
        }

        public override void ReportProgress(long total, long completed)
        {
            // Progress is reported to the platform under the callback's connection and transfer
            // keys, and a failing result is passed to ThrowIfFailed.
            CfReportProviderProgress(CallbackInfo.ConnectionKey, CallbackInfo.TransferKey, total, completed).ThrowIfFailed(null);
        }
        internal void ExecuteOperation(ref CF_OPERATION_PARAMETERS parameters, CF_OPERATION_TYPE operationType)
        {
            // When cancelled, nothing is acknowledged and the stored status is left unchanged.
            if (CancelToken.IsCancellationRequested) return;
            var ackPtr = ExtraData.HasValue ? Marshal.AllocHGlobal(Marshal.SizeOf(ExtraData)) : IntPtr.Zero;
            try
            {
                if (ackPtr != IntPtr.Zero)
                {
                    Marshal.StructureToPtr(ExtraData.Value, ackPtr, false);
                }
                var ackParams = new CF_OPERATION_INFO()
                {
                    StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
                    Type = operationType,
                    ConnectionKey = CallbackInfo.ConnectionKey,
                    TransferKey = CallbackInfo.TransferKey,
                    RequestKey = CallbackInfo.RequestKey,
                    CorrelationVector = ackPtr,
                };
                HandleResult(CfExecute(ref ackParams, ref parameters));
            }
            finally
            {
                if (ackPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ackPtr);
                }
            }
        }
        internal void ExecuteOperationWithStatus(CF_OPERATION_PARAMETERS parameters, CF_OPERATION_TYPE operationType, uint operationStatus)
        {
            // The status is recorded before the cancellation check, so GetStatus and IsSuccess
            // report it even when nothing is sent.
            SetStatus(operationStatus);

            if (CancelToken.IsCancellationRequested) return;

            var transferParam = new CF_SYNC_STATUS() { Code = operationStatus, StructSize = (uint)Marshal.SizeOf<CF_SYNC_STATUS>() };
            // This buffer is allocated whatever the vector state and is freed unconditionally in
            // the finally block.
            var transferPtr = Marshal.AllocHGlobal(Marshal.SizeOf(transferParam));
            var ackPtr = ExtraData.HasValue ? Marshal.AllocHGlobal(Marshal.SizeOf(ExtraData)) : IntPtr.Zero;

            try
            {
                Marshal.StructureToPtr(transferParam, transferPtr, false);

                if (ackPtr != IntPtr.Zero)
                {
                    Marshal.StructureToPtr(ExtraData.Value, ackPtr, false);
                }

                var ackParams = new CF_OPERATION_INFO()
                {
                    StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
                    Type = operationType,
                    ConnectionKey = CallbackInfo.ConnectionKey,
                    TransferKey = CallbackInfo.TransferKey,
                    RequestKey = CallbackInfo.RequestKey,
                    CorrelationVector = ackPtr,
                    SyncStatus = transferPtr
                };

                HandleResult(CfExecute(ref ackParams, ref parameters));
            }
            finally
            {
                Marshal.FreeHGlobal(transferPtr);
                if (ackPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ackPtr);
                }
            }
        }

        /// <summary>
        /// Result code 398 is accepted and returns without throwing. Every other code, success
        /// included, is handed to ThrowIfFailed to decide.
        /// </summary>
        protected static void HandleResult(ErrorInfo result)
        {
            switch (result.GetErrorCode())
            {
                case 398:
                    return;
            }
            result.ThrowIfFailed(null);
        }
    }
}
