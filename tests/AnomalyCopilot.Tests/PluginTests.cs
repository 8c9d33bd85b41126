/*
 * These tests start the plug-in through the example host and drive it with the host's text
 * commands and with key presses on the active canvas. They then check the rows read back from the
 * SQLite store and the pixels of a painted canvas bitmap. Each test instance points
 * XDG_CONFIG_HOME at its own new folder before Program.Start, so the database is created under
 * that folder. Dispose shuts the plug-in down so the next test starts it again.
 */
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.Example;
using AnomalyCopilot.GH1;
using AnomalyCopilot.GH1.Components;
using AnomalyCopilot.ML.Persistence;
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace AnomalyCopilot.Tests
{
    /// <summary>
    /// The plug-in as the example host starts it, with its database and Q-table under a fresh
    /// temporary application-data folder for each test.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder already exists when
        /// the constructor sets the environment variable.
        /// </summary>
        private readonly string _folder = MLTests.NewFolder();
        private readonly GH_Document _document;

        public PluginTests()
        {
            // This must be set before Program.Start, because the first test expects the database
            // at AnomalyCopilot/UserModel/AnomalyCopilot.db under this folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            _document = Program.Start();
        }

        /// <summary>
        /// The failed-start test also calls Shutdown itself, so this can be the second Shutdown
        /// call in that test.
        /// </summary>
        public void Dispose() => AnomalyCopilotPlugin.Shutdown();

        /// <summary>
        /// Actions are stored per session, and the session key is this document's DocumentID as a
        /// string.
        /// </summary>
        private Task<List<UserAction>> Logged() => new SqliteDataStore().GetSessionActionsAsync(_document.DocumentID.ToString());

        /// <summary>
        /// Commands run one at a time, in the given order, against this test's document.
        /// </summary>
        private void Run(params string[] commands) => Array.ForEach(commands, c => Program.Run(c, _document));

        /// <summary>
        /// Adds Curve then Divide, so that the pair is learned, and Curve again, which shows Divide.
        /// </summary>
        private void ShowGhost() => Run("add Curve", "add Divide", "add Curve");

        /// <summary>
        /// The pixel at (x, y) of the painted canvas; the ghost is drawn at (150, 0), 100 by 40.
        /// </summary>
        private static Color Painted(int x = 155, int y = 20)
        {
            // A 300 by 60 bitmap covers the ghost's area (x 150 to 250, y 0 to 40) and the corner
            // at (299, 59) that serves as the background sample.
            using (var bitmap = new Bitmap(300, 60))
            {
                Instances.ActiveCanvas.Paint(bitmap);
                return bitmap.GetPixel(x, y);
            }
        }

        /// <summary>
        /// Whether the ghost's place differs from the painted background in a corner.
        /// </summary>
        private static bool GhostShown() => Painted() != Painted(299, 59);

        [Fact]
        public async Task StartedPluginLogsAddedComponentsAndSolvesItsInfoComponent()
        {
            Program.Run("add Curve", _document);
            Program.Run("add AnomalyCopilot Info", _document);

            var logged = await Logged();
            Assert.Equal(new[] { typeof(Curve).FullName, typeof(PluginInfoComponent).FullName }, logged.Select(a => a.ComponentType).ToArray());
            Assert.All(logged, a => Assert.Equal(ActionType.ComponentAdded, a.ActionType));
            Assert.True(File.Exists(Path.Combine(_folder, "AnomalyCopilot", "UserModel", "AnomalyCopilot.db")));

            // Objects[1] is the Info component, the second one added. Assert.Single both checks
            // that each output holds exactly one item and returns that item.
            var outputs = ((IGH_Component)_document.Objects[1]).Params.Output.Select(p => Assert.Single(p.VolatileData)).ToArray();
            Assert.Equal("AnomalyCopilot v0.1.2-alpha", outputs[0]);
            Assert.StartsWith("Local AI-powered", (string)outputs[1]);
            Assert.StartsWith("Phase 0", (string)outputs[2]);
        }

        [Fact]
        public void LearnedPairShowsItsGhostOnThePaintedCanvas()
        {
            Run("add Curve", "add Divide");
            // After only Curve then Divide, nothing asks for a suggestion yet, so no ghost is
            // drawn.
            Assert.False(GhostShown());

            Run("add Curve");
            // (222, 1) lies inside the ghost's area near its top edge. The test reads it as the
            // confidence badge and expects green to outweigh red.
            var badge = Painted(222, 1);
            Assert.True(GhostShown());
            Assert.True(badge.G > badge.R, "a learned pair is shown with high confidence");
        }

        [Fact]
        public async Task TabPlacesTheGhostAndRecordsAnAccept()
        {
            ShowGhost();
            Thread.Sleep(1100);
            Instances.ActiveCanvas.PressKey(Keys.Tab);

            var placed = _document.Objects.Last();
            // The four objects are Curve, Divide, Curve and the placed Divide, which sits at the
            // ghost's pivot (150, 0).
            Assert.Equal((4, typeof(Divide), new PointF(150, 0)), (_document.Objects.Count, placed.GetType(), placed.Attributes.Pivot));
            var feedback = Assert.Single(await new SqliteDataStore().GetUnprocessedFeedbackAsync());
            // Accepting a suggestion records a reward of 1.0, and the reject test below expects
            // -0.5.
            Assert.Equal((FeedbackType.Accept, 1.0, typeof(Divide).FullName), (feedback.Feedback, feedback.Reward, feedback.SuggestedComponent));
            Assert.False(GhostShown());
        }

        [Fact]
        public async Task EscRecordsARejectAndHidesTheGhost()
        {
            ShowGhost();
            Instances.ActiveCanvas.PressKey(Keys.Escape);

            var feedback = Assert.Single(await new SqliteDataStore().GetUnprocessedFeedbackAsync());
            Assert.Equal((FeedbackType.Reject, -0.5, typeof(Divide).FullName), (feedback.Feedback, feedback.Reward, feedback.SuggestedComponent));
            Assert.False(GhostShown());
            // Escape places nothing, so only the three added components remain.
            Assert.Equal(3, _document.Objects.Count);
        }

        [Fact]
        public void CtrlSpaceSuggestsFromTheCanvas()
        {
            // The esc command hides the first ghost, so any ghost seen afterwards must come from
            // Ctrl+Space.
            Run("add Curve", "add Divide", "add Curve", "esc");
            Assert.False(GhostShown());

            Instances.ActiveCanvas.PressKey(Keys.Control | Keys.Space);
            Assert.True(GhostShown());
        }

        [Fact]
        public void HostContextHoldsTheLastThreeAddedAndTheFocusInputs()
        {
            Run("add Curve", "add Divide", "add Point", "add Line", "wire 2 3");
            // Moving the Curve somewhere else leaves the recent list unchanged, so that list
            // follows the order of adding and not the position on the canvas.
            _document.Objects[0].Attributes.Pivot = new PointF(0, 500);

            var context = new GH1Host(_document).GetCurrentContext();
            Assert.Equal(new[] { typeof(Divide), typeof(Example.Point), typeof(Line) }.Select(t => t.FullName), context.RecentComponents.Select(c => c.TypeName));
            // Line is the last component added and the focus; the assertion expects it to have no
            // unfulfilled inputs once Point is wired into it.
            Assert.Equal((typeof(Line).FullName, false), (context.FocusComponent.TypeName, context.HasUnfulfilledInputs));
        }

        [Fact]
        public async Task FailedStartIsReportedAndTriedAgainForTheNextDocument()
        {
            // The constructor already started the plug-in, so it is shut down here to let Start
            // run again.
            AnomalyCopilotPlugin.Shutdown();
            var notAFolder = Path.Combine(_folder, "file");
            // A plain file sits where the config folder should be, so the plug-in cannot create
            // its folder there and its start fails.
            File.WriteAllText(notAFolder, string.Empty);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", notAFolder);
            var console = Console.Out;
            var output = new StringWriter();
            // Start reports the failure on the console, which is captured here and restored in
            // finally even if Start throws.
            Console.SetOut(output);
            try
            {
                Program.Start();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("AnomalyCopilot could not start", output.ToString());

            // With a usable folder restored, adding a new document makes the plug-in try starting
            // again, and the one component added to that document is logged.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            var document = new GH_Document();
            Instances.DocumentServer.AddDocument(document);
            Program.Run("add Curve", document);
            Assert.Single(await new SqliteDataStore().GetSessionActionsAsync(document.DocumentID.ToString()));
        }

        [Fact]
        public async Task DeletedComponentIsLoggedAndHidesTheGhost()
        {
            ShowGhost();
            // The component is taken before the delete, because the delete shifts the indexes in
            // Objects.
            var deleted = (IGH_Component)_document.Objects[1];
            Run("delete 1");

            var logged = (await Logged()).Last();
            Assert.Equal((ActionType.ComponentDeleted, deleted.InstanceGuid.ToString(), typeof(Divide).FullName), (logged.ActionType, logged.ComponentGuid, logged.ComponentType));
            Assert.False(GhostShown());
        }

        [Fact]
        public async Task WireIsLoggedWithBothComponents()
        {
            Run("add Curve", "add Divide", "wire 0 1");

            var logged = (await Logged()).Last();
            Assert.Equal(ActionType.WireConnected, logged.ActionType);
            // Objects[0], the Curve, is the wire's source and Objects[1], the Divide, is its
            // target, as the command wire 0 1 gives them.
            Assert.Equal(_document.Objects[0].InstanceGuid.ToString(), logged.SourceComponentGuid);
            Assert.Equal(_document.Objects[1].InstanceGuid.ToString(), logged.TargetComponentGuid);
        }
    }
}
