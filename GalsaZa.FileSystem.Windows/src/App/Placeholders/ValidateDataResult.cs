using FileSystemAdapter;
using Handlers;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace App.Placeholders
{
    /// <summary>
    /// Returns the result of data validation to the file system.
    /// </summary>
    internal class ValidateDataResult : OperationResultContext, IValidateDataResultContext, IResultContext, IResultContextBase
    {
        private readonly CloudFilterApi.CF_CALLBACK_PARAMETERS.ValidateData m_validateDataOpParams;

        private bool m_valid;

        /// <summary>
        /// Indicates that the synchronization application has requested to hydrate a file as a result
        /// of an explicit offline request by the user. False if this is a regular on-demand hydration request.
        /// </summary>
        public bool GetValid() => m_valid;

        internal ValidateDataResult(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS.ValidateData validateDataOpParams, EngineWindows engine, System.Threading.CancellationToken cancellationToken)
            : base(callbackInfo, engine, cancellationToken)
        {
            m_validateDataOpParams = validateDataOpParams;
            // The initial value mirrors the explicit-hydration flag, not the result of any
            // validation; ReturnValidationResult does not update it.
            m_valid = validateDataOpParams.Flags == CloudFilterApi.CF_CALLBACK_VALIDATE_DATA_FLAGS.EXPLICIT_HYDRATION;
        }

        /// <summary>
        /// Result of data validation.
        /// </summary>
        /// <param name="offset">Offset in the file.</param>
        /// <param name="length">Bytes to validate.</param>
        /// <param name="valid">True if the data is valid, false otherwise.</param>
        public void ReturnValidationResult(long offset, long length, bool valid)
        {
            CloudFilterApi.CF_OPERATION_PARAMETERS.AckData param = new CloudFilterApi.CF_OPERATION_PARAMETERS.AckData()
            {
                CompletionStatus = valid ? NativeStatus.SUCCESS : NativeStatus.FILE_CORRUPT_ERROR,
                Offset = offset,
                Length = length,
                Flags = CloudFilterApi.CF_OPERATION_ACK_DATA_FLAGS.NONE
            };
            CloudFilterApi.CF_OPERATION_PARAMETERS opParams = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(param);
            base.ExecuteOperation(ref opParams, CloudFilterApi.CF_OPERATION_TYPE.ACK_DATA);
        }
    }
}
