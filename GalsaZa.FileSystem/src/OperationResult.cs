using System;
using System.Collections.Generic;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Result of an operation.
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Operation status.
        /// </summary>
        public OperationStatus Status { get; private set; }

        /// <summary>
        /// True when the operation succeeded or completed.
        /// </summary>
        public bool IsSuccess => Status == OperationStatus.Success || Status == OperationStatus.Completed;

        /// <summary>
        /// Number of items processed.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Message that describes the result.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Exception that caused the failure.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Filter that decided the outcome, if any.
        /// </summary>
        public IFileSystemFilter Filter { get; }

        /// <summary>
        /// Results of the item operations that make up this one.
        /// </summary>
        public List<OperationResult> History { get; } = new List<OperationResult>();

        /// <summary>
        /// True once the after-event was raised for this result.
        /// </summary>
        public bool AfterEventFired { get; set; }

        /// <summary>
        /// Path of the shadow file that holds downloaded content.
        /// </summary>
        public string ShadowFilePath { get; set; }

        public OperationResult(OperationStatus status, long value = 0, string message = null, Exception exception = null, IFileSystemFilter filter = null)
        {
            Status = status;
            Count = value;
            Message = message;
            Exception = exception;
            Filter = filter;
        }

        public OperationResult SetSucess(long count = 0, string message = null)
        {
            Status = OperationStatus.Success;
            Count = count;
            Message = message;
            return this;
        }

        public OperationResult SetFailed(OperationStatus status, string message = null)
        {
            Status = status;
            Message = message;
            return this;
        }

        public OperationResult SetException(Exception exception, string message = null)
        {
            Status = OperationStatus.Exception;
            Exception = exception;
            Message = message ?? exception?.Message;
            return this;
        }

        /// <summary>
        /// Adds the other result's count and history; a failed other result passes on its failure.
        /// </summary>
        public void Merge(OperationResult other)
        {
            if (other == null)
                return;

            Count += other.Count;
            History.AddRange(other.History);
            if (!other.IsSuccess)
            {
                Status = other.Status;
                Message = other.Message;
                Exception = other.Exception ?? Exception;
            }
        }
    }
}
