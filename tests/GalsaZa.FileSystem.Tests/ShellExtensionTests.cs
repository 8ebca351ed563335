using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using GalsaZa.FileSystem.Windows.Rpc.Proto;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    [Guid("7A1B2C3D-0000-4000-8000-00000000C0DE")]
    [MenuCommand(typeof(CountCommand))]
    public class CountCommand : IMenuCommandWindows
    {
        /// <summary>
        /// Static and locked, so it collects invocations across engines and threads for the whole
        /// test run.
        /// </summary>
        internal static readonly List<string> Invoked = new List<string>();

        public CountCommand(EngineWindows engine, ILogger logger)
        {
        }

        public async Task InvokeAsync(IEnumerable<string> filesPath, IEnumerable<byte[]> remoteStorageItemIds = null, CancellationToken cancellationToken = default)
        {
            lock (Invoked)
                Invoked.AddRange(filesPath.Zip(remoteStorageItemIds, (path, id) => Path.GetFileName(path) + "=" + Encoding.UTF8.GetString(id)));
        }
    }

    public class ShellExtensionTests : EngineFixture
    {
        /// <summary>
        /// Opens a new pipe for each request; Connect throws if no server listens within 5000 ms.
        /// </summary>
        private RpcResponse Call(string channel, RpcRequest request)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", channel, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                request.WriteTo(new BinaryWriter(pipe));
                return RpcResponse.ReadFrom(new BinaryReader(pipe));
            }
        }

        [Fact]
        public async Task ShellExtensionsReachCommandsAndThumbnails()
        {
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                await engine.StartAsync(false);
                // Pulls remote items in so that a.txt exists as a placeholder before any RPC call.
                await engine.SyncService.IncomingPooling.ProcessAsync(root);
                Guid guid = typeof(CountCommand).GUID;
                Assert.IsType<CountCommand>(await engine.GetMenuCommandAsync(guid));
                // A GUID with no registered command throws instead of returning null.
                await Assert.ThrowsAsync<NotImplementedException>(() => engine.GetMenuCommandAsync(Guid.NewGuid()));

                // The pipe server only listens while this is enabled, on a channel named after the
                // root.
                engine.ShellExtensionsComServerRpcEnabled = true;
                Assert.True(engine.ShellExtensionsComServerRpcEnabled);
                string channel = RpcChannel.GetChannelName(root);
                string a = Path.Combine(root, "a.txt");

                RpcResponse command = Call(channel, new RpcRequest { Method = RpcMethod.InvokeCommand, CommandGuid = guid, Paths = new[] { a } });
                RpcResponse thumbnail = Call(channel, new RpcRequest { Method = RpcMethod.GetThumbnail, Paths = new[] { a }, ThumbnailSize = 96 });
                RpcResponse unknown = Call(channel, new RpcRequest { Method = RpcMethod.InvokeCommand, CommandGuid = Guid.NewGuid(), Paths = new[] { a } });

                Assert.Equal(0, command.Status);
                Assert.Contains("a.txt=" + Path.Combine(remote, "a.txt"), CountCommand.Invoked);
                // The test engine's thumbnail data is the requested size and the file name, as in
                // "96:a.txt".
                Assert.Equal("96:a.txt", Encoding.UTF8.GetString(thumbnail.Data));
                // Over RPC an unknown command gives a non-zero status instead of an exception.
                Assert.NotEqual(0, unknown.Status);

                engine.ShellExtensionsComServerRpcEnabled = false;
                Assert.False(engine.ShellExtensionsComServerRpcEnabled);
                await engine.StopAsync();
            }
        }
    }
}
