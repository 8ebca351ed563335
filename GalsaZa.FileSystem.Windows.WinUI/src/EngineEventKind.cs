namespace GalsaZa.FileSystem.Windows.WinUI;

/// <summary>
/// Which engine event a queued tray event came from.
/// </summary>
internal enum EngineEventKind
{
    ItemsChanged,
    ItemsProgress
}
