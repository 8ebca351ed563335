using System;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// CF_PLACEHOLDER_STATE.
    /// </summary>
    [Flags]
    public enum PlaceholderState : uint
    {
        NoStates = 0,
        Placeholder = 0x1,
        SyncRoot = 0x2,
        EssentialPropPresent = 0x4,
        InSync = 0x8,
        Partial = 0x10,
        PartiallyOnDisk = 0x20,
        /// <summary>
        /// All 32 bits set; this is not a combination of the flags above.
        /// </summary>
        Invalid = 0xFFFFFFFF,
    }
}
