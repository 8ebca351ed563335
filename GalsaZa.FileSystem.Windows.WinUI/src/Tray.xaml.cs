/*
 * Hosts a borderless popup window that slides up above the notification area and lists the sync
 * history of one mounted engine, along with the WinForms notify icon that opens it. Engine threads
 * push item and progress events onto a blocking queue. One background worker takes them in order,
 * posts each to the UI dispatcher, and waits while that work adds a new row or updates a matching
 * row in the bound view model. SetEngineAsync attaches or detaches the engine and starts or
 * cancels that worker, and the worker's cancellation source also decides whether the window may be
 * shown or hidden. To hide the window, the code parks it far above the screen rather than closing
 * it; losing activation parks it again unless it is pinned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Graphics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using WinUIEx;
using Windows.Storage.FileProperties;
using Windows.ApplicationModel.Resources;
using System.Runtime.InteropServices;
using GalsaZa.FileSystem.Windows.WinUI.ViewModels;

using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using GalsaZa.FileSystem.Extensions;

namespace GalsaZa.FileSystem.Windows.WinUI
{
    /// <summary>
    /// Windows 11 Style Tray
    /// </summary>
    public sealed partial class Tray : Window, IDisposable
    {
        /// <summary>
        /// Together with frameRate this sets the slide's frame count: 150 * 120 / 1000 = 18 steps.
        /// </summary>
        private const int animationDurationMs = 150;	// Animation duration.
        /// <summary>
        /// Also sets the pause between frames: 1000 / 120 = 8 ms by integer division, so the 19
        /// frames take about 150 ms plus the time spent moving the window.
        /// </summary>
        private const int frameRate = 120;				// Number of animation frames per second.

        /// <summary>
        /// X coordinate used by every window move, chosen so the right edge sits 30 px left of the
        /// primary work area's right edge; for a 1920 px work area and a 400 px window it is 1920 -
        /// 400 - 30 = 1490.
        /// </summary>
        private int leftOffset;							// To let tray hide out of the screen.
        /// <summary>
        /// Both minimums are logical sizes; Resize multiplies them by the window's DPI scale and
        /// clamps them to the work area.
        /// </summary>
        private const int windowWidth = 400;			// Minimum tray width working at 100% scale.
        private const int windowHeight = 658;			// Minimum tray height working at 100% scale.

        /// <summary>
        /// Window height after Resize, in physical pixels; the slide ends at screenHeight minus
        /// this value.
        /// </summary>
        private int actualHeight;
        /// <summary>
        /// Primary work area height captured in SetInitialVisualParameters; the slide starts from
        /// this Y, just below the visible area.
        /// </summary>
        private int screenHeight;
        /// <summary>
        /// Passed to the compare dialog; while it is null the resolve-conflict action does nothing.
        /// </summary>
        private Dictionary<string, string> compareSettings;
        /// <summary>
        /// Attached to the notify icon only while no engine is set, so right-clicking the icon then
        /// shows these WinForms items instead of the tray popup.
        /// </summary>
        private WinForms.ContextMenuStrip contextMenu;

        /// <summary>
        /// Gets or sets <see cref="Engine"/> value.
        /// <see cref="Engine"/> to work with.
        /// </summary>
        public EngineWindows Engine
        {
            get;
            private set;
        }
        /// <summary>
        /// Pixel threshold on the history scroll viewer's vertical offset: a new row scrolls the
        /// list back to the top only when the user is within 5 px of it.
        /// </summary>
        private const int maxScrollPositionToPerformAutoScroll = 5;
        /// <summary>
        /// Background worker that drains eventsQueue; it is null while no engine is attached.
        /// </summary>
        private Task handlerEngineEventsTask = null;
        /// <summary>
        /// Cancelled when the engine is detached or the window closes; HideWindow and
        /// ShowWithAnimation also read it to tell whether the attached engine is still live.
        /// </summary>
        private CancellationTokenSource engineEventsTaskCancellationTokenSource = null;
        /// <summary>
        /// Captured in the constructor, so it belongs to the thread that created the tray; handlers
        /// that change XAML elements post their work through it.
        /// </summary>
        private readonly DispatcherQueue dispatcherQueue;
        /// <summary>
        /// Gets or sets <see cref="Pinned"/> value.
        /// Indicates whether application window is pinned or not.
        /// </summary>
        public bool Pinned { get; set; }

        /// <summary>
        /// Created in the constructor; ShowMountingTray and Dispose dispose it together with its
        /// context menu.
        /// </summary>
        private WinForms.NotifyIcon notifyIcon;

        /// <summary>
        /// Provides access to <see cref="notifyIcon"/>.
        /// </summary>
        public WinForms.NotifyIcon NotifyIcon
        {
            get { return notifyIcon; }
        }

        /// <summary>
        /// Main Flyout.
        /// </summary>
        public MenuFlyout MainMenuFlyout 
        {
            get { return MainMenu; }
        }

        /// <summary>
        /// Drive name text.
        /// </summary>
        public string DriveNameText
        {
            get
            {
                return DriveName.Text;
            }
            set
            {
                DriveName.Text = value; 
            }
        }

        /// <summary>
        /// Holds the possibly shortened text, so the engine state handlers can append a status
        /// suffix to it.
        /// </summary>
        private string notifyIconText;
        /// <summary>
        /// Tray icon text.
        /// </summary>
        public string NotifyIconText
        {
            get
            {
                return notifyIconText;
            }
            set
            {
                // Text longer than 90 characters is cut to its first 90 and given "...", making it
                // 93 long; null passes through unchanged because the null-conditional comparison
                // is false.
                notifyIconText = value?.Length > 90 ? value.Substring(0, 90) + "..." : value;
                notifyIcon.Text = notifyIconText;
            }
        }

        // If mounting we hide the tray so we can't use the visibility of the window to determine if the window is visible.
        private bool mountingMode = false;

        /// <summary>
        /// Tray header text.
        /// </summary>
        public string Header
        {
            get
            {
                return HeaderText.Text;
            }
            set
            {
                HeaderText.Text = value;
            }
        }

        /// <summary>
        /// Debug menu.
        /// </summary>
        public MenuFlyoutSubItem DebugMenu
        {
            get { return Debug; }
        }

        /// <summary>
        /// MountNewDrive menu.
        /// </summary>
        public MenuFlyoutItem MountNewDriveMenu
        {
            get { return MountNewDrive; }
        }

        /// <summary>
        /// Show settings menu.
        /// </summary>
        public MenuFlyoutItem ShowSettingsMenu
        {
            get { return SettingsMenu; }
        }

        /// <summary>
        /// Unmount menu.
        /// </summary>
        public MenuFlyoutItem UnmountMenu
        {
            get { return Unmount; }
        }

        /// <summary>
        /// Start synchronization menu.
        /// </summary>
        public MenuFlyoutItem StartSynchronizationMenu
        {
            get { return StartSynchronization; }
        }

        /// <summary>
        /// Stop synchronization menu.
        /// </summary>
        public MenuFlyoutItem StopSynchronizationMenu
        {
            get { return StopSynchronization; }
        }

        /// <summary>
        /// Show feedback menu.
        /// </summary>
        public MenuFlyoutItem ShowFeedbackMenu
        {
            get { return FeedbackMenu; }
        }

        /// <summary>
        /// Login menu.
        /// </summary>
        public MenuFlyoutItem LoginMenuItem
        {
            get { return LoginMenu; }
        }

        /// <summary>
        /// Logout menu.
        /// </summary>
        public MenuFlyoutItem LogoutMenuItem
        {
            get { return LogoutMenu; }
        }

        /// <summary>
        /// Open Folder button.
        /// </summary>
        public Button OpenFolderButton
        {
            get { return OpenFolder; }
        }

        /// <summary>
        /// Open Remote Storage button.
        /// </summary>
        public Button ViewOnlineButton
        {
            get { return OpenRemoteStorage; }
        }

        /// <summary>
        /// Request support tray icon context menu.
        /// </summary>
        public WinForms.ToolStripMenuItem RequestSupportContextMenu { get; set; }

        /// <summary>
        /// Mount new drive tray icon context menu.
        /// </summary>
        public WinForms.ToolStripMenuItem MountNewDriveContextMenu { get; set; }

        /// <summary>
        /// Hide/show log tray icon context menu.
        /// </summary>
        public WinForms.ToolStripMenuItem HideShowLogContextMenu { get; set; }

        /// <summary>
        /// Enable/disable debug logging tray icon context menu.
        /// </summary>
        public WinForms.ToolStripMenuItem EnableDisableDebugLoggingContextMenu { get; set; }

        /// <summary>
        /// Open log file tray icon context menu.
        /// </summary>
        public WinForms.ToolStripMenuItem OpenLogFileContextMenu { get; set; }

        /// <summary>
        /// Removes all items from the main menu.
        /// </summary>
        public void ClearMainMenu()
        {
            MainMenu.Items.Clear();
        }

        /// <summary>
        /// Hides the footer.
        /// </summary>
        public void HideFooter()
        {
            FooterStackPanel.Visibility = Visibility.Collapsed;
            // Row 2 of the root grid holds the footer; setting its height to zero means the
            // collapsed footer leaves no gap.
            RootGrid.RowDefinitions[2].Height = new GridLength(0);
        }

        /// <summary>
        /// Indicates whether view online button and menus are visible.
        /// </summary>
        public bool ViewOnlineMenusVisible
        {
            get
            {
                // Reports visible when either the footer button or the per-row view-online action
                // is visible.
                return ViewOnlineButton.Visibility == Visibility.Visible || filesEventsViewModel.ViewItemOnlineVisibility == Visibility.Visible;
            }
            set
            {
                ViewOnlineButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // Column 1 of the footer grid holds the button, so it gets a star width when shown
                // and zero width when hidden.
                FooterGrid.ColumnDefinitions[1].Width = value ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                filesEventsViewModel.ViewItemOnlineVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Maximum number of items in the tray history.
        /// </summary>
        public int? TrayMaxHistoryItems { get; set; }

        /// <summary>
        /// Bound in the constructor as the DataContext of the history list; LineItems is kept
        /// newest first.
        /// </summary>
        private readonly FilesEventsViewModel filesEventsViewModel = new FilesEventsViewModel();

        /// <summary>
        /// Unbounded queue between the engine callbacks, which add from their own threads, and the
        /// single worker in CreateHandlerEventsTask, which takes; the kind separates progress
        /// updates from completed changes.
        /// </summary>
        private BlockingCollection<(ItemsChangeEventArgs, EngineEventKind)> eventsQueue = new BlockingCollection<(ItemsChangeEventArgs, EngineEventKind)>();

        /// <summary>
        /// Returns the DPI of the monitor the window is on, 96 at 100% scale; Resize turns it into
        /// a percentage.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Creates tray window.
        /// </summary>
        public Tray()
        {
            // Loads the localized labels for the notify icon's context menu.
            ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");
            // Taken first, so handlers that later run on engine threads can post back to this UI
            // thread.
            dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            this.InitializeComponent();

            this.SetIsShownInSwitchers(false);   // Hide window from task switchers.
            // Parks and sizes the window before Activate, so activation does not bring it into
            // view.
            SetInitialVisualParameters();
            AddAnimationHandlers();

            // Activates the window while it is still parked at y -10000, so it stays out of sight
            // until ShowWithAnimation moves it.
            Activate();

            // Idle drive icon; once an engine is attached, the handlers set in SetEngineAsync swap
            // it for the paused or syncing icon as states change.
            Drawing.Icon icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Images/drive.ico"));

            notifyIcon = new WinForms.NotifyIcon() 
            { 
                Icon = icon,
                Text = NotifyIconText,
                Visible = true
            };

            contextMenu = new WinForms.ContextMenuStrip();
            RequestSupportContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("RequestSupport/Text"));
            contextMenu.Items.Add(RequestSupportContextMenu);
            MountNewDriveContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("MountNewDrive/Text"));
            contextMenu.Items.Add(MountNewDriveContextMenu);


            //Debug
            var debugContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("DebugMenu/Text"));
            // The debug items are exposed through public properties, so their captions and click
            // handlers can be set from outside this class.
            HideShowLogContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("HideLog"));
            debugContextMenu.DropDownItems.Add(HideShowLogContextMenu);
            EnableDisableDebugLoggingContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("EnableDebugLogging"));
            debugContextMenu.DropDownItems.Add(EnableDisableDebugLoggingContextMenu);
            OpenLogFileContextMenu = new WinForms.ToolStripMenuItem(resourceLoader.GetString("OpenLogFile/Text"));
            debugContextMenu.DropDownItems.Add(OpenLogFileContextMenu);

            contextMenu.Items.Add(debugContextMenu);

            // Exit first closes the window, which raises Closed so that TrayClosed cancels and
            // waits for the worker, and then exits the application.
            contextMenu.Items.Add(resourceLoader.GetString("Exit/Text"), null, (_, _) =>
            {
                this.Close();
                Application.Current.Exit();
            });

            // Escape pressed in the window content reaches RootContent_KeyDown, which hides and
            // unpins the tray.
            if (this.Content != null)
            {
                this.Content.KeyDown += RootContent_KeyDown;
            }
            this.FilesEvents.DataContext = filesEventsViewModel;

            Closed += TrayClosed;
            Activated += TrayActivated;
            // With an engine attached and the tray unpinned, any click on the icon slides the tray
            // in, and a right click also opens the main menu.
            notifyIcon.MouseClick += (_, e) =>
            {
                if(Engine != null && !Pinned)
                {
                    ShowWithAnimation(e.Button == WinForms.MouseButtons.Right);
                }
            };

            // Both menu items run the same toggle, which picks start or stop from Engine.State
            // rather than from which item was clicked.
            StartSynchronizationMenu.Click +=  (object sender, RoutedEventArgs e) =>
            {
                TrayStartStopSynchronizationClick();
            };
            StopSynchronizationMenu.Click += (object sender, RoutedEventArgs e) =>
            {
                TrayStartStopSynchronizationClick();
            };
        }

        /// <summary>
        /// SetEngineAsync contains no await, so its work has already run by the time Wait returns,
        /// and the constructor finishes with the engine attached.
        /// </summary>
        public Tray(EngineWindows engine, Dictionary<string, string> compareSettings, int? trayMaxHistoryItems) : this()
        {
            SetEngineAsync(engine, compareSettings, trayMaxHistoryItems).Wait();
        }
        /// <summary>
        /// Turns the window into a status panel for a drive being mounted: the notify icon goes
        /// away, the pin, menu, footer and history are hidden, and the mounting message is shown.
        /// </summary>
        internal void ShowMountingTray()
        {
            // HideWindow checks this flag, so the panel can still be parked off screen even though
            // no engine is attached.
            mountingMode = true;

            notifyIcon?.ContextMenuStrip?.Dispose();
            notifyIcon?.Dispose();
            
            // Pinned also stops TrayActivated from hiding the panel when it loses focus.
            Pinned = true; // Don't want animation to run when starting the tray over mounting.
            Pin.Visibility = Visibility.Collapsed;
            ShowMenu.Visibility = Visibility.Collapsed;
            HideFooter();
            svHistory.Visibility= Visibility.Collapsed;
            ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");
            tbSyncMessage.Text = resourceLoader.GetString("MountingDriveStatus");
            MountingText.Visibility = Visibility.Visible;

            // Recomputes size and offsets, then places the panel at its final position at once
            // instead of sliding it in.
            SetInitialVisualParameters();
            SetFinalPosition();
        }

        /// <summary>
        /// Attaches a mounted engine or, when given null, detaches the current one; Engine is
        /// assigned last, so during the detach branch Engine still holds the old engine.
        /// </summary>
        public async Task SetEngineAsync(EngineWindows engine, Dictionary<string, string> compareSettings, int? trayMaxHistoryItems)
        {
            ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");

            // Three icons for idle, stopped and syncing; with an engine the handlers below keep
            // all three, and without one the two unused icons are disposed at once.
            Drawing.Icon startedIcon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Images/drive.ico"));
            Drawing.Icon stoppedIcon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Images/drivepause.ico"));
            Drawing.Icon syncIcon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Images/drivesync.ico"));

            if (engine != null)
            {
                // Each engine gets a fresh cancellation source and worker; the source must exist
                // before Engine is set, because ShowWithAnimation and HideWindow read it whenever
                // Engine is non-null.
                engineEventsTaskCancellationTokenSource = new CancellationTokenSource();
                handlerEngineEventsTask = CreateHandlerEventsTask(engineEventsTaskCancellationTokenSource.Token);
                engine.StateChanged += EngineStateChanged;
                engine.ItemsChanged += EngineItemsChanged;
                engine.ItemsProgress += EngineItemsProgress;
                engine.SyncService.StateChanged += SyncServiceStateChanged;
                // Updates the notify icon on the thread that raises the event; any state other
                // than Stopped shows the idle icon and text.
                engine.StateChanged += (Engine _, Engine.StateChangeEventArgs e) =>
                {
                    if (e.NewState == EngineState.Stopped)
                    {
                        notifyIcon.Icon = stoppedIcon;
                        notifyIcon.Text = NotifyIconText + " - " + resourceLoader.GetString("SynchronizationStopped");
                    }
                    else
                    {
                        notifyIcon.Icon = startedIcon;
                        notifyIcon.Text = NotifyIconText + " - " + resourceLoader.GetString("Idle");
                    }
                };
                // Any sync state other than Synchronizing returns the icon to idle, so the icon
                // switches back when a sync ends.
                engine.SyncService.StateChanged += (object _, SynchEventArgs e) =>
                {
                    if (e.NewState == SynchronizationState.Synchronizing)
                    {
                        notifyIcon.Icon = syncIcon;
                        notifyIcon.Text = NotifyIconText + " - " + resourceLoader.GetString("Synching");
                    }
                    else
                    {
                        notifyIcon.Icon = startedIcon;
                        notifyIcon.Text = NotifyIconText + " - " + resourceLoader.GetString("Idle");
                    }
                };
                // Removing the WinForms menu lets a right click open the tray and its XAML menu
                // instead.
                notifyIcon.ContextMenuStrip = null;
            }
            else
            {
                if (Pinned)
                {
                    // Unpins first, so the tray can light-dismiss again once another engine is
                    // attached.
                    PinUnpinClicked(null, null);
                }
                // Must run before the cancellation below, because HideWindow only moves the window
                // while the worker's token is not yet cancelled.
                HideWindow();
                stoppedIcon.Dispose();
                syncIcon.Dispose();
                notifyIcon.Icon = startedIcon;
                notifyIcon.Text = NotifyIconText;
                notifyIcon.ContextMenuStrip = contextMenu;

                // Engine being set to null, clean-up.
                engineEventsTaskCancellationTokenSource?.Cancel();
                // Cancelling ends both the worker's Take and its wait on the UI thread, so this
                // Wait returns once the loop exits, and the history is cleared only after that.
                handlerEngineEventsTask?.Wait();
                filesEventsViewModel.LineItems.Clear(); // Clean up history on unmount.
                // Scrolls back to the top, so the next engine's history starts at the newest row.
                svHistory.ChangeView(null, 0, null, false);
                // Both are cleared, so a later attach creates new ones.
                engineEventsTaskCancellationTokenSource = null;
                handlerEngineEventsTask = null;
            }
            this.compareSettings = compareSettings;
            TrayMaxHistoryItems = trayMaxHistoryItems;
            Engine = engine;
        }

        /// <summary>
        /// Toggles synchronization: a running engine is stopped, a stopped engine is started on a
        /// thread-pool thread, and any other state is left alone.
        /// </summary>
        private async void TrayStartStopSynchronizationClick()
        {
            if (Engine != null)
            {
                try
                {
                    switch (Engine.State)
                    {
                        case EngineState.Running:
                            await Engine.StopAsync();
                            break;
                        case EngineState.Stopped:
                            await Task.Run(async () =>
                            {
                                // Runs on the thread pool, so the start work does not run on the
                                // UI thread that raised the click.
                                await Engine.StartAsync(true);
                            });
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // State is read again after the failure to word the message, so it says Stop
                    // while the engine still reports Running and Start otherwise.
                    Engine.Logger.LogError(
                        $"Engine {             ( Engine.State == EngineState.Running ? "Stop" : "Start" )
                                } failed.", Engine.Path, null, ex);
                }
            }
        }
        private void RootContent_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Escape hides the tray and, if it was pinned, unpins it so it light-dismisses again.
            if (e.Key == global::Windows.System.VirtualKey.Escape)
            {
                HideWindow();
                if (Pinned)
                {
                    PinUnpinClicked(null, null);
                }
            }
        }
        /// <summary>
        /// Parks the window at y -10000, fixes its chrome and sizes it for the current DPI, then
        /// caches leftOffset, actualHeight and screenHeight from the resulting size for the slide
        /// and the final placement.
        /// </summary>
        private void SetInitialVisualParameters()
        {
            AppWindow.Move(new PointInt32(leftOffset, -10000));
            this.SetIsResizable(false);
            this.SetIsMaximizable(false);
            this.SetIsMinimizable(false);
            WindowManager.Get(this).IsTitleBarVisible = false;
            Resize(windowWidth, windowHeight);
            // Computed from AppWindow.Size after Resize, so it uses the DPI-scaled physical width.
            leftOffset = DisplayArea.Primary.WorkArea.Width - AppWindow.Size.Width - 30;
            actualHeight = AppWindow.Size.Height;
            screenHeight = DisplayArea.Primary.WorkArea.Height;
        }

        private void SetFinalPosition()
        {
            // The target Y sits 8 px lower than a fully fitting top; for a 1040 px work area and a
            // 658 px window it is 1040 - 658 + 8 = 390.
            AppWindow.Move(new PointInt32(leftOffset, screenHeight - actualHeight + 8));
            this.SetForegroundWindow();
            // Topmost keeps the tray above other windows while it is shown; HideWindow turns it
            // off again.
            this.SetIsAlwaysOnTop(true);
        }

        /// <summary>
        /// Slides the tray up from the bottom of the primary work area, moving it once per frame
        /// and sleeping between frames on the calling thread, then places it at the final position
        /// and optionally opens the main menu.
        /// </summary>
        public void ShowWithAnimation(bool openMenu)
        {
            int fromY = 0;
            int toY = 0;
            int steps = -1;
            // Without a live engine steps stays -1, so the loop below never runs and nothing
            // moves.
            if (Engine != null && !engineEventsTaskCancellationTokenSource.IsCancellationRequested)
            {
                AppWindow.Move(new PointInt32(leftOffset, DisplayArea.Primary.WorkArea.Height));
                this.SetForegroundWindow();
                fromY = screenHeight;
                toY = screenHeight - actualHeight + 8; // Border shadow padding.
                // Frames are capped at frameRate; with these constants the result is min(120, 18)
                // = 18.
                steps = Math.Min(frameRate, animationDurationMs * frameRate / 1000);
            }

            int interval = 1000 / frameRate;
            for (int i = 0; i <= steps; i++)
            {
                // Rechecked on each frame, so detaching the engine mid-slide stops any further
                // moves.
                if (Engine != null && !engineEventsTaskCancellationTokenSource.IsCancellationRequested)
                {
                    // Fraction from 0 to 1 along the slide; with fromY 1040, toY 390 and 18 steps,
                    // i = 9 gives 0.5 and Y = 1040 + (390 - 1040) * 0.5 = 715.
                    double normalizedStep = (double)i / steps;

                    var newY = (int)(fromY + (toY - fromY) * normalizedStep);
                    AppWindow.Move(new PointInt32(leftOffset, newY));
                    Thread.Sleep(interval);
                }
            }
            if (Engine != null && !engineEventsTaskCancellationTokenSource.IsCancellationRequested)
            {
                // Places the window exactly at the target, which also brings it to the foreground
                // and makes it topmost.
                SetFinalPosition();
                
                // Open menu we did not open it yet.
                if (openMenu)
                {
                    // In the right-click case, the main menu opens anchored to the menu button.
                    this.MainMenu.ShowAt(this.ShowMenu);
                }
            }
        }
        /// <summary>
        /// Occurs when user clicks Open In Remote Storage button or menu.
        /// </summary>
        public event Action<FileEventViewModel> ViewItemOnlineClick;

        /// <summary>
        /// Occurs when user clicks Error Description button or menu.
        /// </summary>
        public event Action<FileEventViewModel> ErrorDescriptionClick;

        /// <summary>
        /// Occurs when user clicks Resolve Conflict Description button or menu.
        /// </summary>
        public event Action<FileEventViewModel> ResolveConflictClick;

        /// <summary>
        /// Deep Compare dialog.
        /// </summary>
        /// <param name="fileEvent">File event to compare.</param>
        private void ShowCompareDialog(FileEventViewModel fileEvent)
        {
            // Does nothing without an engine or compare settings; the dialog is built through the
            // dispatcher so that it is created on the UI thread.
            if (Engine != null && compareSettings != null)
            {
                ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");

                dispatcherQueue.TryEnqueue((() =>
                {
                    new Dialogs.Compare(fileEvent.Path, Engine, compareSettings, Header).Show();
                }
                ));
            }
        }
        /// <summary>
        /// Runs on the sync service's thread and posts the header image style and message to the UI
        /// thread: one pair for Synchronizing, one for Stopped, and the synchronized pair for any
        /// other state.
        /// </summary>
        private void SyncServiceStateChanged(object sender, SynchEventArgs e)
        {
            dispatcherQueue.TryEnqueue((() =>
            {
                ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");
                if (e.NewState == SynchronizationState.Synchronizing)
                {
                    imgSync.Style = (Style)ContentGrid.Resources["TrayHeaderBottomImageSyncStyle"];
                    tbSyncMessage.Text = resourceLoader.GetString("FilesSynching");
                }
                else if (e.NewState == SynchronizationState.Stopped)
                {
                    imgSync.Style = (Style)ContentGrid.Resources["TrayHeaderBottomImagePauseStyle"];
                    tbSyncMessage.Text = resourceLoader.GetString("FilesSynchronizationPaused");
                }
                else
                {
                    imgSync.Style = (Style)ContentGrid.Resources["TrayHeaderBottomImageStyle"];
                    tbSyncMessage.Text = resourceLoader.GetString("FilesSynchronized");
                }
            }));
        }


        /// <summary>
        /// Called on the engine's thread; only events that pass the filter enter the queue, and the
        /// worker renders them later.
        /// </summary>
        private void EngineItemsChanged(Engine sender, ItemsChangeEventArgs e)
        {
            if (ShouldShowEventInTray(e))
            { 
                // We want to show only errors and success and cancelled cases after successful operations.
                eventsQueue.Add((e, EngineEventKind.ItemsChanged));
            }
        }

        /// <summary>
        /// Drops CloseRead and RefreshItem events, and drops any unsuccessful result unless its
        /// status is Cancelled, Reject or InvalidConflictSolution.
        /// </summary>
        private bool ShouldShowEventInTray(ItemsChangeEventArgs e)
        {
            return
                e.OperationType != OperationType.CloseRead &&
                e.OperationType != OperationType.RefreshItem &&   // NOT Show internal refesh
                (e.Result.IsSuccess || e.Result.Status == OperationStatus.Cancelled || e.Result.Status == OperationStatus.Reject || e.Result.Status == OperationStatus.InvalidConflictSolution);
        }

        /// <summary>
        /// Progress events are queued without filtering; they travel as ItemsChangeEventArgs and
        /// are cast back by kind in ProcessEngineEventAsync.
        /// </summary>
        private void EngineItemsProgress(Engine sender, ItemsChangeProgressEventArgs e)
        {
            eventsQueue.Add((e, EngineEventKind.ItemsProgress));
        }

        /// <summary>
        /// Single consumer: Take blocks until an event arrives or the token is cancelled, and
        /// cancellation surfaces as OperationCanceledException, which is caught so the task ends
        /// normally.
        /// </summary>
        private Task CreateHandlerEventsTask(CancellationToken cancelationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    while (!cancelationToken.IsCancellationRequested)
                    {
                        ProcessEngineEventAsync(eventsQueue.Take(cancelationToken), cancelationToken);
                    }
                }
                catch (OperationCanceledException) { }
            }, cancelationToken);
        }

        /// <summary>
        /// Runs on the worker thread and hands one event to the UI thread, which works out
        /// progress, picks the rows to render, then updates a matching row or inserts a new one at
        /// the top.
        /// </summary>
        private void ProcessEngineEventAsync((ItemsChangeEventArgs e, EngineEventKind kind) eventData, CancellationToken cancelationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            dispatcherQueue.TryEnqueue(async () =>
            {
                // An event still queued when the worker was cancelled (unmount or close) is not
                // rendered.
                if (cancelationToken.IsCancellationRequested)
                {
                    tcs.SetResult(false);
                    return;
                }

                ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");

                // Progress.
                string progressString = string.Empty;
                // The defaults describe a finished event with no progress bar; only MoveTo and
                // Populate events can change them.
                long progressPercent = 0;
                bool isCompleted = true;
                bool isEventWithProgress = eventData.e.OperationType == OperationType.MoveTo ||
                     eventData.e.OperationType == OperationType.Populate;

                if (isEventWithProgress)
                {
                    if (eventData.kind == EngineEventKind.ItemsProgress)
                    {
                        // The cast matches because EngineItemsProgress is the only place that
                        // queues events of this kind.
                        var progressEvent = eventData.e as ItemsChangeProgressEventArgs;
                        // MoveTo progress is in bytes and shown with FormatBytes; Populate
                        // progress is shown as raw counts.
                        progressString = eventData.e.OperationType == OperationType.MoveTo ?
                            $"{progressEvent.Position.FormatBytes()} of {progressEvent.Length.FormatBytes()}" :
                            $"{progressEvent.Position} of {progressEvent.Length}";
                        // Integer percentage: Position 250 of Length 1000 gives 25, and a zero
                        // Length gives 0 instead of a division by zero.
                        progressPercent = progressEvent.Length > 0 ? progressEvent.Position * 100 / progressEvent.Length : 0;
                        isCompleted = false;
                    }
                    else
                    {
                        // A completed change for a progress-capable operation closes the row that
                        // its progress events opened.
                        isCompleted = true;
                    }
                }

                // Separate events for file AND folder if operation occured on folder.
                // To display them on separate rows.
                var itemsToRender = eventData.e.OperationType == OperationType.Populate ? new[] { eventData.e.Parent } : eventData.e.Items;
                // A Populate event renders its parent folder as one row, not one row per populated
                // item.
                foreach (var engineItem in itemsToRender)
                {
                    // NewPath is set for moves, so the row shows where the item ended up.
                    var actualPath = engineItem.NewPath ?? engineItem.Path;
                    string actualFileName = Path.GetFileName(actualPath);
                    // In-progress rows and Populate rows get no folder name.
                    string actualFolderName = isCompleted && eventData.e.OperationType != OperationType.Populate ? Path.GetDirectoryName(actualPath) : null;

                    // The engine's root itself is shown under the localized Root name instead of
                    // its file name.
                    if (actualPath == Engine?.Path)
                    {
                        actualFileName =  resourceLoader.GetString("Root");
                    }


                    // With engine path X:\Drive\, the item X:\Drive\a.txt has folder X:\Drive,
                    // which matches the trimmed root and shows Root, while X:\Drive\docs\a.txt
                    // shows docs.
                    string folderNameShowing = string.IsNullOrEmpty(actualFolderName) ? null : actualFolderName == Engine?.Path?.TrimEnd('\\') ?
                        resourceLoader.GetString("Root") : Path.GetFileName(actualFolderName);

                    // Find existing item to modify instead of adding new.
                    FileEventViewModel existingItem = null;
                    // We should only modify events that are cathegorized as Progress OR Unmounted OR Create
                    if (isEventWithProgress || eventData.e.OperationType == OperationType.Unmounted || eventData.e.OperationType == OperationType.Create)
                    {
                        // A row matches when it has the same operation, or is a MoveTo row
                        // followed by a Create, for the same path and direction, and is either
                        // still in progress or was updated within the last second; a finished row
                        // older than that gets a new row instead.
                        existingItem = filesEventsViewModel.LineItems.FirstOrDefault(li =>
                            (
                                li.OperationType == eventData.e.OperationType ||
                                (eventData.e.OperationType == OperationType.Create && li.OperationType == OperationType.MoveTo)
                            ) &&
                            li.Path == actualPath &&
                            eventData.e.Direction == li.Direction &&
                            (!li.IsCompleted || ((DateTime.Now - li.Time).TotalSeconds <= 1)));
                    }

                    if (existingItem == null)
                    {
                        // Awaits the thumbnail and icon lookups on the UI thread before the row is
                        // inserted.
                        await AddNewEventRow(eventData.e, eventData.kind, engineItem, actualFileName, progressString, progressPercent, isCompleted, folderNameShowing);
                    }
                    else
                    {
                        await ModifyExistingEventRow(eventData.e, eventData.kind, existingItem, progressString, progressPercent, isCompleted, folderNameShowing);
                    }

                }

                // Rows are inserted at index 0, so scrolling to offset 0 keeps the newest row in
                // view, but only if the user has not scrolled away.
                if (svHistory.VerticalOffset <= maxScrollPositionToPerformAutoScroll)
                {
                    svHistory.ChangeView(null, 0, null, false);
                }

                // Releases the worker so it can take the next event.
                tcs.SetResult(true);
            });
            // Blocks the background worker until the UI thread has rendered this event, so rows
            // are applied one at a time, in queue order. Cancelling ends the wait, so the UI thread
            // can wait for the worker while this delegate is still queued behind it.
            tcs.Task.Wait(cancelationToken);
        }


        /// <summary>
        /// Overwrites a matched row with the latest event while keeping its path, file name and
        /// thumbnail.
        /// </summary>
        private async Task ModifyExistingEventRow(ItemsChangeEventArgs e, EngineEventKind kind, FileEventViewModel existingItem, string progressString, long progressPercent, bool isCompleted, string folderNameShowing)
        {
            // Captured before OperationType is overwritten; for example, a MoveTo row completed by
            // a Create must switch to the Create icon.
            bool operationTypeChanged = existingItem.OperationType != e.OperationType;

            existingItem.OperationType = e.OperationType;
            existingItem.FolderName = folderNameShowing;
            existingItem.ProgressText = progressString;
            existingItem.ProgressPercent = progressPercent;
            existingItem.IsCompleted = isCompleted;
            existingItem.Time = DateTime.Now;
            existingItem.ProgressVisibility = isCompleted ? Visibility.Collapsed : Visibility.Visible;
            // Progress events and successes clear the error text; a failure uses the exception
            // message, then the result message, then an empty string.
            existingItem.ErrorMessage = (kind != EngineEventKind.ItemsProgress && !e.Result.IsSuccess) ? (e.Result.Exception?.Message ?? e.Result.Message ?? string.Empty).Trim() : null;
            existingItem.ComponentName = e.ComponentName;
            existingItem.NotificationTime = e.NotificationTime;
            // Progress updates carry no result history, so the row's history becomes an empty list
            // until the completing event arrives.
            existingItem.History = kind != EngineEventKind.ItemsProgress ? e.Result.History : new List<OperationResult>();
            existingItem.ExceptionStackTrace = e.Result?.Exception?.StackTrace;

            // The overlay is recomputed only for a failed change or a change of operation;
            // progress updates keep the existing icon.
            if ((kind == EngineEventKind.ItemsChanged && !e.Result.IsSuccess) || operationTypeChanged)
            {
                existingItem.MainOverlayIcon = await GetMainOverlayIconAsync(e.OperationType, e.Direction, e.Result?.Status, kind);
            }

            // Progress updates report Success, so an in-progress row never shows a failure status.
            existingItem.OperationStatus = kind != EngineEventKind.ItemsProgress ? e.Result.Status : OperationStatus.Success;
        }

        /// <summary>
        /// Builds a new row and puts it first, after trimming the history to make room for it.
        /// </summary>
        private async Task AddNewEventRow(ItemsChangeEventArgs e, EngineEventKind kind, ChangeEventItem engineItem, string fileNameShowing, string progressString, long progressPercent, bool isCompleted, string folderNameShowing)
        {
            // Trimming first means the list holds at most TrayMaxHistoryItems rows after the
            // insert: with a limit of 3 and 3 rows, one is removed and the new row brings the
            // count back to 3.
            CleanupHistoryItems();

            string actualPath = engineItem.NewPath ?? engineItem.Path;

            var eventItem = new FileEventViewModel()
            {
                ParentModel = filesEventsViewModel,
                InitialPath = engineItem.Path,
                Path = actualPath,
                FileName = fileNameShowing,
                FolderName = folderNameShowing,
                OperationType = e.OperationType,
                ProgressText = progressString,
                ProgressPercent = progressPercent,
                Time = DateTime.Now,
                IsCompleted = isCompleted,
                ProgressVisibility = isCompleted ? Visibility.Collapsed : Visibility.Visible,
                Direction = e.Direction,
                Thumbnail = await GetThumbnailAsync(engineItem),
                MainOverlayIcon = await GetMainOverlayIconAsync(e.OperationType, e.Direction, e.Result?.Status, kind),
                SyncTypeOverlayIcon = await GetSyncTypeOverlayIconAsync(e.Direction),
                ComponentName = e.ComponentName,
                NotificationTime = e.NotificationTime,
                History = kind != EngineEventKind.ItemsProgress ? e.Result.History : new List<OperationResult>(),
                ExceptionStackTrace = e.Result?.Exception?.StackTrace,
                ErrorMessage = (kind != EngineEventKind.ItemsProgress && !e.Result.IsSuccess) ? (e.Result.Exception?.Message ?? e.Result.Message ?? string.Empty).Trim() : null,
                OperationStatus = kind != EngineEventKind.ItemsProgress ? e.Result.Status : OperationStatus.Success,
            };

            filesEventsViewModel.LineItems.Insert(0, eventItem);
        }


        /// <summary>
        /// Removes the oldest rows, which are at the end of the list, until fewer than
        /// TrayMaxHistoryItems remain; a null limit keeps every row.
        /// </summary>
        public void CleanupHistoryItems()
        {
            if (TrayMaxHistoryItems != null)
            {
                while (filesEventsViewModel.LineItems.Count >= TrayMaxHistoryItems)
                {
                    // Making sure we do not throw an exception when removing an item that does not exist.
                    if (filesEventsViewModel.LineItems.Count - 1 >= 0)
                    {
                        filesEventsViewModel.LineItems.RemoveAt(filesEventsViewModel.LineItems.Count - 1);
                    }
                    else
                    {
                        // With a limit of zero or less, Count stays at or above the limit even
                        // after the list empties, so this break is what ends the loop.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Posts to the UI thread; Stopped shows only the Start item, and every other state shows
        /// only the Stop item.
        /// </summary>
        private void EngineStateChanged(Engine engine, Engine.StateChangeEventArgs e)
        {
            dispatcherQueue.TryEnqueue(() =>
            {
                if (e.NewState == EngineState.Stopped)
                {
                    StopSynchronization.Visibility = Visibility.Collapsed;
                    StartSynchronization.Visibility = Visibility.Visible;
                }
                else
                {
                    StartSynchronization.Visibility = Visibility.Collapsed;
                    StopSynchronization.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Gives the tray light-dismiss behaviour: losing activation parks it unless it is pinned.
        /// </summary>
        private void TrayActivated(object sender, WindowActivatedEventArgs args)
        {
            if (!Pinned)
            {
                if (args.WindowActivationState == WindowActivationState.Deactivated)
                {
                    // Window deactivated, possibly lost focus, hiding the window.
                    HideWindow();
                }
            }
        }
        /// <summary>
        /// Registered with handledEventsToo set to true, so the button's own handling of pointer
        /// events does not keep these handlers from running.
        /// </summary>
        private void AddAnimationHandlers()
        {
            ShowMenu.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ShowMenuPointerPressed), true);
            ShowMenu.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(ShowMenuPointerReleased), true);
        }

        /// <summary>
        /// Cancels first so the worker's Take and UI wait end, then removes the pointer handlers,
        /// and only then blocks until the worker task has finished.
        /// </summary>
        private void TrayClosed(object sender, WindowEventArgs args)
         {
            engineEventsTaskCancellationTokenSource?.Cancel();
            // A new delegate for the same instance method compares equal to the one added, so this
            // removes the registered handler.
            ShowMenu.RemoveHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ShowMenuPointerPressed));
            ShowMenu.RemoveHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(ShowMenuPointerReleased));

            handlerEngineEventsTask?.Wait();
        }

        private void OnMenuButtonClicked(object sender, RoutedEventArgs e)
        {
            MainMenu.ShowAt(ShowMenu);
        }

        private void ShowMenuPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Looks up the animated icon in the button's visual tree by name on each press and
            // sets its visual state.
            AnimatedIcon.SetState(FindChildByName(ShowMenu, "AnimatedSettingsIcon"), "Normal");
        }

        private void ShowMenuPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // The same lookup on release, setting the other state name.
            AnimatedIcon.SetState(FindChildByName(ShowMenu, "AnimatedSettingsIcon"), "Pressed");
        }

        /// <summary>
        /// Highlights the hovered row and reveals its menu button, except for rows that record a
        /// successful Unmounted event, which get no menu.
        /// </summary>
        private void HistoryItemPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                AssignBrushToBorder(border, "HistoryItemHoveredBrush");

                if (border.Tag is FileEventViewModel fileEventView)
                {
                    if (FindChildByName(border, "ShowItemMenu") is Button menuButton)
                    {
                        if (fileEventView.OperationType != OperationType.Unmounted ||
                            fileEventView.OperationStatus != OperationStatus.Success)
                        {
                            menuButton.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
        }

        private void HistoryItemPointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                // Leaving a row always hides its menu button and clears the highlight.
                AssignBrushToBorder(border, "TransparentBrush");
                if (FindChildByName(border, "ShowItemMenu") is Button menuButton)
                {
                    menuButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Follows the same rule as hover, using the pressed brush.
        /// </summary>
        private void HistoryItemPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                AssignBrushToBorder(border, "HistoryItemPressedBrush");

                if (border.Tag is FileEventViewModel fileEventView)
                {
                    if (FindChildByName(border, "ShowItemMenu") is Button menuButton)
                    {
                        if (fileEventView.OperationType != OperationType.Unmounted ||
                            fileEventView.OperationStatus != OperationStatus.Success)
                        {
                            menuButton.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pinned keeps the tray on screen when it loses focus; the Pin and Unpin buttons are set
        /// to opposite visibility. Code calls this with null arguments as a plain toggle.
        /// </summary>
        private void PinUnpinClicked(object sender, RoutedEventArgs e)
        {
            Pinned = !Pinned;
            Pin.Visibility = Pinned ? Visibility.Collapsed : Visibility.Visible;
            Unpin.Visibility = Pinned ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the same sequence as the notify icon's Exit item.
        /// </summary>
        private void ExitClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
            Application.Current.Exit();
        }

        /// <summary>
        /// The row's view model travels in the menu item's Tag; the event is raised only while an
        /// engine is attached.
        /// </summary>
        private void ViewItemOnlineMenuClicked(object sender, RoutedEventArgs e)
        {
            if (Engine != null)
            {
                if (sender is MenuFlyoutItem menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        ViewItemOnlineClick?.Invoke(fileEventModel);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the item with the engine's Open verb; if the path no longer exists locally, the
        /// nearest existing parent folder is opened instead.
        /// </summary>
        private void OpenItemMenuClicked(object sender, RoutedEventArgs e)
        {
            if (Engine != null)
            {
                if (sender is MenuFlyoutItem menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        if (!File.Exists(fileEventModel.Path) && !Directory.Exists(fileEventModel.Path))
                        {
                            // Path does not exist. Another OS is used to make changes.
                            FindAndOpenClosestFolder(fileEventModel.Path);
                        }
                        else
                        {
                            Engine.ClientNotifications(fileEventModel.Path).ExecVerb(Verb.Open);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reveals the item in its folder, with the same fallback to the nearest existing parent
        /// when the path is gone.
        /// </summary>
        private void ShowInFolderMenuClicked(object sender, RoutedEventArgs e)
        {
            if (Engine != null)
            {
                if (sender is MenuFlyoutItem menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        if (!File.Exists(fileEventModel.Path) && !Directory.Exists(fileEventModel.Path))
                        {
                            // Path does not exist. Another OS is used to make changes.
                            FindAndOpenClosestFolder(fileEventModel.Path);
                        }
                        else
                        {
                            Engine.ClientNotifications(fileEventModel.Path).ExecVerb(Verb.Reveal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the row to ErrorDescriptionClick subscribers while an engine is attached.
        /// </summary>
        private void ErrorDescriptionMenuClicked(object sender, RoutedEventArgs e)
        {
            if (Engine != null)
            {
                if (sender is MenuFlyoutItem menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        ErrorDescriptionClick?.Invoke(fileEventModel);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the compare dialog for the row through ShowCompareDialog.
        /// </summary>
        private void ResolveConflictMenuClicked(object sender, RoutedEventArgs e)
        {
            if (Engine != null)
            {
                if (sender is MenuFlyoutItem menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        ShowCompareDialog(fileEventModel);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a 48 px shell thumbnail for the item; a missing item falls back to a generic
        /// thumbnail for its file type or for a folder, and any other failure falls back to a
        /// packaged image.
        /// </summary>
        private async Task<BitmapImage> GetThumbnailAsync(ChangeEventItem item)
        {
            try
            {
                string actualPath = item.NewPath ?? item.Path;

                StorageItemThumbnail thumbnailImage = null;

                // Any item type other than File is treated as a folder.
                if (item.ItemType == FileSystemItemType.File)
                {
                    try
                    {
                        StorageFile storageFile =
                            await StorageFile.GetFileFromPathAsync(actualPath);

                        thumbnailImage = await storageFile.GetThumbnailAsync(
                            ThumbnailMode.SingleItem, 48);
                    }
                    catch (FileNotFoundException)
                    {
                        thumbnailImage = await GetDefaultThumbnailForFileType(actualPath);
                    }
                }
                else
                {
                    try
                    {
                        StorageFolder storageFolder =
                            await StorageFolder.GetFolderFromPathAsync(actualPath);

                        thumbnailImage = await storageFolder.GetThumbnailAsync(
                            ThumbnailMode.SingleItem, 48);
                    }
                    catch (FileNotFoundException)
                    {
                        thumbnailImage = await GetDefaultFolderThumbnail();
                    }
                }

                var bitmapImage = new BitmapImage();
                // The thumbnail stream is disposed once the bitmap has been set from it.
                using (thumbnailImage)
                {
                    await bitmapImage.SetSourceAsync(thumbnailImage);
                }
                return bitmapImage;
            }
            catch (Exception)
            {
                // Reached for any exception, including failures of the fallback thumbnails
                // themselves.
                if (item.ItemType == FileSystemItemType.File)
                {
                    return new BitmapImage(new Uri("ms-appx:///Images/File.png"));
                }
                else
                {
                    return new BitmapImage(new Uri("ms-appx:///Images/FolderLight.png"));
                }
            }
        }

        /// <summary>
        /// Creates an empty file named "fake" plus the item's extension in the app's temporary
        /// folder, replacing any earlier one, so the shell supplies the icon registered for that
        /// type; for a.docx the file is fake.docx.
        /// </summary>
        private async Task<StorageItemThumbnail> GetDefaultThumbnailForFileType(string filePath)
        {
            var fileWithTargetExtension = await ApplicationData.Current.TemporaryFolder.CreateFileAsync("fake" + Path.GetExtension(filePath), CreationCollisionOption.ReplaceExisting);
            StorageItemThumbnail thumbnailImage = await fileWithTargetExtension.GetThumbnailAsync(ThumbnailMode.SingleItem, 48);

            return thumbnailImage;
        }

        /// <summary>
        /// Uses the same approach for folders, with a temporary folder named "fake".
        /// </summary>
        private async Task<StorageItemThumbnail> GetDefaultFolderThumbnail()
        {
            var folderWithTargetExtension = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync("fake", CreationCollisionOption.ReplaceExisting);
            StorageItemThumbnail thumbnailImage = await folderWithTargetExtension.GetThumbnailAsync(ThumbnailMode.SingleItem, 48);

            return thumbnailImage;
        }
        /// <summary>
        /// Checks in order: a completed change without Success status gets the error icon;
        /// otherwise each operation type maps to its own image, with MoveTo picking download or
        /// upload by direction. Progress events never get the error icon.
        /// </summary>
        private async Task<BitmapImage> GetMainOverlayIconAsync(OperationType type, SyncDirection direction, OperationStatus? status, EngineEventKind kind)
        {
            BitmapImage image = null;
            string resourceName = string.Empty;
            // A null status, as when the result is missing, also counts as not Success here.
            if (kind == EngineEventKind.ItemsChanged && status != OperationStatus.Success)
            {
                resourceName = "ErrorRedPng";
            }
            else if (type == OperationType.CloseWrite || type == OperationType.Create)
            {
                resourceName = "PlusPng";
            }
            else if (type == OperationType.Lock)
            {
                resourceName = "LockPng";
            }
            else if (type == OperationType.Unlock)
            {
                resourceName = "UnlockPng";
            }
            else if (type == OperationType.MoveTo)
            {
                resourceName = direction == SyncDirection.Download ? "CloudDownloadPng" : "CloudUploadPng";
            }
            else if (type == OperationType.Unmounted)
            {
                resourceName = "UnmountPng";
            }
            else if (type == OperationType.Populate)
            {
                resourceName = "PopulatePng";
            }

            // Returns the BitmapImage stored under the chosen key in the grid's resources, or null
            // when the key holds none.
            if (ContentGrid.Resources.TryGetValue(resourceName, out var resource))
            {
                if (resource is BitmapImage defaultImage)
                {
                    image = defaultImage;
                }
            }

            return image;
        }

        /// <summary>
        /// Maps Download and Upload to their overlay images; other directions choose no key.
        /// </summary>
        private async Task<BitmapImage> GetSyncTypeOverlayIconAsync(SyncDirection direction)
        {
            BitmapImage image = null;
            string resourceName = string.Empty;
            if (direction == SyncDirection.Download)
            {
                resourceName = "DownloadPng";
            }
            else if (direction == SyncDirection.Upload)
            {
                resourceName = "UploadPng";
            }

            if (ContentGrid.Resources.TryGetValue(resourceName, out var resource))
            {
                if (resource is BitmapImage defaultImage)
                {
                    image = defaultImage;
                }
            }

            return image;
        }

        /// <summary>
        /// Applies the named brush only if it exists and is a SolidColorBrush; otherwise the
        /// background is left as it was.
        /// </summary>
        private void AssignBrushToBorder(Border border, string brushResourceName)
        {
            if (border != null)
            {
                if (ContentGrid.Resources.TryGetValue(brushResourceName, out var brushResource))
                {
                    if (brushResource is Microsoft.UI.Xaml.Media.SolidColorBrush solidColorBrush)
                    {
                        border.Background = solidColorBrush;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree, so elements inside control templates are found; a
        /// node whose name matches is returned without searching its children, and null means no
        /// match.
        /// </summary>
        private static DependencyObject FindChildByName(DependencyObject parent, string controlName)
        {
            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Name == controlName)
                {
                    return child;
                }
                else
                {
                    var result = FindChildByName(child, controlName);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Parks the window at y -10000 and clears topmost, but only in mounting mode or while an
        /// engine is attached and its worker is not cancelled; otherwise it does nothing.
        /// </summary>
        private void HideWindow()
        {
            if(mountingMode || (Engine != null && !engineEventsTaskCancellationTokenSource.IsCancellationRequested))
            {
                AppWindow.Move(new PointInt32(leftOffset, -10000));
                this.SetIsAlwaysOnTop(false);
            }
        }

        /// <summary>
        /// Scales a logical size to physical pixels and clamps each side to the primary work area.
        /// </summary>
        public void Resize(int width, int height)
        {
            // Percent scale: 144 DPI gives 144 * 100 / 96 = 150, so a 400 x 658 request becomes
            // 600 x 987.
            int scale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) * 100 / 96;

            // If the scaled width exceeds the work area width, the work area width is used
            // instead; height is handled the same way below.
            int tempWidth = width * scale / 100 <= DisplayArea.Primary.WorkArea.Width ? width * scale / 100 : DisplayArea.Primary.WorkArea.Width;
            int tempHeight = height * scale / 100 <= DisplayArea.Primary.WorkArea.Height ? height * scale / 100 : DisplayArea.Primary.WorkArea.Height;

            AppWindow.Resize(new SizeInt32(tempWidth, tempHeight));
        }

        /// <summary>
        /// A right click on a row opens its item menu at the pointer; Unmounted rows get no menu,
        /// whatever their status.
        /// </summary>
        private void HistoryItemRightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                if (border.Tag is FileEventViewModel fileEventView)
                {
                    if (FindChildByName(border, "ShowItemMenu") is Button menuButton)
                    {
                        // Open Menu
                        if (menuButton.Flyout is MenuFlyout menuFlyout)
                        {
                            if (fileEventView.OperationType != OperationType.Unmounted)
                            {
                                menuFlyout.ShowAt(menuButton, e.GetPosition(menuButton));
                            }
                        }
                    }
                }
            }
        }

        // menu for directory
        private void FolderClick(object sender, RoutedEventArgs e)
        {
            // Handles the folder button in a row, which carries the row in its Tag; reveals the
            // item, or opens its nearest existing parent when the path is gone.
            if (Engine != null)
            {
                if (sender is Button menuItem)
                {
                    if (menuItem.Tag is FileEventViewModel fileEventModel)
                    {
                        if (!File.Exists(fileEventModel.Path) && !Directory.Exists(fileEventModel.Path))
                        {
                            // Path does not exist. Another OS is used to make changes.
                            FindAndOpenClosestFolder(fileEventModel.Path);
                        }
                        else
                        {
                            Engine.ClientNotifications(fileEventModel.Path).ExecVerb(Verb.Reveal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the parent of path until a folder exists and opens it; returns false
        /// without an engine or when no ancestor exists, and otherwise returns what ExecVerb
        /// returns.
        /// </summary>
        private bool FindAndOpenClosestFolder(string path)
        {
            if (Engine != null)
            {
                bool folderExists = false;
                while (!folderExists && !string.IsNullOrEmpty(path))
                {
                    // Path.GetDirectoryName returns null at a root, which ends the loop; for
                    // X:\Drive\old\a.txt with old deleted, it checks X:\Drive\old and then opens
                    // X:\Drive.
                    path = Path.GetDirectoryName(path);
                    folderExists = Directory.Exists(path);
                }
                return !string.IsNullOrEmpty(path) && Engine.ClientNotifications(path).ExecVerb(Verb.Open);
            }
            return false;
        }


        /// <summary>
        /// Stops light-dismiss, unpins and parks the window, then disposes the notify icon and its
        /// context menu.
        /// </summary>
        public void Dispose()
        {
            this.Activated -= TrayActivated;
            Pinned = false;
            // Parks the window only if the tray is in mounting mode or an engine with a live
            // worker is attached.
            HideWindow();

            notifyIcon?.ContextMenuStrip?.Dispose();
            notifyIcon?.Dispose();
        }
    }
}
