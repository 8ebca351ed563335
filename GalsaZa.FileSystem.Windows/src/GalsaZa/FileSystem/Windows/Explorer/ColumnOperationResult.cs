using System;

namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Represents the result of a column operation, including a status code, optional message, and optional exception details.
    /// </summary>
    public sealed class ColumnOperationResult
    {
        /// <summary>
        /// Gets the status of the operation.
        /// </summary>
        public ColumnOperationStatus Status { get; }

        /// <summary>
        /// Gets an optional message associated with the result.
        /// </summary>
        public string? Message { get; }

        /// <summary>
        /// Gets an optional exception that occurred during the operation.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ColumnOperationResult" /> class.
        /// </summary>
        /// <param name="status">The status of the operation.</param>
        /// <param name="message">An optional message associated with the result.</param>
        /// <param name="exception">An optional exception associated with the operation.</param>
        public ColumnOperationResult(ColumnOperationStatus status, string? message = null, Exception? exception = null)
        {
            // IsSuccess is true only for Success, so both Failed and Exception report false. The
            // constructor does not check that its arguments agree: a Success status can carry an
            // exception, and Error accepts a null one. Decide the outcome from Status, not from
            // Exception.
            Status = status;
            Message = message;
            // Message and Exception are fixed at construction, and either may be null for any
            // status.
            Exception = exception;
        }

        /// <summary>
        /// Gets a value indicating whether the operation was successful.
        /// </summary>
        /// <value>
        ///   <see langword="true"/> if the operation was successful; otherwise, <see langword="false"/>.
        /// </value>
        public bool IsSuccess => Status == ColumnOperationStatus.Success;

        /// <summary>
        /// Creates a <see cref="ColumnOperationResult"/> representing a successful operation.
        /// </summary>
        /// <param name="message">An optional success message.</param>
        /// <returns>A successful <see cref="ColumnOperationResult"/>.</returns>
        public static ColumnOperationResult Success(string? message = null) => new ColumnOperationResult(ColumnOperationStatus.Success, message);

        /// <summary>
        /// Creates a <see cref="ColumnOperationResult" /> representing a failure.
        /// </summary>
        /// <param name="message">An optional error message.</param>
        /// <returns>A failed <see cref="ColumnOperationResult" /> instance.</returns>
        public static ColumnOperationResult Failure(string? message = null) => new ColumnOperationResult(ColumnOperationStatus.Failed, message);

        /// <summary>
        /// Creates a <see cref="ColumnOperationResult" /> representing an exception error.
        /// </summary>
        /// <param name="exception">The exception that was thrown.</param>
        /// <param name="message">An optional error message.</param>
        /// <returns>An exception <see cref="ColumnOperationResult" /> instance.</returns>
        public static ColumnOperationResult Error(Exception exception, string? message = null) => new ColumnOperationResult(ColumnOperationStatus.Exception, message, exception); 
    }
}
