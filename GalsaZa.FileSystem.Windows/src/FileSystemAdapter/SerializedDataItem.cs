/*
 * Holds one object in memory and returns it through casts. GetStream exposes the object as UTF-8
 * JSON in a new MemoryStream. Equals compares two items by the bytes of their streams, so equality
 * depends on the serialized form, not on object identity or the object's own equality.
 */
using GalsaZa.FileSystem;
using System.Text.Json;
using System.Threading.Tasks;

namespace FileSystemAdapter
{
    /// <summary>
    /// 数据项实现
    /// </summary>
    internal class SerializedDataItem : IDataItem
    {
        /// <summary>
        /// Any object or null; SetValue and SetValueAsync replace it, and the getters read it back
        /// by casting.
        /// </summary>
        private object storedValue;
        /// <summary>
        /// 获取数据流
        /// </summary>
        /// <param name="mode">文件打开模式</param>
        /// <param name="access">文件访问权限</param>
        /// <param name="share">文件共享模式</param>
        /// <returns>数据流</returns>
        public System.IO.Stream GetStream(System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
        {
            // The mode, access and share arguments do not affect the result; each call returns a
            // new, independent MemoryStream positioned at 0.
            if (this.storedValue == null)
            {
                return new System.IO.MemoryStream();
            }
            try
            {
                // A null options argument means the serializer's default settings.
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(this.storedValue, (JsonSerializerOptions)null);
                return new System.IO.MemoryStream(bytes);
            }
            catch
            {
                // A serialization failure yields the same empty stream as a null value, so Equals
                // sees identical content for both.
                return new System.IO.MemoryStream();
            }
        }

        /// <summary>
        /// 获取数据值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <returns>指定类型的值</returns>
        public T GetValue<T>()
        {
            // A direct cast, so a boxed value must unbox to exactly T: a stored int read as long
            // throws InvalidCastException, and a null read as a value type throws.
            return (T)this.storedValue;
        }

        public async Task<T> GetValueAsync<T>()
        {
            // Runs synchronously; a failed cast is captured in the returned task and surfaces when
            // it is awaited.
            return GetValue<T>();
        }

        /// <summary>
        /// 设置数据值
        /// </summary>
        /// <param name="value">要设置的值</param>
        public void SetValue(object value)
        {
            this.storedValue = value;
        }

        /// <summary>
        /// 异步设置数据值
        /// </summary>
        /// <param name="value">要设置的值</param>
        /// <returns>异步任务</returns>
        public async Task SetValueAsync(object value)
        {
            // Completes synchronously, just like SetValue.
            this.storedValue = value;
        }

        /// <summary>
        /// 尝试获取指定类型的值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="value">输出值</param>
        /// <returns>是否成功</returns>
        public bool TryGetValue<T>(out T value)
        {
            try
            {
                // Any cast failure becomes false with the default value; a null stored value read
                // as a reference type returns true and null.
                value = (T)this.storedValue;
                return true;
            }
            catch
            {
                value = default(T);
                return false;
            }
        }

        /// <summary>
        /// 判断是否与另一个数据项相等
        /// </summary>
        /// <param name="other">其他数据项</param>
        /// <returns>是否相等</returns>
        public bool Equals(IDataItem other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            try
            {
                // The other item's stream comes from its own GetStream implementation, so the
                // comparison is on serialized content only.
                using (var stream1 = this.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Delete | System.IO.FileShare.Read | System.IO.FileShare.Write))
                using (var stream2 = other.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Delete | System.IO.FileShare.Read | System.IO.FileShare.Write))
                {
                    // Differing lengths return false before any buffer is allocated.
                    if (stream1.Length != stream2.Length)
                        return false;

                    // Resets both streams, because another item's stream might not start at 0.
                    stream1.Position = 0;
                    stream2.Position = 0;

                    byte[] buffer1 = new byte[stream1.Length];
                    byte[] buffer2 = new byte[stream2.Length];

                    stream1.Read(buffer1, 0, buffer1.Length);
                    stream2.Read(buffer2, 0, buffer2.Length);

                    var comparer = new App.Sync.ByteArrayComparer();
                    return comparer.Equals(buffer1, buffer2);
                }
            }
            catch
            {
                // Any failure while opening or reading either stream results in false, and the
                // exception is not passed on.
                return false;
            }
        }
    }
}
