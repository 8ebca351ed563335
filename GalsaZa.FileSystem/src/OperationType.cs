namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Type of a file system operation.
    /// </summary>
    public enum OperationType
    {
        /// <summary>Item is created.</summary>
        Create = 0,

        /// <summary>Item creation is completed.</summary>
        CreateCompletion = 1,

        /// <summary>Item metadata is updated.</summary>
        Update = 2,

        /// <summary>File content is transferred.</summary>
        Download = 3,

        /// <summary>File content is transferred, as shown by the tray.</summary>
        MoveTo = Download,

        /// <summary>File is opened.</summary>
        Open = 4,

        /// <summary>File is read.</summary>
        Read = 5,

        /// <summary>Item is deleted.</summary>
        Delete = 6,

        /// <summary>Item deletion is completed.</summary>
        DeleteCompletion = 7,

        /// <summary>Item is moved.</summary>
        Move = 8,

        /// <summary>Item move is completed.</summary>
        MoveCompletion = 9,

        /// <summary>Item is renamed.</summary>
        Rename = 10,

        /// <summary>Item is locked.</summary>
        Lock = 11,

        /// <summary>Item is unlocked.</summary>
        Unlock = 12,

        /// <summary>File content is written.</summary>
        Write = 13,

        /// <summary>Folder children are listed.</summary>
        Populate = 14,

        /// <summary>File is closed.</summary>
        CloseCompletion = 15,

        /// <summary>File content is downloaded into a shadow file.</summary>
        ShadowDownload = 16,

        /// <summary>File opened for reading is closed.</summary>
        CloseRead = 17,

        /// <summary>File opened for writing is closed.</summary>
        CloseWrite = 18,

        /// <summary>Item is refreshed by the engine.</summary>
        RefreshItem = 19,

        /// <summary>Sync root is unmounted.</summary>
        Unmounted = 20,
    }
}
