using System;
using System.Runtime.InteropServices;

namespace Contexts
{
    /// <summary>
    /// Names the SDK header and documentation id of a native declaration.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    internal class b : Attribute
    {
        public b(string header)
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
    public class c
    {
        public int nLength = Marshal.SizeOf(typeof(c));
        public IntPtr lpSecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bInheritHandle;
    }

    /// <summary>
    /// SIZE_T.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct d
    {
        private readonly UIntPtr value;

        private d(ulong value)
        {
            this.value = (UIntPtr)value;
        }

        public static explicit operator d(int value) => new d(checked((ulong)value));

        public static explicit operator d(uint value) => new d(value);

        public static explicit operator int(d size) => checked((int)(ulong)size.value);

        public static explicit operator uint(d size) => checked((uint)(ulong)size.value);

        public static bool operator <(d left, d right) => (ulong)left.value < (ulong)right.value;

        public static bool operator >(d left, d right) => (ulong)left.value > (ulong)right.value;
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
