using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace GalsaZa.FileSystem.Windows.WinUI.ViewModels;

/// <summary>
/// One row of the tray's history: an engine event on one item. The values a later event of the
/// same operation changes raise <see cref="PropertyChanged"/>.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public class FileEventViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Only the properties with a backing field raise PropertyChanged; a binding reads every other
    /// property once, so set those before the row is shown.
    /// </summary>
    private string folderName;
    private string progressText;
    private double progressPercent;
    private Visibility progressVisibility;
    private BitmapImage mainOverlayIcon;
    private string errorMessage;

    public event PropertyChangedEventHandler PropertyChanged;

    public FilesEventsViewModel ParentModel { get; set; }

    public string InitialPath { get; set; }

    public string Path { get; set; }

    public string FileName { get; set; }

    public string FolderName { get => folderName; set => Set(ref folderName, value); }

    public OperationType OperationType { get; set; }

    public string ProgressText { get => progressText; set => Set(ref progressText, value); }

    public double ProgressPercent { get => progressPercent; set => Set(ref progressPercent, value); }

    public DateTime Time { get; set; }

    public bool IsCompleted { get; set; }

    public Visibility ProgressVisibility { get => progressVisibility; set => Set(ref progressVisibility, value); }

    public SyncDirection Direction { get; set; }

    public BitmapImage Thumbnail { get; set; }

    public BitmapImage MainOverlayIcon { get => mainOverlayIcon; set => Set(ref mainOverlayIcon, value); }

    public BitmapImage SyncTypeOverlayIcon { get; set; }

    public string ComponentName { get; set; }

    public NotificationTime NotificationTime { get; set; }

    public List<OperationResult> History { get; set; }

    public string ExceptionStackTrace { get; set; }

    public string ErrorMessage { get => errorMessage; set => Set(ref errorMessage, value); }

    public OperationStatus OperationStatus { get; set; }

    /// <summary>
    /// Always raises PropertyChanged, even when the value is unchanged. CallerMemberName fills in
    /// the calling property's name, so call it only from a property setter.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        field = value;
        // With nothing bound there are no subscribers, and no event is raised.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
