namespace GalsaZa.FileSystem.Windows.Explorer
{

    /// <summary>
    /// View mode in windows explorer.
    /// </summary>
    /// <remarks>
    /// <a href="https://msdn.microsoft.com/en-us/library/windows/desktop/bb774097.aspx">FOLDERVIEWMODE enumeration</a>
    /// </remarks>
    public enum FolderViewMode
    {
        /// <summary>
        /// The folder is in Icon view.
        /// </summary>
        Icon = 1,

        /// <summary>
        /// The folder is in Small Icon view.
        /// </summary>
        Smallicon = 2,

        /// <summary>
        /// The folder is in List view.
        /// </summary>
        List = 3,

        /// <summary>
        /// The folder is in Details view.
        /// </summary>
        Details = 4,

        /// <summary>
        /// The folder is in Thumbnail view.
        /// </summary>
        Thumbnail = 5,

        /// <summary>
        /// The folder is in Tile view.
        /// </summary>
        Tile = 6,

        /// <summary>
        /// The folder is in Thumbstrip view.
        /// </summary>
        Thumbstrip = 7,

        /// <summary>
        /// The folder is in Content view.
        /// </summary>
        Content = 8
    }
}
