using System;
using System.Runtime.InteropServices;
using Handlers;
using Interop;
using Microsoft.Win32.SafeHandles;

namespace FileSystemAdapter
{
    /// <summary>
    /// Cloud Filter API (cldapi.dll) functions, structures and enumerations, with the cfapi.h layouts.
    /// </summary>
    public class CloudFilterApi
    {
        /// <summary>CF_CALLBACK_TYPE.</summary>
        public enum OperationKind : uint
        {
            /// <summary>CF_CALLBACK_TYPE_FETCH_DATA.</summary>
            SyncItem = 0,

            /// <summary>CF_CALLBACK_TYPE_VALIDATE_DATA.</summary>
            ValidateData = 1,

            /// <summary>CF_CALLBACK_TYPE_CANCEL_FETCH_DATA.</summary>
            FetchData = 2,

            /// <summary>CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS.</summary>
            ProcessInbound = 3,

            /// <summary>CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS.</summary>
            NotifyClosed = 4,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION.</summary>
            OpenPlaceholder = 5,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION.</summary>
            ClosePlaceholder = 6,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE.</summary>
            LogRequest = 7,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION.</summary>
            InSyncStatus = 8,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_DELETE.</summary>
            ConfirmChanges = 9,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION.</summary>
            LogNotice = 10,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_RENAME.</summary>
            CreateItem = 11,

            /// <summary>CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION.</summary>
            RenameItem = 12,

            /// <summary>CF_CALLBACK_TYPE_NONE, the entry that closes a registration table.</summary>
            None = 0xFFFFFFFF,
        }

        /// <summary>CF_CONNECT_FLAGS.</summary>
        [Flags]
        public enum ConnectFlags : uint
        {
            /// <summary>
            /// Bit values from cfapi.h that combine. Bit 0x1 is not declared here.
            /// </summary>
            None = 0,
            RequireProcessInfo = 0x2,
            RequireFullFilePath = 0x4,
        }

        /// <summary>CF_OPERATION_TYPE.</summary>
        public enum CF_OPERATION_TYPE : uint
        {
            /// <summary>
            /// These must stay the native numbers; the gaps are operation types not declared here.
            /// </summary>
            TRANSFER_DATA = 0,
            ACK_DATA = 2,
            TransferPlaceholders = 4,
            AckDelete = 6,
            ACK_RENAME = 7,
        }

        /// <summary>CF_PLACEHOLDER_INFO_CLASS.</summary>
        public enum PlaceholderInfoClass : uint
        {
            Basic = 0,

            /// <summary>
            /// Ties this info class to the struct layout that is read for it.
            /// </summary>
            [EnumMapping(typeof(CF_PLACEHOLDER_STANDARD_INFO))]
            Standard = 1,
        }

        /// <summary>CF_UPDATE_FLAGS.</summary>
        [Flags]
        public enum OpenFileFlags : uint
        {
            None = 0,
            /// <summary>
            /// CF_UPDATE_FLAGS numbering: MarkInSync is 0x2 here but 0x1 in ConvertFlags. Never
            /// pass a value of one enum as another.
            /// </summary>
            MarkInSync = 0x2,
            Dehydrate = 0x4,
            EnableOnDemandPopulation = 0x8,
            DisableOnDemandPopulation = 0x10,
        }

        /// <summary>CF_CONVERT_FLAGS.</summary>
        [Flags]
        public enum ConvertFlags : uint
        {
            None = 0,
            MarkInSync = 0x1,
        }

        /// <summary>CF_IN_SYNC_STATE.</summary>
        public enum InSyncState : uint
        {
            NotInSync = 0,
            InSync = 1,
        }

        /// <summary>CF_HYDRATE_FLAGS.</summary>
        public enum HydrationFlags : uint
        {
            None = 0,
        }

        /// <summary>CF_CREATE_FLAGS.</summary>
        public enum CreateFlags : uint
        {
            None = 0,
        }

        /// <summary>CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.</summary>
        [Flags]
        public enum TransferFlags : uint
        {
            None = 0,
            DisableOnDemandPopulation = 0x2,
        }

