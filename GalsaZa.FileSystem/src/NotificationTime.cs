using System;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// When a notification is sent relative to its operation.
    /// </summary>
    [Flags]
    public enum NotificationTime
    {
        /// <summary>Before the operation.</summary>
        Before = 1,

        /// <summary>While the operation runs.</summary>
        Progress = 2,

        /// <summary>After the operation.</summary>
        After = 4,

        /// <summary>After the operation was confirmed to the platform.</summary>
        Post = 8,
    }
}
