using App.Sync;
using Contexts;
using FileSystemAdapter;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace Handlers
{
    /// <summary>
    /// Context of a data validation request.
    /// </summary>
    internal class ValidateDataContext : FileOperationContext, IValidateDataOperationContext, IOperationContext
    {
        /// <summary>
        /// Indicates that the synchronization application has requested to hydrate a file as a result
        /// of an explicit offline request by the user. False if this is a regular on-demand hydration request.
        /// </summary>
        public bool ExplicitHydration { get; private set; }

        internal ValidateDataContext(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS.ValidateData validateData, EngineWindows engine, ItemRecord itemRecord)
            : base(callbackInfo, engine, itemRecord, null)
        {
            // This is true only when Flags equals EXPLICIT_HYDRATION exactly, so the same bit
            // combined with other flags reads as false.
            this.ExplicitHydration = validateData.Flags == CloudFilterApi.CF_CALLBACK_VALIDATE_DATA_FLAGS.EXPLICIT_HYDRATION;
        }
    }
}
