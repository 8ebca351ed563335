using System;
using System.IO;
using System.Runtime.InteropServices;
using App.Sync;
using FileSystemAdapter;
using GalsaZa.FileSystem.Windows;
using Handlers;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// The library's native file code on the stand-in host.
    /// </summary>
    public class NativeFileTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own temporary folder, deleted with everything in it by Dispose.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("galsaza-native-").FullName;

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void FileIdLeadsBackToThePath()
        {
            string path = Path.Combine(root, "sub", "a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "a");

            Assert.True(NativeFileHelper.TryGetFileId(path, out ulong? fileId));
            Assert.Equal(fileId.Value, NativeFileHelper.GetFileId(path));
            using (WindowsFileSystemItem rootItem = WindowsFileSystemItem.GetFileOrFolder(root, FileMode.Open, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                Assert.True(NativeFileHelper.TryGetFilePath(rootItem.SafeHandle, fileId.Value, out string found));
                Assert.Equal(path, found);
                // An ID that no file under root is expected to have yields false and a null path.
                Assert.False(NativeFileHelper.TryGetFilePath(rootItem.SafeHandle, ulong.MaxValue - 1, out string none));
                Assert.Null(none);
            }

            Assert.False(NativeFileHelper.TryGetFileId(Path.Combine(root, "missing"), out ulong? missing));
            Assert.Null(missing);
            // Here the parent folder is missing as well, not just the file.
            Assert.False(NativeFileHelper.TryGetFileIdWithInfo(Path.Combine(root, "missing", "x"), out _, out ErrorInfo status));
            Assert.Equal(3, status.GetErrorCode());
        }

        [Fact]
        public void NetworkPathsTakeTheLongUncForm()
        {
            // The two leading backslashes of a share path become the \\?\UNC\ prefix.
            Assert.Equal(@"\\?\UNC\server\share\a.txt", LongPathString.EnsureLongPathPrefix(@"\\server\share\a.txt"));
        }

        [Fact]
        public void PlaceholderInfoBufferGrowsToHoldTheIdentity()
        {
            // Seed 1 makes the 600 identity bytes the same on every run.
            byte[] identity = new byte[600];
            new Random(1).NextBytes(identity);
            // Pinned so the address passed to native code stays valid during the call; freed in
            // finally even when creation fails.
            GCHandle pinned = GCHandle.Alloc(identity, GCHandleType.Pinned);
            try
            {
                CloudFilterApi.PlaceholderEntry[] entries =
                {
                    new CloudFilterApi.PlaceholderEntry
                    {
                        RelativeFileName = "p.bin",
                        FsMetadata = new CloudFilterApi.PlaceholderInfo { FileSize = 10 },
                        FileIdentity = pinned.AddrOfPinnedObject(),
                        FileIdentityLength = (uint)identity.Length,
                    },
                };
                CloudFilterApi.CreatePlaceholders(root, entries, 1, CloudFilterApi.CreateFlags.None, out uint processed).ThrowIfFailed(null);
                Assert.Equal(1u, processed);
            }
            finally
            {
                pinned.Free();
            }

            string plain = Path.Combine(root, "plain.txt");
            File.WriteAllText(plain, "x");
            using (SafeFileHandle placeholder = WindowsFileSystemItem.TryGetFileOrFolder(Path.Combine(root, "p.bin"), Interop.NativeApi.FileAccessRights.None, FileMode.Open, FileShare.Read, out ErrorInfo _))
            using (SafeFileHandle file = WindowsFileSystemItem.TryGetFileOrFolder(plain, Interop.NativeApi.FileAccessRights.None, FileMode.Open, FileShare.Read, out ErrorInfo _))
            {
                Assert.True(NativeMethods.TryGetInfo(placeholder, out CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO info, out ErrorInfo status));
                Assert.True(status.IsSuccess());
                Assert.Equal((uint)identity.Length, info.FileIdentityLength);
                // The placeholder was made with no data, so nothing is on disk while its reported
                // size is 10.
                Assert.Equal(0, info.OnDiskDataSize);

                // The same query on an ordinary file fails and reports an error status.
                Assert.False(NativeMethods.TryGetInfo(file, out CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO _, out ErrorInfo notPlaceholder));
                Assert.True(notPlaceholder.IsFailure());
            }
        }
    }
}
