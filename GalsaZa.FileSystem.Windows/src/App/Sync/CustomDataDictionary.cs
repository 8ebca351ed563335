namespace App.Sync
{
    /// <summary>
    /// Used internally.
    /// </summary>
    internal class CustomDataDictionary : GalsaZa.FileSystem.IPropertiesDictionary, System.Collections.Generic.IDictionary<string, object>
    {
        /// <summary>
        /// Gets the raw.
        /// </summary>
        /// <value>The raw.</value>
        public GalsaZa.FileSystem.ICustomData Raw { get; }

        /// <summary>
        /// Gets the metadata.
        /// </summary>
        /// <value>The metadata.</value>
        public GalsaZa.FileSystem.IMetadata Metadata => throw new System.NotImplementedException();

        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event GalsaZa.FileSystem.PropertyChangeEventHandler PropertyChanged;

        /// <summary>
        /// The dictionary holds no state of its own; every read and write goes through Raw, so
        /// changes show up in the wrapped custom data at once.
        /// </summary>
        internal CustomDataDictionary(GalsaZa.FileSystem.ICustomData rawData) => this.Raw = rawData;

        public System.Threading.Tasks.Task TrySaveAsync(GalsaZa.FileSystem.ICustomData localStorage, string userFileSystemPath, GalsaZa.FileSystem.Engine engine, GalsaZa.FileSystem.ILogger logger)
        {
            throw new System.NotImplementedException();
        }

        public System.Threading.Tasks.Task<GalsaZa.FileSystem.OperationResult> OnPropertyChangedAsync(
            GalsaZa.FileSystem.Engine engine, GalsaZa.FileSystem.PropertyChangeEventArgs e, GalsaZa.FileSystem.ILogger logger)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Reading through the indexer always throws. Typed reads go through GetValue&lt;T&gt; or
        /// TryGetValue&lt;T&gt;.
        /// </summary>
        public object this[string key]
        {
            get => throw new System.NotImplementedException(aea.LocalizedStrings.A());
            // The setter writes through an existing item and does not create one, unlike Add,
            // which calls CreateAndAdd first.
            set => this.Raw[key].SetValue(value);
        }

        /// <summary>
        /// Gets an <see cref="T:System.Collections.Generic.ICollection`1" /> containing the keys of the <see cref="T:System.Collections.Generic.IDictionary`2" />.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.Generic.ICollection`1" /> containing the keys of the object that implements <see cref="T:System.Collections.Generic.IDictionary`2" />.
        /// </returns>
        public System.Collections.Generic.ICollection<string> Keys => this.Raw.Keys;

        /// <summary>
        /// Values is not backed by Raw and throws. Iterate with GetEnumerator to get the values.
        /// </summary>
        public System.Collections.Generic.ICollection<object> Values => throw new System.NotImplementedException();

        /// <summary>
        /// Gets the number of elements contained in the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        /// <returns>
        /// The number of elements contained in the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </returns>
        public int Count => this.Raw.Count;

        /// <summary>
        /// Gets a value indicating whether the <see cref="T:System.Collections.Generic.IDictionary`2" /> is read-only.
        /// </summary>
        /// <returns>
        /// true if the <see cref="T:System.Collections.Generic.IDictionary`2" /> is read-only; otherwise, false.
        /// </returns>
        public bool IsReadOnly => this.Raw.IsReadOnly;

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void Add(string key, object value) => this.Raw.CreateAndAdd(key).SetValue(value);

        /// <summary>
        /// Adds an item to the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        /// <param name="item">The object to add to the <see cref="T:System.Collections.Generic.ICollection`1" />.</param>
        public void Add(System.Collections.Generic.KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        /// <summary>
        /// Removes all items from the <see cref="T:System.Collections.Generic.ICollection`1" />.
        /// </summary>
        public void Clear() => this.Raw.Clear();

        /// <summary>
        /// Determines whether the <see cref="T:System.Collections.Generic.ICollection`1" /> contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.ICollection`1" />.</param>
        /// <returns>
        /// true if <paramref name="item" /> is found in the <see cref="T:System.Collections.Generic.ICollection`1" />; otherwise, false.
        /// </returns>
        public bool Contains(System.Collections.Generic.KeyValuePair<string, object> item) => ContainsKey(item.Key);

        /// <summary>
        /// Determines whether the <see cref="T:System.Collections.Generic.IDictionary`2" /> contains an element with the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public bool ContainsKey(string key) => this.Raw.ContainsKey(key);

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        /// <exception cref="System.NotImplementedException"></exception>
        public void CopyTo(System.Collections.Generic.KeyValuePair<string, object>[] array, int arrayIndex)
        {
            // CopyTo throws, so LINQ or collection helpers that copy through ICollection<T> will
            // fail on this type.
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1" /> that can be used to iterate through the collection.
        /// </returns>
        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, object>> GetEnumerator() => new KeyValueEnumerator(Raw.GetEnumerator());

        /// <summary>
        /// Removes the element with the specified key from the <see cref="T:System.Collections.Generic.IDictionary`2" />.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public bool Remove(string key) => this.Raw.Remove(key);

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public bool Remove(System.Collections.Generic.KeyValuePair<string, object> item)
        {
            // Removing by pair throws. Remove by key ignores the value.
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Tries the get value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public bool TryGetValue(string key, out object value)
        {
            // The untyped TryGetValue throws, so callers that only know IDictionary cannot probe
            // for keys without an exception.
            throw new System.NotImplementedException(aea.LocalizedStrings.a());
        }

        /// <summary>
        /// Tries the get value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public bool TryGetValue<T>(string key, out T value)
        {
            // Returns false with value set to default(T) when the key is missing. When the key is
            // present, the data item decides whether it can produce a T.
            if (this.Raw.TryGetValue(key, out var dataItem))
            {
                return dataItem.TryGetValue(out value);
            }
            // An out parameter must be assigned on every path, so the missing-key case sets the
            // default before returning false.
            value = default(T);
            return false;
        }

        /// <summary>
        /// Unlike TryGetValue&lt;T&gt;, this uses the Raw indexer, so a missing key fails inside
        /// Raw rather than returning a default.
        /// </summary>
        public T GetValue<T>(string key) => this.Raw[key].GetValue<T>();

        /// <summary>
        /// Non-generic enumeration throws. A foreach over the IDictionary&lt;string, object&gt;
        /// type uses the generic enumerator and is not affected.
        /// </summary>
        System.Collections.IEnumerator
            System.Collections.IEnumerable.GetEnumerator()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Adapts Raw's enumerator of data items into key/object pairs, reading each value as
        /// object only when Current is read.
        /// </summary>
        internal class KeyValueEnumerator : System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, object>>, System.Collections.IEnumerator, System.IDisposable
        {
            private readonly System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, GalsaZa.FileSystem.IDataItem>> inner;

            private bool disposed;

            /// <summary>
            /// Builds a new pair on every read of Current. Reading it twice calls
            /// GetValue&lt;object&gt; twice.
            /// </summary>
            public System.Collections.Generic.KeyValuePair<string, object> Current => new System.Collections.Generic.KeyValuePair<string, object>(this.inner.Current.Key, this.inner.Current.Value
              .GetValue<object>());

            /// <summary>
            /// Only the generic Current is backed; the non-generic IEnumerator.Current throws.
            /// </summary>
            object System.Collections.IEnumerator.Current => throw new System.NotImplementedException();

            internal KeyValueEnumerator(System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, GalsaZa.FileSystem.IDataItem>> source) => this.inner = source;

            public bool MoveNext() => this.inner.MoveNext();

            public void Reset() => this.inner.Reset();

            /// <summary>
            /// Guarded by the disposed flag, so a second Dispose does nothing and the inner
            /// enumerator is disposed only once.
            /// </summary>
            protected virtual void ReleaseResources(bool disposing)
            {
                if (this.disposed)
                    return;
                if (disposing)
                {
                    // Generic IEnumerator<T> always implements IDisposable, so this cast does not
                    // fail on a non-null enumerator.
                    System.IDisposable disposable = inner;
                    if (disposable != null)
                        disposable.Dispose();
                }
                this.disposed = true;
            }

            public void Dispose()
            {
                this.ReleaseResources(true);
                System.GC.SuppressFinalize(this);
            }
        }
    }
}
