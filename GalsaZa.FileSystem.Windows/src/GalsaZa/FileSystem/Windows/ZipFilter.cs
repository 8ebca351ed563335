using aea;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Filters the temporary files made by archive tools, matched by the CJ() extension together
    /// with the co() marker in the name.
    /// </summary>
    public class ZipFilter : FileSystemFilter
    {
        /// <inheritdoc />
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext? operationContext)
        {
            // The base result is ignored. Folders are never filtered.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            // Assume that DIR is synced via another mechanism.
            if (itemType == FileSystemItemType.Folder)
                return false;

            if (!string.IsNullOrWhiteSpace(path))
            {
                if (IsTemporaryFile(path))
                    return true;
            }
            if (!string.IsNullOrWhiteSpace(newPath))
            {
                if (IsTemporaryFile(newPath))
                    return true;
            }
            return false;
        }

        private bool IsTemporaryFile(string path)
        {
            var ext = Path.GetExtension(path);
            if (ext.Equals(LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase))
            {
                var nameWithoutExt = Path.GetFileNameWithoutExtension(path);
                if (nameWithoutExt.IndexOf(LocalizedStrings.co(), StringComparison.InvariantCultureIgnoreCase) > -1)
                    return true;
            }
            return false;
        }
    }
}
