using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// Requests the stand-in host raises as a user works in the file browser; none of these
    /// callbacks checks the licence.
    /// </summary>
    public class CallbackTests : EngineFixture
    {
        [Fact]
        public async Task ValidationAnswersThroughValidateDataResult()
        {
            using (LocalEngine engine = await StartWithFileAsync())
            {
                string a = Path.Combine(root, "a.txt");
                Assert.Equal(0, await Task.Run(() => User.StubValidateData(a, 0, 5)));
                Assert.NotEqual(0, await Task.Run(() => User.StubValidateData(a, 0, 4096)));
                Assert.Equal(2, engine.Calls.Count(call => call == "Validate a.txt"));
            }
        }

        [Fact]
        public async Task LocalDeleteReachesTheRemoteItemFirst()
        {
            using (LocalEngine engine = await StartWithFileAsync())
            {
                string a = Path.Combine(root, "a.txt");
                Assert.Equal(0, await Task.Run(() => User.StubDeleteItem(a)));

                Assert.Contains("Delete a.txt", engine.Calls);
                Assert.False(File.Exists(Path.Combine(remote, "a.txt")));
                Assert.False(File.Exists(a));
            }
        }

        [Fact]
        public async Task LocalRenameReachesTheRemoteItemFirst()
        {
            using (LocalEngine engine = await StartWithFileAsync())
            {
                string eTag = engine.Placeholders.GetFile(Path.Combine(root, "a.txt")).Properties.GetContentETag();
                Assert.Equal(0, await Task.Run(() => User.StubRenameItem(Path.Combine(root, "a.txt"), Path.Combine(root, "b.txt"))));

                Assert.Contains("MoveTo b.txt", engine.Calls);
                Assert.True(File.Exists(Path.Combine(remote, "b.txt")));
                Assert.True(File.Exists(Path.Combine(root, "b.txt")));
                // The item's custom data stays with it.
                Assert.Equal(eTag, engine.Placeholders.GetFile(Path.Combine(root, "b.txt")).Properties.GetContentETag());
            }
        }

        [Fact]
        public async Task OpenAndCloseReachTheFile()
        {
            using (LocalEngine engine = await StartWithFileAsync())
            {
                string a = Path.Combine(root, "a.txt");
                Assert.Equal(0, User.StubOpenFile(a));
                await Eventually(() => engine.Calls.Contains("Open a.txt"));
                Assert.Equal(0, User.StubCloseFile(a, false));
                await Eventually(() => engine.Calls.Contains("Close a.txt"));
            }
        }
    }
}
