using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.Resources;

namespace GalsaZa.FileSystem.Windows.WinUI.Dialogs;

/// <summary>
/// Compares a file with its version in the remote storage. The engine downloads the remote
/// content into a shadow file; the compare settings name the program that opens both, by the
/// file's extension in lower case with its dot (".docx"), or "*" for any file. The program is
/// started with the local path and the shadow path as its two arguments.
/// </summary>
internal class Compare : Window
{
    private readonly string path;
    private readonly EngineWindows engine;
    private readonly Dictionary<string, string> compareSettings;
    private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap };

    internal Compare(string path, EngineWindows engine, Dictionary<string, string> compareSettings, string header)
    {
        this.path = path;
        this.engine = engine;
        this.compareSettings = compareSettings;
        Title = header;
        Content = new StackPanel
        {
            Padding = new Thickness(16),
            Spacing = 8,
            Children = { new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap }, status }
        };
    }

    /// <summary>
    /// Shows the window, brings the remote version in and starts the compare program.
    /// </summary>
    public async void Show()
    {
        ResourceLoader resourceLoader = new ResourceLoader("GalsaZa.FileSystem.Windows.WinUI/Resources");
        Activate();
        status.Text = resourceLoader.GetString("CompareDownloading");
        try
        {
            OperationResult result = await engine.Placeholders.GetFile(path).TryShadowDownloadAsync();
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (!result.IsSuccess)
            {
                status.Text = result.Exception?.Message ?? result.Message ?? result.Status.ToString();
            }
            else if (compareSettings.TryGetValue(extension, out string program) || compareSettings.TryGetValue("*", out program))
            {
                Process.Start(new ProcessStartInfo(program) { ArgumentList = { path, result.ShadowFilePath } });
                status.Text = string.Format(resourceLoader.GetString("CompareStarted"), Path.GetFileName(program));
            }
            else
            {
                status.Text = string.Format(resourceLoader.GetString("CompareNoProgram"), extension);
            }
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }
}
