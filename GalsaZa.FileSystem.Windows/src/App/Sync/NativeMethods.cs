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
        [global::Contexts.NativeDeclarationAttribute("cfapi.h", MSDNShortId = "287DA978-9797-48DF-9C90-BA53BB82475C")]
        [System.Runtime.InteropServices.DllImport("cldapi.dll", EntryPoint = "CfConnectSyncRoot", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        internal static extern
          global::Handlers.ErrorInfo ConnectSyncRoot(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string syncRootPath,
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]
            NativeMethods.CallbackRegistration[] callbackTable,
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.Optional]
            nint callbackContext, global::FileSystemAdapter.CloudFilterApi.ConnectFlags connectFlags, out global::FileSystemAdapter.CloudFilterApi.ConnectionHandle connectionKey);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/cfapi/nf-cfapi-cfupdateplaceholder
        /// </summary>
        [global::Contexts.NativeDeclarationAttribute("cfapi.h", MSDNShortId = "13F2BF9A-505F-4CFB-B008-7DDE85A3C581")]
        [System.Runtime.InteropServices.DllImport("cldapi.dll", EntryPoint = "CfUpdatePlaceholder", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        internal static extern
          global::Handlers.ErrorInfo UpdatePlaceholder(
            global::Interop.NativeHandle fileHandle,
            [System.Runtime.InteropServices.In]
            nint fsMetadata,
            [System.Runtime.InteropServices.In] nint fileIdentity, uint fileIdentityLength,
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.Optional]
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]
            global::FileSystemAdapter.CloudFilterApi.FileRange[] dehydrateRangeArray,
            uint dehydrateRangeCount, global::FileSystemAdapter.CloudFilterApi.OpenFileFlags updateFlags, ref long updateUsn,
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.Out]
            [System.Runtime.InteropServices.Optional]
            nint overlapped);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/desktop/api/cfapi/nf-cfapi-cfgetplaceholderstatefromfileinfo
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cldapi.dll", EntryPoint = "CfGetPlaceholderStateFromFileInfo", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        [global::Contexts.NativeDeclarationAttribute("cfapi.h", MSDNShortId = "33DB8FAC-D2C9-4BBB-8505-1D9A680EA2BF")]
        public static extern GalsaZa.FileSystem.Windows.PlaceholderState GetPlaceholderStateFromFileInfo(nint infoBuffer, global::Interop.NativeApi.FileInfoByHandleClass infoClass);

        /// <summary>
        /// CreateFile2 takes its flags and attributes in the extended parameter struct rather than
        /// as separate arguments. SetLastError keeps the Win32 error readable after a failed open.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFile2", ExactSpelling = true, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        [global::Contexts.NativeDeclarationAttribute("fileapi.h", MSDNShortId = "cd7a81f3-60ee-443a-99f3-a4c8afd365e7")]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile2(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string fileName,
            global::Interop.NativeApi.FileAccessRights desiredAccess,
            System.IO.FileShare shareMode,
            System.IO.FileMode creationDisposition,
            in global::Interop.NativeApi.CreateFile2ExtendedParameters pCreateExParams);

        /// <summary>
        /// CharSet.Auto binds to the wide-character entry point on Windows. SetLastError lets
        /// callers read the Win32 error after a failed open.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        [global::Contexts.NativeDeclarationAttribute("FileAPI.h", MSDNShortId = "aa363858")]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string fileName, global::Interop.NativeApi.FileAccessRights desiredAccess,
            System.IO.FileShare shareMode,
            [System.Runtime.InteropServices.Optional]
            global::Contexts.SecurityAttributes securityAttributes,
            System.IO.FileMode creationDisposition, global::FileSystemAdapter.PlaceholderAttributes flagsAndAttributes,
            [System.Runtime.InteropServices.Optional]
            global::Interop.NativeHandle templateFile);

        /// <summary>
        /// Calls the CreateFile function.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <param name="access">Access to the file.</param>
        /// <param name="share">Access to the file by other processes.</param>
        /// <param name="mode">Mode to open a file.</param>
        /// <param name="pCreateExParams">Extended parameters for a file status.</param>
        /// <returns>A handle to the file.</returns>
        public static Microsoft.Win32.SafeHandles.SafeFileHandle OpenFileWithParams(
          global::FileSystemAdapter.LongPathString path,
          global::Interop.NativeApi.FileAccessRights access,
          System.IO.FileShare share,
          System.IO.FileMode mode, in global::Interop.NativeApi.CreateFile2ExtendedParameters pCreateExParams) => CreateFile2((string)path, access, share, mode, in pCreateExParams);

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
        public static Microsoft.Win32.SafeHandles.SafeFileHandle
          OpenFile(
            global::FileSystemAdapter.LongPathString path,
            global::Interop.NativeApi.FileAccessRights access,
            System.IO.FileShare share,
            [System.Runtime.InteropServices.Optional]
        global::Contexts.SecurityAttributes securityAttributes,
            System.IO.FileMode mode, global::FileSystemAdapter.PlaceholderAttributes attributes,
            [System.Runtime.InteropServices.Optional]
        global::Interop.NativeHandle template) => CreateFile((string)path, access, share, securityAttributes, mode, attributes, template);

        /// <summary>
        /// Maps TInfo to its information-class enum value through EnumMappingAttribute, then calls
        /// the query with a buffer that grows on demand.
        /// </summary>
        private static bool TryQueryInfo<TInfo, TInfoClass, THandle>(global::FileSystemAdapter.CloudFilterApi.InfoQuery<THandle, TInfoClass> query, THandle handle, out TInfo info, out global::Handlers.ErrorInfo status)
            where TInfo : struct
            where TInfoClass : struct, System.Enum
        {
            TInfoClass infoClass;
            // Throws when no enum value is mapped to TInfo, because the native call could not know
            // which structure to fill.
            if (!global::FileSystemAdapter.EnumMappingAttribute.TryFindEnumValue<TInfoClass>(typeof(TInfo), out infoClass))
            {
                throw new System.ArgumentException(global::aea.LocalizedStrings.b(), global::aea.LocalizedStrings.C());
            }

            // The first buffer is sized from an empty TInfo. Variable-length data usually needs
            // more, which the retry loop handles.
            TInfo initial = default(TInfo);
            using (
                global::FileSystemAdapter.HeapBuffer buffer = global::FileSystemAdapter.HeapBuffer.FromStructure<TInfo>(ref initial))
            {
                uint requiredSize;
                status = query.Invoke(
                    handle, infoClass, (nint)buffer, (uint)buffer.GetSize(), out requiredSize);
                // 234 is the Win32 insufficient-buffer error, also used by name in TryReadInfo.
                // The retry stops once the buffer reaches 32768 bytes, so a query that keeps
                // failing ends with that error in status.
                while (status == (global::Handlers.ErrorInfo)(global::Handlers.Win32ErrorFactory)234u &&
                       buffer.GetSize() < (global::Contexts.SizeT)32768)
                {
                    buffer.SetSize((global::Contexts.SizeT)(requiredSize * 4u));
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
        public static bool TryGetInfo<TInfo>(global::Interop.NativeHandle handle, out TInfo info, out global::Handlers.ErrorInfo status) where TInfo : struct =>
#pragma warning disable CA1416
            TryQueryInfo<TInfo, global::FileSystemAdapter.CloudFilterApi.PlaceholderInfoClass, global::Interop.NativeHandle>(new global::FileSystemAdapter.CloudFilterApi.InfoQuery<global::Interop.NativeHandle, global::FileSystemAdapter.CloudFilterApi.PlaceholderInfoClass>(global::FileSystemAdapter.CloudFilterApi.GetPlaceholderInfo), handle, out info, out status);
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
        public static bool TryReadInfo<TInfo>(global::Interop.NativeHandle handle, global::Interop.NativeApi.FileInfoByHandleClass infoClass, out TInfo info, out global::Handlers.ErrorInfo status) where TInfo : struct
        {
            // Rejects a TInfo that is not mapped to the given class, so the buffer layout matches
            // what the native call writes.
            if (!global::FileSystemAdapter.EnumMappingAttribute.HasAttributeForEnumValue<global::Interop.NativeApi.FileInfoByHandleClass>(infoClass, typeof(TInfo)))
                throw new System.InvalidOperationException(global::aea.LocalizedStrings.c());

            global::FileSystemAdapter.HeapBuffer buffer;
            // These three types get room for 65 eight-byte entries after the fixed struct, so in
            // the common case one call is enough.
            if (typeof(TInfo) == typeof(global::Interop.NativeApi.FileNameInfo) ||
                typeof(TInfo) == typeof(global::Interop.NativeApi.FileStreamInfo) ||
                typeof(TInfo) == typeof(global::Interop.NativeApi.FileIdBothDirInfo)
            )
            {
                buffer = new global::FileSystemAdapter.HeapBuffer((global::Contexts.SizeT)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(TInfo)) + 8 * 65));
            }
            else if (typeof(TInfo) == typeof(global::Interop.NativeApi.FileRemoteProtocolInfo))
            {
                // DW starts from the fww instance rather than a default value.
                buffer = global::FileSystemAdapter.HeapBuffer.FromStructure<global::Interop.NativeApi.FileRemoteProtocolInfo>(ref global::Interop.NativeApi.FileRemoteProtocolInfo.Default);
            }
            else
            {
                TInfo initial = default(TInfo);
                buffer = global::FileSystemAdapter.HeapBuffer.FromStructure<TInfo>(ref initial);
            }

            using (buffer)
            {
                // The loop repeats until the native read succeeds. Only insufficient-buffer errors
                // retry, so it cannot spin on other errors.
                while (!global::Interop.NativeApi.GetFileInformationByHandle(handle, infoClass, buffer, (uint)buffer.GetSize()))
                {
                    const uint insufficientBuffer = 234;
                    const uint noMoreFiles = 18;

                    global::Handlers.Win32ErrorFactory lastError = global::Handlers.Win32ErrorFactory.GetLastError();
                    if (lastError == insufficientBuffer)
                    {
                        buffer.SetSize((global::Contexts.SizeT)((int)buffer.GetSize() * 2));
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
                        status = (global::Handlers.ErrorInfo)lastError;
                        info = default(TInfo);
                        return false;
                    }
                }

                status = (global::Handlers.ErrorInfo)0;
                info = buffer.Read<TInfo>(0);
                return true;
            }
        }

        /// <summary>
        /// Placeholder File / Directory creation Common Structures.
        /// </summary>
        [global::Contexts.NativeDeclarationAttribute("cfapi.h", MSDNShortId = "F1633983-DAB2-4072-AA9E-DC7015E6B988")]
        internal struct CallbackRegistration
        {
            /// <summary>
            /// Default holds only the OperationKind.None value with no callback, which is used as an entry in the
            /// registration table.
            /// </summary>
            public global::FileSystemAdapter.CloudFilterApi.OperationKind Callbacks;
            /// <summary>
            /// The delegate is marshaled as a native function pointer. Native code can still call
            /// it after ConnectSyncRoot returns, so the delegate must be kept alive for as long as
            /// the connection lasts.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.FunctionPtr)]
            public NativeMethods.NotifyCallback Callback;

            public static readonly NativeMethods.CallbackRegistration Default = new NativeMethods.CallbackRegistration()
            {
                Callbacks = global::FileSystemAdapter.CloudFilterApi.OperationKind.None
            };
        }

        /// <summary>
        /// The calling convention must match what cldapi.dll expects when it invokes callbacks.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        internal delegate void
        NotifyCallback(
          global::FileSystemAdapter.CloudFilterApi.CF_CALLBACK_INFO callbackInfo,
          global::FileSystemAdapter.CloudFilterApi.CF_CALLBACK_PARAMETERS callbackParameters);
    }
}
