// Stand-in for the WinUIEx package, which the registry does not serve: only the window calls that
// the tray makes, each done through the Windows App SDK's AppWindow and OverlappedPresenter,
// or user32. Compiled into the tray's assembly.
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace WinUIEx
{
    internal static class WindowExtensions
    {
        /// <summary>Shows or hides the window in Alt+Tab and the taskbar.</summary>
        public static void SetIsShownInSwitchers(this Window window, bool value) => window.AppWindow.IsShownInSwitchers = value;

        public static void SetIsResizable(this Window window, bool value) => GetPresenter(window).IsResizable = value;

        public static void SetIsMaximizable(this Window window, bool value) => GetPresenter(window).IsMaximizable = value;

        public static void SetIsMinimizable(this Window window, bool value) => GetPresenter(window).IsMinimizable = value;

        public static void SetIsAlwaysOnTop(this Window window, bool value) => GetPresenter(window).IsAlwaysOnTop = value;

        /// <summary>Brings the window to the foreground; false when Windows refuses.</summary>
        public static bool SetForegroundWindow(this Window window) => SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>The window's overlapped presenter; the other presenters have none of these settings.</summary>
        internal static OverlappedPresenter GetPresenter(Window window) => window.AppWindow.Presenter as OverlappedPresenter ?? throw new NotSupportedException();
    }
}
