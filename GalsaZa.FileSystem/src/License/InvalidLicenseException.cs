using System;

namespace GalsaZa.FileSystem.License
{
    /// <summary>
    /// Thrown when the license is not valid.
    /// </summary>
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message)
        {
        }
    }
}
