using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// This filter allows getting changes that are currently being executed by a listed application.
    /// For example this allows getting writes that come from a lisited app that is currently downloading files.
    /// </summary>
    public class AutoLockFilter : FileSystemFilter
    {
        /// <summary>
        /// A list of apps that are ignored by this filter.
        /// </summary>
        public HashSet<string> IgnoreList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            aea.LocalizedStrings.Cu(),
            aea.LocalizedStrings.CV(),
            aea.LocalizedStrings.Cv(),
            aea.LocalizedStrings.CW(),
            aea.LocalizedStrings.Cw()
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoLockFilter"/> class.
        /// </summary>
        public AutoLockFilter() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoLockFilter"/> class.
        /// </summary>
        /// <param name="ignoreList">The ignore list.</param>
        /// <example>
        /// <code>
        /// <c>
        /// using GalsaZa.FileSystem.Windows;
        /// 
        /// AutoLockFilter autoLockFilter = new AutoLockFilter(new HashSet&lt;string&gt; { 
        ///    "System",
        ///    "DropBox.exe",
        ///    "EEventManager.exe",
        ///    "FoxitPhantomPDF.exe",
        ///    "ONENOTEM.EXE",
        ///    "FoxitPDFEditor.exe",
        ///    "WINWORD.EXE",
        ///    "OneDrive.exe",
        ///    "Acrobat.exe"});
        /// </c>
        /// </code>
        /// </example>
        public AutoLockFilter(HashSet<string> ignoreList) : base()
        {
            // The given set replaces the default list entirely, and its own comparer is kept, so a
            // set built without OrdinalIgnoreCase makes matching case-sensitive. A null set makes
            // every later write with a known process throw.
            IgnoreList = ignoreList;
        }

        /// <summary>
        /// Indicates that OS is accessing this file item and that a hydration might be required to complete OS operation.
        /// Use this event to check if the source of access is important to your AutoLock in this file system item.
        /// </summary>
        /// <param name="direction">Operation direction.</param>
        /// <param name="operationType">Operation that is performed by some program on a file system item.</param>
        /// <param name="path">Full path to file system item.</param>
        /// <param name="itemType">Type of file system item for which this filter is being called.</param>
        /// <param name="newPath">New path of the file or folder for use only in <see cref="OperationType.Move"/>
        /// and <see cref="OperationType.Rename"/> events.</param>
        /// <param name="operationContext">Operation metadata (optional).</param>
        /// <returns>Returns <c>true</c> to skip the filter and proceed to executing next filter if any. Returns <c>false</c> to skip next filters,
        /// hydrate file and execute OS operation.</returns>
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext)
        {
            // Called first so the context records this filter even when an early return follows.
            // The base result is always false and is not used.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            // Folders are never skipped here, so every folder operation goes on to hydration and
            // the OS operation.
            if (itemType == FileSystemItemType.Folder)
            {
                return false;
            }

            switch (operationType)
            {
                case OperationType.Write:
                    // A null context, null process info or null image path gives a null file name,
                    // which leads to the false branch below. Only the file name is compared, so a
                    // listed name matches from any directory.
                    string file = System.IO.Path.GetFileName(operationContext?.ProcessInfo?.ImagePath);
                    if (!String.IsNullOrEmpty(file))
                    {
                        // True lets the write from a listed app pass on to the next filter without
                        // hydration. Any other writer gets false.
                        return IgnoreList.Contains(file);
                    }
                    else
                    {
                        return false;
                    }
            }

            // Every operation other than a write stops the filter chain here.
            return false;

        }

    }
}
