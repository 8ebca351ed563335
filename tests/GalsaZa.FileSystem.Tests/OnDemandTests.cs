using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// Folder listing and file content on demand, past the licence check.
    /// </summary>
    public class OnDemandTests : EngineFixture
    {
        [Fact]
        public async Task ListingAFolderCreatesItsPlaceholders()
        {
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            Directory.CreateDirectory(Path.Combine(remote, "sub"));
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            using (new BehindTheLicence(engine))
            {
                int populated = 0;
                long listed = 0;
                // populated counts Populate events; listed adds up the reported counts: 2 here,
                // for a.txt and sub.
                engine.ItemsChanged += (sender, e) => { populated += e.OperationType == OperationType.Populate ? 1 : 0; listed += e.Result.Count; };

                // The blocking native call runs on a pool thread, not on the test's own thread.
                Assert.Equal(0, await Task.Run(() => User.StubListFolder(root)));

                Assert.Equal(5, new FileInfo(Path.Combine(root, "a.txt")).Length);
                Assert.True(Directory.Exists(Path.Combine(root, "sub")));
                // The data store keys an entry by the parent folder's file ID and the child's
                // name.
                Assert.True(engine.dataStore.Contains(NativeFileHelperId(root), "a.txt"));
                Assert.Equal(1, populated);
                Assert.Equal(2, listed);
                Assert.Contains("GetChildren remote", engine.Calls);
            }
        }

        private static ulong NativeFileHelperId(string path) => App.Sync.NativeFileHelper.GetFileId(path);

        [Fact]
        public async Task FileContentComesOnDemand()
        {
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            string a = Path.Combine(root, "a.txt");
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                List<SyncDirection> progress = new List<SyncDirection>();
                engine.ItemsProgress += (sender, e) => { lock (progress) progress.Add(e.Direction); };
                using (new BehindTheLicence(engine))
                {
                    Assert.Equal(0, await Task.Run(() => User.StubListFolder(root)));
                    byte[] buffer = new byte[16];
                    Assert.Equal(0, await Task.Run(() => User.StubReadFile(a, 0, buffer, 16, out uint read)));
                    Assert.Equal("hello", Encoding.UTF8.GetString(buffer, 0, 5));
                    // After the read the whole 5 bytes of "hello" are on disk, so the file is
                    // hydrated.
                    Assert.Equal(5, engine.Placeholders.GetFile(a).GetDataSizeInfo().OnDiskDataSize);
                    // The callback's thread may still raise progress after the read returns.
                    SyncDirection[] directions;
                    lock (progress) directions = progress.ToArray();
                    Assert.All(directions, direction => Assert.Equal(SyncDirection.Incoming, direction));
                }

                // The engine starts only after the BehindTheLicence scope has been disposed.
                await engine.StartAsync(false);
                OperationResult shadow = await engine.Placeholders.GetFile(a).TryShadowDownloadAsync();
                Assert.True(shadow.IsSuccess, shadow.Status + " " + shadow.Exception);
                Assert.Equal("hello", File.ReadAllText(shadow.ShadowFilePath));

                // A dehydrated file that is not pinned is read on access, so no shadow copy is made.
                engine.Placeholders.GetFile(a).Dehydrate(0, -1);
                Assert.True(WindowsFileSystemItem.TryGetAttributes(a, out FileAttributes? attributes) && (attributes & FileAttributes.Offline) != 0);
                Assert.Equal(0, engine.Placeholders.GetFile(a).GetDataSizeInfo().OnDiskDataSize);
                Assert.Equal(OperationStatus.NotFound, (await engine.Placeholders.GetFile(a).TryShadowDownloadAsync()).Status);
            }
        }
    }
}