        /// <summary>CF_OPERATION_ACK_DELETE_FLAGS.</summary>
        public enum AckFlags : uint
        {
            None = 0,
        }

        /// <summary>CF_OPERATION_ACK_DATA_FLAGS.</summary>
        public enum CF_OPERATION_ACK_DATA_FLAGS : uint
        {
            NONE = 0,
        }

        /// <summary>CF_OPERATION_ACK_RENAME_FLAGS.</summary>
        public enum CF_OPERATION_ACK_RENAME_FLAGS : uint
        {
            NONE = 0,
        }

        /// <summary>CF_CALLBACK_VALIDATE_DATA_FLAGS.</summary>
        [Flags]
        public enum CF_CALLBACK_VALIDATE_DATA_FLAGS : uint
        {
            NONE = 0,
            EXPLICIT_HYDRATION = 0x2,
        }

        /// <summary>CF_CALLBACK_CLOSE_COMPLETION_FLAGS.</summary>
        [Flags]
        public enum CloseCompletionFlags : uint
        {
            None = 0,
            Deleted = 0x1,
        }

        /// <summary>CF_CONNECTION_KEY.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ConnectionHandle
        {
            /// <summary>
            /// An opaque 64-bit key; pass it back exactly as the platform supplied it.
            /// </summary>
            public long Internal;
        }

        /// <summary>LARGE_INTEGER, as CF_TRANSFER_KEY.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LargeInteger
        {
            /// <summary>
            /// As a transfer key it identifies one callback's transfer and goes back unchanged in
            /// CF_OPERATION_INFO.
            /// </summary>
            public long QuadPart;
        }

        /// <summary>CF_FILE_RANGE.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileRange
        {
            public long StartingOffset;
            public long Length;
        }

        /// <summary>FILE_BASIC_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileBasicInfo
        {
            /// <summary>
            /// These times are FILETIME units (100 ns since 1601), not DateTime ticks. Use
            /// DateTime.ToFileTimeUtc to fill them.
            /// </summary>
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            /// <summary>
            /// This must stay a 32-bit enum. Sequential layout then pads the struct to 40 bytes (4
            /// × 8 + 4, rounded up to 8), as in native code.
            /// </summary>
            public PlaceholderAttributes FileAttributes;
        }

        /// <summary>CF_FS_METADATA.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PlaceholderInfo
        {
            public FileBasicInfo BasicInfo;
            public long FileSize;
        }

        /// <summary>CF_PLACEHOLDER_CREATE_INFO.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PlaceholderEntry
        {
            /// <summary>
            /// The name is relative to the base directory passed to CreatePlaceholders.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string RelativeFileName;
            public PlaceholderInfo FsMetadata;
            /// <summary>
            /// Identity pointer and byte count. The memory must stay valid until the native call
            /// returns.
            /// </summary>
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public uint Flags;
            /// <summary>
            /// Result and CreateUsn are written back per entry; the [In, Out] array in
            /// CreatePlaceholders carries them back.
            /// </summary>
            public int Result;
            public long CreateUsn;
        }

        /// <summary>CF_PLACEHOLDER_STANDARD_INFO (without its trailing identity bytes).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CF_PLACEHOLDER_STANDARD_INFO
        {
            /// <summary>
            /// Only the fixed part is read; in the native buffer, FileIdentityLength bytes of
            /// identity follow it.
            /// </summary>
            public long OnDiskDataSize;
            public long ValidatedDataSize;
            public long ModifiedDataSize;
            public long PropertiesSize;
            public uint PinState;
            /// <summary>
            /// Compare this with the InSyncState values: 0 is not in sync, 1 is in sync.
            /// </summary>
            public uint InSyncState;
            public long FileId;
            public long SyncRootFileId;
            public uint FileIdentityLength;
        }

        /// <summary>CORRELATION_VECTOR.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CF_CORRELATION_VECTOR
        {
            public byte Version;
            /// <summary>
            /// The length must match the native array, which makes the struct 130 bytes including
            /// Version.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
            public byte[] Vector;
        }

