#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Sync;
using aea;
using FileSystemAdapter;
using Handlers;
using GalsaZa.FileSystem;
using GalsaZa.FileSystem.Windows;

namespace GalsaZa.FileSystem.Windows
{
	/// <summary>
	/// Provides access to operating system specific arguments and properties. 
	/// </summary>
	public class ContextWindows : IContext
	{
		/// <summary>
		/// Operation target item local path.
		/// </summary>
		public string FileNameHint { get; }

		/// <summary>
		/// Creates instance of this class.
		/// </summary>
		public ContextWindows(string path)
		{
			// Remove the path prefix.
			if (path.StartsWith(LocalizedStrings.PathPrefix()))
				path = path.Remove(0, 4);

			this.FileNameHint = path;
		}
	}
}

namespace App.Placeholders
{
	/// <summary>
	/// Context passed to ICloudProvider_Event methods.
	/// </summary>
	/// <param name="callbackInfo">Callback information structure from a Win32 OS.</param>
	/// <param name="engine"><see cref="IEngine"/> to which the item that threw this event belongs.</param>
	/// <param name="cancellationToken">Token to signal operation cancellation.</param>
	internal class ConfirmationResultContext : OperationResultContext, IConfirmationResultContext, IInSyncStatusResultContext, IInSyncResultContext, IResultContextBase, IResultContext
	{
		/// <summary>
		/// Indicates that a result was already returned within this callback.
		/// </summary>
		bool isResultAlreadySent = false;
		public bool isEnabled = true;

		internal ConfirmationResultContext(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, EngineWindows engine, CancellationToken cancellationToken)
			: base(callbackInfo, engine, cancellationToken)
		{
		}


		#region IConfirmationResultContext

		/// <inheritdoc />
		public void ReturnConfirmationResult()
		{
			// Only the first result sent within this callback takes effect. Every later
			// confirmation or error is silently dropped.
			if (isResultAlreadySent)
				return;

			this.isResultAlreadySent = true;
			CloudFilterApi.CF_OPERATION_PARAMETERS.ConfirmationParameters confirmation = new CloudFilterApi.CF_OPERATION_PARAMETERS.ConfirmationParameters
			{
				CompletionStatus = NativeStatus.Success,
				Flags = CloudFilterApi.AckFlags.None
			};
			CloudFilterApi.CF_OPERATION_PARAMETERS parameters = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(confirmation);
			// A success is acknowledged as a delete operation with no flags.
			ExecuteOperation(ref parameters, CloudFilterApi.CF_OPERATION_TYPE.AckDelete);
		}
		#endregion

		#region IResultContext

		/// <inheritdoc />
		public void ReturnErrorResult(CloudFileStatus errorCode = default)
		{
			if (isResultAlreadySent)
				return;

			this.isResultAlreadySent = true;
			CloudFilterApi.CF_OPERATION_PARAMETERS.ConfirmationParameters confirmation = new CloudFilterApi.CF_OPERATION_PARAMETERS.ConfirmationParameters
			{
				CompletionStatus = (NativeStatus)errorCode.Code,
				Flags = CloudFilterApi.AckFlags.None
			};
			CloudFilterApi.CF_OPERATION_PARAMETERS parameters = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(confirmation);
			// An error is acknowledged through the same delete operation, carrying the given
			// status instead of success.
			ExecuteOperationWithStatus(parameters, CloudFilterApi.CF_OPERATION_TYPE.AckDelete, (uint)confirmation.CompletionStatus);
		}
		#endregion

		#region IInSyncStatusResultContext, IInSyncResultContext

		/// <inheritdoc />
		public override void ReportStatus(CloudFileStatus status)
		{
			// A status report is sent as an error result, so it is also dropped once a result has
			// been returned.
			ReturnErrorResult(status);
		}
		#endregion
	}
}

