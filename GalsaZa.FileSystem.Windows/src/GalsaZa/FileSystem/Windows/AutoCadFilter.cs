using System.Collections.Generic;
using System.IO;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Recognizes drawings that AutoCAD holds open: it keeps a lock file beside each open drawing.
    /// </summary>
    public class AutoCadFilter : FileSystemFilter
    {
        /// <summary>Extensions of the files AutoCAD locks.</summary>
        public static List<string> Extensions = new List<string> { ".dwg" };

        /// <summary>True when the lock file of the drawing at <paramref name="path"/> exists.</summary>
        internal static bool HasLockFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !Extensions.Contains(Path.GetExtension(path).ToLower()))
                return false;
            return File.Exists(Path.ChangeExtension(path, ".dwl")) || File.Exists(Path.ChangeExtension(path, ".dwl2"));
        }
    }
}
