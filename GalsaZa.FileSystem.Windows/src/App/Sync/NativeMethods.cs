using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Contexts;
using FileSystemAdapter;
using GalsaZa.FileSystem.Windows;
using Handlers;
using Interop;

namespace App.Sync
{
    /// <summary>
    /// Used internally.
    /// </summary>
    internal partial class NativeMethods
    {
        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/cfapi/nf-cfapi-cfconnectsyncroot
        /// </summary>
        [NativeDeclaration("cfapi.h", MSDNShortId = "287DA978-9797-48DF-9C90-BA53BB82475C")]
        [DllImport("cldapi.dll", EntryPoint = "CfConnectSyncRoot", ExactSpelling = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern
          ErrorInfo ConnectSyncRoot(
            [MarshalAs(UnmanagedType.LPWStr)] string syncRootPath,
            [In]
            [MarshalAs(UnmanagedType.LPArray)]
            CallbackRegistration[] callbackTable,
            [In]
            [Optional]
            nint callbackContext, CloudFilterApi.ConnectFlags connectFlags, out CloudFilterApi.ConnectionHandle connectionKey);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/cfapi/nf-cfapi-cfupdateplaceholder
        /// </summary>
        [NativeDeclaration("cfapi.h", MSDNShortId = "13F2BF9A-505F-4CFB-B008-7DDE85A3C581")]
        [DllImport("cldapi.dll", EntryPoint = "CfUpdatePlaceholder", ExactSpelling = true, CallingConvention = CallingConvention.Winapi)]
        internal static extern
          ErrorInfo UpdatePlaceholder(
            NativeHandle fileHandle,
            [In]
            nint fsMetadata,
            [In] nint fileIdentity, uint fileIdentityLength,
            [In]
            [Optional]
            [MarshalAs(UnmanagedType.LPArray)]
            CloudFilterApi.FileRange[] dehydrateRangeArray,
            uint dehydrateRangeCount, CloudFilterApi.OpenFileFlags updateFlags, ref long updateUsn,
            [In]
            [Out]
            [Optional]
            nint overlapped);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/cfapi/nf-cfapi-cfgetplaceholderstatefromfileinfo
        /// </summary>
        [DllImport("cldapi.dll", EntryPoint = "CfGetPlaceholderStateFromFileInfo", ExactSpelling = true, CallingConvention = CallingConvention.Winapi)]
        [NativeDeclaration("cfapi.h", MSDNShortId = "33DB8FAC-D2C9-4BBB-8505-1D9A680EA2BF")]
        public static extern PlaceholderState GetPlaceholderStateFromFileInfo(nint infoBuffer, NativeApi.FileInfoByHandleClass infoClass);

        /// <summary>
        /// CreateFile2 takes its flags and attributes in the extended parameter struct rather than
        /// as separate arguments. SetLastError keeps the Win32 error readable after a failed open.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile2", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        [NativeDeclaration("fileapi.h", MSDNShortId = "cd7a81f3-60ee-443a-99f3-a4c8afd365e7")]
        private static extern SafeFileHandle CreateFile2(
            [MarshalAs(UnmanagedType.LPWStr)] string fileName,
            NativeApi.FileAccessRights desiredAccess,
            FileShare shareMode,
            FileMode creationDisposition,
            in NativeApi.CreateFile2ExtendedParameters pCreateExParams);

        /// <summary>
        /// CharSet.Auto binds to the wide-character entry point on Windows. SetLastError lets
        /// callers read the Win32 error after a failed open.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        [NativeDeclaration("FileAPI.h", MSDNShortId = "aa363858")]
        private static extern SafeFileHandle CreateFile(
            string fileName, NativeApi.FileAccessRights desiredAccess,
            FileShare shareMode,
            [Optional]
            SecurityAttributes securityAttributes,
            FileMode creationDisposition, PlaceholderAttributes flagsAndAttributes,
            [Optional]
            NativeHandle templateFile);

        /// <summary>
        /// Calls the CreateFile function.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <param name="access">Access to the file.</param>
        /// <param name="share">Access to the file by other processes.</param>
        /// <param name="mode">Mode to open a file.</param>
        /// <param name="pCreateExParams">Extended parameters for a file status.</param>
        /// <returns>A handle to the file.</returns>
        public static SafeFileHandle OpenFileWithParams(
          LongPathString path,
          NativeApi.FileAccessRights access,
          FileShare share,
          FileMode mode, in NativeApi.CreateFile2ExtendedParameters pCreateExParams) => CreateFile2((string)path, access, share, mode, in pCreateExParams);

        /// <summary>
        /// Calls the CreateFile function.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <param name="access">Access to the file.</param>
        /// <param name="share">Access to the file by other processes.</param>
        /// <param name="securityAttributes">Security attributes of the file.</param>
        /// <param name="mode">Mode to open a file.</param>
        /// <param name="attributes">File attributes and flags.</param>
        /// <param name="template">Templace handle.</param>
        /// <returns>A handle to the file.</returns>
        public static SafeFileHandle
          OpenFile(
            LongPathString path,
            NativeApi.FileAccessRights access,
            FileShare share,
            [Optional]
        SecurityAttributes securityAttributes,
            FileMode mode, PlaceholderAttributes attributes,
            [Optional]
        NativeHandle template) => CreateFile((string)path, access, share, securityAttributes, mode, attributes, template);

        /// <summary>
        /// Maps TInfo to its information-class enum value through EnumMappingAttribute, then calls
        /// the query with a buffer that grows on demand.
        /// </summary>
        private static bool TryQueryInfo<TInfo, TInfoClass, THandle>(CloudFilterApi.InfoQuery<THandle, TInfoClass> query, THandle handle, out TInfo info, out ErrorInfo status)
            where TInfo : struct
            where TInfoClass : struct, Enum
        {
            TInfoClass infoClass;
            // Throws when no enum value is mapped to TInfo, because the native call could not know
            // which structure to fill.
            if (!EnumMappingAttribute.TryFindEnumValue(typeof(TInfo), out infoClass))
            {
                throw new ArgumentException(aea.LocalizedStrings.b(), aea.LocalizedStrings.C());
            }

            // The first buffer is sized from an empty TInfo. Variable-length data usually needs
            // more, which the retry loop handles.
            TInfo initial = default(TInfo);
            using (
                HeapBuffer buffer = HeapBuffer.FromStructure(ref initial))
            {
                uint requiredSize;
                status = query.Invoke(
                    handle, infoClass, (nint)buffer, (uint)buffer.GetSize(), out requiredSize);
                // 234 is the Win32 insufficient-buffer error, also used by name in TryReadInfo.
                // The retry stops once the buffer reaches 32768 bytes, so a query that keeps
                // failing ends with that error in status.
                while (status == (ErrorInfo)(Win32ErrorFactory)234u &&
                       buffer.GetSize() < (SizeT)32768)
                {
                    buffer.SetSize((SizeT)(requiredSize * 4u));
                    // Each retry resizes to four times the size the native call reported, leaving
                    // room for data that grows between calls. For example, a report of 600 bytes
                    // gives a 2400-byte buffer.
                    status = query.Invoke(handle, infoClass, (nint)buffer, (uint)buffer.GetSize(), out requiredSize);
                }

                if (status.IsSuccess())
                {
                    // Only the fixed TInfo part is read from the start of the buffer. Trailing
                    // variable-length data stays in the buffer and is freed with it.
                    info = buffer.Read<TInfo>(0);
                    return true;
                }
            }

            // Reached on any failure, including the size cap; status still holds the last native
            // result.
            info = default(TInfo);
            return false;
        }

        /// <summary>
        /// Calls the GetFileInformationByHandleEx function to retrieve the specified information about a file.
        /// </summary>
        /// <typeparam name="TInfo">Information class used to automatically select and allocate correct CLASS_INFO structure and FILE_INFORMATION_CLASS enumerator.</typeparam>
        /// <param name="handle">Safe file handle to the file to get the information.</param>
        /// <param name="info">Receives the file information.</param>
        /// <param name="status">Indicates whether the call succeeded.</param>
        /// <returns><c>true</c> if the call succeeded, <c>false</c> otherwise.</returns>
        public static bool TryGetInfo<TInfo>(NativeHandle handle, out TInfo info, out ErrorInfo status) where TInfo : struct =>
#pragma warning disable CA1416
            TryQueryInfo(new CloudFilterApi.InfoQuery<NativeHandle, CloudFilterApi.PlaceholderInfoClass>(CloudFilterApi.GetPlaceholderInfo), handle, out info, out status);
#pragma warning restore CA1416

        /// <summary>
        /// Retrieves file information for the specified file.
        /// </summary>
        /// <typeparam name="TInfo">Information class used to automatically select and allocate correct CLASS_INFO structure and FILE_INFORMATION_CLASS enumerator.</typeparam>
        /// <param name="handle">A handle to the file for which to return information.</param>
        /// <param name="infoClass">Information class that selects the data to retrieve.</param>
        /// <param name="info">Value that receives the file information.</param>
        /// <param name="status">Indicates whether the call succeeded.</param>
        /// <returns><c>true</c> if the call succeeded, <c>false</c> otherwise.</returns>
        public static bool TryReadInfo<TInfo>(NativeHandle handle, NativeApi.FileInfoByHandleClass infoClass, out TInfo info, out ErrorInfo status) where TInfo : struct
        {
            // Rejects a TInfo that is not mapped to the given class, so the buffer layout matches
            // what the native call writes.
            if (!EnumMappingAttribute.HasAttributeForEnumValue(infoClass, typeof(TInfo)))
                throw new InvalidOperationException(aea.LocalizedStrings.c());

            HeapBuffer buffer;
            // These three types get room for 65 eight-byte entries after the fixed struct, so in
            // the common case one call is enough.
            if (typeof(TInfo) == typeof(NativeApi.FileNameInfo) ||
                typeof(TInfo) == typeof(NativeApi.FileStreamInfo) ||
                typeof(TInfo) == typeof(NativeApi.FileIdBothDirInfo)
            )
            {
                buffer = new HeapBuffer((SizeT)(Marshal.SizeOf(typeof(TInfo)) + 8 * 65));
            }
            else if (typeof(TInfo) == typeof(NativeApi.FileRemoteProtocolInfo))
            {
                // DW starts from the fww instance rather than a default value.
                buffer = HeapBuffer.FromStructure(ref NativeApi.FileRemoteProtocolInfo.Default);
            }
            else
            {
                TInfo initial = default(TInfo);
                buffer = HeapBuffer.FromStructure(ref initial);
            }

            using (buffer)
            {
                // The loop repeats until the native read succeeds. Only insufficient-buffer errors
                // retry, so it cannot spin on other errors.
                while (!NativeApi.GetFileInformationByHandle(handle, infoClass, buffer, (uint)buffer.GetSize()))
                {
                    const uint insufficientBuffer = 234;
                    const uint noMoreFiles = 18;

                    Win32ErrorFactory lastError = Win32ErrorFactory.GetLastError();
                    if (lastError == insufficientBuffer)
                    {
                        buffer.SetSize((SizeT)((int)buffer.GetSize() * 2));
                    }
                    else
                    {
                        // 18, no more files, is treated as success: the loop exits and the
                        // contents of the buffer are returned with status 0.
                        if (lastError == noMoreFiles)
                        {
                            break;
                        }
                        // Any other error is returned to the caller with a default info value.
                        status = (ErrorInfo)lastError;
                        info = default(TInfo);
                        return false;
                    }
                }

                status = ErrorInfo.Success;
                info = buffer.Read<TInfo>(0);
                return true;
            }
        }

        /// <summary>
        /// Placeholder File / Directory creation Common Structures.
        /// </summary>
        [NativeDeclaration("cfapi.h", MSDNShortId = "F1633983-DAB2-4072-AA9E-DC7015E6B988")]
        internal struct CallbackRegistration
        {
            /// <summary>
            /// Default holds only the OperationKind.None value with no callback, which is used as an entry in the
            /// registration table.
            /// </summary>
            public CloudFilterApi.OperationKind Callbacks;
            /// <summary>
            /// The delegate is marshaled as a native function pointer. Native code can still call
            /// it after ConnectSyncRoot returns, so the delegate must be kept alive for as long as
            /// the connection lasts.
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public NotifyCallback Callback;

            public static readonly CallbackRegistration Default = new CallbackRegistration()
            {
                Callbacks = CloudFilterApi.OperationKind.None
            };
        }

        /// <summary>
        /// The calling convention must match what cldapi.dll expects when it invokes callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate void
        NotifyCallback(
          CloudFilterApi.CF_CALLBACK_INFO callbackInfo,
          CloudFilterApi.CF_CALLBACK_PARAMETERS callbackParameters);
    }
}