namespace App.Placeholders
{
	/// <summary>
	/// Context for sending folder contents to OS.
	/// </summary>
	/// <param name="callbackInfo">Callback information structure from a Win32 OS.</param>
	/// <param name="engine"><see cref="IEngine"/> to which the item that threw this event belongs.</param>
	/// <param name="folderPath">Full path of the item to return children for.</param>
	/// <param name="operationContext">Operation context.</param>
	/// <param name="cancellationToken">Method execution canceled token.</param>
	internal class FolderListingContext : OperationResultContext, IOperationObserver, IFolderListingResultContext, IResultContext, IResultContextBase, IFolderListing
	{
		/// <summary>
		/// FILE_ATTRIBUTE_PINNED.
		/// </summary>
		private const int FileAttributePinned = 0x80000;

		/// <summary>
		/// Parent folder full path.
		/// </summary>
		private readonly string folderPath;
		/// <summary>
		/// Remote storage ID of the parent folder.
		/// </summary>
		private readonly byte[] remoteStorageItemId;
		/// <summary>
		/// Operation context.
		/// </summary>
		private IOperationContext operationContext = null;
		/// <summary>
		/// Number of children excluded from reporting.
		/// </summary>
		private long filteredCount = 0;
		/// <summary>
		/// From what child we start reporting in the current chunk.
		/// </summary>
		private long reportedCount = 0;
		/// <summary>
		/// Metadata of the children returned to the OS.
		/// </summary>
		private List<IMetadata> children = new List<IMetadata>();
		/// <summary>
		/// Indicates whether the folder had no items on disk when children were returned.
		/// </summary>
		private bool isEmpty = false;

		internal FolderListingContext(CloudFilterApi.CF_CALLBACK_INFO callbackInfo, EngineWindows engine, String folderPath, IOperationContext operationContext, CancellationToken cancellationToken)
			: base(callbackInfo, engine, cancellationToken)
		{
			this.folderPath = folderPath;
			this.operationContext = operationContext;
			// The remote ID of the parent folder is read once, at construction, and reused for
			// every block and event.
			remoteStorageItemId = operationContext.RemoteStorageItemId;
		}

		/// <summary>
		/// Metadata of the children returned to the OS.
		/// </summary>
		public List<IMetadata> GetChildren() => children;

		private void SetChildren(List<IMetadata> value) => children = value;

		/// <summary>
		/// Indicates whether the folder had no items on disk when children were returned.
		/// </summary>
		public bool GetIsEmpty() => isEmpty;

		private void SetIsEmpty(bool value) => isEmpty = value;

		#region IFolderListingResultContext

