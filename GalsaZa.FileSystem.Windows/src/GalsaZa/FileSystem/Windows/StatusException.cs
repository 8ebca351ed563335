using System;
using System.Diagnostics;

namespace GalsaZa.FileSystem.Windows
{

    /// <summary>
    /// Thrown by Cloud Files API when an action requested by the user cannot be performed.
    /// </summary>
    public class StatusException : Exception
    {
        /// <summary>
        /// CloudFileStatus value.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly CloudFileStatus cloudFileStatus;

        /// <summary>
        /// Provides access to the underlying CloudFileStatus value.
        /// </summary>
        /// <param name="cloudFileStatus">See <see cref="Status"/> property.</param>
        public StatusException(CloudFileStatus cloudFileStatus)
            : base(cloudFileStatus.GetMessage())
        {
            // The message is fixed at construction from the status, so the status and the
            // exception text always match.
            this.cloudFileStatus = cloudFileStatus;
        }

        /// <summary>
        /// Provides access to the underlying CloudFileStatus value and the inner exception.
        /// </summary>
        /// <param name="cloudFileStatus">See <see cref="Status"/> property.</param>
        /// <param name="innerException">See <see cref="Exception.InnerException"/> property.</param>
        public StatusException(CloudFileStatus cloudFileStatus, Exception innerException)
           : base(cloudFileStatus.GetMessage(), innerException)
        {
            this.cloudFileStatus = cloudFileStatus;
        }

        /// <summary>
        /// CloudFileStatus value.
        /// </summary>
        public CloudFileStatus Status
        {
            // Read-only: the status cannot change after construction, so callers may switch on it
            // safely.
            get => cloudFileStatus;
        }
    }
}
