using System;
using System.Text.Json;
using System.Threading.Tasks;

using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using FileSystemAdapter;
using PlaceholderStorage;

namespace App.Sync
{
    /// <summary>
    /// An implementation of the <see cref="IDataItem"/> interface.
    /// </summary>
    internal class FileDataItem : IDataItem
    {
        /// <summary>
        /// Path to store custom data file.
        /// </summary>
        private string customDataPath;

        /// <summary>
        /// Name of custom data item.
        /// </summary>
        private string key;

        /// <summary>
        /// Defaults to the public key prefix; the four-argument constructor replaces it for private
        /// entries.
        /// </summary>
        private readonly string DataItemName = PlaceholderDataDictionary.KeyPrefix;
        private string dataItemPath;

        private ILogger logger;

        private bool hasInitValues = false;

        /// <summary>
        /// Constructs custom data that is not yet bound to a storage path.
        /// </summary>
        internal FileDataItem()
        {
        }
        internal FileDataItem(string customDataPath, string key, ILogger logger)
        {
            Initialize(customDataPath, key, logger);
        }
        /// <summary>
        /// Constructs custom data with a specified prefix.
        /// </summary>
        /// <param name="customDataPath">Path that stores custom data file.</param>
        /// <param name="customDataPrefix">Custom data prefix.</param>
        /// <param name="key">Name of custom data item.</param>
        /// <param name="logger">Logger.</param>
        internal FileDataItem(string customDataPath, string customDataPrefix, string key, ILogger logger)
        {
            // The prefix must be set before Initialize, because Initialize builds the data item
            // path from it.
            DataItemName = customDataPrefix;
            Initialize(customDataPath, key, logger);
        }

        /// <summary>
        /// Initializes custom data.
        /// </summary>
        internal void Initialize(string customDataPath, string key, ILogger logger)
        {
            // An item can be bound only once; reuse under a different key or path throws.
            if (hasInitValues)
                throw new Exception("You can init custom data only once.Object is disposed already");

            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            this.key = key;

            // The key is appended to a path, so characters not allowed in file names are rejected.
            if (key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Custom data key contains invalid file name symbols: " + string.Join(", ", Path.GetInvalidFileNameChars()), nameof(key));
            }

            if (string.IsNullOrWhiteSpace(customDataPath))
                throw new ArgumentNullException(nameof(customDataPath));
            this.customDataPath = customDataPath;
            this.logger = logger;
            // The item path is the storage path, a backslash, then prefix and key joined without a
            // separator.
            this.dataItemPath = customDataPath + @"\" + DataItemName + key;

            hasInitValues = true;
        }

