using aea;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Skips temporary and owner files that Microsoft Office creates next to a document, so that
    /// only the document itself is synced. A true result from FilterAsync means the operation is
    /// filtered out.
    /// </summary>
    public class MsOfficeFilter : FileSystemFilter
    {
        /// <summary>
        /// <para>Whether to send updated file content to server when user closes the file or keeps it open even after saving it.</para>
        /// <para>If set to <c>true</c>, the updated content will be sent when the user closes the file, even if after saving. Microsoft Office does not close the file when it is saved. Changes are only sent to server when the user closes the file.</para>
        /// <para>If set to <c>false</c>, changes are sent to server as the are saved, without waiting for the file to be closed by the user.</para>
        /// <para>Default value is <c>false</c></para>
        /// </summary>
        /// <remarks>
        /// <para>The advantage of updating the file content when MS Office closes the file is that MS Office will automatically display a message box <b>"Someone else has updated <i><file_name></i>"</b> when another user makes changes to the file or <b>"Cannot write <i><file_name></i>"</b> when they update the copy on the server directly.
        /// </para>
        /// <para>
        /// The disadvantage of updating files when they are closed is that content of the file frequently changes in the file system, without the user closing the file leading to confusion between file versions.
        /// </para>
        /// <para>
        /// If you choose to sent the updated file content to server when the user saves the file keeping it opened, we recommend updating file ETag with each locks/unlocks cycle so other users are notified when the file changes.
        /// </para>
        /// </remarks>
        public bool SendContentOnUnlock
        {
            get { return sendContentOnUnlock; }
            set { sendContentOnUnlock = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool sendContentOnUnlock = false;



        /// <summary>
        /// <para>Indicates to the system whether to synchronize the Microsoft owner file.</para>
        /// <para>By default we do not synchronize Microsoft owner file as it may result in unnecessary synchronization with server.</para>
        /// <para>You can set this property to <c>true</c> to synchronize the Microsoft owner file.</para>
        /// </summary>
        public bool SyncOwnerFile
        {
            get { return syncOwnerFile; }
            set { syncOwnerFile = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool syncOwnerFile = false;

        /// <summary>
        /// Initializes new instance of the <see cref="MsOfficeFilter"/> class.
        /// </summary>
        /// <param name="syncOwnerFile">
        /// Whether to synchronize Microsoft owner files.
        /// </param>
        public MsOfficeFilter(bool syncOwnerFile = false) : base()
        {
            this.SyncOwnerFile = syncOwnerFile;
        }





        /// <inheritdoc />
        public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext? operationContext)
        {
            // The base result is awaited but ignored; this filter decides only from its own checks
            // below.
            await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);

            // Do not check the extension here if item type is directory due to performance reasons.
            if (itemType == FileSystemItemType.Folder)
                return false;

            if (!string.IsNullOrWhiteSpace(path))
            {
                // The path and the new path are both checked, so a rename from or to a helper file
                // is filtered whichever side the helper name is on.
                if (!SyncOwnerFile && IsOwnerFile(path))
                    return true;

                if (IsTemporaryFile(path))
                    return true;
            }
            if (!string.IsNullOrWhiteSpace(newPath))
            {
                if (!SyncOwnerFile && IsOwnerFile(newPath))
                    return true;

                if (IsTemporaryFile(newPath))
                    return true;
            }
            // The checks per operation type run only after the name checks have passed for both
            // paths.
            switch (operationType)
            {
                case OperationType.Create:
                case OperationType.Update:
                case OperationType.Unlock:
                    // While the owner file exists the document is still open, so create, update
                    // and unlock are held back until Office closes it and deletes the owner file.
                    if (SendContentOnUnlock)
                    {
                        // Microsoft Office does not close the file when it is saved. Only sync changes to a server when the user closes the file.
                        // Therefore we skip the file while its owner file exists.
                        if (HasOwnerFile(path))
                            return true;
                    }
                    break;


                // A delete is not completed while an owner file still exists, because the document
                // is still open in Office.
                case OperationType.DeleteCompletion:
                    if (HasOwnerFile(path))
                        return true;
                    break;


                case OperationType.Delete:
                    if (HasOfficeExtension(path))
                    {
                        // operationContext is declared nullable but is dereferenced here without a
                        // check, so callers must pass it for Delete operations.
                        if (operationContext.ProcessInfo != null)
                        {
                            // A delete of an Office document is filtered when the process doing it
                            // has no main window title.
                            if (IsWithoutWindow(operationContext.ProcessInfo))
                                return true;
                        }
                    }
                    break;

                case OperationType.Move:
                case OperationType.MoveCompletion:
                    // A move is filtered when the target path contains the marker that
                    // FilterHelper.ContainsOfficeMarker looks for.
                    if (FilterHelper.ContainsOfficeMarker(newPath))
                        return true;
                    break;
            }

            return false;
        }


        /// <summary>
        /// Checks if the Microsoft Office owner file exists for the specified file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>True if the owner file exists, false otherwise.</returns>
        internal static bool HasOwnerFile(string path)
        {
            string? ownerFilePath = GetOwnerFilePath(path);
            // Returns true only if one of the owner file name forms built by GetOwnerFilePath
            // exists on disk at the time of the call.
            return ownerFilePath != null;
        }


        /// <summary>
        /// Checks if file is Microsoft Office temporary file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>True if the file is temporary file, false otherwise.</returns>
        private static bool IsTemporaryFile(string path)
        {
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            int nameLength = fileName.Length;

            // Four name patterns count as temporary. The third one needs no extension and an
            // eight-character upper-case name, for example "A1B2C3D4". The fourth one needs the
            // CJ() extension and a name 6 to 8 characters long.
            bool isTemporary = (fileName.StartsWith(LocalizedStrings.cF()) && extension.Equals(LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase))
                || (fileName.StartsWith(LocalizedStrings.cf()) && extension.Equals(LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase))
                || (string.IsNullOrEmpty(extension) && fileName.Length == 8 && fileName.ToUpper() == fileName)
                || (nameLength > 5 && nameLength < 9 && extension.Equals(LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase));

            if (isTemporary)
                return true;

            // Names with the CJ() extension that miss the patterns above are still temporary if
            // they contain any of the markers, compared without regard to case.
            if (extension.Equals(LocalizedStrings.CJ(), StringComparison.InvariantCultureIgnoreCase))
            {
                string[] markers =
                {
                    LocalizedStrings.CY(),
                    LocalizedStrings.Cy(),
                    LocalizedStrings.CZ(),
                    LocalizedStrings.Cz(),
                    LocalizedStrings.cA(),
                    LocalizedStrings.ca()
                };

                foreach (string marker in markers)
                {
                    if (fileName.IndexOf(marker, StringComparison.InvariantCultureIgnoreCase) > -1)
                        return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Checks if file is Microsoft Office owner file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>True if the file is owner file, false otherwise.</returns>
        private static bool IsOwnerFile(string path)
        {
            // The prefix is matched case-sensitively, and only against the file name, not the
            // folder part.
            return Path.GetFileName(path).StartsWith(LocalizedStrings.cG());
        }


        /// <summary>
        /// Checks if the file is Microsoft Office file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>True if the file is Microsoft Office file, false otherwise.</returns>
        private bool HasOfficeExtension(string? path)
        {
            // Path.GetExtension returns null for a null path. The result is lowercased, so the
            // entries in Extensions have to be lowercase to match.
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return Extensions.Contains(ext);
        }


        /// <summary>
        /// Gets the path of the existing Microsoft Office owner file for the specified file.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <returns>Owner file path or null if the owner file does not exist.</returns>
        private static string? GetOwnerFilePath(string path)
        {
            string? ownerFilePath = null;
            // Only the platform separator is searched for, so a path that uses only the alternate
            // separator gets no owner file lookup.
            int separatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (separatorIndex != -1 && !string.IsNullOrEmpty(Path.GetExtension(path)))
            {
                // The first form puts the owner prefix in front of the full file name.
                ownerFilePath = path.Insert(separatorIndex + 1, LocalizedStrings.cG());
                if (File.Exists(ownerFilePath))
                    return ownerFilePath;

                int nameLength = Path.GetFileNameWithoutExtension(path).Length;
                // For longer names a second form is tried with characters removed after the
                // prefix: 1 for a 7-character name, 2 for 8 or more. For example, "Report1.docx"
                // loses "Re".
                if (nameLength > 6)
                {
                    int charsToRemove = nameLength == 7 ? 1 : 2;
                    ownerFilePath = ownerFilePath.Remove(separatorIndex + 1 + LocalizedStrings.cG().Length, charsToRemove);
                    if (File.Exists(ownerFilePath))
                        return ownerFilePath;
                }
            }

            return null;
        }


        /// <summary>
        /// Checks if the process has no main window.
        /// </summary>
        /// <param name="processInfo">Process info.</param>
        /// <returns>True if the process has no main window title, false otherwise.</returns>
        private bool IsWithoutWindow(IProcessInfo processInfo)
        {
            try
            {
                // The process id is narrowed from processInfo.ProcessId to int. If the process has
                // already exited, GetProcessById throws, and the catch then treats it as having a
                // window.
                using (Process process = Process.GetProcessById((int)processInfo.ProcessId))
                {
                    return string.IsNullOrEmpty(process?.MainWindowTitle);
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// List of Microsoft Office file extensions.
        /// </summary>
        public static List<string> Extensions = new List<string>
        {
            LocalizedStrings.cC(),
            LocalizedStrings.cc(),
            LocalizedStrings.cg(),
            LocalizedStrings.cH(),
            LocalizedStrings.ch(),
            LocalizedStrings.cD(),
            LocalizedStrings.cd(),
            LocalizedStrings.cD(),
            LocalizedStrings.cI(),
            LocalizedStrings.ci(),
            LocalizedStrings.cJ(),
            LocalizedStrings.cE(),
            LocalizedStrings.ce(),
            LocalizedStrings.cj(),
            LocalizedStrings.cK(),
            LocalizedStrings.ck(),
            LocalizedStrings.cL(),
            LocalizedStrings.cl(),
            LocalizedStrings.cM(),
            LocalizedStrings.cm(),
            LocalizedStrings.cN()
        };
    }
}
