using System.IO;
using System.Linq;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Recognizes documents that InDesign holds open: it keeps a "~name~*.idlk" lock file beside each.
    /// </summary>
    public class AdobeInDesignFilter : FileSystemFilter
    {
        /// <summary>True when a lock file of the document at <paramref name="path"/> exists.</summary>
        internal static bool HasLockFile(string path)
        {
            string folder = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return false;
            return Directory.EnumerateFiles(folder, "~" + Path.GetFileNameWithoutExtension(path) + "~*.idlk").Any();
        }
    }
}