        /// <summary>CF_SYNC_STATUS.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CF_SYNC_STATUS
        {
            public uint StructSize;
            public uint Code;
            /// <summary>
            /// Offsets are in bytes from the start of this struct. StructSize covers the whole
            /// block, including the text the offsets point to.
            /// </summary>
            public uint DescriptionOffset;
            public uint DescriptionLength;
            public uint DeviceIdOffset;
        }

        /// <summary>CF_CALLBACK_INFO, handed to a callback by pointer.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class CF_CALLBACK_INFO
        {
            /// <summary>
            /// Declared as a class so it can be read from the callback's pointer. Read the IntPtr
            /// fields before the callback returns.
            /// </summary>
            public uint StructSize;
            public ConnectionHandle ConnectionKey;
            public IntPtr CallbackContext;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string VolumeGuidName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string VolumeDosName;
            public uint VolumeSerialNumber;
            public long SyncRootFileId;
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public ulong FileId;
            public long FileSize;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NormalizedPath;
            /// <summary>
            /// Copy TransferKey, ConnectionKey and RequestKey into CF_OPERATION_INFO to answer this
            /// callback.
            /// </summary>
            public LargeInteger TransferKey;
            public byte PriorityHint;
            public IntPtr CorrelationVector;
            public IntPtr ProcessInfo;
            public long RequestKey;
        }

        /// <summary>CF_CALLBACK_PARAMETERS, handed to a callback by pointer.</summary>
        [StructLayout(LayoutKind.Explicit)]
        public class CF_CALLBACK_PARAMETERS
        {
            /// <summary>
            /// The native union follows a ULONG but holds LONGLONG members, so it sits at offset 8,
            /// after 4 bytes of padding.
            /// </summary>
            [FieldOffset(0)]
            public uint ParamSize;

            /// <summary>
            /// All parts share the same bytes. Only the part that matches the callback type holds
            /// meaningful data; reading any other reinterprets them.
            /// </summary>
            [FieldOffset(8)]
            private TransferData fetchData;

            [FieldOffset(8)]
            private ValidateData validateData;

            [FieldOffset(8)]
            private CloseCompletion closeCompletion;

            [FieldOffset(8)]
            private Rename rename;

            [FieldOffset(8)]
            private RenameCompletion renameCompletion;

            public TransferData GetFetchData() => fetchData;

            public ValidateData GetValidateData() => validateData;

            public CloseCompletion GetCloseCompletion() => closeCompletion;

            public Rename GetRename() => rename;

            public RenameCompletion GetRenameCompletion() => renameCompletion;

            /// <summary>FetchData part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct TransferData
            {
                /// <summary>
                /// Flags is followed by 4 bytes of padding, so the part is 40 bytes (8 + 4 × 8).
                /// </summary>
                public uint Flags;
                public long RequiredFileOffset;
                public long RequiredLength;
                public long OptionalFileOffset;
                public long OptionalLength;
            }

            /// <summary>ValidateData part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct ValidateData
            {
                public CF_CALLBACK_VALIDATE_DATA_FLAGS Flags;
                public long RequiredFileOffset;
                public long RequiredLength;
            }

            /// <summary>CloseCompletion part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct CloseCompletion
            {
                public CloseCompletionFlags Flags;
            }

            /// <summary>Rename part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct Rename
            {
                public uint Flags;
                private IntPtr targetPath;

                /// <summary>
                /// The pointer refers to callback memory and is read on every access, so use it
                /// only during the callback. A zero pointer gives null.
                /// </summary>
                public string TargetPath => Marshal.PtrToStringUni(targetPath);
            }

            /// <summary>RenameCompletion part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct RenameCompletion
            {
                public uint Flags;
                private IntPtr sourcePath;

                public string SourcePath => Marshal.PtrToStringUni(sourcePath);
            }
        }

