using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FileSystemAdapter;
using Handlers;
using Microsoft.Win32.SafeHandles;

namespace Interop
{
    /// <summary>
    /// HANDLE passed by value to the native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeHandle
    {
        /// <summary>
        /// A single IntPtr in sequential layout, so it marshals exactly like a raw HANDLE.
        /// </summary>
        private readonly IntPtr handle;

        public NativeHandle(IntPtr handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// A null SafeFileHandle becomes a zero handle. DangerousGetHandle takes no reference, so
        /// the SafeFileHandle must stay open until the native call returns.
        /// </summary>
        public static implicit operator NativeHandle(SafeFileHandle handle) => new NativeHandle(handle == null ? IntPtr.Zero : handle.DangerousGetHandle());
    }

    /// <summary>
    /// kernel32.dll file functions, structures and enumerations, with the Windows SDK layouts.
    /// </summary>
    public class NativeApi
    {
        /// <summary>ACCESS_MASK rights for files.</summary>
        [Flags]
        public enum FileAccessRights : uint
        {
            None = 0,
            WriteAttributes = 0x100,
            Delete = 0x10000,
            GenericWrite = 0x40000000,
            GenericRead = 0x80000000,
            /// <summary>
            /// Read is the same value as GenericRead. ReadWrite is 0x80000000 | 0x40000000 =
            /// 0xC0000000.
            /// </summary>
            Read = GenericRead,
            ReadWrite = GenericRead | GenericWrite,
        }

        /// <summary>FILE_INFO_BY_HANDLE_CLASS.</summary>
        public enum FileInfoByHandleClass
        {
            /// <summary>
            /// The values are passed straight to the native call, so each must equal its SDK
            /// enumerator. Each attribute names the struct that class fills.
            /// </summary>
            [EnumMapping(typeof(FileNameInfo))]
            FileNameInfo = 2,

            [EnumMapping(typeof(FileStreamInfo))]
            FileStreamInfo = 7,

            [EnumMapping(typeof(FileIdBothDirInfo))]
            FileIdBothDirectoryInfo = 10,

            [EnumMapping(typeof(FileRemoteProtocolInfo))]
            FileRemoteProtocolInfo = 13,

            [EnumMapping(typeof(FileIdInfo))]
            FileIdInfo = 18,
        }

        /// <summary>FILE_ID_TYPE.</summary>
        public enum FileIdType
        {
            FileId = 0,
        }

        /// <summary>Flags of GetFinalPathNameByHandle.</summary>
        [Flags]
        public enum FinalPathNameFlags : uint
        {
            Default = 0,
        }

        /// <summary>FILE_ID_128.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileId128
        {
            public ulong LowPart;
            public ulong HighPart;

            /// <summary>
            /// Drops HighPart. The result equals the full id only when HighPart is zero.
            /// </summary>
            public ulong ToUInt64() => LowPart;
        }

        /// <summary>FILE_ID_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileIdInfo
        {
            public ulong VolumeSerialNumber;
            /// <summary>
            /// 8 + 16 bytes = 24 bytes in total.
            /// </summary>
            public FileId128 FileId;
        }

        /// <summary>FILE_ID_DESCRIPTOR.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileIdDescriptor
        {
            /// <summary>
            /// The caller must set Size to the marshaled size of this struct; with the 16-byte
            /// union that is 4 + 4 + 16 = 24 bytes.
            /// </summary>
            public uint Size;
            public FileIdType Type;
            public FileIdUnion Id;

            /// <summary>Union of the file id forms.</summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct FileIdUnion
            {
                /// <summary>
                /// Both fields start at offset 0, so FileId shares its bytes with
                /// ExtendedFileId.LowPart. Type selects which one the call reads.
                /// </summary>
                [FieldOffset(0)]
                public long FileId;

                [FieldOffset(0)]
                public FileId128 ExtendedFileId;
            }
        }

        /// <summary>FILE_NAME_INFO (fixed part).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FileNameInfo
        {
            public uint FileNameLength;
            /// <summary>
            /// Holds only the first character of the name. FileNameLength is in bytes, so the
            /// buffer must be larger than this struct. For example, a 10-character name needs 20
            /// bytes starting at this field.
            /// </summary>
            public char FileName;
        }

        /// <summary>FILE_STREAM_INFO (fixed part).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FileStreamInfo
        {
            /// <summary>
            /// Entries are chained in one buffer; an offset of 0 marks the last entry.
            /// </summary>
            public uint NextEntryOffset;
            public uint StreamNameLength;
            public long StreamSize;
            public long StreamAllocationSize;
            /// <summary>
            /// First character only. StreamNameLength is in bytes.
            /// </summary>
            public char StreamName;
        }

        /// <summary>FILE_ID_BOTH_DIR_INFO (fixed part).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FileIdBothDirInfo
        {
            public uint NextEntryOffset;
            public uint FileIndex;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public long EndOfFile;
            public long AllocationSize;
            public uint FileAttributes;
            public uint FileNameLength;
            public uint EaSize;
            public byte ShortNameLength;
            /// <summary>
            /// 24 bytes, which is 12 UTF-16 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
            public byte[] ShortName;
            public long FileId;
            public char FileName;
        }

        /// <summary>FILE_REMOTE_PROTOCOL_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileRemoteProtocolInfo
        {
            public ushort StructureVersion;
            public ushort StructureSize;
            public uint Protocol;
            public ushort ProtocolMajorVersion;
            public ushort ProtocolMinorVersion;
            public ushort ProtocolRevision;
            public ushort Reserved;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public uint[] GenericReserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public uint[] ProtocolSpecific;

            /// <summary>Instance with the version and size the call requires.</summary>
            public static FileRemoteProtocolInfo Default = new FileRemoteProtocolInfo { StructureVersion = 2, StructureSize = 116, GenericReserved = new uint[8], ProtocolSpecific = new uint[16] };
        }

        /// <summary>CREATEFILE2_EXTENDED_PARAMETERS.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CreateFile2ExtendedParameters
        {
            /// <summary>
            /// Must be set to the marshaled size of this struct before the call.
            /// </summary>
            public uint dwSize;
            public uint dwFileAttributes;
            public uint dwFileFlags;
            public uint dwSecurityQosFlags;
            public IntPtr lpSecurityAttributes;
            public IntPtr hTemplateFile;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the cause after a false return.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFileInformationByHandleEx(NativeHandle file, FileInfoByHandleClass infoClass, IntPtr info, uint bufferSize);

        /// <summary>GetFileInformationByHandleEx into <paramref name="buffer"/>.</summary>
        public static bool GetFileInformationByHandle(NativeHandle handle, FileInfoByHandleClass infoClass, BufferHandle buffer, uint bufferSize) => GetFileInformationByHandleEx(handle, infoClass, (IntPtr)buffer, bufferSize);

        /// <summary>Reads information of class <paramref name="infoClass"/>; throws on failure.</summary>
        public static T GetFileInformation<T>(NativeHandle handle, FileInfoByHandleClass infoClass) where T : struct
        {
            // On failure this throws; it returns only with info filled.
            if (!App.Sync.NativeMethods.TryReadInfo(handle, infoClass, out T info, out ErrorInfo status))
                status.ThrowIfFailed(null);
            return info;
        }

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern SafeFileHandle OpenFileById(NativeHandle volumeHint, ref FileIdDescriptor fileId, FileAccessRights desiredAccess, FileShare shareMode, Contexts.SecurityAttributes securityAttributes, PlaceholderAttributes flagsAndAttributes);

        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetFileAttributes(string fileName);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder filePath, uint filePathSize, FinalPathNameFlags flags);
    }
}
