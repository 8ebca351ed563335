namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Represents the type of the <see cref="ColumnListItem">ColumnListItem</see>'s identifier
    /// </summary>
    public enum ColumnIdentifierType
    {
        /// <summary>
        /// Column's identified by their <see cref="ColumnListItem.Name">Name</see>.
        /// </summary>
        Name = 2,

        /// <summary>
        /// Column's identified by their property and extended format identifiers.
        /// </summary>
        PropertyAndFormat = 0,

        /// <summary>
        /// Column's identified by their Cloud column ID identifiers.
        /// </summary>
        CloudColumnId = 1,

        /// <summary>
        /// Column's identifier not initialized.
        /// </summary>
        Undefined = 3,
    }
}