        /// <summary>CF_OPERATION_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CF_OPERATION_INFO
        {
            /// <summary>
            /// Set this to Marshal.SizeOf&lt;CF_OPERATION_INFO&gt;(): on 64-bit that is 4 + 4 + 5 ×
            /// 8 = 48.
            /// </summary>
            public uint StructSize;
            public CF_OPERATION_TYPE Type;
            public ConnectionHandle ConnectionKey;
            public LargeInteger TransferKey;
            public IntPtr CorrelationVector;
            /// <summary>
            /// An optional pointer to a CF_SYNC_STATUS block; IntPtr.Zero sends none.
            /// </summary>
            public IntPtr SyncStatus;
            public long RequestKey;
        }

        /// <summary>CF_OPERATION_PARAMETERS.</summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct CF_OPERATION_PARAMETERS
        {
            private const int PartOffset = 8;

            [FieldOffset(0)]
            public uint ParamSize;

            [FieldOffset(PartOffset)]
            private TransferData transferData;

            [FieldOffset(PartOffset)]
            private AckData ackData;

            [FieldOffset(PartOffset)]
            public PlaceholderParameters TransferPlaceholders;

            [FieldOffset(PartOffset)]
            private ConfirmationParameters ackDelete;

            [FieldOffset(PartOffset)]
            private AckRename ackRename;

            /// <summary>
            /// ParamSize counts the header plus the chosen part; for example, a 24-byte part gives
            /// 32.
            /// </summary>
            private static uint SizeWith<T>() where T : struct => (uint)(PartOffset + Marshal.SizeOf<T>());

            /// <summary>
            /// Build these parameters only through the Create overloads: a default struct has
            /// ParamSize 0.
            /// </summary>
            public static CF_OPERATION_PARAMETERS Create(TransferData p) => new CF_OPERATION_PARAMETERS { ParamSize = SizeWith<TransferData>(), transferData = p };

            public static CF_OPERATION_PARAMETERS Create(AckData p) => new CF_OPERATION_PARAMETERS { ParamSize = SizeWith<AckData>(), ackData = p };

            public static CF_OPERATION_PARAMETERS Create(PlaceholderParameters p) => new CF_OPERATION_PARAMETERS { ParamSize = SizeWith<PlaceholderParameters>(), TransferPlaceholders = p };

            public static CF_OPERATION_PARAMETERS Create(ConfirmationParameters p) => new CF_OPERATION_PARAMETERS { ParamSize = SizeWith<ConfirmationParameters>(), ackDelete = p };

            public static CF_OPERATION_PARAMETERS Create(AckRename p) => new CF_OPERATION_PARAMETERS { ParamSize = SizeWith<AckRename>(), ackRename = p };

            /// <summary>TransferData part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct TransferData
            {
                public uint Flags;
                public NativeStatus CompletionStatus;
                /// <summary>
                /// The buffer must hold Length bytes and stay fixed until CfExecute returns. Offset
                /// and Length must be 4 KB aligned unless the range ends at end of file.
                /// </summary>
                public IntPtr Buffer;
                public long Offset;
                public long Length;
            }

            /// <summary>AckData part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct AckData
            {
                public CF_OPERATION_ACK_DATA_FLAGS Flags;
                public NativeStatus CompletionStatus;
                public long Offset;
                public long Length;
            }

            /// <summary>TransferPlaceholders part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PlaceholderParameters
            {
                public TransferFlags Flags;
                public NativeStatus CompletionStatus;
                /// <summary>
                /// The expected total across all transfers. PlaceholderCount is only the number of
                /// entries in this array; EntriesProcessed is written back.
                /// </summary>
                public long PlaceholderTotalCount;
                public IntPtr PlaceholderArray;
                public uint PlaceholderCount;
                public uint EntriesProcessed;
            }

            /// <summary>AckDelete part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct ConfirmationParameters
            {
                public AckFlags Flags;
                public NativeStatus CompletionStatus;
            }

            /// <summary>AckRename part.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct AckRename
            {
                public CF_OPERATION_ACK_RENAME_FLAGS Flags;
                public NativeStatus CompletionStatus;
            }
        }

        /// <summary>
        /// Query that fills a buffer with information of class <typeparamref name="TInfoClass"/>.
        /// </summary>
        public delegate ErrorInfo InfoQuery<THandle, TInfoClass>(THandle handle, TInfoClass infoClass, IntPtr infoBuffer, uint infoBufferLength, out uint returnedLength);

