using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalsaZa.FileSystem.Windows;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    /// <summary>
    /// A sync root on the stand-in host and a local folder as its remote storage.
    /// </summary>
    public abstract class EngineFixture : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("galsaza-engine-").FullName;
        protected readonly string root;
        protected readonly string remote;

        protected EngineFixture()
        {
            root = Path.Combine(folder, "root");
            remote = Path.Combine(folder, "remote");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(remote);
            LocalEngine.Register(root);
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>A started engine with the placeholder of one remote file, "a.txt".</summary>
        private protected async Task<LocalEngine> StartWithFileAsync()
        {
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            LocalEngine engine = new LocalEngine("made-up-licence", root, remote);
            await engine.StartAsync(false);
            Assert.True((await engine.SyncService.IncomingPooling.ProcessAsync(root)).IsSuccess);
            return engine;
        }

        /// <summary>Waits up to ten seconds for what the engine does in the background.</summary>
        protected static async Task Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }
    }

    public class EngineTests : EngineFixture
    {
        [Fact]
        public async Task EngineStartsAndStops()
        {
            List<EngineState> states = new List<EngineState>();
            using (LocalEngine engine = new LocalEngine("made-up-licence", root, remote))
            {
                engine.StateChanged += (sender, e) => states.Add(e.NewState);

                await engine.StartAsync();
                Assert.Equal(EngineState.Running, engine.State);
                Assert.True(PlaceholderItem.TryGetInSync(root, out bool? inSync, out _) && inSync.Value);

                await engine.StopAsync();
                Assert.Equal(EngineState.Stopped, engine.State);
                Assert.Empty(engine.Errors);
            }
            Assert.Equal(new[] { EngineState.Starting, EngineState.Running, EngineState.Stopping, EngineState.Stopped }, states);
        }

        [Fact]
        public async Task FailedStartIsReportedThroughError()
        {
            using (LocalEngine engine = new LocalEngine("made-up-licence", Path.Combine(root, "missing"), remote))
            {
                await engine.StartAsync();

                Assert.NotEqual(EngineState.Running, engine.State);
                Assert.Single(engine.Errors);
                Assert.NotNull(engine.Errors[0].Exception);
            }
        }
    }
}
