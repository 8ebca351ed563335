// Stand-in for the WinUIEx package, which the registry does not serve: only the window calls that
// the tray makes, done through the Windows App SDK's OverlappedPresenter. Compiled into the
// tray's assembly.
using Microsoft.UI.Xaml;

namespace WinUIEx
{
    internal class WindowManager
    {
        private readonly Window window;

        private WindowManager(Window window) => this.window = window;

        public static WindowManager Get(Window window) => new WindowManager(window);

        /// <summary>Whether the window shows its title bar; the border stays as it is.</summary>
        public bool IsTitleBarVisible
        {
            get => WindowExtensions.GetPresenter(window).HasTitleBar;
            set => WindowExtensions.GetPresenter(window).SetBorderAndTitleBar(WindowExtensions.GetPresenter(window).HasBorder, value);
        }
    }
}