        /// <summary>CfGetPlaceholderInfo.</summary>
        [DllImport("cldapi.dll", EntryPoint = "CfGetPlaceholderInfo", ExactSpelling = true)]
        public static extern ErrorInfo GetPlaceholderInfo(NativeHandle fileHandle, PlaceholderInfoClass infoClass, IntPtr infoBuffer, uint infoBufferLength, out uint returnedLength);

        [DllImport("cldapi.dll", EntryPoint = "CfDisconnectSyncRoot", ExactSpelling = true)]
        public static extern ErrorInfo DisconnectSyncRoot(ConnectionHandle connectionKey);

        /// <summary>
        /// Type in opInfo must name the same part that was set in opParams.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        public static extern ErrorInfo CfExecute(ref CF_OPERATION_INFO opInfo, ref CF_OPERATION_PARAMETERS opParams);

        /// <summary>
        /// Total and completed use one unit of the caller's choice, such as bytes: for example, 512
        /// of 2048 shows 25%.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        public static extern ErrorInfo CfReportProviderProgress(ConnectionHandle connectionKey, LargeInteger transferKey, long providerProgressTotal, long providerProgressCompleted);

        /// <summary>
        /// entriesProcessed counts the handled entries; each entry's Result gives its own status.
        /// </summary>
        [DllImport("cldapi.dll", EntryPoint = "CfCreatePlaceholders", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern ErrorInfo CreatePlaceholders([MarshalAs(UnmanagedType.LPWStr)] string baseDirectoryPath, [In, Out] PlaceholderEntry[] placeholderArray, uint placeholderCount, CreateFlags createFlags, out uint entriesProcessed);

        [DllImport("cldapi.dll", EntryPoint = "CfHydratePlaceholder", ExactSpelling = true)]
        public static extern ErrorInfo HydratePlaceholder(SafeFileHandle fileHandle, long startingOffset, long length, HydrationFlags flags, IntPtr overlapped);

        /// <summary>
        /// Pass a null range array with a count of 0 to dehydrate nothing. On input a nonzero
        /// updateUsn must match the file's current USN; on output it holds the new USN.
        /// </summary>
        [DllImport("cldapi.dll", EntryPoint = "CfUpdatePlaceholder", ExactSpelling = true)]
        public static extern ErrorInfo UpdatePlaceholder(SafeFileHandle fileHandle, ref PlaceholderInfo fsMetadata, IntPtr fileIdentity, uint fileIdentityLength,
            [In, MarshalAs(UnmanagedType.LPArray)] FileRange[] dehydrateRangeArray, uint dehydrateRangeCount, OpenFileFlags updateFlags, ref long updateUsn, IntPtr overlapped);

        /// <summary>
        /// inSyncUsn follows the same rule as in UpdatePlaceholder: a nonzero input must match, and
        /// the output is the new USN.
        /// </summary>
        [DllImport("cldapi.dll", EntryPoint = "CfSetInSyncState", ExactSpelling = true)]
        public static extern ErrorInfo SetInSyncState(SafeFileHandle fileHandle, InSyncState inSyncState, uint inSyncFlags, ref long inSyncUsn);

        [DllImport("cldapi.dll", EntryPoint = "CfConvertToPlaceholder", ExactSpelling = true)]
        public static extern ErrorInfo ConvertToPlaceholder(SafeFileHandle fileHandle, IntPtr fileIdentity, uint fileIdentityLength, ConvertFlags convertFlags, ref long convertUsn, IntPtr overlapped);

        /// <summary>
        /// Reads placeholder information of the type that <typeparamref name="T"/> is mapped to; throws on failure.
        /// </summary>
        public static T GetStruct<T>(SafeFileHandle fileHandle) where T : struct
        {
            App.Sync.NativeMethods.TryGetInfo(fileHandle, out T info, out ErrorInfo status);
            // The status is checked before info is returned, so a caller never receives the
            // default struct from a failed read.
            status.ThrowIfFailed(null);
            return info;
        }
    }
}
