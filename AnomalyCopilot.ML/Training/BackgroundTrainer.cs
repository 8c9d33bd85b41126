using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.ML.Persistence;
using AnomalyCopilot.ML.RL;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AnomalyCopilot.ML.Training
{
    /// <summary>
    /// Background service that periodically trains the model with new feedback
    /// </summary>
    public class BackgroundTrainer : IDisposable
    {
        private readonly IDataStore _dataStore;
        private readonly JsonQTableStore _qTableStore;
        private readonly QTable _qTable;
        private readonly RLAgent _rlAgent;
        /// <summary>
        /// The timer stays null until Start runs, and Stop sets it back to null, so Start can be
        /// called again after Stop.
        /// </summary>
        private Timer? _timer;
        private bool _disposed;
        private readonly TimeSpan _trainingInterval = TimeSpan.FromHours(1);

        public BackgroundTrainer(
            IDataStore dataStore,
            JsonQTableStore qTableStore,
            QTable qTable,
            RLAgent rlAgent)
        {
            _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
            _qTableStore = qTableStore ?? throw new ArgumentNullException(nameof(qTableStore));
            _qTable = qTable ?? throw new ArgumentNullException(nameof(qTable));
            _rlAgent = rlAgent ?? throw new ArgumentNullException(nameof(rlAgent));
        }

        /// <summary>
        /// Start the background training service
        /// </summary>
        public void Start()
        {
            if (_timer != null)
            {
                return; // Already started
            }

            // Run training after an initial delay, then periodically
            _timer = new Timer(
                async _ => await TrainAsync(),
                null,
                TimeSpan.FromMinutes(5), // Initial delay
                _trainingInterval);
        }

        /// <summary>
        /// Stop the background training service
        /// </summary>
        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Perform a training cycle
        /// </summary>
        public async Task TrainAsync()
        {
            // The steps run in order. If one throws, the later steps are skipped for this cycle,
            // including the save and the timestamp.
            try
            {
                // Step 1: Process unprocessed feedback
                await ProcessFeedbackAsync();

                // Step 2: Apply time-decay to old transitions
                await _dataStore.ApplyTimeDecayAsync();

                // Step 3: Decay exploration rate
                _rlAgent.DecayEpsilon();

                // Step 4: Serialize and save Q-table
                await SaveQTableAsync();

                // Step 5: Update metadata
                await _dataStore.SetMetadataAsync("last_training_run", DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in background training: " + ex.Message);
            }
        }

        private async Task ProcessFeedbackAsync()
        {
            // Get unprocessed feedback
            var feedbackList = await _dataStore.GetUnprocessedFeedbackAsync();

            if (feedbackList.Count == 0)
            {
                return; // Nothing to process
            }

            // Process each feedback and update Q-values
            foreach (var feedback in feedbackList)
            {
                // Each reward is applied with no next state, so the update moves Q toward the
                // reward alone: with alpha 0.1, Q 0 and reward 1, the new Q is 0.1.
                _rlAgent.Update(
                    feedback.ContextSignature,
                    feedback.SuggestedComponent,
                    feedback.Reward,
                    null // No next state available
                );
            }

            // Mark feedback as processed
            var feedbackIds = feedbackList.ConvertAll(f => f.Id);
            // Feedback is marked processed only after every update above has run. If this call
            // fails, the same feedback is applied again on the next cycle.
            await _dataStore.MarkFeedbackProcessedAsync(feedbackIds);
        }

        private async Task SaveQTableAsync()
        {
            // Load current data
            var data = await _qTableStore.LoadAsync();

            // Update Q-table
            data.QTable = _qTable.GetTable();
            // The file is reloaded first so that fields not owned here, such as the version and
            // the other hyperparameters, keep their saved values.
            data.UpdateCount++;
            data.Hyperparameters.Epsilon = _rlAgent.Epsilon;

            // Save
            await _qTableStore.SaveAsync(data);
        }

        /// <summary>
        /// Perform maintenance operations (pruning, backups, etc.)
        /// </summary>
        public async Task PerformMaintenanceAsync()
        {
            try
            {
                // 1. Backup Q-table
                await _qTableStore.BackupAsync();

                // 2. Apply time-decay
                await _dataStore.ApplyTimeDecayAsync();

                // 3. Prune low values
                _qTable.Prune(-1.0);

                // 4. Save pruned Q-table
                await SaveQTableAsync();

                // 5. Update maintenance timestamp
                await _dataStore.SetMetadataAsync("last_maintenance_run", DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in maintenance: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposing only stops the timer. A cycle already running still completes.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Stop();
            _disposed = true;
        }
    }
}
