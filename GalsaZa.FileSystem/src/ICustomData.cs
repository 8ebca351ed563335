using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections;
using System.IO.MemoryMappedFiles;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// ICustomData interface
    /// </summary>
    public interface ICustomData : IDictionary<string, IDataItem>
    {
        /// <summary>
        /// Adds a value to the dictionary if the key does not already exist, or updates a key/value pair in the dictionary if the key already exists. Returns old value if possible.
        /// </summary>
        Task<IDataItem> AddOrUpdateAsync(string key, object value);

        /// <summary>
        /// Adds a value to the dictionary if the key does not already exist, or updates a key/value pair in the dictionary if the key already exists. Returns old value if possible.
        /// </summary>
        /// <remarks>See <see cref="AddOrUpdateAsync(string, object)"/> returns description.</remarks>
        Task<IDataItem> AddOrUpdateAsync(string key);

        /// <summary>
        /// Synchronous counterpart of AddOrUpdateAsync(string, object). An existing key is updated
        /// rather than duplicated.
        /// </summary>
        IDataItem AddOrUpdate(string key, object value);

        /// <summary>
        /// Synchronous counterpart of AddOrUpdateAsync(string), which takes a key but no value.
        /// </summary>
        IDataItem AddOrUpdate(string key);

        IDataItem Create();

        /// <summary>
        /// Pairs creation with insertion under the key, unlike Create, which takes no key.
        /// </summary>
        IDataItem CreateAndAdd(string key);

        /// <summary>
        /// Adds a value to the dictionary if the key does not already exist, or updates a key/value pair in the dictionary if the key already exists. Returns old value if possible.
        /// </summary>
        IDataItem AddOrUpdatePrivate(string key, object value);

        /// <summary>
        /// Lookup counterpart of AddOrUpdatePrivate in the Try pattern. False means the key was not
        /// found.
        /// </summary>
        bool TryGetPrivateValue(string key, out IDataItem dataItem);
    }
}
