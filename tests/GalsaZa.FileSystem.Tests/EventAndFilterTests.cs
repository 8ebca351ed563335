using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class EventAndFilterTests : EngineFixture
    {
        /// <summary>Skips items whose name ends with ".tmp".</summary>
        private class TemporaryFileFilter : FileSystemFilter
        {
            public override async Task<bool> FilterAsync(SyncDirection direction, OperationType operationType, string path, FileSystemItemType itemType, string newPath, IOperationContext operationContext)
            {
                await base.FilterAsync(direction, operationType, path, itemType, newPath, operationContext);
                return path.EndsWith(".tmp");
            }
        }

        /// <summary>Result context that keeps the status reported to the platform.</summary>
        private class StatusContext : IResultContext
        {
            public CloudFileStatus? Status;

            public void ReportStatus(CloudFileStatus status) => Status = status;
        }

        [Fact]
        public async Task ChangesRaiseEventsAndSkipFilteredItems()
        {
            File.WriteAllText(Path.Combine(remote, "a.txt"), "a");
            File.WriteAllText(Path.Combine(remote, "b.tmp"), "b");
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                engine.Filters.Add(new TemporaryFileFilter());
                List<string> events = new List<string>();
                engine.ItemsChanging += (sender, e) => { lock (events) events.Add("Changing " + e.OperationType + " " + string.Join(",", e.Items.Select(i => Path.GetFileName(i.Path)))); };
                engine.ItemsChanged += (sender, e) => { lock (events) events.Add("Changed " + e.OperationType + " " + string.Join(",", e.Items.Select(i => Path.GetFileName(i.Path)))); };
                await engine.StartAsync(false);

                await engine.SyncService.IncomingPooling.ProcessAsync(root);

                Assert.True(File.Exists(Path.Combine(root, "a.txt")));
                Assert.False(File.Exists(Path.Combine(root, "b.tmp")));
                string[] raised;
                lock (events) raised = events.ToArray();
                Assert.Contains("Changing Create a.txt", raised);
                Assert.Contains("Changed Create a.txt", raised);
                Assert.DoesNotContain(raised, e => e.Contains("b.tmp"));
            }
        }

        [Fact]
        public async Task ClientChangesWaitForAuthentication()
        {
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                int changing = 0;
                engine.ItemsChanging += (sender, e) => changing++;
                await engine.StartAsync(false);
                engine.Authenticated = false;
                StatusContext resultContext = new StatusContext();

                OperationResult client = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Outgoing, OperationType.Update, root, FileSystemItemType.File, new IMetadata[0], null, null, engine, null, null, resultContext, OperationSource.Client));
                OperationResult server = await engine.OnItemsChangingAsync(new ItemsChangeBeforeEventArgs(SyncDirection.Incoming, OperationType.Update, root, FileSystemItemType.File, new IMetadata[0], null, null, engine, null, null, resultContext, OperationSource.Server));

                Assert.Equal(OperationStatus.AccessDeniedByUser, client.Status);
                Assert.Equal(CloudFileStatus.STATUS_CLOUD_FILE_AUTHENTICATION_FAILED.Code, resultContext.Status.Value.Code);
                Assert.True(server.IsSuccess);
                Assert.Equal(1, changing);
            }
        }

        [Fact]
        public async Task FiltersDecideWhichOperationsAreSkipped()
        {
            string file = Path.Combine(root, "drawing.dwg");
            File.WriteAllText(file, "x");
            Assert.True(FilterHelper.IsLockedWithOwnerFile(file));
            Assert.False(FilterHelper.IsOwnerFileExists(file));
            File.WriteAllText(Path.ChangeExtension(file, ".dwl"), "lock");
            Assert.True(FilterHelper.IsOwnerFileExists(file));

            ErrorStatusFilter errorStatus = new ErrorStatusFilter();
            Assert.False(await errorStatus.FilterAsync(SyncDirection.Outgoing, OperationType.Delete, file, FileSystemItemType.File, null, null));
            Assert.True(PlaceholderItem.TrySetErrorStatus(file, true, out _));
            Assert.True(await errorStatus.FilterAsync(SyncDirection.Outgoing, OperationType.Delete, file, FileSystemItemType.File, null, null));
            Assert.False(await errorStatus.FilterAsync(SyncDirection.Outgoing, OperationType.Update, file, FileSystemItemType.File, null, null));

            AutoLockFilter autoLock = new AutoLockFilter(new HashSet<string> { "editor" });
            WindowsOperationContextBase context = new WindowsOperationContextBase(null, null);
            Assert.False(await autoLock.FilterAsync(SyncDirection.Outgoing, OperationType.Write, file, FileSystemItemType.File, null, context));
            Assert.Same(autoLock, context.Filter);

            // While LibreOffice keeps a document open with its lock file, saves are held back.
            string document = Path.Combine(root, "doc.odt");
            File.WriteAllText(Path.Combine(root, aea.LocalizedStrings.cB() + "doc.odt" + aea.LocalizedStrings.cb()), "lock");
            LibreOfficeFilter libreOffice = new LibreOfficeFilter { SendContentOnUnlock = true };
            Assert.True(await libreOffice.FilterAsync(SyncDirection.Outgoing, OperationType.Update, document, FileSystemItemType.File, null, null));
            Assert.False(await libreOffice.FilterAsync(SyncDirection.Outgoing, OperationType.Open, document, FileSystemItemType.File, null, null));
        }
    }
}
