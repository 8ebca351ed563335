/*
 * Presents the custom data of one placeholder file or folder as a string-keyed dictionary of
 * FileDataItem objects, each kept in storage under a folder that the cache folder provider derives
 * from the placeholder's file id. The storage folder is resolved on first use and cached for the
 * lifetime of the dictionary. The key methods build a FileDataItem bound to that folder and the
 * key, then read it, write it, check its existence or delete it. Enumeration goes through
 * PlaceholderItemEnumerator, which wraps PlaceholderFileEnumerator: the inner one walks the
 * streams in the storage folder, and the outer one turns each matching stream name back into a key
 * and an item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using System.Diagnostics;
using System.IO;
using App.Sync;
using Handlers;

namespace PlaceholderStorage
{
    /// <summary>
    /// An implementation of the <see cref="ICustomDataWindows"/> interface.
    /// </summary>
    internal class PlaceholderDataDictionary : ICustomDataWindows, IDictionary<string, IDataItem>
    {
        /// <summary>
        /// Provides the path and the file id that locate the storage folder; its Path is also
        /// passed to the enumerators, where it is used only in log entries.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PlaceholderItem placeholder;

        /// <summary>
        /// Path where custom data is stored.
        /// </summary>
        private string customDataPath;

        /// <summary>
        /// Logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Turns the placeholder's file id, plus the file name for files, into the folder that
        /// holds the custom data.
        /// </summary>
        private readonly CacheFolderProvider cacheFolderProvider;

        /// <inheritdoc/>
        public PlaceholderItem Placeholder => placeholder;

        /// <summary>
        /// Path to store custom data for a file or a directory on the disk.
        /// </summary>
        private string CustomDataPath()
        {
            if (customDataPath == null)
            {
                // Files and folders use different overloads; both paths are keyed by the item's
                // own id, so a move or rename keeps its data.
                if (Placeholder is PlaceholderFile placeholderFile)
                {
                    // The live file id comes from the file itself, and together with the current
                    // name it selects the folder.
                    ulong id = Placeholder.GetFileId();
                    string path = Path.GetFileName(Placeholder.Path);
                    customDataPath = cacheFolderProvider.GetCustomDataPath(id, path);
                }
                else
                {
                    // For folders the cached id is used instead of asking the file system again.
                    ulong id = (Placeholder as PlaceholderFolder).GetCachedFileId();
                    customDataPath = cacheFolderProvider.GetCustomDataPath(id);
                }
            }
            return customDataPath;
        }
        /// <summary>
        /// Gets path to store custom data for a file or a directory on the disk.
        /// It works even if the file or folder was moved or renamed.
        /// </summary>
        /// <param name="path">Returns path to store custom data for a file or a directory on the disk.</param>
        private bool CustomDataPath(out string path)
        {
            // Non-throwing variant for the Try methods. On failure the cache stays null, so a
            // later call tries again. Once either variant succeeds, the cached path is reused by
            // both.
            if (customDataPath == null)
            {
                if (Placeholder is PlaceholderFile placeholderFile)
                {
                    // Any failure to read the id becomes a false result instead of an exception;
                    // the error details are discarded.
                    if (Placeholder.GetFileId(out ulong? id, out ErrorInfo error))
                    {
                        string currentPath = Path.GetFileName(Placeholder.Path);
                        customDataPath = cacheFolderProvider.GetCustomDataPath(id.Value, currentPath);
                    }
                    else
                    {
                        path = null;
                        return false;
                    }
                }
                else
                {
                    // Unlike CustomDataPath(), this reads the folder's id from its current path
                    // rather than the cached id.
                    if (NativeFileHelper.TryGetFileIdWithInfo(Placeholder.Path, out ulong? id, out ErrorInfo error))
                    {
                        customDataPath = cacheFolderProvider.GetCustomDataPath(id.Value);
                    }
                    else
                    {
                        path = null;
                        return false;
                    }
                }
            }
            path = customDataPath;
            return true;
        }

        /// <summary>
        /// Determines if the stream name belongs to a custom data item.
        /// </summary>
        private static bool IsDataItemStream(string name)
        {
            // Example: "\p:\ItemStorageetag" matches, while a private item built with
            // PrivateKeyPrefix does not, so the enumeration skips private data.
            return name.StartsWith(@"\" + KeyPrefix);
        }

        /// <summary>
        /// Prefix of custom data items.
        /// </summary>
        internal static string KeyPrefix = @"p:\ItemStorage";

        public PlaceholderDataDictionary(CacheFolderProvider cacheFolderProvider, PlaceholderItem placeholder, ILogger logger)
        {
            // Only the provider is checked for null. A null placeholder is stored and fails only
            // later, when CustomDataPath() dereferences it.
            this.cacheFolderProvider = cacheFolderProvider ?? throw new ArgumentNullException(nameof(cacheFolderProvider));
            this.placeholder = placeholder;
            this.logger = logger;
        }

        /// <inheritdoc/>
        public IDataItem Create()
        {
            // The item is left unbound; it gets a path and a key only when it is passed to Add or
            // to the indexer setter, which call Initialize. Any other use before that throws from
            // CheckInit.
            var customData = new FileDataItem();

            return customData;
        }

        /// <inheritdoc/>
        public IDataItem CreateAndAdd(string key)
        {
            var customData = Create();

            // Add creates an empty item with CreateNew, so this throws ArgumentException if the
            // key already exists.
            Add(key, customData);

            return customData;
        }

        /// <inheritdoc/>
        public async Task<IDataItem> AddOrUpdateAsync(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // Resolving the path may throw, for example when the file id can't be read; the Try
            // methods use the non-throwing overload instead.
            var customData = new FileDataItem(CustomDataPath(), key, logger);

            // SetValueAsync opens with FileMode.Create, so an existing value is replaced by the
            // new JSON rather than merged with it.
            await customData.SetValueAsync(value);

            return customData;
        }

        /// <inheritdoc/>
        public async Task<IDataItem> AddOrUpdateAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // Only binds an item to the key; nothing is read or written, so the returned item may
            // not yet exist in storage.
            var customData = new FileDataItem(CustomDataPath(), key, logger);

            return customData;
        }

        /// <inheritdoc/>
        public IDataItem AddOrUpdate(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            var customData = new FileDataItem(CustomDataPath(), key, logger);
            customData.SetValue(value);
            return customData;
        }

        /// <inheritdoc/>
        public IDataItem AddOrUpdate(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            var customData = new FileDataItem(CustomDataPath(), key, logger);

            return customData;
        }

        /// <inheritdoc/>
        public void Add(string key, IDataItem value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            var customData = value as FileDataItem;
            if (customData == null)
                throw new ArgumentNullException(nameof(value));

            // Initialize throws if the item was already bound, so an item can be added only once.
            // If the create step below fails, the item stays bound to this key.
            customData.Initialize(CustomDataPath(), key, logger);
            try
            {
                // CreateNew makes an empty item and fails if one already exists under this key.
                customData.CreateOrTruncate(FileMode.CreateNew);
            }
            catch (IOException ex)
            {
                // Recasts the file-level failure as ArgumentException, which is what
                // IDictionary.Add throws for duplicate keys. Any IOException is recast this way,
                // not just an existing file.
                throw new ArgumentException("An item with the same key already exist. Key: " + key, nameof(key), ex);
            }
        }

        /// <inheritdoc/>
        public IDataItem this[string key]
        {
            get
            {

                if (string.IsNullOrWhiteSpace(key))
                    throw new ArgumentNullException(nameof(key));

                var customData = new FileDataItem(CustomDataPath(), key, logger);

                // Exists treats only file-not-found and path-not-found as missing, so other access
                // errors still return the item.
                if (!customData.Exists())
                    throw new KeyNotFoundException("No value with the key " + key + " was found.");

                return customData;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(key))
                    throw new ArgumentNullException(nameof(key));

                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                var customData = value as FileDataItem;
                if (customData == null)
                    throw new ArgumentNullException(nameof(value));

                // As in Add, the item must be unbound; one taken from this dictionary is already
                // initialized and makes Initialize throw.
                customData.Initialize(CustomDataPath(), key, logger);
                // FileMode.Create truncates any existing item under this key to empty. The data
                // the passed item held elsewhere is not copied.
                customData.CreateOrTruncate(FileMode.Create);
            }
        }

        /// <inheritdoc/>
        public ICollection<string> Keys
        {
            get
            {
                // Builds a fresh list on each call by running a full enumeration, so the result is
                // a snapshot and does not change with later edits.
                List<string> keys = new List<string>();
                foreach (var kvp in this)
                {
                    keys.Add(kvp.Key);
                }
                return keys;
            }
        }

        /// <inheritdoc/>
        public ICollection<IDataItem> Values => throw new NotImplementedException();

        /// <inheritdoc/>
        public int Count => throw new NotImplementedException();

        /// <inheritdoc/>
        public bool IsReadOnly { get => false; }

        /// <inheritdoc/>
        public void Add(KeyValuePair<string, IDataItem> item)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public void Clear()
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public bool Contains(KeyValuePair<string, IDataItem> item)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public bool ContainsKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // Same existence test as the indexer getter, but it returns false instead of throwing
            // KeyNotFoundException.
            return new FileDataItem(CustomDataPath(), key, logger).Exists();
        }

        /// <inheritdoc/>
        public void CopyTo(KeyValuePair<string, IDataItem>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public IEnumerator<KeyValuePair<string, IDataItem>> GetEnumerator()
        {
            // Path resolution happens here, so calling GetEnumerator can throw before any item is
            // read.
            return new PlaceholderItemEnumerator(Placeholder.Path, CustomDataPath(), logger);
        }

        /// <inheritdoc/>
        public bool Remove(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // Any exception, including a failure to resolve the storage path, is reported as
            // false.
            try
            {
                new FileDataItem(CustomDataPath(), key, logger).Delete();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public bool Remove(KeyValuePair<string, IDataItem> item)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public bool TryGetValue(string key, out IDataItem value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // If the file id can't be read, the key is reported as absent and no exception
            // escapes.
            if (CustomDataPath(out var storePath))
            {
                var customData = new FileDataItem(storePath, key, logger);
                if (customData.Exists())
                {
                    value = customData;
                    return true;
                }
            }

            value = null;
            return false;
        }

        #region ICustomDataWindows

        /// <summary>
        /// Private items use this prefix in place of KeyPrefix, so they share the storage folder
        /// but never show up in Keys or the enumeration.
        /// </summary>
        private static string PrivateKeyPrefix = @"p:\Private";

        /// <inheritdoc/>
        public IDataItem AddOrUpdatePrivate(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            // The four-argument constructor replaces the default prefix. The value is written
            // synchronously, and any existing private value under this key is overwritten.
            var customData = new FileDataItem(CustomDataPath(), PrivateKeyPrefix, key, logger);
            customData.SetValue(value);
            return customData;
        }

        /// <inheritdoc/>
        public bool TryGetPrivateValue(string key, out IDataItem value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            if (CustomDataPath(out var storePath))
            {
                var customData = new FileDataItem(storePath, PrivateKeyPrefix, key, logger);
                if (customData.Exists())
                {
                    value = customData;
                    return true;
                }
            }

            value = null;
            return false;
        }

        #endregion

        #region "Not implemented"

        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region PlaceholderFileEnumerator

        /// <summary>
        /// Enumerator to loop through the streams that hold custom data items.
        /// </summary>
        internal class PlaceholderFileEnumerator : IEnumerator<NativeMethods.FindData>
        {
            /// <summary>
            /// Used only as context in log entries; the search itself runs on customDataPath.
            /// </summary>
            private readonly string filePath;
            private readonly string customDataPath;
            private ILogger logger;
            private NativeMethods.FindHandle findHandle;
            /// <summary>
            /// Holds the last matching entry. It keeps that value after MoveNext returns false.
            /// </summary>
            private NativeMethods.FindData current;

            internal PlaceholderFileEnumerator(string filePath, string customDataPath, ILogger logger)
            {
                this.filePath = filePath;
                this.customDataPath = customDataPath;
                this.logger = logger;
            }

            /// <inheritdoc/>
            public NativeMethods.FindData Current
            {
                get
                {
                    return current;
                }
            }

            /// <inheritdoc/>
            object IEnumerator.Current => Current;

            /// <inheritdoc/>
            public bool MoveNext()
            {
                bool found = false;
                // The search starts lazily, so creating the enumerator touches no storage until
                // the first MoveNext.
                if (findHandle == null)
                    Reset();

                // Entries whose names fail IsDataItemStream are skipped, so one call may read
                // several entries before it finds a match or reaches the end.
                do
                {
                    NativeMethods.FindData findData;
                    if (!TryFindNext(out findData))
                        return false;

                    if (IsDataItemStream(findData.FileName))
                    {
                        found = true;
                        current = findData;
                    }
                } while (!found);

                return true;
            }

            private bool TryFindNext(out NativeMethods.FindData findData)
            {
                findData = default(NativeMethods.FindData);
                // An invalid handle, for example after Reset found no storage, ends the
                // enumeration quietly without calling the native API.
                if (findHandle == null || findHandle.IsInvalid)
                    return false;

                bool result = NativeMethods.FindNextStream(findHandle, out findData);
                if (!result)
                {
                    // Reaching the end of the list is the normal way to finish; only other errors
                    // are logged.
                    Win32ErrorFactory error = Win32ErrorFactory.GetLastError();
                    // ERROR_HANDLE_EOF
                    if (error != 38u)
                    {
                        logger.LogError("Failed to read the next custom data item.", filePath, null, error.ToException(null));
                    }
                }
                return result;
            }

            /// <inheritdoc/>
            public void Reset()
            {
                findHandle?.Dispose();
                NativeMethods.FindData findData;
                // Any previous search is closed first, so Reset can be called repeatedly without
                // leaking handles.
                findHandle = NativeMethods.FindFirstStream(customDataPath, NativeMethods.FindInfoLevel.Standard, out findData, 0u);
                // These codes mean an empty or missing storage folder. They are not logged, and
                // TryFindNext then sees the invalid handle and returns false.
                if (findHandle.IsInvalid)
                {
                    Win32ErrorFactory error = Win32ErrorFactory.GetLastError();
                    // ERROR_HANDLE_EOF, ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND
                    if (error != 38u && error != 2u && error != 3u)
                    {
                        logger.LogError("Failed to start reading custom data items.", filePath, null, error.ToException(null));
                    }
                }
            }

            #region IDisposable Support
            private bool disposedValue = false;

            protected virtual void Dispose(bool disposing)
            {
                // The flag makes a second Dispose call harmless and keeps the handle from being
                // released twice.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        findHandle?.Dispose();
                    }

                    disposedValue = true;
                }
            }

            /// <inheritdoc/>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }

        #endregion

        #region PlaceholderItemEnumerator

        /// <summary>
        /// Enumerator to loop through custom data items.
        /// </summary>
        internal class PlaceholderItemEnumerator : IEnumerator<KeyValuePair<string, IDataItem>>
        {
            /// <summary>
            /// Used only to bind each produced item; it must be the same folder that the inner
            /// enumerator searches.
            /// </summary>
            readonly string customDataPath;
            readonly ILogger logger;
            readonly PlaceholderFileEnumerator customDataEnumerator;

            internal PlaceholderItemEnumerator(string filePath, string customDataPath, ILogger logger)
            {
                this.customDataPath = customDataPath;
                this.logger = logger;
                this.customDataEnumerator = new PlaceholderFileEnumerator(filePath, customDataPath, logger);
            }

            /// <inheritdoc/>
            public KeyValuePair<string, IDataItem> Current
            {
                get
                {
                    // Example: for the name "\p:\ItemStorageetag", the split yields
                    // "\ItemStorageetag", and dropping the 12 characters of "\ItemStorage" leaves
                    // the key "etag".
                    string fileName = customDataEnumerator.Current.FileName.Split(':')[1];
                    // Removing the remainder of KeyPrefix after its colon leaves just the key,
                    // since the name after the split starts with that remainder.
                    string key = fileName.Substring(KeyPrefix.Split(':')[1].Length);
                    // A new item is created on every read of Current. It is bound to the key but
                    // its value is not loaded until GetValue is called.
                    var customData = new FileDataItem(customDataPath, key, logger);
                    return new KeyValuePair<string, IDataItem>(key, customData);
                }
            }

            /// <inheritdoc/>
            object IEnumerator.Current => Current;

            /// <inheritdoc/>
            public bool MoveNext()
            {
                // All positioning and filtering is left to the stream enumerator; this class only
                // maps each entry to a key and an item.
                return customDataEnumerator.MoveNext();
            }

            /// <inheritdoc/>
            public void Reset()
            {
                customDataEnumerator.Reset();
            }

            #region IDisposable Support
            private bool disposedValue = false;

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Disposing this enumerator releases the native search handle held by the
                        // inner one.
                        customDataEnumerator?.Dispose();
                    }

                    disposedValue = true;
                }
            }

            /// <inheritdoc/>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }

        #endregion

    }
}