		/// <inheritdoc />
		public async Task<OperationResult> ReturnChildrenAsync(IMetadata[] aChildrenBlock, long childrenTotalCount, bool disableOnDemandPopulation = true, CancellationToken cancellationToken = default)
		{
			OperationResult operationResult = new OperationResult(OperationStatus.Success, 0, null, null, null);
			if (aChildrenBlock == null)
				throw new ArgumentNullException(LocalizedStrings.NullArgumentName(), LocalizedStrings.NullArgumentMessage());

			// A single block can never hold more children than the stated total.
			if (aChildrenBlock.Length > childrenTotalCount)
				throw new ArgumentOutOfRangeException(LocalizedStrings.RangeArgumentName(), childrenTotalCount, string.Format(LocalizedStrings.RangeArgumentMessageFormat(), aChildrenBlock.Length, childrenTotalCount));

			using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(CancelToken, cancellationToken);

			CancellationToken cToken = cancellationTokenSource.Token;

			IMetadata[] metadataEntries = await PlaceholderItem.PrepareChildrenAsync(Engine, folderPath, aChildrenBlock, OperationType.Populate, cToken);

			// Children build up across calls, so GetChildren holds every block returned so far
			// during this listing.
			GetChildren().AddRange(metadataEntries);

			IEnumerable<string> existingEntries = Directory.EnumerateFileSystemEntries(folderPath, LocalizedStrings.AllEntriesPattern());
			// The disk check runs after the placeholders are prepared but before any of them reach
			// the OS. It records whether the folder had no entries at that moment.
			SetIsEmpty(!existingEntries.Any());

			// Compare all existing placeholders returned by server with placeholders that exist on the disk.
			await IncomingPoolingSync.UpdateExistingAsync(existingEntries, metadataEntries, Engine, Engine.Logger, cancellationToken);

			// The count grows over successive calls for the same listing, so the filtered children
			// from every block sent so far lower the total.
			filteredCount += aChildrenBlock.Length - metadataEntries.Length;

			// The total passed to the OS leaves out children that PrepareChildrenAsync filtered
			// away. For example, with 250 children in total and 3 filtered across the blocks so
			// far, the OS is told to expect 247 entries.
			long unReportedCount = childrenTotalCount - filteredCount;

			// This value stays at uint.MaxValue if the transfer is never reached.
			uint syncProviderBatchNumEntriesReturned = uint.MaxValue;

			CloudFilterApi.TransferFlags transferFlags = disableOnDemandPopulation ? CloudFilterApi.TransferFlags.DisableOnDemandPopulation : CloudFilterApi.TransferFlags.None;
			GCHandle[] gcHandles = null;
			byte[][] customData = null;
			CloudFilterApi.PlaceholderEntry[] createData = null;
			try
			{
				(createData, gcHandles, customData) = await PlaceholderFolder.CreatePlaceholderItemsAsync(Engine.dataStore.GetConnection(), CallbackInfo.FileId, metadataEntries);
				try
				{
					try
					{
						Stopwatch stopwatch = Stopwatch.StartNew();
						ItemsChangeBeforeEventArgs changingArgs = new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.Populate, folderPath, FileSystemItemType.Folder, metadataEntries, Engine.Logger.ComponentName, remoteStorageItemId, Engine, null, operationContext, this, OperationSource.Server)
						{
							Parent = new ChangeEventItem(remoteStorageItemId, folderPath, FileSystemItemType.Folder, null, null, operationContext.Properties)
						};
						operationResult = await Engine.OnItemsChangingAsync(changingArgs);
						if (!operationResult.IsSuccess)
						{
							return operationResult;
						}

						// The placeholders go to the OS only after every before-event handler has
						// agreed. If one refuses, the method returns early, but the after-event is
						// still raised and the handles are still freed.
						TransferPlaceholders(createData, unReportedCount, transferFlags, NativeStatus.Success, out syncProviderBatchNumEntriesReturned);
						operationResult.SetSucess(syncProviderBatchNumEntriesReturned, null);

						ItemsChangeProgressEventArgs progressArgs = new ItemsChangeProgressEventArgs(SyncDirection.Incoming, OperationType.Create, folderPath, FileSystemItemType.Folder, metadataEntries, Engine.Logger.ComponentName, remoteStorageItemId, Engine, null, operationContext, this, OperationSource.Server, null)
						{
							Position = reportedCount + aChildrenBlock.Length,
							Length = childrenTotalCount,
							Parent = new ChangeEventItem(remoteStorageItemId, folderPath, FileSystemItemType.Folder, null, null, operationContext.Properties)
						};
						OperationResult progressResult = await Engine.OnItemsProgressAsync(progressArgs);
						if (!progressResult.IsSuccess)
						{
							// A failed progress handler replaces the result, but the placeholders
							// it follows have already been transferred.
							operationResult = progressResult;
						}

						stopwatch.Stop();
						Engine.Logger.LogDebug(string.Format(LocalizedStrings.PlaceholdersCreatedLogFormat(), createData.Length, TimeSpanExtensions.ToFormattedString(stopwatch.Elapsed)), folderPath);
					}
					catch (Exception ex)
					{
						operationResult.SetException(ex, null);
						Engine.RiseError(null, folderPath, null, ex);
					}
				}
				finally
				{
					// The after-event is raised from a finally block, so handlers see the outcome
					// even when the transfer fails or the before-event refuses. It carries the
					// operationResult as it stands at that point.
					ItemsChangeAfterEventArgs changedArgs = new ItemsChangeAfterEventArgs(operationResult, SyncDirection.Incoming, OperationType.Populate, folderPath, FileSystemItemType.Folder, metadataEntries, Engine.Logger.ComponentName, remoteStorageItemId, Engine, null, operationContext, this, OperationSource.Server)
					{
						Parent = new ChangeEventItem(remoteStorageItemId, folderPath, FileSystemItemType.Folder, null, null, operationContext.Properties)
					};
					await Engine.OnItemsChangedAsync(changedArgs);
				}
			}
			finally
			{
				// The handles from CreatePlaceholderItemsAsync are released only after the after-event, so
				// they stay valid while the OS reads the placeholder data. The release also runs
				// when the before-event refuses.
				PlaceholderFolder.FreeHandles(gcHandles, Engine.Logger);
			}

