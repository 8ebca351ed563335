// What the XAML compiler generates for Tray.xaml on Windows: the named elements and
// InitializeComponent. Only for this type-check; the Windows build generates its own.
using Microsoft.UI.Xaml.Controls;

namespace GalsaZa.FileSystem.Windows.WinUI
{
    public sealed partial class Tray
    {
        /// <summary>
        /// Each field name must match an x:Name in Tray.xaml, or the code-behind fails to compile
        /// on Windows.
        /// </summary>
        private Grid ContentGrid;
        private TextBlock HeaderText;
        private TextBlock DriveName;
        private Image imgSync;
        private TextBlock tbSyncMessage;
        private CursorButton Pin;
        private CursorButton Unpin;
        private CursorButton ShowMenu;
        private AnimatedIcon AnimatedSettingsIcon;
        private MenuFlyout MainMenu;
        private MenuFlyoutItem SettingsMenu;
        private MenuFlyoutItem LoginMenu;
        private MenuFlyoutItem LogoutMenu;
        private MenuFlyoutItem FeedbackMenu;
        private MenuFlyoutItem StopSynchronization;
        private MenuFlyoutItem StartSynchronization;
        private MenuFlyoutItem Unmount;
        private MenuFlyoutItem MountNewDrive;
        private MenuFlyoutSubItem Debug;
        private MenuFlyoutItem Exit;
        private Grid RootGrid;
        private ScrollViewer svHistory;
        private ItemsRepeater FilesEvents;
        private TextBlock MountingText;
        private StackPanel FooterStackPanel;
        private Grid FooterGrid;
        private CursorButton OpenFolder;
        private CursorButton OpenRemoteStorage;

        /// <summary>
        /// Empty: nothing is loaded here and every field stays null, so this code must never run.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}
