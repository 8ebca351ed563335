/*
 * Builds the context for one file operation from a platform callback record. The base part gets
 * the item's remote ID from the stored record and its properties from the placeholder found at the
 * local path taken from the callback. The remaining values are copied out of the callback once, in
 * the constructor. The getters only return those copies, and nothing assigns them again.
 */
using System.Diagnostics;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;
using App.Sync;
using static FileSystemAdapter.CloudFilterApi;

namespace Contexts
{
    class FileOperationContext : WindowsOperationContextBase, IWindowsOperationContext
    {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly IProcessInfo processInfo;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly byte priorityHint;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ulong fileId;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly long fileSize;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly byte[] fileIdentityData;

        /// <summary>
        /// The whole callback record and the engine are kept so that derived contexts can reach
        /// callback fields and engine services that the copied properties do not expose.
        /// </summary>
        protected readonly CF_CALLBACK_INFO CallbackInfo;
        protected readonly Engine Engine;

        /// <inheritdoc />
        public override IProcessInfo ProcessInfo { get => processInfo; }

        /// <inheritdoc />
        public override byte PriorityHint { get => priorityHint; }

        /// <inheritdoc />
        public ulong FileId { get => fileId; }
             
        /// <inheritdoc />
        public long FileSize { get => fileSize; }

        /// <inheritdoc />
        public byte[] FileIdentityData { get => fileIdentityData; }


        /// <summary>Creates a context from the callback information.</summary>
        /// <param name="callbackInfo">callback info</param>
        /// <param name="engine">engine</param>
        /// <param name="record">item record</param>
        /// <param name="fileIdentityData">file identity data</param>
        internal FileOperationContext(CF_CALLBACK_INFO callbackInfo, EngineWindows engine, ItemRecord record, byte[] fileIdentityData = null) : base(
            record.RemoteId,
            engine.Placeholders.FsItem(PathExtensions.GetLocalPath(callbackInfo), record.ItemType).Properties)
        {
            CallbackInfo = callbackInfo;
            Engine = engine;
            // ProcessInfo and PriorityHint override the base properties, so callers see the
            // requesting process and the priority from this callback instead of the base class's
            // own fields.
            processInfo = new ProcessInfo(callbackInfo.ProcessInfo);
            priorityHint = callbackInfo.PriorityHint;
            fileId = callbackInfo.FileId;
            fileSize = callbackInfo.FileSize;
            // Identity data is optional and stays null when the caller leaves it out.
            this.fileIdentityData = fileIdentityData;
        }
    }

}