			reportedCount += aChildrenBlock.Length;
			// Once the running count reaches the total, both counters go back to zero so that the
			// next listing of this folder starts fresh. For example, with 250 children sent in
			// blocks of 100, 100 and 50, reportedCount reads 100, then 200, then 250, and the
			// third block resets it.
			if (reportedCount >= childrenTotalCount)
			{
				filteredCount = 0;
				reportedCount = 0;
			}

			// Item data is saved only after the transfer has been attempted and the after-event
			// raised. It is reached even when the before-event refused, because that branch
			// returns from inside the try.
			await Engine.dataStore.SaveChildrenAsync(folderPath, CallbackInfo.FileId, remoteStorageItemId, metadataEntries, customData);

			// In a pinned folder report the new items as changed.
			if (WindowsFileSystemItem.TryGetAttributes(folderPath, out FileAttributes? attributes) && (attributes.Value & (FileAttributes)FileAttributePinned) != 0)
			{
				foreach (CloudFilterApi.PlaceholderEntry placeholder in createData)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						return operationResult.SetFailed(OperationStatus.CancelRequested, null);
					}
					Engine.storageCache.ReportFileUpdated(WatcherChangeTypes.Changed, Path.Combine(folderPath, placeholder.RelativeFileName));
				}
			}

			return operationResult;
		}
		#endregion

		/// <summary>
		/// Passes placeholders to the OS.
		/// </summary>
		private void TransferPlaceholders(CloudFilterApi.PlaceholderEntry[] placeholders, long totalCount, CloudFilterApi.TransferFlags flags, NativeStatus status, out uint entriesProcessed)
		{
			IntPtr placeholderArray = IntPtr.Zero;
			try
			{
				// An empty block is still sent to the OS with a null array. This passes on the
				// total count and the completion status.
				if (placeholders.Length != 0)
				{
					placeholderArray = MarshalUtils.ToUnmanagedArray(placeholders, new Func<int, IntPtr>(Marshal.AllocHGlobal), out int size, 0);
				}
				CloudFilterApi.CF_OPERATION_PARAMETERS.PlaceholderParameters transfer = new CloudFilterApi.CF_OPERATION_PARAMETERS.PlaceholderParameters
				{
					CompletionStatus = status,
					PlaceholderArray = placeholderArray,
					PlaceholderCount = (uint)placeholders.Length,
					PlaceholderTotalCount = totalCount,
					Flags = flags
				};
				CloudFilterApi.CF_OPERATION_PARAMETERS parameters = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(transfer);
				ExecuteOperation(ref parameters, CloudFilterApi.CF_OPERATION_TYPE.TransferPlaceholders);
				// The count of entries the OS processed is read back from the parameters after the
				// call.
				entriesProcessed = parameters.TransferPlaceholders.EntriesProcessed;
			}
			finally
			{
				// Memory is freed only when it was allocated, which matches the check made before
				// the allocation.
				if (placeholders.Length != 0)
				{
					Marshal.FreeHGlobal(placeholderArray);
				}
			}
		}

		/// <inheritdoc />
		public override void ReportStatus(CloudFileStatus status)
		{
			// The status is reported through a transfer of zero placeholders, so the OS receives
			// the completion status without any entries.
			CloudFilterApi.CF_OPERATION_PARAMETERS.PlaceholderParameters transfer = new CloudFilterApi.CF_OPERATION_PARAMETERS.PlaceholderParameters
			{
				CompletionStatus = (NativeStatus)status.Code,
				PlaceholderArray = IntPtr.Zero,
				PlaceholderCount = 0,
				PlaceholderTotalCount = 0,
				Flags = CloudFilterApi.TransferFlags.None
			};
			CloudFilterApi.CF_OPERATION_PARAMETERS parameters = CloudFilterApi.CF_OPERATION_PARAMETERS.Create(transfer);
			ExecuteOperationWithStatus(parameters, CloudFilterApi.CF_OPERATION_TYPE.TransferPlaceholders, (uint)status);
		}
	}
}
