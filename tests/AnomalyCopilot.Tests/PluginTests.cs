using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Example;
using AnomalyCopilot.GH1;
using AnomalyCopilot.GH1.Components;
using AnomalyCopilot.ML.Persistence;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AnomalyCopilot.Tests
{
    /// <summary>
    /// The plug-in as the example host starts it, with its database and Q-table under a fresh
    /// temporary application-data folder for each test.
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly string _folder = MLTests.NewFolder();
        private readonly GH_Document _document;

        public PluginTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            _document = Program.Start();
        }

        public void Dispose() => AnomalyCopilotPlugin.Shutdown();

        private Task<List<UserAction>> Logged() => new SqliteDataStore().GetSessionActionsAsync(_document.DocumentID.ToString());

        [Fact]
        public async Task StartedPluginLogsAddedComponentsAndSolvesItsInfoComponent()
        {
            Program.Run("add Curve", _document);
            Program.Run("add AnomalyCopilot Info", _document);

            var logged = await Logged();
            Assert.Equal(new[] { typeof(Curve).FullName, typeof(PluginInfoComponent).FullName }, logged.Select(a => a.ComponentType).ToArray());
            Assert.All(logged, a => Assert.Equal(ActionType.ComponentAdded, a.ActionType));
            Assert.True(File.Exists(Path.Combine(_folder, "AnomalyCopilot", "UserModel", "AnomalyCopilot.db")));

            var outputs = ((IGH_Component)_document.Objects[1]).Params.Output.Select(p => Assert.Single(p.VolatileData)).ToArray();
            Assert.Equal("AnomalyCopilot v0.1.2-alpha", outputs[0]);
            Assert.StartsWith("Local AI-powered", (string)outputs[1]);
            Assert.StartsWith("Phase 0", (string)outputs[2]);
        }
    }
}
