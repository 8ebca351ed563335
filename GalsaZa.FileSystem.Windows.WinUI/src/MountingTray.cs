/*
 * Shows a tray labeled with the product name and server URL, then disposes it, running both steps
 * on the given dispatcher queue's thread.
 */
using Microsoft.UI.Dispatching;

namespace GalsaZa.FileSystem.Windows.WinUI;

/// <summary>
/// A class that initializes the mounting tray.
/// </summary>
public class MountingTray : IDisposable 
{
    DispatcherQueue dispatcherQueue;
    Tray? tray;
    public MountingTray(string productName, string webDAVServerUrl, DispatcherQueue dispatcherQueue)
    {
        this.dispatcherQueue = dispatcherQueue;
        dispatcherQueue.TryEnqueue(() =>
        {
            tray = new Tray();
            tray.Header = productName;
            tray.DriveNameText = webDAVServerUrl;
            tray.ShowMountingTray();
        });
    }
    public void Dispose()
    {
        dispatcherQueue.TryEnqueue(() =>
        {
            // The field stays null if the queued creation never ran, so disposal is skipped then.
            tray?.Dispose();
        });
    }
}
