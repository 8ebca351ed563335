/*
 * Keeps one uint status for a sync result, where zero counts as success. ReportStatus stores an
 * enum value through SetStatus, so overriding SetStatus or GetStatus changes what IsSuccess sees.
 * Progress reporting is not supported here, and a subclass must override it to deliver progress.
 */
using System;
using GalsaZa.FileSystem;

namespace Contexts
{
    /// <summary>
    /// Base class for result contexts that keep a status code.
    /// </summary>
    internal class SyncStatusResultContext : InSyncResultContext, ISyncStatusResult
    {
        private uint status = 0;

        public virtual bool IsSuccess()
        {
            return GetStatus() == 0;
        }
        public virtual uint GetStatus()
        {
            return status;
        }
        public virtual void SetStatus(uint status)
        {
            this.status = status;
        }

        /// <inheritdoc />
        public virtual void ReportProgress(long total, long completed)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public virtual void ReportStatus(CloudFileStatus status)
        {
            SetStatus((uint)status);
        }
    }

}
