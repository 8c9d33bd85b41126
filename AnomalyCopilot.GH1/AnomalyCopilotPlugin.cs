using System;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using AnomalyCopilot.Core.Services;
using AnomalyCopilot.ML.Training;
using AnomalyCopilot.ML.Persistence;
using AnomalyCopilot.ML.RL;
using AnomalyCopilot.ML;

namespace AnomalyCopilot.GH1
{
    /// <summary>
    /// Main plugin class for AnomalyCopilot, integrating with Grasshopper 1.
    /// </summary>
    public class AnomalyCopilotPlugin : GH_AssemblyPriority
    {
        /// <summary>
        /// All state is static, so one host, coordinator and trainer serve the whole process; the
        /// first document to start without error wins and later documents are not wired up.
        /// </summary>
        private static GH1Host _host;
        private static SuggestionCoordinator _coordinator;
        private static BackgroundTrainer _trainer;
        private static bool _initialized;

        public override GH_LoadingInstruction PriorityLoad()
        {
            // Subscribe to document events for initialization
            Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
            
            // Try to initialize with active document if available
            var activeCanvas = Instances.ActiveCanvas;
            // The _initialized guard keeps the document-added handler from building a second set
            // of services when a canvas was already active at load.
            if (activeCanvas?.Document != null && !_initialized)
            {
                // The flag is set only when Initialize succeeded, so a failed start is tried again
                // for the next document.
                _initialized = Initialize(activeCanvas.Document);
            }

            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Only the first non-null document that initializes without error is wired up; the
        /// subscription stays in place but does nothing afterwards.
        /// </summary>
        private static void OnDocumentAdded(GH_DocumentServer sender, GH_Document doc)
        {
            // Initialize when first document is added
            if (!_initialized && doc != null)
            {
                _initialized = Initialize(doc);
            }
        }

        /// <summary>
        /// Order matters: the host must exist before the coordinator, the coordinator must be
        /// injected before key handlers are registered, or keystrokes would find no coordinator and
        /// be ignored.
        /// </summary>
        private static bool Initialize(GH_Document document)
        {
            try
            {
                // Initialize persistence
                var dataStore = new SqliteDataStore();
                // Blocking waits run on the loading thread; persistence and the Q-table must be
                // ready before the agent and engine are built from them.
                dataStore.InitializeAsync().Wait();

                // Initialize Q-table store
                var qTableStore = new JsonQTableStore();
                var qTableData = qTableStore.LoadAsync().Result;

                // Initialize RL components
                var qTable = new QTable(qTableData.QTable);
                // Hyperparameters come from the saved Q-table data, so learning continues with the
                // same rates and exploration as the last session.
                var rlAgent = new RLAgent(qTable)
                {
                    Alpha = qTableData.Hyperparameters.Alpha,
                    Gamma = qTableData.Hyperparameters.Gamma,
                    Epsilon = qTableData.Hyperparameters.Epsilon,
                    EpsilonDecay = qTableData.Hyperparameters.EpsilonDecay,
                    EpsilonMin = qTableData.Hyperparameters.EpsilonMin
                };

                // Initialize suggestion engine
                var suggestionEngine = new SuggestionEngine(dataStore, qTable, rlAgent);

                // Initialize context analyzer
                var contextAnalyzer = new ContextAnalyzer();

                // Initialize GH1Host
                _host = new GH1Host(document);

                // Initialize coordinator
                _coordinator = new SuggestionCoordinator(_host, contextAnalyzer, suggestionEngine);

                // Inject coordinator into host for keyboard handling
                _host.SetCoordinator(_coordinator);

                // Initialize background trainer
                _trainer = new BackgroundTrainer(dataStore, qTableStore, qTable, rlAgent);
                // The trainer shares the same qTable and rlAgent instances as the engine, so its
                // updates reach suggestions without reloading.
                _trainer.Start();

                // Register keyboard handlers
                _host.RegisterKeyHandlers();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AnomalyCopilot could not start: {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Shuts down the plugin and releases resources.
        /// </summary>
        public static void Shutdown()
        {
            // Unregister keyboard handlers
            _host?.UnregisterKeyHandlers();

            // Handlers are removed first so no keypress reaches a coordinator that is being
            // disposed.
            _coordinator?.Dispose();
            _trainer?.Dispose();
            // Clearing the flag lets a later document run Initialize again.
            _initialized = false;
        }
    }
}
