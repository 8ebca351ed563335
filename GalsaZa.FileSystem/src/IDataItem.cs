/*
 * A single stored value that is read as a requested type, written synchronously or asynchronously,
 * or opened as a stream.
 */
using System.Threading.Tasks;
using System.IO;

namespace GalsaZa.FileSystem
{
    /// <summary>
    /// IDataItem interface.
    /// </summary>
    public interface IDataItem
    {
        Task<T> GetValueAsync<T>();

        T GetValue<T>();

        /// <summary>
        /// The return value tells whether a value of type T was obtained.
        /// </summary>
        bool TryGetValue<T>(out T value);

        Task SetValueAsync(object value);

        void SetValue(object value);

        Stream GetStream(FileMode mode, FileAccess access, FileShare share);

        bool Equals(IDataItem other);
    }
}
