using System;
using System.Runtime.InteropServices;

namespace Contexts
{
    /// <summary>
    /// Names the SDK header and documentation id of a native declaration.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    internal class NativeDeclarationAttribute : Attribute
    {
        public NativeDeclarationAttribute(string header)
        {
            Header = header;
        }

        /// <summary>SDK header that declares the item.</summary>
        public string Header { get; }

        /// <summary>Documentation id of the item.</summary>
        public string MSDNShortId { get; set; }
    }

    /// <summary>
    /// SECURITY_ATTRIBUTES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SecurityAttributes
    {
        public int nLength = Marshal.SizeOf(typeof(SecurityAttributes));
        public IntPtr lpSecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bInheritHandle;
    }

    /// <summary>
    /// SIZE_T.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SizeT
    {
        private readonly UIntPtr value;

        private SizeT(ulong value)
        {
            this.value = (UIntPtr)value;
        }

        public static explicit operator SizeT(int value) => new SizeT(checked((ulong)value));

        public static explicit operator SizeT(uint value) => new SizeT(value);

        public static explicit operator int(SizeT size) => checked((int)(ulong)size.value);

        public static explicit operator uint(SizeT size) => checked((uint)(ulong)size.value);

        public static bool operator <(SizeT left, SizeT right) => (ulong)left.value < (ulong)right.value;

        public static bool operator >(SizeT left, SizeT right) => (ulong)left.value > (ulong)right.value;
    }

    /// <summary>
    /// Context handed to the marshaling helpers when they read native data back.
    /// </summary>
    internal class MarshalContext
    {
        private static readonly MarshalContext defaultContext = new MarshalContext();

        public static MarshalContext GetDefault() => defaultContext;
    }
}
