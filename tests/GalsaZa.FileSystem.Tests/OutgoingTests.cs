using System;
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
                await engine.StartAsync(false);

                string file = Path.Combine(root, "new.txt");
                File.WriteAllText(file, "local");
                Directory.CreateDirectory(Path.Combine(root, "dir"));
                await Eventually(() => File.Exists(Path.Combine(remote, "new.txt")) && Directory.Exists(Path.Combine(remote, "dir")));
                await Eventually(() => PlaceholderItem.TryGetInSync(file, out bool? inSync, out _) && inSync.Value);
                Assert.Equal("local", File.ReadAllText(Path.Combine(remote, "new.txt")));

                File.WriteAllText(file, "changed");
                await Eventually(() => engine.Calls.Contains("Write new.txt"));
                await Eventually(() => PlaceholderItem.TryGetInSync(file, out bool? inSync, out _) && inSync.Value);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(remote, "new.txt")));
                Assert.Empty(engine.Errors);
                await engine.StopAsync();
            }
        }
    }
}
