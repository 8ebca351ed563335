namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Applies remote storage changes to a folder of the user file system.
    /// </summary>
    public interface IServerCollectionNotifications
    {
    }
}
