namespace GalsaZa.FileSystem
{
    /// <summary>
    /// Lock mode.
    /// </summary>
    public enum LockMode
    {
        /// <summary>Item is not locked.</summary>
        None = 0,

        /// <summary>Item was locked automatically.</summary>
        Auto = 1,

        /// <summary>Item was locked by the user.</summary>
        Manual = 2,
    }
}
