namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Status of an operation.
    /// </summary>
    public enum OperationStatus
    {
        /// <summary>Operation succeeded.</summary>
        Success = 0,

        /// <summary>Operation failed.</summary>
        Error = 1,

        /// <summary>Operation failed with an exception.</summary>
        Exception = 2,

        /// <summary>Operation failed on the platform side.</summary>
        Failed = 3,

        /// <summary>Status is not set.</summary>
        Undefined = 4,

        /// <summary>Operation is running.</summary>
        InProgress = 5,

        /// <summary>Operation is completed.</summary>
        Completed = 6,

        /// <summary>Operation was cancelled.</summary>
        Cancelled = 7,

        /// <summary>Operation was cancelled.</summary>
        Canceled = Cancelled,

        /// <summary>Cancellation of the operation was requested.</summary>
        CancelRequested = 8,

        /// <summary>Operation was aborted.</summary>
        Abort = 9,

        /// <summary>Access was denied by the user.</summary>
        AccessDeniedByUser = 10,

        /// <summary>Item does not exist.</summary>
        DoesNotExist = 11,

        /// <summary>Item was not found.</summary>
        NotFound = 12,

        /// <summary>File system call failed.</summary>
        FileSystemError = 13,

        /// <summary>In-sync state could not be read or written.</summary>
        InSyncStateAccessFailed = 14,

        /// <summary>Internal engine error.</summary>
        InternalError = 15,

        /// <summary>Path is not valid.</summary>
        PathError = 16,

        /// <summary>Item was synchronized recently and is skipped.</summary>
        SynchronizedRecently = 17,

        /// <summary>Request was throttled.</summary>
        Throttled = 18,

        /// <summary>Item must be updated before the file is closed.</summary>
        UpdateBeforeClosingRequired = 19,

        /// <summary>Operation was rejected.</summary>
        Reject = 20,

        /// <summary>Conflict solution is not valid.</summary>
        InvalidConflictSolution = 21,

        /// <summary>Item is already locked.</summary>
        AlreadyLocked = 8388609,
    }
}
