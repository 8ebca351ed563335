using System;

namespace FileSystemAdapter
{
    /// <summary>
    /// NTSTATUS codes sent back to the platform.
    /// </summary>
    public enum NativeStatus : uint
    {
        /// <summary>STATUS_SUCCESS.</summary>
        Success = 0,

        /// <summary>STATUS_SUCCESS.</summary>
        SUCCESS = Success,

        /// <summary>STATUS_FILE_CORRUPT_ERROR.</summary>
        FILE_CORRUPT_ERROR = 0xC0000102,
    }

    /// <summary>
    /// FILE_ATTRIBUTE_* and FILE_FLAG_* values.
    /// </summary>
    [Flags]
    public enum PlaceholderAttributes : uint
    {
        ReadOnly = 0x1,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
        Archive = 0x20,
        Normal = 0x80,
        Temporary = 0x100,
        SparseFile = 0x200,
        ReparsePoint = 0x400,
        Compressed = 0x800,
        Offline = 0x1000,
        NotContentIndexed = 0x2000,
        Encrypted = 0x4000,
        RecallOnOpen = 0x40000,
        Pinned = 0x80000,
        Unpinned = 0x100000,
        RecallOnDataAccess = 0x400000,

        /// <summary>Attributes a user or application sets, as opposed to the pin and recall states.</summary>
        Standard = ReadOnly | Hidden | System | Archive | Normal | Temporary | NotContentIndexed,

        /// <summary>Pin state bits.</summary>
        PinStateMask = Pinned | Unpinned,

        /// <summary>Recall bits.</summary>
        RecallMask = RecallOnOpen | RecallOnDataAccess,

        /// <summary>FILE_FLAG_OPEN_REPARSE_POINT.</summary>
        OpenReparsePoint = 0x200000,

        /// <summary>FILE_FLAG_BACKUP_SEMANTICS, needed to open a folder.</summary>
        BackupSemantics = 0x2000000,
    }
}
