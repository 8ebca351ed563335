/*
 * Connects a sync root folder to the Windows Cloud Filter platform and turns each platform
 * callback into calls on the engine, its sync service, data store and placeholder helpers. Start
 * builds a table of thirteen handler registrations and connects it, Stop disconnects and cancels
 * requests still in flight, and Dispose releases the tracked cancellation entries. Most callbacks
 * decode an item record from the file identity bytes through GetItemRecord, build an operation
 * context, and send any exception to engine.RiseError so nothing escapes back to the platform.
 * Folder population and file downloads register a cancellation entry keyed by the transfer key and
 * linked to the token given to Start. The notify-closed and fetch-data callbacks later remove that
 * entry, and most callbacks return at once when the token is cancelled.
 */
using App.Placeholders;
using Contexts;
using FileSystemAdapter;
using Handlers;
using aea;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.License;
using GalsaZa.FileSystem.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Sync
{
    internal class CloudProviderCallbacks : IDisposable
    {
        /// <summary>
        /// Source of the logger, license, data store, sync service, placeholders and lock registry
        /// that every callback uses.
        /// </summary>
        private readonly EngineWindows engine;
        private readonly ILogger logger;
        private readonly string syncRootPath;
        /// <summary>
        /// Set by Start when the sync root connects and passed to DisconnectSyncRoot by Stop, so
        /// Stop is only meaningful after a successful Start.
        /// </summary>
        private CloudFilterApi.ConnectionHandle connectionKey;
        private bool disposed;

        /// <summary>
        /// Maps a transfer key (TransferKey.QuadPart) to a cancellation entry.
        /// ProcessInboundCallback and SyncItemCallback add entries, NotifyClosedCallback and
        /// FetchDataCallback remove them, Stop cancels them and Dispose disposes them.
        /// </summary>
        private readonly CancellationRegistry activeCallers;

        /// <summary>
        /// Thirteen handlers plus one Default entry in slot 13. Holding the array in a field keeps
        /// the delegates reachable for as long as this object lives, while native code may still
        /// call them.
        /// </summary>
        private readonly NativeMethods.CallbackRegistration[] callbackRegistrations = new NativeMethods.CallbackRegistration[14];
        /// <summary>
        /// Stays CancellationToken.None until Start replaces it. Callbacks check it to skip work,
        /// and it is linked into every per-transfer token.
        /// </summary>
        private CancellationToken disposeToken = CancellationToken.None;

        /// <summary>
        /// Takes the logger from the engine so the callbacks and the cancellation registry write to
        /// the same log.
        /// </summary>
        internal CloudProviderCallbacks(EngineWindows engine, string syncRootPath)
        {
            this.engine = engine;
            this.logger = engine.Logger;
            this.syncRootPath = syncRootPath;
            this.activeCallers = new CancellationRegistry(engine.Logger);
        }

        /// <summary>
        /// The token given here becomes disposeToken, which is used both for early returns in the
        /// callbacks and as the parent of each per-transfer linked token. The token must be
        /// assigned before ConnectSyncRoot, because callbacks can arrive as soon as the connection
        /// exists.
        /// </summary>
        internal void Start(CancellationToken token)
        {
            disposeToken = token;
            callbackRegistrations[0] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.ProcessInbound,
                Callback = ProcessInboundCallback,
            };
            callbackRegistrations[1] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.NotifyClosed,
                Callback = NotifyClosedCallback,
            };
            callbackRegistrations[2] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.SyncItem,
                Callback = SyncItemCallback,
            };
            callbackRegistrations[3] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.FetchData,
                Callback = FetchDataCallback,
            };
            callbackRegistrations[4] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.ValidateData,
                Callback = ValidateDataCallback,
            };
            callbackRegistrations[5] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.ConfirmChanges,
                Callback = ConfirmChangesCallback,
            };
            callbackRegistrations[6] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.InSyncStatus,
                Callback = InSyncStatusCallback,
            };
            callbackRegistrations[7] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.LogRequest,
                Callback = LogRequestCallback,
            };
            callbackRegistrations[8] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.LogNotice,
                Callback = LogNoticeCallback,
            };
            callbackRegistrations[9] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.OpenPlaceholder,
                Callback = OpenPlaceholderCallback,
            };
            callbackRegistrations[10] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.ClosePlaceholder,
                Callback = ClosePlaceholderCallback,
            };
            callbackRegistrations[11] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.CreateItem,
                Callback = CreateItemCallback,
            };
            callbackRegistrations[12] = new NativeMethods.CallbackRegistration
            {
                Callbacks = CloudFilterApi.OperationKind.RenameItem,
                Callback = RenameItemCallback,
            };
            // The Default registration in the last slot marks the end of the table that
            // ConnectSyncRoot reads, so the array size must stay one more than the number of
            // handlers.
            callbackRegistrations[13] = NativeMethods.CallbackRegistration.Default;

            // Asks the platform to include the full file path and the calling process info in each
            // callback's info. A failing result is turned into an exception by ThrowIfFailed, and
            // connectionKey is left unset.
            NativeMethods.ConnectSyncRoot(
                syncRootPath,
                callbackRegistrations,
                IntPtr.Zero,
                CloudFilterApi.ConnectFlags.RequireProcessInfo | CloudFilterApi.ConnectFlags.RequireFullFilePath,
                out connectionKey)
            .ThrowIfFailed(null);
        }

        /// <summary>
        /// Disconnects first so no new callbacks arrive, then cancels every tracked transfer. If
        /// the disconnect fails, ThrowIfFailed throws before any token is cancelled.
        /// </summary>
        internal void Stop()
        {
            CloudFilterApi.DisconnectSyncRoot(connectionKey).ThrowIfFailed(null);

            // Each cancellation is attempted on its own, so one entry throwing does not stop the
            // others from being cancelled.
            foreach (KeyValuePair<long, CancellationEntry> caller in activeCallers)
            {
                try
                {
                    caller.Value.LinkedTokenSource.Cancel();
                }
                catch (Exception ex)
                {
                    // The transfer key is formatted into the message, and the entry's name (the
                    // local path given to CreateEntry) is logged as the item.
                    logger.LogError(string.Format(LocalizedStrings.CancelRequestFailed(), caller.Key), caller.Value.Name, null, ex);
                }
            }
        }

        /// <summary>
        /// Handles a folder listing request. It decodes the folder's item record, registers a
        /// cancellable entry for the transfer, checks the license, then hands population to the
        /// sync service's incoming pooling with a result context that reports back to the platform.
        /// </summary>
        private async void ProcessInboundCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;
            FolderListingContext resultContext = null;
            ItemRecord itemRecord = null;
            FileOperationContext context = null;

            try
            {
                fullPath = PathExtensions.GetLocalPath(requestInfo);
                // A request without identity bytes yields a Folder record with null fields. See
                // GetItemRecord.
                itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                context = new FileOperationContext(requestInfo, engine, itemRecord, null);
                // The linked token is cancelled when either Start's token or Stop cancels this
                // entry. The entry is keyed by the transfer key so a later notify-closed callback
                // can remove it.
                using (CancellationEntry caller = activeCallers.CreateEntry(requestInfo.TransferKey.QuadPart, new CancellationToken[] { disposeToken }, fullPath))
                {
                    CancellationToken cancellationToken = caller.LinkedTokenSource.Token;
                    // Created before the license check so ReportError in the catch block has a
                    // context through which to report a status to the platform.
                    resultContext = new FolderListingContext(requestInfo, engine, fullPath, context, cancellationToken);

                    // An invalid license surfaces as an exception and ends in the catch block, so
                    // no population is attempted.
                    await LicenseValidator.CheckLicenseIsValidAsync(engine.License);

                    string operationName = LocalizedStrings.PopulateOperationName();
                    // The same cancellation token flows into population, so cancelling the
                    // transfer entry stops the listing.
                    await engine.SyncService.IncomingPooling.PopulateAsync(fullPath, itemRecord, logger, operationName, context, resultContext, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Only a StatusException produces a status for the platform, and the result
                // context is null if the failure happened before it was built.
                ReportError(ex, resultContext);
                engine.RiseError(LocalizedStrings.ProcessInboundFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Removes the transfer entry that ProcessInboundCallback or SyncItemCallback created for
        /// this transfer key. An unknown key is logged as an error rather than thrown.
        /// </summary>
        private async void NotifyClosedCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                fullPath = PathExtensions.GetLocalPath(requestInfo);
                // RemoveEntry returns false when no entry exists for the key, for example when the
                // transfer was already removed or was never registered.
                if (!activeCallers.RemoveEntry(requestInfo.TransferKey.QuadPart))
                {
                    logger.LogError(string.Format(LocalizedStrings.NotifyClosedRequestNotFound(), requestInfo.TransferKey.QuadPart), fullPath);
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.NotifyClosedFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Handles a file download. It checks that the parent folder has a file id, ensures the
        /// data store knows the item, and streams the requested range from the remote file into a
        /// chunked output stream that reports to the platform. The before-change and after-change
        /// engine events bracket the transfer.
        /// </summary>
        private async void SyncItemCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;
            TransferDataResult resultContext = null;
            TransferDataContext context = null;
            ItemRecord itemRecord = null;
            // Starts as an Error result so the after-change event in finally reports failure
            // unless a later step replaces it.
            OperationResult result = new OperationResult(OperationStatus.Error, 0, null, null, null);
            IFileMetadata metadata = null;

            try
            {
                try
                {
                    fullPath = PathExtensions.GetLocalPath(requestInfo);
                    // Registered under the transfer key like folder population, so Stop can cancel
                    // a running download through the linked token.
                    using (CancellationEntry caller = activeCallers.CreateEntry(requestInfo.TransferKey.QuadPart, new CancellationToken[] { disposeToken }, fullPath))
                    {
                        CancellationToken cancellationToken = caller.LinkedTokenSource.Token;
                        // The fetch parameters (offset, length) are read again later with
                        // GetFetchData each time they are needed.
                        resultContext = new TransferDataResult(requestInfo, requestArgs.GetFetchData(), engine, cancellationToken);
                        byte[] fileIdentity = null;
                        itemRecord = GetItemRecord(requestInfo, out fileIdentity);
                        context = new TransferDataContext(requestInfo, requestArgs.GetFetchData(), engine, itemRecord);

                        await LicenseValidator.CheckLicenseIsValidAsync(engine.License);

                        string parentPath = Path.GetDirectoryName(fullPath);
                        // A parent folder without a readable file id goes to the else branch,
                        // which reports STATUS_CLOUD_FILE_UNSUCCESSFUL and builds an error result
                        // from the returned error info.
                        if (NativeFileHelper.TryGetFileIdWithInfo(parentPath, out ulong? parentId, out ErrorInfo error))
                        {
                            // Only file items can serve data. Any other item type throws and is
                            // handled by the catch block below.
                            IFileSystemItem fsItem = await engine.GetFileSystemItemAsync(itemRecord.RemoteId, FileSystemItemType.File, new ContextWindows(fullPath), engine.Logger);
                            if (!(fsItem is IFile))
                            {
                                throw new NotImplementedException(typeof(IFile).Name ?? LocalizedStrings.ItemTypeNotSupported());
                            }

                            string fileName = Path.GetFileName(fullPath);
                            // The data store is keyed by parent id and file name. A missing entry
                            // is recreated from the context's file id before the download, so
                            // later lookups find it.
                            if (!engine.dataStore.Contains(parentId.Value, fileName))
                            {
                                logger.LogMessage(LocalizedStrings.ItemInfoMissing(), fullPath);
                                ItemInfo itemInfo = ItemInfo.CreateFile(context.FileId, parentId.Value, fileName);
                                // OpenOrCreate lets the save succeed whether or not a record is
                                // already stored for the item.
                                await engine.dataStore.SaveAsync(itemInfo, fileIdentity, FileMode.OpenOrCreate, cancellationToken);
                            }

                            // By default only the range the platform asked for is sent. For files
                            // larger than 4294967296 bytes the rest of the file from the requested
                            // offset is used as the length instead.
                            long length = requestArgs.GetFetchData().RequiredLength;
                            if (context.FileSize > 4294967296L)
                            {
                                // Example: FileSize 6000000000 and RequiredFileOffset 1000000000
                                // give a length of 5000000000, whatever RequiredLength the
                                // platform sent.
                                length = context.FileSize - requestArgs.GetFetchData().RequiredFileOffset;
                            }

                            // The concurrency slot is taken with disposeToken, not the
                            // per-transfer token, and is held until the stream is written and
                            // closed.
                            using (ItemWriteContext writeContext = engine.concurrencyLimiter.Enter(disposeToken))
                            {
                                IFileMetadata fileMetadata = (IFileMetadata)ClientNotificationsImpl.GetMetadata(new FileInfo(fullPath), context);
                                resultContext.progressArgs = new ItemsChangeProgressEventArgs(SyncDirection.Incoming, OperationType.Download, fullPath, FileSystemItemType.File, new IFileMetadata[] { fileMetadata }, logger.ComponentName, itemRecord?.RemoteId, engine, null, context, resultContext, OperationSource.Client, null);

                                // ReadAsync writes into this stream. It is given the start offset,
                                // the length to send, the total file size and the result context
                                // used to talk to the platform.
                                using (Stream output = new ChunkedWriteStream(requestArgs.GetFetchData().RequiredFileOffset, length, context.FileSize, resultContext))
                                {
                                    // A placeholder left in error state by an earlier failure is
                                    // reset before the new download. Failing to reset it is only
                                    // logged and does not stop the transfer.
                                    if (PlaceholderItem.TryGetErrorStatus(fullPath, out bool errorStatus) && errorStatus)
                                    {
                                        if (!PlaceholderItem.TrySetErrorStatus(fullPath, false, out ErrorInfo clearError))
                                        {
                                            logger.LogError(LocalizedStrings.ClearErrorStatusFailed(), fullPath, null, null, context);
                                        }
                                    }

                                    // Engine handlers can veto the download here. The returned
                                    // result replaces the initial Error result.
                                    result = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.Download, fullPath, FileSystemItemType.File, new IFileMetadata[] { fileMetadata }, logger.ComponentName, itemRecord?.RemoteId, engine, null, context, resultContext, OperationSource.Client));
                                    if (!result.IsSuccess)
                                    {
                                        // Returning here still runs the outer finally block, so
                                        // the after-change event is raised with the vetoing result
                                        // and no metadata.
                                        return;
                                    }

                                    // The metadata returned by the read is what the after-change
                                    // event reports as the changed item.
                                    metadata = await ((IFile)fsItem).ReadAsync(output, requestArgs.GetFetchData().RequiredFileOffset, length, fileMetadata, context, resultContext, cancellationToken);
                                    // Tells incoming pooling that this path has finished
                                    // downloading.
                                    engine.SyncService.IncomingPooling.Complete(fullPath);

                                    // Failures the result context collected during the read are
                                    // copied into the result. The status check that follows
                                    // replaces that result with one built from the platform status
                                    // when the context reports one.
                                    if (!resultContext.Result.IsSuccess)
                                    {
                                        result = resultContext.Result;
                                    }
                                    if (!resultContext.IsSuccess())
                                    {
                                        result = HResultOperationResult.FromHResult((ErrorInfo)resultContext.GetStatus(), 0, null, OperationStatus.Failed);
                                    }
                                    result.SetSucess(1, null);
                                }
                            }
                        }
                        else
                        {
                            // The null-conditional guards the case where the result context was
                            // not built, although in this branch it has already been assigned.
                            resultContext?.ReportStatus(CloudFileStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL);
                            result = HResultOperationResult.FromHResult(error, 0, LocalizedStrings.ParentIdNotFound(), OperationStatus.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Records the exception on the result so the after-change event in finally
                    // carries it.
                    result.SetException(ex, null);
                    ReportError(ex, resultContext);
                    engine.RiseError(LocalizedStrings.SyncItemFailed(), fullPath, null, ex);
                    // Never rethrow exceptions from a platform callback because the exception will crash the application.
                }
            }
            finally
            {
                // When the download did not reach ReadAsync, metadata is null and the event gets
                // an empty array instead of a null element.
                IMetadata[] changedItems = metadata != null ? new IMetadata[] { metadata } : new IMetadata[0];
                await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Incoming, OperationType.Download, fullPath, FileSystemItemType.File, changedItems, logger.ComponentName, itemRecord?.RemoteId, engine, null, context, resultContext, OperationSource.Client));
            }
        }

        /// <summary>
        /// Removes the transfer entry for this key in the same way as NotifyClosedCallback. A
        /// missing key is logged, not thrown.
        /// </summary>
        private async void FetchDataCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                fullPath = PathExtensions.GetLocalPath(requestInfo);
                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                FileOperationContext context = new FileOperationContext(requestInfo, engine, itemRecord, fileIdentity);
                // The key is the same TransferKey.QuadPart used by CreateEntry in the population
                // and download callbacks.
                if (!activeCallers.RemoveEntry(requestInfo.TransferKey.QuadPart))
                {
                    logger.LogError(string.Format(LocalizedStrings.FetchDataRequestNotFound(), requestInfo.TransferKey.QuadPart), fullPath);
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.FetchDataFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Passes a data validation request for a byte range to the item, but only when the item
        /// implements IFileWindows. Other item types are skipped without any response.
        /// </summary>
        private async void ValidateDataCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                // Once Start's token is cancelled, no validation is attempted.
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);
                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                ValidateDataContext context = new ValidateDataContext(requestInfo, requestArgs.GetValidateData(), engine, itemRecord);

                IFileSystemItem fsItem = await engine.GetFileSystemItemAsync(itemRecord.RemoteId, FileSystemItemType.File, new ContextWindows(fullPath), engine.Logger);
                // The validation result object uses disposeToken, so its work is tied to the
                // connection lifetime rather than to a transfer entry.
                if (fsItem is IFileWindows fileWindows)
                {
                    await fileWindows.ValidateDataAsync(
                        requestArgs.GetValidateData().RequiredFileOffset,
                        requestArgs.GetValidateData().RequiredLength,
                        context,
                        new ValidateDataResult(requestInfo, requestArgs.GetValidateData(), engine, disposeToken));
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.ValidateDataFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Treats the confirmation as a delete of the local item. It asks the client notifications
        /// to delete, sends the confirmation result back to the platform, and always raises an
        /// outgoing Delete after-change event.
        /// </summary>
        private async void ConfirmChangesCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;
            ConfirmationResultContext resultContext = null;
            ItemRecord itemRecord = null;
            OperationResult result = new OperationResult(OperationStatus.Error, 0, null, null, null);
            FileOperationContext context = null;

            try
            {
                try
                {
                    // This return sits inside the try whose finally raises the after-change event,
                    // so that event still fires with the initial Error result and a null path.
                    if (disposeToken.IsCancellationRequested)
                    {
                        return;
                    }

                    resultContext = new ConfirmationResultContext(requestInfo, engine, disposeToken);
                    fullPath = PathExtensions.GetLocalPath(requestInfo);
                    itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                    context = new FileOperationContext(requestInfo, engine, itemRecord, fileIdentity);
                    ClientNotificationsImpl notifications = new ClientNotificationsImpl(fullPath, itemRecord, engine, logger);

                    // The delete result becomes the result reported in the after-change event.
                    result = await notifications.DeleteAsync(context, resultContext, disposeToken);
                    // Sent only after DeleteAsync completes. If DeleteAsync throws, the catch
                    // block reports a status through ReportError instead.
                    resultContext.ReturnConfirmationResult();
                }
                catch (Exception ex)
                {
                    result.SetException(ex, null);
                    ReportError(ex, resultContext);
                    engine.RiseError(LocalizedStrings.ConfirmChangesFailed(), fullPath, null, ex);
                    // Never rethrow exceptions from a platform callback because the exception will crash the application.
                }
            }
            finally
            {
                // The item type comes from the decoded record and is null when the failure
                // happened before GetItemRecord ran.
                await engine.OnItemsChangedAsync(new ItemsChangeAfterEventArgs(result, SyncDirection.Outgoing, OperationType.Delete, fullPath, itemRecord?.ItemType, new IMetadata[0], logger.ComponentName, itemRecord?.RemoteId, engine, null, context, resultContext, OperationSource.Client));
            }
        }

        /// <summary>
        /// Forwards an in-sync status change for the item to the client notifications, using the
        /// file id from the context and the version and name from the decoded record.
        /// </summary>
        private async void InSyncStatusCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);
                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                FileOperationContext context = new FileOperationContext(requestInfo, engine, itemRecord, null);
                OperationResultContext resultContext = new OperationResultContext(requestInfo, engine, disposeToken);

                // A record decoded from empty identity bytes has null version and name, and those
                // nulls are passed on unchanged.
                await new ClientNotificationsImpl(fullPath, itemRecord, engine, logger)
                    .UpdateInSyncStatusAsync(context.FileId, itemRecord.Version, itemRecord.Name, context, resultContext, disposeToken);
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.InSyncStatusFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Only logs the callback name against the item path. No reply is sent to the platform.
        /// </summary>
        private async void LogRequestCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);

                logger.LogMessage(nameof(LogRequestCallback), fullPath);
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.LogRequestFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Same as LogRequestCallback but tagged with this callback's name.
        /// </summary>
        private async void LogNoticeCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);

                logger.LogMessage(nameof(LogNoticeCallback), fullPath);
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.LogNoticeFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Records the path as open, lets a Windows-specific item react to the open, and with
        /// AutoLock on tries to lock the remote file while it stays open.
        /// </summary>
        private async void OpenPlaceholderCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);
                // Added before any await so that ClosePlaceholderCallback, which removes the path,
                // can be detected by the OpenFiles check further down.
                engine.SyncService.OpenFiles.Add(fullPath);

                IFileSystemItem fsItem = null;
                byte[] fileIdentity = null;
                ItemRecord itemRecord = GetItemRecord(requestInfo, out fileIdentity);
                IOperationContext context = new FileOperationContext(requestInfo, engine, itemRecord, null);
                ClientNotificationsImpl notifications = new ClientNotificationsImpl(fullPath, itemRecord, engine, logger);

                // A null item skips both the open completion and the auto-lock block below.
                fsItem = await notifications.GetItemAsync();
                if (fsItem is IFileWindows fileWindows)
                {
                    await fileWindows.OpenCompletionAsync(context, new OperationResultContext(requestInfo, engine, disposeToken), disposeToken);
                }

                // Auto-locking needs an item, the engine's AutoLock setting and a file that still
                // exists on disk.
                if ((fsItem != null) && engine.AutoLock && File.Exists(fullPath))
                {
                    if (!(fsItem is IFile))
                    {
                        throw new NotImplementedException(typeof(IFile).Name ?? LocalizedStrings.ItemTypeNotSupported());
                    }

                    // Only the holder of the path lock may lock the remote file. When another
                    // caller holds it, this open does nothing more.
                    using (PathLockHandle lockHandle = engine.connectionRegistry.TryLock(fullPath))
                    {
                        if (lockHandle.Owned)
                        {
                            OperationResult result = await notifications.LockAsync(FileSystemItemType.File, false, context, disposeToken);
                            // If the path is no longer in OpenFiles, it was closed while the lock
                            // request was running. The lock just taken, or one found already in
                            // place, is then released so it does not outlive the open file.
                            if ((result.IsSuccess || result.Status == OperationStatus.AlreadyLocked) && !engine.SyncService.OpenFiles.Contains(fullPath))
                            {
                                await notifications.UnlockAsync(FileSystemItemType.File, context, disposeToken);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.OpenPlaceholderFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Removes the path from the open set, lets a Windows-specific item react to the close, and
        /// unless the file was deleted either sends local changes or releases the auto-lock.
        /// </summary>
        private async void ClosePlaceholderCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string fullPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                fullPath = PathExtensions.GetLocalPath(requestInfo);
                // Removing the path here is what lets OpenPlaceholderCallback notice a close that
                // races with its lock request.
                engine.SyncService.OpenFiles.Remove(fullPath);

                IFileSystemItem fsItem = null;
                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                FileOperationContext context = new FileOperationContext(requestInfo, engine, itemRecord, null);
                ClientNotificationsImpl notifications = new ClientNotificationsImpl(fullPath, itemRecord, engine, logger);

                fsItem = await notifications.GetItemAsync();
                // An item that cannot be resolved ends the callback without an update or unlock.
                if (fsItem == null)
                {
                    return;
                }

                if (fsItem is IFileWindows fileWindows)
                {
                    await fileWindows.CloseCompletionAsync(context, new OperationResultContext(requestInfo, engine, disposeToken), disposeToken);
                }

                // A close caused by deletion skips both the update and the unlock.
                if (fsItem != null && (requestArgs.GetCloseCompletion().Flags & CloudFilterApi.CloseCompletionFlags.Deleted) == 0)
                {
                    if (!(fsItem is IFile))
                    {
                        throw new NotImplementedException(typeof(IFile).Name ?? LocalizedStrings.ItemTypeNotSupported());
                    }

                    PlaceholderItem placeholder = engine.Placeholders.GetFile(fullPath);
                    // TryGetInSync can leave the value null when the state is unknown. Only an
                    // explicit false counts as out of sync.
                    placeholder.TryGetInSync(out bool? inSync);
                    // Example: inSync false sends the local changes through UpdateAsync. A value
                    // of true or null falls to the auto-lock branch instead.
                    if (inSync.HasValue && !inSync.Value)
                    {
                        await notifications.UpdateAsync(placeholder, context, disposeToken);
                    }
                    else if (engine.AutoLock)
                    {
                        // Unlocks only while holding the path lock, mirroring the lock taken in
                        // OpenPlaceholderCallback.
                        using (PathLockHandle lockHandle = engine.connectionRegistry.TryLock(fullPath))
                        {
                            if (lockHandle.Owned)
                            {
                                await notifications.UnlockAsync(FileSystemItemType.File, context, disposeToken);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.ClosePlaceholderFailed(), fullPath, null, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Handles a move or rename request that needs confirmation. It builds absolute source and
        /// target paths, looks up the target parent's identity when the target is on this drive,
        /// asks the client notifications to move the item, then returns the confirmation result to
        /// the platform.
        /// </summary>
        private async void CreateItemCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string sourcePath = null;
            string targetPath = null;
            ConfirmationResult resultContext = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                resultContext = new ConfirmationResult(requestInfo, engine, disposeToken);
                sourcePath = PathExtensions.GetLocalPath(requestInfo);
                // The target path from the rename parameters is combined with a volume root built
                // from VolumeDosName and the directory separator to form an absolute path.
                targetPath = NativeFileHelper.CombinePath(
                    requestArgs.GetRename().TargetPath,
                    string.Format(LocalizedStrings.VolumePathFormat(), requestInfo.VolumeDosName, Path.DirectorySeparatorChar));

                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                FileOperationContext context = new MoveOperationContext(sourcePath, targetPath, requestInfo, engine, itemRecord, fileIdentity);
                ClientNotificationsImpl notifications = new ClientNotificationsImpl(sourcePath, itemRecord, engine, logger);

                // Trailing separators are trimmed first because GetDirectoryName of a path ending
                // in a separator returns that same folder. For example, C:\a\b\ would give C:\a\b
                // rather than C:\a.
                string targetParentPath = Path.GetDirectoryName(targetPath.TrimEnd(Path.DirectorySeparatorChar));
                byte[] targetParentIdentity = null;
                // A target outside this drive keeps a null parent identity, and the move still
                // proceeds.
                if (engine.IsThisDrivePath(targetParentPath))
                {
                    // A parent identity that cannot be read is only logged at debug level, and the
                    // move continues with a null identity.
                    if (!engine.Placeholders.GetFolder(targetParentPath).TryGetIdentity(out targetParentIdentity, out ErrorInfo error))
                    {
                        logger.LogDebug(string.Format(LocalizedStrings.ParentIdentityNotFound(), error), targetParentPath, null, context);
                    }
                }

                // The file id comes from the move context, and the version and name come from the
                // decoded item record.
                await notifications.MoveToAsync(targetPath, targetParentIdentity, context.FileId, itemRecord.Version, itemRecord.Name, context, resultContext, disposeToken);
                // Reached only when MoveToAsync does not throw. Otherwise ReportError in the catch
                // block reports a status.
                resultContext.ReturnConfirmationResult();
            }
            catch (Exception ex)
            {
                ReportError(ex, resultContext);
                engine.RiseError(LocalizedStrings.CreateItemFailed(), sourcePath, targetPath, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Handles completion of a move or rename that already happened. The source path comes from
        /// the completion parameters and the target from the request info, which is the reverse of
        /// CreateItemCallback. The result is passed to the client notifications as the new parent,
        /// name and identity.
        /// </summary>
        private async void RenameItemCallback(CloudFilterApi.CF_CALLBACK_INFO requestInfo, CloudFilterApi.CF_CALLBACK_PARAMETERS requestArgs)
        {
            string sourcePath = null;
            string targetPath = null;

            try
            {
                if (disposeToken.IsCancellationRequested)
                {
                    return;
                }

                // The source path is made absolute with the same volume prefix construction used
                // for the target in CreateItemCallback.
                sourcePath = NativeFileHelper.CombinePath(
                    requestArgs.GetRenameCompletion().SourcePath,
                    string.Format(LocalizedStrings.VolumePathFormat(), requestInfo.VolumeDosName, Path.DirectorySeparatorChar));
                targetPath = PathExtensions.GetLocalPath(requestInfo);

                ItemRecord itemRecord = GetItemRecord(requestInfo, out byte[] fileIdentity);
                MoveOperationContext context = new MoveOperationContext(sourcePath, targetPath, requestInfo, engine, itemRecord, null);
                OperationResultContext resultContext = new OperationResultContext(requestInfo, engine, disposeToken);

                // Trimmed for the same reason as in CreateItemCallback, so the parent of a folder
                // path ending in a separator is its real parent.
                string targetParentPath = Path.GetDirectoryName(targetPath.TrimEnd(Path.DirectorySeparatorChar));
                byte[] targetParentIdentity = null;
                if (engine.IsThisDrivePath(targetParentPath))
                {
                    if (!engine.Placeholders.GetFolder(targetParentPath).TryGetIdentity(out targetParentIdentity, out ErrorInfo error))
                    {
                        logger.LogDebug(string.Format(LocalizedStrings.ParentIdentityNotFound(), error), targetParentPath, null, context);
                    }
                }

                // The trimmed path is kept so that both the parent lookup and GetFileName work on
                // it. With a trailing separator, GetFileName would return an empty name.
                targetPath = targetPath.TrimEnd(Path.DirectorySeparatorChar);
                // The return value is not checked. If the parent id cannot be read,
                // targetParentId.Value throws below and the catch block reports the failure.
                NativeFileHelper.TryGetFileId(Path.GetDirectoryName(targetPath), out ulong? targetParentId);
                string targetName = Path.GetFileName(targetPath);

                await new ClientNotificationsImpl(sourcePath, itemRecord, engine, logger)
                    .MoveToCompletionAsync(targetPath, targetParentIdentity, targetParentId.Value, targetName, context.FileId, itemRecord.Version, itemRecord.Name, context, resultContext, disposeToken);
            }
            catch (Exception ex)
            {
                engine.RiseError(LocalizedStrings.RenameItemFailed(), sourcePath, targetPath, ex);
                // Never rethrow exceptions from a platform callback because the exception will crash the application.
            }
        }

        /// <summary>
        /// Passes a platform status to the result context only when the exception is a
        /// StatusException and a context exists. Any other exception reaches the platform only
        /// through the caller's RiseError.
        /// </summary>
        private void ReportError(Exception ex, IResultContext resultContext)
        {
            StatusException statusException = ex as StatusException;
            if (resultContext != null && statusException != null)
            {
                resultContext.ReportStatus(statusException.Status);
            }
        }

        /// <summary>
        /// Decodes the item record stored in the placeholder's identity bytes, using the data
        /// store's serialization flag so the format matches what was saved. It also returns the raw
        /// bytes for callers that pass them on.
        /// </summary>
        private ItemRecord GetItemRecord(CloudFilterApi.CF_CALLBACK_INFO requestInfo, out byte[] fileIdentity)
        {
            fileIdentity = GetFileIdentity(requestInfo);
            ItemRecord itemRecord;
            // Zero-length identity means no stored record, so a Folder record with null fields is
            // built instead of deserializing.
            if (fileIdentity != null)
            {
                itemRecord = ItemRecord.Deserialize(fileIdentity, engine.dataStore.GetSerializationFlag());
            }
            else
            {
                itemRecord = new ItemRecord(FileSystemItemType.Folder, null, null, engine.dataStore.GetSerializationFlag(), null, null);
            }
            return itemRecord;
        }

        /// <summary>
        /// Copies the native identity blob into a managed array. It returns null rather than an
        /// empty array when the length is zero, which GetItemRecord relies on.
        /// </summary>
        private byte[] GetFileIdentity(CloudFilterApi.CF_CALLBACK_INFO requestInfo)
        {
            byte[] fileIdentity = null;
            // The length is cast to int for the array size, and Marshal.Copy reads exactly that
            // many bytes from the native pointer.
            if (requestInfo.FileIdentityLength != 0)
            {
                fileIdentity = new byte[(int)requestInfo.FileIdentityLength];
                Marshal.Copy(requestInfo.FileIdentity, fileIdentity, 0, fileIdentity.Length);
            }
            return fileIdentity;
        }

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. Tracked entries are disposed only on
        /// the disposing path, and the sync root connection is not closed here; only Stop
        /// disconnects it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Entries are disposed but not removed, and the null-conditional skips keys
                    // stored with a null entry.
                    foreach (KeyValuePair<long, CancellationEntry> caller in activeCallers)
                    {
                        caller.Value?.Dispose();
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// GC.SuppressFinalize follows the standard dispose pattern, so a derived class with a
        /// finalizer will not run it after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