        /// <inheritdoc/>
        public T GetValue<T>()
        {
            // Readers share read, write and delete so they do not block concurrent writers or
            // removal.
            using (WindowsFileSystemItem fileHandle = OpenHandle(FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Read))
                {
                    return JsonSerializer.Deserialize<T>(fileStream);
                }
            }
        }
        /// <inheritdoc/>
        public async Task<T> GetValueAsync<T>()
        {
            using (WindowsFileSystemItem fileHandle = OpenHandle(FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Read))
                {
                    return await JsonSerializer.DeserializeAsync<T>(fileStream);
                }
            }
        }

        public bool TryGetValue<T>(out T value)
        {
            try
            {
                using (WindowsFileSystemItem fileHandle = OpenHandle(FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Read))
                    {
                        value = JsonSerializer.Deserialize<T>(fileStream);
                    }
                }
            }
            catch
            {
                value = default(T);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The lock table is static and keyed by item path, so all instances pointing at the same
        /// entry serialize their writes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, KeyedCacheEntry<string>> FileSemaphore = new ConcurrentDictionary<string, KeyedCacheEntry<string>>();

        /// <inheritdoc/>
        public async Task SetValueAsync(object value)
        {
            using (var disposable = FileSemaphore.AddSelfDisposable(dataItemPath))
            {
                // Create truncates any existing content before the new JSON is written.
                using (WindowsFileSystemItem fileHandle = OpenHandle(FileMode.Create, FileAccess.Write, FileShare.Delete))
                {
                    using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Write))
                    {
                        await JsonSerializer.SerializeAsync(fileStream, value);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void SetValue(object value)
        {
            using (var disposable = FileSemaphore.AddSelfDisposable(dataItemPath))
            {
                using (WindowsFileSystemItem fileHandle = OpenHandle(FileMode.Create, FileAccess.Write, FileShare.Delete))
                {
                    using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Write))
                    {
                        JsonSerializer.Serialize(fileStream, value);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the item data file.
        /// </summary>
        /// <param name="mode">Indicates whether a new item data should be created.</param>
        /// <param name="access">Determines whether to open item data for reading, writing, or both.</param>
        /// <param name="share">Determines to share item file with other processed or exclusively lock.</param>
        /// <returns>WindowsFileSystemItem object that encapsulates item file file handle.</returns>
        internal WindowsFileSystemItem OpenHandle(FileMode mode, FileAccess access, FileShare share)
        {
            CheckInit();

            //If storage does not exist, it will be created.
            if (mode == FileMode.Create || mode == FileMode.OpenOrCreate || mode == FileMode.CreateNew)
            {
                Directory.CreateDirectory(customDataPath);
            }

            return WindowsFileSystemItem.Open(dataItemPath, (Interop.NativeApi.FileAccessRights)access, mode, share);
        }

        /// <inheritdoc/>
        public Stream GetStream(FileMode mode, FileAccess access, FileShare share)
        {
            CheckInit();

            //If storage does not exist, it will be created.
            if (mode == FileMode.Create || mode == FileMode.OpenOrCreate || mode == FileMode.CreateNew)
            {
                Directory.CreateDirectory(customDataPath);
            }

            return new FileStream(dataItemPath, mode, access, share);
        }


        /// <summary>
        /// Determines if storage for custom data exists.
        /// </summary>
        /// <returns>False if the item data file is not found.</returns>
        internal bool Exists()
        {
            CheckInit();

            bool exists = true;
            SafeFileHandle handle = null;
            try
            {
                // The open result decides existence; only ERROR_FILE_NOT_FOUND and
                // ERROR_PATH_NOT_FOUND count as missing, so other open failures and exceptions
                // still report true.
                if (!WindowsFileSystemItem.TryGetFileOrFolder(dataItemPath, Interop.NativeApi.FileAccessRights.GenericRead, FileMode.Open, FileShare.Delete | FileShare.Read | FileShare.Write, out handle))
                {
                    int code = Marshal.GetLastWin32Error();
                    // ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND
                    if (code == 2 || code == 3)
                    {
                        exists = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to check if item is present in storage: " + dataItemPath, null, null, ex);
            }
            finally
            {
                handle?.Close();
                handle?.Dispose();
            }
            return exists;
        }
        /// <summary>
        /// Opens the item data file with the specified mode and closes it right away.
        /// </summary>
        /// <param name="mode">Indicates whether a new item data should be created.</param>
        internal void CreateOrTruncate(FileMode mode)
        {
            // Opened for Read while the stream wraps it for Write; the call exists only for the
            // side effect of the mode, such as creating or truncating.
            using (WindowsFileSystemItem fileHandle = OpenHandle(mode, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            using (FileStream fileStream = new FileStream(fileHandle.SafeHandle, FileAccess.Write))
            { }

        }
        /// <summary>
        /// Removes current item from storage.
        /// </summary>
        internal void Delete()
        {
            CheckInit();

            NativeMethods.DeleteFile((LongPathString)dataItemPath);
        }

        public bool Equals(IDataItem other)
        {
            if (other == null)
                return false;

            if (this == other)
                return true;

            try
            {
                using (Stream thisStream = GetStream(FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    using (Stream otherStream = other.GetStream(FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                    {
                        // Different lengths mean different contents, so the byte comparison is
                        // skipped.
                        if (otherStream.Length != thisStream.Length)
                            return false;

                        thisStream.Position = 0;
                        otherStream.Position = 0;
                        byte[] thisBuffer = new byte[thisStream.Length];
                        byte[] otherBuffer = new byte[otherStream.Length];
                        thisStream.Read(thisBuffer, 0, thisBuffer.Length);
                        otherStream.Read(otherBuffer, 0, otherBuffer.Length);
                        return new ByteArrayComparer().Equals(thisBuffer, otherBuffer);
                    }
                }
            }
            catch
            {
                // Any failure to open or read either item, such as a missing entry, is reported as
                // not equal.
                return false;
            }
        }

        /// <summary>
        /// Checks if custom data was initialized correctly.
        /// </summary>
        private void CheckInit()
        {
            // Every storage operation needs a bound path and key, so unbound items created by
            // Create fail here.
            if (hasInitValues) 
                return;

            throw new Exception("You need to check if item exists before using it.");
        }
    }
}
