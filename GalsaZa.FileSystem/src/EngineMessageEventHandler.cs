namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Represents a method that handles engine message events.
    /// </summary>
    /// <param name="sender">Engine that raised the event.</param>
    /// <param name="e">Event data.</param>
    public delegate void EngineMessageEventHandler(IEngine sender, EngineMessageEventArgs e);
}
