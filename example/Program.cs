using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

// Mirrors a local folder (the "remote storage") into a sync root folder.
// Usage: dotnet run --project example [syncRoot] [remoteFolder] [--wait]
// The engine takes full paths, so folders given as relative paths are resolved first.
string root = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "galsaza-example", "root"));
string remote = Path.GetFullPath(args.Length > 1 && !args[1].StartsWith("--") ? args[1] : Path.Combine(Path.GetTempPath(), "galsaza-example", "remote"));
Directory.CreateDirectory(root);
Directory.CreateDirectory(remote);
if (!Directory.EnumerateFileSystemEntries(remote).Any())
    File.WriteAllText(Path.Combine(remote, "readme.txt"), "Hello from the remote storage.");

// Off Windows the sync root is registered with the stand-in host; on Windows the application's
// installer registers it with the platform.
if (!OperatingSystem.IsWindows())
    Marshal.ThrowExceptionForHR(Host.CfRegisterSyncRoot(root, IntPtr.Zero, IntPtr.Zero, 0));

using (FolderEngine engine = new FolderEngine(Environment.GetEnvironmentVariable("GALSAZA_LICENSE"), root, remote))
{
    engine.Error += (sender, e) => Console.WriteLine($"Error: {e.Message} {e.SourcePath} {e.Exception?.Message}");
    engine.ItemsChanged += (sender, e) => Console.WriteLine($"{e.Direction} {e.OperationType} {string.Join(", ", e.Items.Select(item => item.Path))}: {e.Result.Status}");
    engine.SetRemoteStorageRootItemId(Encoding.UTF8.GetBytes(remote));

    // With --wait the engine keeps syncing both ways until Enter; otherwise one incoming round runs.
    bool wait = args.Contains("--wait");
    await engine.StartAsync(wait);
    Console.WriteLine($"Engine {engine.State}: {remote} -> {root}");
    if (wait)
    {
        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
    }
    else
    {
        await engine.SyncService.IncomingPooling.ProcessAsync(root);
    }
    foreach (string item in Directory.EnumerateFileSystemEntries(root))
        Console.WriteLine($"Placeholder: {item}");
    await engine.StopAsync();
    Console.WriteLine($"Engine {engine.State}");
}

static class Host
{
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    internal static extern int CfRegisterSyncRoot(string syncRootPath, IntPtr registration, IntPtr policies, uint registerFlags);
}

/// <summary>Engine whose remote storage is a local folder; an item's ID is its UTF-8 path.</summary>
class FolderEngine : EngineWindows
{
    public FolderEngine(string license, string path, string remote) : base(license, path)
    {
    }

    public override async Task<IFileSystemItem> GetFileSystemItemAsync(byte[] remoteStorageItemId, FileSystemItemType itemType, IContext context, ILogger logger = null)
    {
        string path = Encoding.UTF8.GetString(remoteStorageItemId);
        return itemType == FileSystemItemType.File ? new RemoteFile(path) : new RemoteFolder(path);
    }
}

class RemoteItem : IFileSystemItem
{
    protected readonly string path;

    public RemoteItem(string path) => this.path = path;

    public static IMetadata Metadata(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        FileSystemItemMetadata metadata = info is FileInfo file ? new FileMetadata { Length = file.Length, ContentETag = file.LastWriteTimeUtc.Ticks.ToString() } : new FolderMetadata();
        metadata.Name = info.Name;
        metadata.RemoteStorageItemId = Encoding.UTF8.GetBytes(path);
        metadata.LastWriteTime = info.LastWriteTimeUtc;
        metadata.CreationTime = info.CreationTimeUtc;
        return metadata;
    }

    public async Task MoveToAsync(string targetUserFileSystemPath, byte[] targetFolderRemoteStorageItemId, IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken = default)
    {
        string folder = targetFolderRemoteStorageItemId != null ? Encoding.UTF8.GetString(targetFolderRemoteStorageItemId) : Path.GetDirectoryName(path);
        Directory.Move(path, Path.Combine(folder, Path.GetFileName(targetUserFileSystemPath)));
    }

    public async Task DeleteAsync(IOperationContext operationContext, IConfirmationResultContext resultContext, CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
    }

    public async Task<byte[]> GetThumbnailAsync(uint size, IOperationContext operationContext) => null;

    public async Task<IEnumerable<FileSystemItemPropertyData>> GetPropertiesAsync(IOperationContext operationContext) => new FileSystemItemPropertyData[0];

    public async Task<IMetadata> GetMetadataAsync(IOperationContext operationContext, IResultContextBase resultContext, CancellationToken cancellationToken = default)
        => File.Exists(path) || Directory.Exists(path) ? Metadata(path) : null;
}

class RemoteFile : RemoteItem, IFile
{
    public RemoteFile(string path) : base(path)
    {
    }

    public async Task<IFileMetadata> ReadAsync(Stream output, long offset, long length, IFileMetadata metadata, ITransferDataOperationContext operationContext, ITransferDataResultContext resultContext, CancellationToken cancellationToken)
    {
        using (FileStream input = File.OpenRead(path))
        {
            input.Position = offset;
            byte[] buffer = new byte[length];
            await output.WriteAsync(buffer, 0, await input.ReadAsync(buffer, 0, (int)length, cancellationToken), cancellationToken);
        }
        return metadata;
    }

    public async Task<IFileMetadata> WriteAsync(IFileMetadata metadata, Stream content = null, IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, CancellationToken cancellationToken = default)
    {
        if (content != null)
            using (FileStream output = File.Create(path))
                await content.CopyToAsync(output, cancellationToken);
        return (IFileMetadata)Metadata(path);
    }
}

class RemoteFolder : RemoteItem, IFolder
{
    public RemoteFolder(string path) : base(path)
    {
    }

    public async Task<IFileMetadata> CreateFileAsync(IFileMetadata fileMetadata, Stream content = null, IOperationContext operationContext = null, IInSyncResultContext inSyncResultContext = null, CancellationToken cancellationToken = default)
    {
        string file = Path.Combine(path, fileMetadata.Name);
        using (FileStream output = File.Create(file))
            if (content != null)
                await content.CopyToAsync(output, cancellationToken);
        return (IFileMetadata)Metadata(file);
    }

    public async Task<IFolderMetadata> CreateFolderAsync(IFolderMetadata folderMetadata, IOperationContext operationContext, IInSyncResultContext inSyncResultContext, CancellationToken cancellationToken = default)
        => (IFolderMetadata)Metadata(Directory.CreateDirectory(Path.Combine(path, folderMetadata.Name)).FullName);

    public async Task<IFolderMetadata> WriteAsync(IFolderMetadata metadata, IOperationContext operationContext, IInSyncResultContext inSyncResultContext, CancellationToken cancellationToken = default)
        => (IFolderMetadata)Metadata(path);

    public async Task GetChildrenAsync(string pattern, IOperationContext operationContext, IFolderListingResultContext resultContext, CancellationToken cancellationToken)
    {
        IMetadata[] children = Directory.EnumerateFileSystemEntries(path, pattern).Select(Metadata).ToArray();
        await resultContext.ReturnChildrenAsync(children, children.Length, true, cancellationToken);
    }
}
