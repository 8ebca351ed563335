using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FileSystemAdapter
{
    /// <summary>
    /// Converts a managed object to native memory and back.
    /// </summary>
    internal interface INativeConverter
    {
        long GetNativeSize();

        BufferHandle ToNative(object managedObject);

        object FromNative(IntPtr pNativeData, Contexts.MarshalContext context);
    }

    /// <summary>
    /// Converter found through <see cref="ProviderAttribute"/>.
    /// </summary>
    internal interface INativeProvider : INativeConverter
    {
    }

    /// <summary>
    /// Scope of an <see cref="EnumMappingAttribute"/>.
    /// </summary>
    [Flags]
    internal enum MappingScope
    {
        None = 0,
        Values = 1,
        Types = 2,
        Both = Values | Types,
    }

    internal static class EnumFlags
    {
        /// <summary>True when every bit of <paramref name="flag"/> is set in <paramref name="flags"/>.</summary>
        public static bool Contains<T>(T flags, T flag) where T : struct, Enum
        {
            ulong bits = Convert.ToUInt64(flag);
            return (Convert.ToUInt64(flags) & bits) == bits;
        }
    }

    internal static class AttributeHelper
    {
        /// <summary>
        /// Attributes of type <typeparamref name="T"/> on <paramref name="element"/> that pass
        /// <paramref name="predicate"/>; none for a null element.
        /// </summary>
        public static IEnumerable<T> GetAttributes<T>(MemberInfo element, bool inherit, Func<T, bool> predicate) where T : Attribute
        {
            if (element == null)
                return Enumerable.Empty<T>();
            IEnumerable<T> attributes = element.GetCustomAttributes(typeof(T), inherit).Cast<T>();
            return predicate == null ? attributes : attributes.Where(predicate);
        }
    }

    internal partial class EnumMappingAttribute
    {
        /// <summary>
        /// Mapping attributes of the enum member <paramref name="value"/> whose scope includes <paramref name="scope"/>.
        /// </summary>
        public static IEnumerable<EnumMappingAttribute> GetAttributesForEnum<TEnum>(TEnum value, MappingScope scope) where TEnum : Enum
        {
            FieldInfo field = typeof(TEnum).GetField(value.ToString());
            return AttributeHelper.GetAttributes<EnumMappingAttribute>(field, false, a => EnumFlags.Contains(a.GetEnumValue(), scope));
        }
    }
}
