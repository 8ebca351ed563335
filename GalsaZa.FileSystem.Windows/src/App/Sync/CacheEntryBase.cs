using aea;
using System;
using System.Collections.Concurrent;

using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace App.Sync
{
    /// <summary>
    /// Self disposable wrapper for an object. 
    /// <para>Self diposes (removes) added key/value pair from the dictionary when disposed.</para>
    /// </summary>
    /// <typeparam name="TKey">Type of the key.</typeparam>
    /// <typeparam name="TValue">Type of the value.</typeparam>
    internal class CacheEntryBase<TKey, TValue> : IDisposable where TValue : CacheEntryBase<TKey, TValue>, new()
    {
        private TKey key;

        private ConcurrentDictionary<TKey, TValue> dictionary;

        /// <summary>
        /// When false, Dispose leaves the dictionary alone. This protects the pair added by whoever
        /// won the TryAdd race.
        /// </summary>
        private bool isKeyed;

        /// <summary>
        /// Key of the added key/value pair.
        /// </summary>
        public TKey GetKey() => key;

        private void SetKey(TKey value) => key = value;

        /// <summary>
        /// Dictionary used to add key/values pair. This dictionary is used to remove pair.
        /// </summary>
        public ConcurrentDictionary<TKey, TValue> GetDictionary() => dictionary;

        private void SetDictionary(ConcurrentDictionary<TKey, TValue> value) => dictionary = value;

        /// <summary>
        /// Whether key/value pair is still in dictionary. Disposable objects 
        /// created upon failed attempt to add to the dictionary will be also diplosed.
        /// This flag indicates whether object needs to be removed from the dictionary.
        /// </summary>
        public bool IsKeyed() => isKeyed;

        private void SetIsKeyed(bool value) => isKeyed = value;

        /// <summary>
        /// Constructs new self disposable object.
        /// </summary>
        /// <param name="key">Key of the added key/value pair.</param>
        /// <param name="dictionary">Dictionary used to add key/values pair. This dictionary is used to remove pair.</param>
        public static TValue CreateKeyed(TKey key, ConcurrentDictionary<TKey, TValue> dictionary)
        {
            // The new() constraint on TValue is what allows this factory to build derived entry
            // types.
            TValue entry = new();
            entry.SetDictionary(dictionary);
            entry.SetKey(key);
            entry.SetIsKeyed(true);
            return entry;
        }


        /// <summary>
        /// Disposable object created upon failed attempt to add to the dictionary will be also diplosed.
        /// </summary>
        /// <param name="dictionary">Dictionary the object failed to be added to.</param>
        /// <returns>Disposable object that is not removed from the dictionary when disposed.</returns>
        public static TValue CreateUnkeyed(ConcurrentDictionary<TKey, TValue> dictionary)
        {
            TValue entry = new();
            entry.SetDictionary(dictionary);
            entry.SetIsKeyed(false);
            return entry;
        }

        /// <summary>
        /// Standard dispose pattern. overridable.
        /// </summary>
        /// <param name="disposing">Whether called from Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first one.
            if (!disposed)
            {
                if (disposing)
                {
                    if (IsKeyed())
                    {
                        // TryRemove only removes by key, not by instance, so removal relies on
                        // this being the entry that was actually added.
                        GetDictionary().TryRemove(GetKey(), out TValue removed);
                    }
                }
                disposed = true;
            }
        }
        /// <summary>
        /// Disposes any <see cref="IDisposable"/> object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private bool disposed = false;
    }

    /// <summary>
    /// Registry of cancellable requests.
    /// </summary>
    internal class CancellationRegistry : ConcurrentDictionary<long, CancellationEntry>
    {
        private ILogger logger;
        private bool disposed;

        internal CancellationRegistry(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// All tokens are linked, so cancelling any of them cancels the entry's token.
        /// </summary>
        public CancellationEntry CreateEntry(long id, System.Threading.CancellationToken[] tokens, string name)
        {
            System.Threading.CancellationTokenSource linkedTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(tokens);

            CancellationEntry entry = CacheEntryBase<long, CancellationEntry>.CreateKeyed(id, this);
            entry.Name = name;
            entry.LinkedTokenSource = linkedTokenSource;

            // A duplicate id leaves the existing entry registered. The caller then gets an unkeyed
            // entry that shares the same linked source.
            if (TryAdd(id, entry))
            {
                return entry;
            }
            else
            {
                // An unkeyed entry does not dispose LinkedTokenSource when it is disposed.
                entry = CacheEntryBase<long, CancellationEntry>.CreateUnkeyed(this);
                entry.Name = name;
                entry.LinkedTokenSource = linkedTokenSource;
                return entry;
            }
        }

        internal bool RemoveEntry(long id)
        {
            // Removal cancels the request before disposing it, so anyone waiting on the token
            // observes cancellation. It returns false when the id is unknown.
            if (TryRemove(id, out CancellationEntry entry))
            {
                // Cancel must come before Dispose, because cancelling a disposed source throws
                // ObjectDisposedException.
                entry.LinkedTokenSource?.Cancel();
                entry.Dispose();
                return true;
            }
            else return false;
        }
    }

    /// <summary>
    /// Self disposable request entry that owns a linked cancellation token source.
    /// </summary>
    internal class CancellationEntry : CacheEntryBase<long, CancellationEntry>
    {
        /// <summary>
        /// CancellationTokenSource source of the request. This class manages the lifetime.
        /// </summary>
        public System.Threading.CancellationTokenSource LinkedTokenSource;

        public string Name;

        /// <summary>
        /// Standard dispose pattern. 
        /// </summary>
        /// <param name="disposing">Whether called from Dispose.</param>
        protected override void Dispose(bool disposing)
        {
            // The base class removes the entry from the registry first. Its own disposed flag is
            // separate from the one in this class.
            base.Dispose(disposing);

            if (!disposed)
            {
                if (disposing)
                {
                    if (IsKeyed())
                    {
                        // The source is disposed only for registered entries, which are the ones
                        // that own it.
                        LinkedTokenSource?.Dispose();
                    }
                }
                disposed = true;
            }
        }

        private bool disposed = false;
    }

    internal class KeyedCacheEntry<TKey> : CacheEntryBase<TKey, KeyedCacheEntry<TKey>>
    {
    }

    /// <summary>
    /// Represents file system lock. Use to dispose lock.
    /// </summary>
    internal class PathLockHandle : IDisposable
    {
        /// <summary>
        /// true if the lock was added successfully, false if racing lock obstacle.
        /// </summary>
        internal bool Owned;

        private readonly string path;
        private readonly ConcurrentDictionary<string, bool> locks;
        private readonly ILogger logger;

        /// <summary>
        /// Constructs lock wrapper.
        /// </summary>
        /// <param name="owned">true if the lock was added successfully, false if the racing lock obstacle.</param>
        /// <param name="locks">Dictionary of locked paths.</param>
        /// <param name="path">The path this lock was aquired for.</param>
        /// <param name="logger">Logger.</param>
        internal PathLockHandle(bool owned, ConcurrentDictionary<string, bool> locks, string path, ILogger logger)
        {
            // Owned is false when another operation already holds the path. Disposing this handle
            // then must not release that other holder's lock.
            Owned = owned;
            // Logger, lock dictionary and path are required; a null value throws here.
            this.logger = logger ?? throw new ArgumentNullException(LocalizedStrings.LoggerArgument());
            this.locks = locks ?? throw new ArgumentNullException(LocalizedStrings.LockDictionaryArgument());
            this.path = path ?? throw new ArgumentNullException(LocalizedStrings.PathArgument());
        }

        private bool disposed = false;

        /// <summary>
        /// Releases the lock.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (Owned)
                    {
                        bool removed;
                        // Removal is keyed by path only. A path must therefore be locked by at
                        // most one owning handle at a time.
                        locks.TryRemove(path, out removed);
                    }
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// Releases the resources associated with the File System lock.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }

    /// <summary>
    /// Represents the file system lock mechanism, which protects one target path from being processed by more than one operation at the same time.
    /// </summary>
    internal class PathLockManager
    {
        /// <summary>
        /// File system path - lock dictionary.
        /// <para>The dictionary has a key - file path, item locks the full path - file or folder destination path.</para>
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> locks = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Constructs file system lock object. Used to lock any paths that must be processed without interruption.
        /// <para>This prevents adding the path to lock if it already has a lock associated with it.</para>
        /// </summary>
        /// <param name="logger">Logger.</param>
        internal PathLockManager(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(LocalizedStrings.LoggerArgument());
        }

        /// <summary>
        /// Adds item to prevent other processes from accessing the item at the same time. 
        /// If item already added until disposed returns lock instance with wasAquired=false flag. 
        /// </summary>
        /// <param name="path">Full path of the item to lock.</param>
        /// <returns>Returns lock instance with wasAquired=false flag.</returns>
        internal PathLockHandle TryLock(string path)
        {
            // This never throws. Callers must check Owned and still dispose the handle.
            bool owned = locks.TryAdd(path, true);
            return new PathLockHandle(owned, locks, path, logger);
        }

        /// <summary>
        /// Locks the path. Suggesting that the corresponding client process must back off and try again later if the path is already locked.
        /// </summary>
        /// <param name="path">Path to lock.</param>
        /// <returns>Lock instance.</returns>
        /// <exception cref="ClientLockFailedException">Throws an exception if the lock is not acquired.</exception>
        internal PathLockHandle Lock(string path)
        {
            // TryAdd is atomic, so only one caller can hold a given path string. Paths are
            // compared by exact, case-sensitive string equality.
            if (locks.TryAdd(path, true))
            {
                return new PathLockHandle(true, locks, path, logger);
            }

            // A lock held on a path makes this call throw immediately rather than wait.
            throw new ClientLockFailedException(LocalizedStrings.PathLockedMessage(), path);
        }
    }

}
