using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Handlers
{
    /// <summary>
    /// HRESULT returned by the native calls.
    /// </summary>
    public struct ErrorInfo : IEquatable<ErrorInfo>
    {
        /// <summary>S_OK.</summary>
        public static readonly ErrorInfo Success = new ErrorInfo(0);

        /// <summary>E_FAIL.</summary>
        public static readonly ErrorInfo Failure = new ErrorInfo(unchecked((int)0x80004005));

        private readonly int value;

        private ErrorInfo(int value)
        {
            this.value = value;
        }

        /// <summary>True for a success code (severity bit clear).</summary>
        public bool IsSuccess() => value >= 0;

        /// <summary>True for a failure code (severity bit set).</summary>
        public bool IsFailure() => !IsSuccess();

        /// <summary>The whole HRESULT.</summary>
        public int GetCode() => value;

        /// <summary>The code part of the HRESULT (its low 16 bits), such as a Win32 error.</summary>
        public int GetErrorCode() => value & 0xFFFF;

        /// <summary>Exception for this HRESULT, or null for a success code.</summary>
        public Exception ToException(string message)
        {
            if (IsSuccess())
                return null;
            return message == null ? Marshal.GetExceptionForHR(value) : new COMException(message, value);
        }

        /// <summary>Throws <see cref="ToException"/> for a failure code.</summary>
        public void ThrowIfFailed(string message)
        {
            if (IsFailure())
                throw ToException(message);
        }

        /// <summary>Text of a status code, or null for a success code.</summary>
        public static string GetMessage(uint code) => ((ErrorInfo)code).ToException(null)?.Message;

        public static explicit operator ErrorInfo(int value) => new ErrorInfo(value);

        public static explicit operator ErrorInfo(uint value) => new ErrorInfo(unchecked((int)value));

        /// <summary>HRESULT_FROM_WIN32.</summary>
        public static explicit operator ErrorInfo(Win32ErrorFactory error)
        {
            int code = unchecked((int)(uint)error);
            return new ErrorInfo(code <= 0 ? code : unchecked((int)(((uint)code & 0xFFFF) | 0x80070000)));
        }

        public static bool operator ==(ErrorInfo left, ErrorInfo right) => left.value == right.value;

        public static bool operator !=(ErrorInfo left, ErrorInfo right) => left.value != right.value;

        public bool Equals(ErrorInfo other) => value == other.value;

        public override bool Equals(object obj) => obj is ErrorInfo other && Equals(other);

        public override int GetHashCode() => value;

        public override string ToString() => "0x" + value.ToString("X8");
    }

    /// <summary>
    /// Win32 error code.
    /// </summary>
    public struct Win32ErrorFactory
    {
        private readonly uint value;

        private Win32ErrorFactory(uint value)
        {
            this.value = value;
        }

        /// <summary>The error the last native call with SetLastError left.</summary>
        public static Win32ErrorFactory GetLastError() => new Win32ErrorFactory(unchecked((uint)Marshal.GetLastPInvokeError()));

        /// <summary>Exception for this error.</summary>
        public Exception ToException(string message) => message == null ? new Win32Exception(unchecked((int)value)) : new Win32Exception(unchecked((int)value), message);

        public static explicit operator Win32ErrorFactory(uint value) => new Win32ErrorFactory(value);

        public static implicit operator uint(Win32ErrorFactory error) => error.value;
    }
}
