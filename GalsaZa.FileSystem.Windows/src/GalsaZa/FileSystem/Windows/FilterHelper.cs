using System;
using System.IO;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Filter helper class.
    /// Contains Keywords and methods. Can be extended.
    /// </summary>
    public class FilterHelper
    {
        /// <summary>
        /// Checks if file name contains keyword.
        /// </summary>
        /// <param name="path">Path to file to check.</param>
        internal static bool ContainsOfficeMarker(string path) => path.IndexOf(aea.LocalizedStrings.Q(), StringComparison.InvariantCultureIgnoreCase) != -1;

        /// <summary>
        /// Checks if lock owner file exists for a specified file.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns>True if lock owner file exists</returns>
        public static bool IsOwnerFileExists(string path)
        {
            // The checks run in order and stop at the first true, so later checks, including any
            // that hit the disk, are skipped. A null path goes to each check as it is.
            return MsOfficeFilter.HasOwnerFile(path) ||
                LibreOfficeFilter.HasLockFile(path) ||
                AutoCadFilter.HasLockFile(path) ||
                PhotoshopFilter.IsExcludedPath(path) ||
                AdobeInDesignFilter.HasLockFile(path)
                ;
        }

        /// <summary>
        /// Checks if a file is a lock owner file and is locked with a lock owner file.
        /// </summary>
        /// <param name="path">Full path to file.</param>
        /// <returns></returns>
        public static bool IsLockedWithOwnerFile(string path)
        {
            // A name without an extension, or a trailing dot, gives an empty result and is never
            // matched. A null path gives null and also returns false.
            var ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return false;

            // ToLower uses the current culture, so the extension lists must be lower case to
            // match.
            ext = ext.ToLower();

            return MsOfficeFilter.Extensions.Contains(ext) ||
                LibreOfficeFilter.Extensions.Contains(ext) ||
                AutoCadFilter.Extensions.Contains(ext) ||
                PhotoshopFilter.Extensions.Contains(ext)
                ;
        }

    }
}
