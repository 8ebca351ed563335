namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// <a href="https://msdn.microsoft.com/en-us/library/windows/desktop/cc144175.aspx">COLUMNSTATEFLAGS enumeration</a>
    /// </summary>
    public enum ColumnVisibility
    {
        /// <summary>
        /// Visible in the Column dialog and the Details pane.
        /// </summary>
        Visible,

        /// <summary>
        /// Hidden from the Column dialog and the Details pane.
        /// </summary>
        Hidden,

        /// <summary>
        /// Unknown Visibility.
        /// </summary>
        Unknown
    }
}
