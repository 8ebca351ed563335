using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileSystemAdapter
{
    /// <summary>
    /// Resolves the converter used to marshal a type.
    /// </summary>
    internal static class ProviderResolver
    {
        /// <summary>
        /// Gets marshalling helper.
        /// </summary>
        /// <param name="marshalingType">Marshaling type.</param>
        /// <param name="helper">Helper.</param>
        /// <returns>Marshalling helper.</returns>
        internal static bool TryCreateProvider(Type marshalingType, out INativeConverter helper)
        {
            // An explicit ConverterAttribute, inherited ones included, takes priority over the
            // type itself implementing INativeConverter.
            ConverterAttribute attribute = AttributeHelper.GetAttributes<ConverterAttribute>(marshalingType, true, null).FirstOrDefault();

            if (null != attribute)
            {
                string arg = attribute.GetProviderName();

                // With a cookie the provider type needs a constructor taking one string; without
                // it, a parameterless constructor. Activator throws if the matching constructor is
                // missing.
                helper = null == arg
                         ? Activator.CreateInstance(attribute.GetProviderType()) as INativeConverter
                         : Activator.CreateInstance(attribute.GetProviderType(), arg) as INativeConverter;

                // False only when the created instance is not an INativeConverter, which the
                // attribute constructor already rules out.
                return null != helper;
            }

            // Fallback: a type that is its own converter is created with its parameterless
            // constructor.
            if (typeof(INativeConverter).IsAssignableFrom(marshalingType))
            {
                helper = Activator.CreateInstance(marshalingType) as INativeConverter;
                return null != helper;
            }

            helper = default(INativeConverter);

            return false;
        }

        /// <summary>
        /// Gets marshalling helper.
        /// </summary>
        /// <param name="helper">Helper.</param>
        /// <typeparam name="T">Type to be marshaled.</typeparam>
        /// <returns>Marshalling helper.</returns>
        internal static bool TryCreateProvider<T>(out INativeConverter helper) { return TryCreateProvider(typeof(T), out helper); }
    }

    /// <summary>
    /// Generic structure marshaller.
    /// </summary>
    /// <typeparam name="T">Type of structure to marshal.</typeparam>
    internal class ResolvedMarshaler<T> : ICustomMarshaler
    {
        /// <summary>
        /// Reference to object to be deallocated
        /// </summary>
        private BufferHandle nativeBuffer;

        private readonly string cookie;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cookie">Cookie object</param>
        private ResolvedMarshaler(string cookie) { this.cookie = cookie; }

        /// <summary>
        /// Factory matching the static GetInstance pattern that custom marshalers use; the cookie
        /// is stored but not otherwise used.
        /// </summary>
        internal static ICustomMarshaler Create(string cookie)
        {
            return new ResolvedMarshaler<T>(cookie);
        }

        /// <summary>
        /// Cleans up managed objects.
        /// </summary>
        /// <param name="ptr">Objects to clean.</param>
        void ICustomMarshaler.CleanUpManagedData(object ptr) { }

        /// <summary>
        /// Cleans up unmanaged objects.
        /// </summary>
        /// <param name="ptr">Objects to clean.</param>
        void ICustomMarshaler.CleanUpNativeData(IntPtr ptr) { nativeBuffer?.Dispose(); }

        /// <summary>
        /// Returns size of memory required by the structure.
        /// </summary>
        /// <returns>Memory size.</returns>
        int ICustomMarshaler.GetNativeDataSize() { INativeConverter helper; return ProviderResolver.TryCreateProvider<T>(out helper) ? (int)helper.GetNativeSize() : -1; }

        /// <summary>
        /// Marshals data from a managed object to an unmanaged block of memory.
        /// </summary>
        /// <param name="ptr">Object to be converted.</param>
        /// <returns>Native pointer.</returns>
        IntPtr ICustomMarshaler.MarshalManagedToNative(object ptr)
        {
            INativeConverter helper;
            if (!ProviderResolver.TryCreateProvider<T>(out helper))
                throw new InvalidOperationException("No marshaling helper is available for the type.");

            // The buffer handle is kept so CleanUpNativeData can free it; a later call overwrites
            // the reference without disposing the earlier one.
            return (IntPtr)(nativeBuffer = helper.ToNative(ptr));
        }

        /// <summary>
        /// Marshals data from an unmanaged block of memory to a managed object.
        /// </summary>
        /// <param name="ptr">Object to be converted.</param>
        /// <returns>CLI pointer.</returns>
        object ICustomMarshaler.MarshalNativeToManaged(IntPtr ptr)
        {
            INativeConverter helper;
            if (!ProviderResolver.TryCreateProvider<T>(out helper))
                throw new InvalidOperationException("No marshaling helper is available for the type.");

            // Conversion back always uses the default marshal context.
            return helper.FromNative(ptr, Contexts.MarshalContext.GetDefault());
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    internal class ConverterAttribute : Attribute
    {
        private readonly string providerName;
        private readonly Type providerType;

        /// <summary>
        /// Initializes a new instance of the ConverterAttribute class.
        /// </summary>
        /// <param name="helper">Marshalling class type.</param>
        /// <param name="cookie">Marshalling cookie.</param>
        internal ConverterAttribute(Type helper, string cookie = null)
        {
            if (null == helper)
                throw new ArgumentNullException(nameof(helper));

            // Rejects at attribute construction any provider type that cannot be converted, so
            // TryCreateProvider need not check it.
            if (!typeof(INativeConverter).IsAssignableFrom(helper))
                throw new ArgumentException("类型 '" + (helper != null ? helper.FullName : null) + "' 未实现必需的接口 '" + typeof(INativeConverter).FullName + "'。", nameof(helper));

            this.providerType = helper;
            this.providerName = cookie;
        }

        /// <summary>
        /// Gets marshalling cookie.
        /// </summary>
        internal string GetProviderName() { return this.providerName; }

        /// <summary>
        /// Gets marshalling helper type.
        /// </summary>
        internal Type GetProviderType() { return this.providerType; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    internal partial class EnumMappingAttribute : Attribute
    {
        private readonly MappingScope scope;
        private readonly Type targetType;

        /// <summary>
        /// Initializes a new instance of the EnumMappingAttribute class.
        /// </summary>
        /// <param name="source">Marshalling class type.</param>
        /// <param name="scope">Marshalling scope.</param>
        public EnumMappingAttribute(Type source, MappingScope scope = MappingScope.Both)
        {
            // Without a type argument, targetType stays null, so the lookups here only match a
            // null marshaler or helper.
            this.targetType = source;
            this.scope = scope;
        }

        /// <summary>
        /// Initializes a new instance of the EnumMappingAttribute class.
        /// </summary>
        /// <param name="scope">Marshalling scope.</param>
        public EnumMappingAttribute(MappingScope scope) { this.scope = scope; }

        /// <summary>
        /// Gets marshalling types scope.
        /// </summary>
        public MappingScope GetEnumValue() { return this.scope; }

        /// <summary>
        /// Gets overriden marshalling type.
        /// </summary>
        public Type GetTargetType() { return this.targetType; }

        public static bool HasAttributeForValue(object value, Type marshaler)
        {
            // Scope is a flags value; the attribute matches when it includes Values and names the
            // same target type.
            bool matches(EnumMappingAttribute a) => EnumFlags.Contains(a.GetEnumValue(), MappingScope.Values) && a.GetTargetType() == marshaler;
            return GetAttributesForValue(value).Any(matches);
        }
        public static bool HasAttributeForEnumValue<TEnum>(TEnum value, Type marshaler) where TEnum : Enum
        {
            bool matches(EnumMappingAttribute a) => a.GetTargetType() == marshaler;
            // The Values scope filter is applied inside GetAttributesForEnum, so only the type is
            // compared here.
            return GetAttributesForEnum(value, MappingScope.Values).Any(matches);
        }

        public static bool HasAttributeForType(Type type, Type helper)
        {
            bool matches(EnumMappingAttribute a) => EnumFlags.Contains(a.GetEnumValue(), MappingScope.Values) && a.GetTargetType() == helper;
            return GetAttributesForType(type).Any(matches);
        }
        /// <summary>
        /// Gets the enumeration member whose mapping attribute targets the given type.
        /// </summary>
        /// <typeparam name="T">Target type.</typeparam>
        /// <typeparam name="TEnum">Type of the enumeration.</typeparam>
        /// <param name="value">Found member.</param>
        /// <returns>Whether a member was found.</returns>
        public static bool TryGetEnumAttribute<T, TEnum>(out TEnum value) where TEnum : struct, Enum
        {
            return TryFindEnumValue(typeof(T), out value);
        }

        /// <summary>
        /// Gets the enumeration member whose mapping attribute targets the given type.
        /// </summary>
        /// <typeparam name="TEnum">Type of the enumeration.</typeparam>
        /// <param name="marshaler">Target type.</param>
        /// <param name="value">Found member.</param>
        /// <returns>Whether a member was found.</returns>
        public static bool TryFindEnumValue<TEnum>(Type marshaler, out TEnum value) where TEnum : struct, Enum
        {
            // Returns the first declared member, in Enum.GetValues order, whose attribute targets
            // the given type; later matches are ignored.
            foreach (TEnum member in Enum.GetValues(typeof(TEnum)))
            {
                if (HasAttributeForEnumValue(member, marshaler))
                {
                    value = member;
                    return true;
                }
            }

            value = default(TEnum);
            return false;
        }

        /// <summary>
        /// A supplied value is returned as is even when it has no matching attribute; the result
        /// only says whether it does. Without a value, the enum is searched.
        /// </summary>
        public static bool TryResolveEnumValue<T, TEnum>(TEnum? optionalValue, out TEnum value) where TEnum : struct, Enum
        {
            if (!optionalValue.HasValue)
                return TryGetEnumAttribute<T, TEnum>(out value);

            value = optionalValue.Value;
            return HasAttributeForEnumValue(value, typeof(T));
        }
        public static bool HasTypedAttributeForValue(object value, Type helper)
        {
            // Same as HasAttributeForValue but requires the Types scope instead of Values.
            bool matches(EnumMappingAttribute a) => EnumFlags.Contains(a.GetEnumValue(), MappingScope.Types) && a.GetTargetType() == helper;
            return GetAttributesForValue(value).Any(matches);
        }
        public static bool HasTypedAttributeForEnum<TEnum>(TEnum value, Type helper) where TEnum : Enum
        {
            bool matches(EnumMappingAttribute a) => a.GetTargetType() == helper;
            return GetAttributesForEnum(value, MappingScope.Types).Any(matches);
        }

        public static bool HasTypedAttributeForType(Type type, Type helper)
        {
            bool matches(EnumMappingAttribute a) => EnumFlags.Contains(a.GetEnumValue(), MappingScope.Types) && a.GetTargetType() == helper;
            return GetAttributesForType(type).Any(matches);
        }

        public static bool TryGetTypedEnumAttribute<T, TEnum>(out TEnum value) where TEnum : struct, Enum
        {
            return TryFindTypedEnumValue(typeof(T), out value);
        }

        public static bool TryFindTypedEnumValue<TEnum>(Type type, out TEnum value) where TEnum : struct, Enum
        {
            foreach (TEnum member in Enum.GetValues(typeof(TEnum)))
            {
                if (HasTypedAttributeForEnum(member, type))
                {
                    value = member;
                    return true;
                }
            }

            value = default(TEnum);
            return false;
        }

        public static IEnumerable<Type> GetTypesForValue(object value) { return GetAttributesForValue(value).Select(a => a.GetTargetType()); }
        public static IEnumerable<Type> GetTypesForType(Type type) { return GetAttributesForType(type).Select(a => a.GetTargetType()); }

        /// <summary>
        /// Gets marshalling member overridable type attributes.
        /// </summary>
        /// <param name="value">Member to lookup.</param>
        /// <returns>Marshalling member overridable type attributes.</returns>
        protected static IEnumerable<EnumMappingAttribute> GetAttributesForValue(object value)
        {
            if (null == value) throw new ArgumentNullException(nameof(value));

            Type type = value.GetType();

            // Only enum members and class instances carry these attributes; structs and other
            // value types are rejected.
            if (!type.IsEnum && !type.IsClass) throw new ArgumentException("枚举成员或类型成员", nameof(value));

            // For an enum the attributes are read from the field named by the value, so a combined
            // flags value or an undefined number finds no field.
            IEnumerable<EnumMappingAttribute> result = type.IsEnum ? AttributeHelper.GetAttributes<EnumMappingAttribute>(type.GetField(value.ToString()), false, null) : AttributeHelper.GetAttributes<EnumMappingAttribute>(type, false, null);

            if (!result.Any())
                return new EnumMappingAttribute[] { };

            // An attribute with scope None is treated as a declaration error and fails the whole
            // lookup.
            if (result.Any(a => a.GetEnumValue() == MappingScope.None))
                throw new Exception();

            return result;
        }

        /// <summary>
        /// Gets type marshalling type attributes.
        /// </summary>
        /// <param name="type">Type to lookup.</param>
        /// <returns>Marshalling member overridable type attribute.</returns>
        protected static IEnumerable<EnumMappingAttribute> GetAttributesForType(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            IEnumerable<EnumMappingAttribute> result = AttributeHelper.GetAttributes<EnumMappingAttribute>(type, false, null);

            if (!result.Any())
                return new EnumMappingAttribute[] { };

            if (result.Any(a => a.GetEnumValue() == MappingScope.None))
                throw new Exception();

            return result;
        }
    }

    internal static class ProviderLocator
    {
        /// <summary>
        /// Caches the attribute per type, including a null result, so a type without one is not
        /// reflected over again.
        /// </summary>
        private static ProviderAttribute GetProviderAttribute(Type type)
        {
            lock (dictionary)
            {
                // The check and insert happen under the lock so concurrent callers cannot add the
                // same key twice.
                if (!dictionary.Keys.Contains(type))
                {
                    dictionary.Add(type, AttributeHelper.GetAttributes<ProviderAttribute>(type, true, null).FirstOrDefault());
                }
                // Read under the same lock, so a concurrent Add on another type cannot be resizing
                // the dictionary at the same time.
                return dictionary[type];
            }
        }
        public static bool TryCreateProvider(Type marshalingType, out INativeProvider helper)
        {
            ProviderAttribute attribute = GetProviderAttribute(marshalingType);

            if (null != attribute)
            {
                string arg = attribute.GetArgument();
                // Same rules as ProviderResolver: with a cookie the provider needs a one-string
                // constructor, otherwise a parameterless one.
                helper = null == arg
                            ? Activator.CreateInstance(attribute.GetProviderType()) as INativeProvider
                            : Activator.CreateInstance(attribute.GetProviderType(), arg) as INativeProvider;

                return null != helper;
            }

            // A type that implements INativeProvider is used as its own provider when it has no
            // attribute.
            if (typeof(INativeProvider).IsAssignableFrom(marshalingType))
            {
                helper = Activator.CreateInstance(marshalingType) as INativeProvider;
                return null != helper;
            }

            helper = default(INativeProvider);

            return false;
        }

        public static bool TryCreateProvider<T>(out INativeProvider helper) { return TryCreateProvider(typeof(T), out helper); }

        private static Dictionary<Type, ProviderAttribute> dictionary = new Dictionary<Type, ProviderAttribute>();
    }

    /// <summary>
    /// Generic structure marshaller.
    /// </summary>
    /// <typeparam name="T">Type of structure to marshal.</typeparam>
    internal class CachedMarshaler<T> : ICustomMarshaler
    {
        /// <summary>
        /// Reference to object to be deallocated
        /// </summary>
        private BufferHandle nativeBuffer;

        private readonly string cookie;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cookie">Cookie object</param>
        private CachedMarshaler(string cookie) { this.cookie = cookie; }

        /// <summary>
        /// Returns an instance of the marshaler
        /// </summary>
        /// <param name="cookie">String specified by the MarshalCookieAttribute component.</param>
        /// <returns></returns>
        public static ICustomMarshaler Create(string cookie)
        {
            return new CachedMarshaler<T>(cookie);
        }

        /// <summary>
        /// Cleans up managed objects.
        /// </summary>
        /// <param name="ptr">Objects to clean.</param>
        void ICustomMarshaler.CleanUpManagedData(object ptr) { }

        /// <summary>
        /// Cleans up unmanaged objects.
        /// </summary>
        /// <param name="ptr">Objects to clean.</param>
        void ICustomMarshaler.CleanUpNativeData(IntPtr ptr) { nativeBuffer?.Dispose(); }

        /// <summary>
        /// Returns size of memory required by the structure.
        /// </summary>
        /// <returns>Memory size.</returns>
        int ICustomMarshaler.GetNativeDataSize() { INativeProvider helper; return ProviderLocator.TryCreateProvider<T>(out helper) ? (int)helper.GetNativeSize() : -1; }

        /// <summary>
        /// Marshals data from a managed object to an unmanaged block of memory.
        /// </summary>
        /// <param name="ptr">Object to be converted.</param>
        /// <returns>Native pointer.</returns>
        IntPtr ICustomMarshaler.MarshalManagedToNative(object ptr)
        {
            INativeProvider helper;
            if (!ProviderLocator.TryCreateProvider<T>(out helper))
                throw new InvalidOperationException("No marshaling helper is available for the type.");

            // Stored so CleanUpNativeData can release it after the call.
            return (IntPtr)(nativeBuffer = helper.ToNative(ptr));
        }

        /// <summary>
        /// Marshals data from an unmanaged block of memory to a managed object.
        /// </summary>
        /// <param name="ptr">Object to be converted.</param>
        /// <returns>CLI pointer.</returns>
        object ICustomMarshaler.MarshalNativeToManaged(IntPtr ptr)
        {
            INativeProvider helper;
            if (!ProviderLocator.TryCreateProvider<T>(out helper))
                throw new InvalidOperationException("No marshaling helper is available for the type.");

            return helper.FromNative(ptr, Contexts.MarshalContext.GetDefault());
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    internal class ProviderAttribute : Attribute
    {
        private readonly string argument;
        private readonly Type providerType;

        /// <summary>
        /// Initializes a new instance of the ProviderAttribute class.
        /// </summary>
        /// <param name="helper">Marshalling class type.</param>
        /// <param name="cookie">Marshalling cookie.</param>
        public ProviderAttribute(Type helper, string cookie = null)
        {
            if (null == helper)
                throw new ArgumentNullException(nameof(helper));

            // Enforced here so every ProviderAttribute yields an INativeProvider when created.
            if (!typeof(INativeProvider).IsAssignableFrom(helper))
                throw new ArgumentException(helper.FullName + " not implements " + typeof(INativeProvider).FullName, nameof(helper));

            this.providerType = helper;
            this.argument = cookie;
        }

        /// <summary>
        /// Gets marshalling cookie.
        /// </summary>
        public string GetArgument() { return this.argument; }

        /// <summary>
        /// Gets marshalling helper type.
        /// </summary>
        public Type GetProviderType() { return this.providerType; }
    }

    /// <summary>
    /// 基础安全句柄类
    /// </summary>
    internal class CallbackSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Null when the protected constructors are used; ReleaseHandle then reports success
        /// without releasing anything.
        /// </summary>
        private readonly Func<IntPtr, bool> releaseCallback;

        /// <summary>
        /// 保护构造函数
        /// </summary>
        protected CallbackSafeHandle() : base(true) { }

        /// <summary>
        /// 受保护构造函数，初始化句柄和所有权
        /// </summary>
        protected CallbackSafeHandle(IntPtr handle, bool owns) : base(owns) { SetHandle(handle); }

        /// <summary>
        /// Starts with a zero handle, which the base class treats as invalid, so release does not
        /// run until a handle is set.
        /// </summary>
        public CallbackSafeHandle(Func<IntPtr, bool> releaseFunc) : this(IntPtr.Zero, releaseFunc, true) { }

        /// <summary>
        /// 公共构造函数，可指定释放函数
        /// </summary>
        public CallbackSafeHandle(IntPtr handle, Func<IntPtr, bool> releaseFunc, bool owns = true) : base(owns) { this.releaseCallback = releaseFunc; SetHandle(handle); }

        /// <summary>
        /// 获取资源释放委托
        /// </summary>
        protected virtual Func<IntPtr, bool> GetReleaseCallback() { return this.releaseCallback; }

        /// <summary>
        /// 释放句柄
        /// </summary>
        protected override bool ReleaseHandle()
        {
            // A missing callback counts as success; a false result is passed back to the runtime
            // as a failed release.
            bool result = GetReleaseCallback()?.Invoke(handle) ?? true;
            // Clearing the handle after the callback keeps the released value from being used
            // again through this object.
            SetHandle(IntPtr.Zero);
            return result;
        }
    }
}
