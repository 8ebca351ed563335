using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace GalsaZa.FileSystem.Windows.WinUI.ViewModels;

/// <summary>
/// The tray's history: one row for each engine event shown, newest first.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public class FilesEventsViewModel : INotifyPropertyChanged
{
    private Visibility viewItemOnlineVisibility;

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<FileEventViewModel> LineItems { get; } = new ObservableCollection<FileEventViewModel>();

    /// <summary>
    /// Whether the rows offer to view the item online.
    /// </summary>
    public Visibility ViewItemOnlineVisibility
    {
        get => viewItemOnlineVisibility;
        set
        {
            viewItemOnlineVisibility = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewItemOnlineVisibility)));
        }
    }
}
