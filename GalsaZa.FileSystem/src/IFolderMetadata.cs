namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents basic properties of a folder.
    /// </summary>
    public interface IFolderMetadata : IMetadata
    {
    }
}
