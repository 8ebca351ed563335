using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows.Rpc.Proto;

namespace GalsaZa.FileSystem.Windows
{
    /// <summary>
    /// Answers the context menu and thumbnail handlers of the file browser over a named pipe:
    /// menu commands run through <see cref="IMenuCommand.InvokeAsync"/>, thumbnails come from
    /// <see cref="IFileSystemItem.GetThumbnailAsync"/>.
    /// </summary>
    internal class ShellExtensionsServer : IDisposable
    {
        private readonly string channelName;
        private readonly EngineWindows engine;
        private readonly ILogger logger;
        private CancellationTokenSource stopSource;
        private Task listener;

        public ShellExtensionsServer(string channelName, EngineWindows engine, ILogger logger)
        {
            this.channelName = channelName;
            this.engine = engine;
            this.logger = logger.CreateLogger(nameof(ShellExtensionsServer));
        }

        /// <summary>
        /// True only between Start and Stop. Stop leaves the source cancelled, so a later Start
        /// makes a fresh one.
        /// </summary>
        public bool IsRunning() => stopSource != null && !stopSource.IsCancellationRequested;

        public void Start()
        {
            // A second Start while running does nothing, so only one listen loop runs at a time.
            if (IsRunning())
                return;
            stopSource = new CancellationTokenSource();
            // The token is taken before Task.Run, so this loop keeps the token of its own Start
            // even after a later Start replaces stopSource.
            CancellationToken token = stopSource.Token;
            listener = Task.Run(() => ListenAsync(token));
        }

        public void Stop()
        {
            stopSource?.Cancel();
        }

        private async Task ListenAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // A new server instance is made for each connection, up to the pipe's instance
                // limit. A client being served then does not block the next one from connecting.
                NamedPipeServerStream pipe = new NamedPipeServerStream(channelName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    // Only a pipe that never connected is disposed here. A connected pipe is
                    // handed to ServeAsync, which disposes it.
                    pipe.Dispose();
                    return;
                }
                // Each connection is served on its own task and is not awaited. It carries exactly
                // one request and one response.
                _ = Task.Run(() => ServeAsync(pipe, token));
            }
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
        {
            using (pipe)
            using (BinaryReader reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, true))
            using (BinaryWriter writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, true))
            {
                RpcResponse response = new RpcResponse();
                try
                {
                    RpcRequest request = RpcRequest.ReadFrom(reader);
                    // A null result becomes an empty array, so a response always carries data.
                    response.Data = await HandleAsync(request, token) ?? new byte[0];
                }
                catch (Exception ex)
                {
                    // The exception's HResult becomes the reply status, and the client gets no
                    // thrown error.
                    response.Status = ex.HResult;
                    logger.LogError(ex.Message, null, null, ex);
                }
                response.WriteTo(writer);
            }
        }

        private async Task<byte[]> HandleAsync(RpcRequest request, CancellationToken token)
        {
            switch (request.Method)
            {
                case RpcMethod.InvokeCommand:
                    IMenuCommand command = await engine.GetMenuCommandAsync(request.CommandGuid);
                    // A path with no item record gets a null id. The ids stay aligned with Paths
                    // by index.
                    byte[][] ids = request.Paths.Select(path => PlaceholderItem.TryGetItemRecord(path, false, out App.Sync.ItemRecord record, out _) ? record.RemoteId : null).ToArray();
                    await command.InvokeAsync(request.Paths, ids, token);
                    return null;
                case RpcMethod.GetThumbnail:
                    // Single throws unless exactly one path came. That error goes back as the
                    // status.
                    string itemPath = request.Paths.Single();
                    PlaceholderItem.TryGetItemRecord(itemPath, engine.dataStore.GetOptions(), out App.Sync.ItemRecord itemRecord, out _);
                    // When no item is found, the FileNotFoundException HResult is what the client
                    // receives.
                    IFileSystemItem item = await new ClientNotificationsImpl(itemPath, itemRecord, engine, logger).GetItemAsync() ?? throw new FileNotFoundException(null, itemPath);
                    return await item.GetThumbnailAsync(request.ThumbnailSize, new WindowsOperationContextBase(itemRecord.RemoteId, null));
                default:
                    throw new NotSupportedException(request.Method.ToString());
            }
        }

        public void Dispose()
        {
            Stop();
            // Cancel comes before Dispose, so the listen loop sees the stop request.
            stopSource?.Dispose();
        }
    }
}
