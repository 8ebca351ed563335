/*
 * Wraps an operation result together with the ErrorInfo it came from and turns an error code into
 * a status: success codes become Success, two specific codes get their own statuses, and all
 * others take the caller's default.
 */
namespace App.Sync
{
    internal class HResultOperationResult : GalsaZa.FileSystem.OperationResult
    {
        internal Handlers.ErrorInfo hResult;
        internal bool isCompleted = false;

        /// <summary>
        /// The base result receives the exception built from errorInfo, or null when no errorInfo
        /// is given.
        /// </summary>
        internal HResultOperationResult(GalsaZa.FileSystem.OperationStatus status, long value = 0, string message = null, Handlers.ErrorInfo? errorInfo = null, GalsaZa.FileSystem.IFileSystemFilter filter = null) : 
            base(status, value, message, errorInfo?.ToException(null), filter)
        {
            // Without errorInfo, a Success status maps to Success and any other status to Failure.
            hResult = errorInfo ?? (status == GalsaZa.FileSystem.OperationStatus.Success ? Handlers.ErrorInfo.Success : Handlers.ErrorInfo.Failure);
        }

        internal static HResultOperationResult FromHResult(Handlers.ErrorInfo errorInfo, long value = 0, string message = null, GalsaZa.FileSystem.OperationStatus defaultStatus = GalsaZa.FileSystem.OperationStatus.Error)
        {
            // Success is tested before the code switch, so a success code never takes the default
            // status.
            if (errorInfo.IsSuccess()) return new HResultOperationResult(GalsaZa.FileSystem.OperationStatus.Success, value, message, errorInfo);

            switch (errorInfo.GetCode())
            {
                case -2147024894:
                    return new HResultOperationResult(GalsaZa.FileSystem.OperationStatus.NotFound, value, message, errorInfo);
                case 377:
                    return new(GalsaZa.FileSystem.OperationStatus.UpdateBeforeClosingRequired, value, message, errorInfo);
            }

            // Every other failure code lands here; defaultStatus is Error unless the caller passes
            // another.
            return new HResultOperationResult(defaultStatus, value, message, errorInfo);
        }
    }
}
