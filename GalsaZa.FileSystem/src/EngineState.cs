namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Engine state.
    /// </summary>
    public enum EngineState
    {
        /// <summary>
        /// Engine is starting.
        /// </summary>
        Starting = 0,

        /// <summary>
        /// Engine is running.
        /// </summary>
        Running = 1,

        /// <summary>
        /// Engine is stopping.
        /// </summary>
        Stopping = 2,

        /// <summary>
        /// Engine is stopped.
        /// </summary>
        Stopped = 3,
    }
}
