using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using GalsaZa.FileSystem.Windows.Synchronization;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// Each test runs against the fixture's root and remote folders; here the remote side is filled
    /// in and the engine brings it to root.
    /// </summary>
    public class IncomingTests : EngineFixture
    {
        [Fact]
        public async Task RemoteChangesReachThePlaceholders()
        {
            // The remote items exist before the engine is made, so the first polling round has to
            // create all of them.
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            Directory.CreateDirectory(Path.Combine(remote, "sub"));
            File.WriteAllText(Path.Combine(remote, "sub", "b.txt"), "b");
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                await engine.StartAsync(false);

                // One round over root creates placeholders for the whole remote tree, including
                // the file in sub.
                OperationResult created = await engine.SyncService.IncomingPooling.ProcessAsync(root);
                // The message carries the engine's errors too, which tells more than the result
                // alone when the round fails.
                Assert.True(created.IsSuccess, created.Status + " " + created.Message + " " + created.Exception + string.Join("\n", engine.Errors.ConvertAll(e => e.Message + " " + e.Exception)));
                string a = Path.Combine(root, "a.txt");
                // The placeholder reports the remote length, 5 bytes for "hello", while its
                // content is still offline.
                Assert.Equal(5, new FileInfo(a).Length);
                Assert.True(WindowsFileSystemItem.TryGetAttributes(a, out FileAttributes? attributes) && (attributes & FileAttributes.Offline) != 0);
                Assert.True(File.Exists(Path.Combine(root, "sub", "b.txt")));

                // New remote content updates the placeholder; fetching it is refused by the licence, which fails the round.
                List<string> updated = new List<string>();
                // Only Update events are kept. The handler locks because the engine raises events
                // on its own threads.
                engine.ItemsChanged += (sender, e) => { lock (updated) updated.AddRange(e.OperationType == OperationType.Update ? e.Items.Select(i => i.Path) : new string[0]); };
                File.WriteAllText(Path.Combine(remote, "a.txt"), "hello world");
                OperationResult update = await engine.SyncService.IncomingPooling.ProcessAsync(root);
                // The round fails, yet the placeholder already has the new size: 11 bytes for
                // "hello world".
                Assert.False(update.IsSuccess);
                Assert.Equal(11, new FileInfo(a).Length);
                lock (updated) Assert.Contains(a, updated.ToArray());
                // The refused fetch must be the only error recorded so far.
                Assert.IsType<License.InvalidLicenseException>(Assert.Single(engine.Errors).Exception);

                Directory.Delete(Path.Combine(remote, "sub"), true);
                // Depth One limits the round to sub itself, which is gone on the remote side, so
                // the local folder is removed.
                Assert.True((await engine.SyncService.IncomingPooling.ProcessAsync(Path.Combine(root, "sub"), ProcessingDepth.One)).IsSuccess);
                Assert.False(Directory.Exists(Path.Combine(root, "sub")));

                File.Delete(Path.Combine(remote, "a.txt"));
                // The result is not checked here; only the removal of the local file counts.
                await engine.SyncService.IncomingPooling.ProcessAsync(root);
                Assert.False(File.Exists(a));
                await engine.StopAsync();
            }
        }
    
        [Fact]
        public async Task SyncIdModeAndServerNotificationsBringRemoteItems()
        {
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                // The mode is set before the root ID and before StartAsync, so the engine starts
                // in SyncId mode.
                engine.SyncService.IncomingSyncMode = IncomingSyncMode.SyncId;
                // Here the root ID is the remote path as UTF-8, not the empty ID.
                engine.SetRemoteStorageRootItemId(LocalEngine.Id(remote));
                File.WriteAllText(Path.Combine(remote, "c.txt"), "c");
                // The notification creates the placeholder at once, before the engine has started.
                OperationResult created = await ((IServerNotifications)engine.ServerNotifications(LocalEngine.Id(remote))).CreateAsync(new[] { LocalItem.Metadata(Path.Combine(remote, "c.txt")) });
                Assert.True(created.IsSuccess);
                Assert.True(File.Exists(Path.Combine(root, "c.txt")));

                await engine.StartAsync();
                Assert.True(engine.SyncService.IsSyncIdSupported);

                // A new sync token from the remote root makes the sync service compare the placeholders.
                File.WriteAllText(Path.Combine(remote, "d.txt"), "d");
                // Waits at most 100 × 50 ms = 5 s for the engine to notice the new token and
                // create d.txt.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(root, "d.txt")); i++)
                    await Task.Delay(50);
                Assert.True(File.Exists(Path.Combine(root, "d.txt")));
                await engine.StopAsync();
                Assert.Empty(engine.Errors);
            }
        }
    }
}
