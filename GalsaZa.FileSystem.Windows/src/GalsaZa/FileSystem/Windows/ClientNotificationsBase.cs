using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Calls into the application for one item of the user file system.
    /// </summary>
    internal abstract class ClientNotificationsBase : IClientNotifications
    {
        protected readonly string userFileSystemPath;
        protected readonly EngineWindows engine;
        protected readonly ILogger logger;

        protected ClientNotificationsBase(string userFileSystemPath, EngineWindows engine, ILogger logger)
        {
            this.userFileSystemPath = userFileSystemPath;
            this.engine = engine;
            this.logger = logger;
        }

        /// <inheritdoc />
        public abstract Task<IMetadata> GetMetadataAsync(IResultContextBase resultContext, CancellationToken cancellationToken = default);

        [DllImport("shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode)]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string operation, string file, string parameters, string directory, int showCommand);

        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Opens the item, or opens its folder to show it; false when the shell refused.
        /// </summary>
        public bool ExecVerb(Verb verb)
        {
            IntPtr result = verb == Verb.Open
                ? ShellExecute(IntPtr.Zero, "open", userFileSystemPath, null, null, SW_SHOWNORMAL)
                : ShellExecute(IntPtr.Zero, "explore", Path.GetDirectoryName(userFileSystemPath), null, null, SW_SHOWNORMAL);
            // ShellExecute reports success with a value above 32.
            return result.ToInt64() > 32;
        }
    }
}
