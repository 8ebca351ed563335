using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class OutgoingTests : EngineFixture
    {
        [Fact]
        public async Task LocalChangesReachTheRemoteStorage()
        {
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                List<string> progress = new List<string>();
                // Example record: "Outgoing Progress Create new.txt 5/5", where 5 is the length of
                // "local"; "changed" gives 7/7.
                engine.ItemsProgress += (sender, e) => { lock (progress) progress.Add(e.Direction + " " + e.NotificationTime + " " + e.OperationType + " " + Path.GetFileName(e.Items[0].Path) + " " + e.Position + "/" + e.Length); };
                await engine.StartAsync(false);

                string file = Path.Combine(root, "new.txt");
                File.WriteAllText(file, "local");
                Directory.CreateDirectory(Path.Combine(root, "dir"));
                // Eventually waits for the engine's background sync; nothing here triggers it
                // directly.
                await Eventually(() => File.Exists(Path.Combine(remote, "new.txt")) && Directory.Exists(Path.Combine(remote, "dir")));
                await Eventually(() => PlaceholderItem.TryGetInSync(file, out bool? inSync, out _) && inSync.Value);
                Assert.Equal("local", File.ReadAllText(Path.Combine(remote, "new.txt")));

                File.WriteAllText(file, "changed");
                // Rewriting a synced file must reach the remote side as a Write, not another
                // Create.
                await Eventually(() => engine.Calls.Contains("Write new.txt"));
                await Eventually(() => PlaceholderItem.TryGetInSync(file, out bool? inSync, out _) && inSync.Value);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(remote, "new.txt")));
                string[] reported;
                lock (progress) reported = progress.ToArray();
                Assert.Contains("Outgoing Progress Create new.txt 5/5", reported);
                Assert.Contains("Outgoing Progress Write new.txt 7/7", reported);

                // The new content's ETag is kept, so the next polling round leaves the file as it is.
                string eTag = ((IFileMetadata)LocalItem.Metadata(Path.Combine(remote, "new.txt"))).ContentETag;
                await Eventually(() => engine.Placeholders.GetFile(file).Properties.GetContentETag() == eTag);
                // The round runs with the file in sync, so its local content must survive it
                // unchanged.
                await engine.SyncService.IncomingPooling.ProcessAsync(root);
                Assert.Equal("changed", File.ReadAllText(file));
                Assert.Empty(engine.Errors);
                await engine.StopAsync();
            }
        }
    }
}
