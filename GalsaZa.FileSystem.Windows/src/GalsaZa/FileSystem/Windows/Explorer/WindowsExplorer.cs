using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace GalsaZa.FileSystem.Windows.Explorer
{
    /// <summary>
    /// Follows the file browser windows through the shell's ShellWindows COM object and raises
    /// <see cref="FolderNavigation"/> when a window opens a folder under the sync root and
    /// <see cref="FolderListing"/> when it has listed it. Where COM does not exist it raises nothing.
    /// </summary>
    public class WindowsExplorer : IDisposable
    {
        /// <summary>
        /// Activation fails where the shell class is not registered; the catch below logs that
        /// instead of failing the constructor.
        /// </summary>
        private static readonly Guid ShellWindowsClsid = new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39");

        private readonly string path;
        private readonly ILogger logger;
        /// <summary>
        /// Each subscription with its cookie, kept so Dispose can unadvise every one of them.
        /// </summary>
        private readonly List<(IConnectionPoint point, int cookie)> connections = new List<(IConnectionPoint, int)>();
        /// <summary>
        /// Windows already subscribed to. It is also the lock that stops the constructor and
        /// WindowRegistered from scanning at the same time.
        /// </summary>
        private readonly HashSet<object> windows = new HashSet<object>();
        private object shellWindows;

        /// <summary>A window opened a folder under the sync root.</summary>
        public event EventHandler<string> FolderNavigation;

        /// <summary>A window listed a folder under the sync root.</summary>
        public event EventHandler<string> FolderListing;

        public WindowsExplorer(string path, ILogger logger)
        {
            this.path = path;
            this.logger = logger;
            if (!OperatingSystem.IsWindows())
            {
                logger.LogDebug("COM is not available; file browser windows are not followed.", path);
                return;
            }
            try
            {
                shellWindows = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellWindowsClsid, true));
                // The shell-window sink is attached before the first scan. A window that registers
                // while the scan runs still triggers a rescan through WindowRegistered.
                Advise(shellWindows, typeof(IDSHELLWINDOWSEVENTS).GUID, new ShellWindowsSink(this));
                FollowWindows();
            }
            catch (Exception ex)
            {
                logger.LogError("The file browser windows cannot be followed.", path, null, ex);
            }
        }

        private void Advise(object source, Guid events, object sink)
        {
            ((IConnectionPointContainer)source).FindConnectionPoint(ref events, out IConnectionPoint point);
            point.Advise(sink, out int cookie);
            connections.Add((point, cookie));
        }

        /// <summary>Subscribes to the navigation events of every window not followed yet.</summary>
        private void FollowWindows()
        {
            lock (windows)
            {
                foreach (object window in (System.Collections.IEnumerable)shellWindows)
                {
                    // Add returns false for a window object already in the set, so a rescan never
                    // subscribes it twice.
                    if (windows.Add(window))
                        Advise(window, typeof(IDWEBBROWSEREVENTS2).GUID, new BrowserSink(this));
                }
            }
        }

        private void Raise(EventHandler<string> handler, object url)
        {
            string folder = url is string text && Uri.TryCreate(text, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url as string;
            if (!string.IsNullOrEmpty(folder) && EngineWindows.IsPathUnder(path, folder))
                handler?.Invoke(this, folder);
        }

        public void Dispose()
        {
            foreach ((IConnectionPoint point, int cookie) in connections)
            {
                try
                {
                    // A COMException from one point is ignored so the remaining points are still
                    // unadvised.
                    point.Unadvise(cookie);
                }
                catch (COMException)
                {
                }
            }
            connections.Clear();
        }

        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        private class ShellWindowsSink : IDSHELLWINDOWSEVENTS
        {
            private readonly WindowsExplorer explorer;

            public ShellWindowsSink(WindowsExplorer explorer) => this.explorer = explorer;

            /// <summary>
            /// Every registration rescans all windows; the set keeps known ones from being
            /// subscribed again.
            /// </summary>
            public void WindowRegistered(int lCookie) => explorer.FollowWindows();

            public void WindowRevoked(int lCookie)
            {
            }
        }

        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        private class BrowserSink : IDWEBBROWSEREVENTS2
        {
            private readonly WindowsExplorer explorer;

            public BrowserSink(WindowsExplorer explorer) => this.explorer = explorer;

            public void NavigateComplete2(object pDisp, ref object URL) => explorer.Raise(explorer.FolderNavigation, URL);

            public void DocumentComplete(object pDisp, ref object URL) => explorer.Raise(explorer.FolderListing, URL);
        }
    }
}
