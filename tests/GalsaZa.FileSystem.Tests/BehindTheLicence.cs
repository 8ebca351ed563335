using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App.Placeholders;
using App.Sync;
using Contexts;
using FileSystemAdapter;
using GalsaZa.FileSystem.Windows;
using Handlers;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// Connects a sync root for an engine that is not started, with callbacks that do what the
    /// engine's own folder listing and content callbacks do past their licence check.
    /// </summary>
    internal class BehindTheLicence : IDisposable
    {
        private readonly LocalEngine engine;
        private readonly NativeMethods.CallbackRegistration[] table;
        private readonly CloudFilterApi.ConnectionHandle key;

        internal BehindTheLicence(LocalEngine engine)
        {
            this.engine = engine;
            table = new[]
            {
                new NativeMethods.CallbackRegistration { Callbacks = CloudFilterApi.OperationKind.ProcessInbound, Callback = Populate },
                new NativeMethods.CallbackRegistration { Callbacks = CloudFilterApi.OperationKind.SyncItem, Callback = Fetch },
                NativeMethods.CallbackRegistration.Default,
            };
            NativeMethods.ConnectSyncRoot(engine.Path, table, IntPtr.Zero, CloudFilterApi.ConnectFlags.RequireProcessInfo | CloudFilterApi.ConnectFlags.RequireFullFilePath, out key).ThrowIfFailed(null);
        }

        private ItemRecord Record(CloudFilterApi.CF_CALLBACK_INFO info)
        {
            if (info.FileIdentityLength == 0)
                return new ItemRecord(FileSystemItemType.Folder, null, null, engine.dataStore.GetSerializationFlag(), null, null);
            byte[] identity = new byte[info.FileIdentityLength];
            Marshal.Copy(info.FileIdentity, identity, 0, identity.Length);
            return ItemRecord.Deserialize(identity, engine.dataStore.GetSerializationFlag());
        }

        // The path comes from the request as the stand-in gives it; the engine's callbacks build it
        // through a hidden format.
        private async void Populate(CloudFilterApi.CF_CALLBACK_INFO info, CloudFilterApi.CF_CALLBACK_PARAMETERS parameters)
        {
            try
            {
                ItemRecord record = Record(info);
                FileOperationContext context = new FileOperationContext(info, engine, record, null);
                FolderListingContext resultContext = new FolderListingContext(info, engine, info.NormalizedPath, context, CancellationToken.None);
                await engine.SyncService.IncomingPooling.PopulateAsync(info.NormalizedPath, record, engine.Logger, "Populate", context, resultContext, CancellationToken.None);
            }
            catch (Exception ex)
            {
                engine.RiseError(nameof(Populate), info.NormalizedPath, null, ex);
            }
        }

        private async void Fetch(CloudFilterApi.CF_CALLBACK_INFO info, CloudFilterApi.CF_CALLBACK_PARAMETERS parameters)
        {
            try
            {
                ItemRecord record = Record(info);
                CloudFilterApi.CF_CALLBACK_PARAMETERS.TransferData fetch = parameters.GetFetchData();
                TransferDataResult resultContext = new TransferDataResult(info, fetch, engine, CancellationToken.None);
                TransferDataContext context = new TransferDataContext(info, fetch, engine, record);
                IFile file = (IFile)await engine.GetFileSystemItemAsync(record.RemoteId, FileSystemItemType.File, new ContextWindows(info.NormalizedPath), engine.Logger);
                IFileMetadata metadata = (IFileMetadata)ClientNotificationsImpl.GetMetadata(new FileInfo(info.NormalizedPath), context);
                resultContext.progressArgs = new ItemsChangeProgressEventArgs(SyncDirection.Incoming, OperationType.Download, info.NormalizedPath, FileSystemItemType.File, new IFileMetadata[] { metadata }, engine.Logger.ComponentName, record.RemoteId, engine, null, context, resultContext, OperationSource.Client, null);
                using (Stream output = new ChunkedWriteStream(fetch.RequiredFileOffset, fetch.RequiredLength, context.FileSize, resultContext))
                {
                    await file.ReadAsync(output, fetch.RequiredFileOffset, fetch.RequiredLength, metadata, context, resultContext, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(nameof(Fetch), info.NormalizedPath, null, ex);
            }
        }

        public void Dispose()
        {
            CloudFilterApi.DisconnectSyncRoot(key).ThrowIfFailed(null);
            GC.KeepAlive(table);
        }
    }
}
