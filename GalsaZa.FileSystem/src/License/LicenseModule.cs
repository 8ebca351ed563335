namespace GalsaZa.FileSystem.License
{
    /// <summary>
    /// Licensed module.
    /// </summary>
    public enum LicenseModule
    {
        /// <summary>The file system engine.</summary>
        FileSystem = 0,
    }
}
