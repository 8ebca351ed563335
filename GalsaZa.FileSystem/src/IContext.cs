namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents the system context in which the operation was invoked.
	/// </summary>
    public interface IContext
    {
        string FileNameHint { get; }
    }
}
