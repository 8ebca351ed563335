using System.IO;
using System.Text;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class PlaceholderTests : EngineFixture
    {
        [Fact]
        public async Task PlaceholdersReportTheirState()
        {
            // The remote storage item id is expected to be the UTF-8 bytes of the matching remote
            // path, both for the file and for the root.
            string a = Path.Combine(root, "a.txt");
            using (LocalEngine engine = await StartWithFileAsync())
            {
                PlaceholderFile file = engine.Placeholders.GetFile(a);
                Assert.True(file.TryGetInSync(out bool? inSync) && inSync.Value);
                Assert.True(file.TryGetRemoteStorageItemId(out byte[] id));
                Assert.Equal(Path.Combine(remote, "a.txt"), Encoding.UTF8.GetString(id));
                Assert.True(engine.Placeholders.GetRootItem().TryGetRemoteStorageItemId(out byte[] rootId));
                Assert.Equal(remote, Encoding.UTF8.GetString(rootId));
                Assert.True(file.TryHydrationRequired(out bool? hydrationRequired) && !hydrationRequired.Value);
                // When the remote metadata is not an IFileMetadata, the expected ETag is null.
                Assert.Equal(LocalItem.Metadata(Path.Combine(remote, "a.txt")) is IFileMetadata m ? m.ContentETag : null, file.Properties.GetContentETag());

                // The error flag is set and then cleared, so the file ends this block without an
                // error status.
                Assert.True(PlaceholderItem.TrySetErrorStatus(a, true, out _));
                Assert.True(PlaceholderItem.TryGetErrorStatus(a, out bool error) && error);
                Assert.True(PlaceholderItem.TrySetErrorStatus(a, false, out _));
                Assert.True(PlaceholderItem.TryGetErrorStatus(a, out error) && !error);

                // Appending changes the local content, so the placeholder must report out of sync.
                File.AppendAllText(a, "!");
                Assert.True(file.TryGetInSync(out inSync) && !inSync.Value);
                // A missing path makes these calls return false rather than throw.
                Assert.False(PlaceholderItem.TryGetInSync(Path.Combine(root, "missing.txt"), out _, out _));
                Assert.False(PlaceholderFile.TryHydrate(Path.Combine(root, "missing.txt"), 0, -1));
            }
        }

        [Fact]
        public async Task CustomDataOutlivesTheEngine()
        {
            string a = Path.Combine(root, "a.txt");
            using (LocalEngine engine = await StartWithFileAsync())
            {
                ICustomData properties = engine.Placeholders.GetFile(a).Properties;
                properties.AddOrUpdate("count", 42);
                await properties.AddOrUpdateAsync("name", "first");
                properties.AddOrUpdate("name", "second");
                properties.AddOrUpdatePrivate("secret", "hidden");
                // The engine is stopped before a second engine opens the same root and remote.
                await engine.StopAsync();
            }

            // This engine is never started, yet it must read back the values the first engine
            // wrote.
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                ICustomData properties = engine.Placeholders.GetFile(a).Properties;
                Assert.Equal(42, properties["count"].GetValue<int>());
                Assert.Equal("second", await properties["name"].GetValueAsync<string>());
                Assert.True(properties.TryGetPrivateValue("secret", out IDataItem secret) && secret.GetValue<string>() == "hidden");
                // Private values are reachable only through TryGetPrivateValue, never as ordinary
                // keys.
                Assert.False(properties.ContainsKey("secret"));
                // The stored value is read back as the raw text "42".
                using (StreamReader reader = new StreamReader(properties["count"].GetStream(FileMode.Open, FileAccess.Read, FileShare.Read)))
                    Assert.Equal("42", reader.ReadToEnd());
                Assert.False(properties.TryGetValue("missing", out _));
                Assert.False(new App.Sync.FileDataItem(Path.Combine(root, "no-storage", "1"), "count", null).Exists());
            }
        }
    }
}
