namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Custom property of a file or folder.
    /// </summary>
    public class FileSystemItemPropertyData
    {
    }
}
