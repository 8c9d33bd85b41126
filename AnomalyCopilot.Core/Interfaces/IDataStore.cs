using System.Collections.Generic;
using System.Threading.Tasks;
using AnomalyCopilot.Core.Models;

namespace AnomalyCopilot.Core.Interfaces
{
    /// <summary>
    /// Abstraction for persistent storage of the user's usage corpus (SQLite).
    /// Handles lazy-write buffering with debouncing to minimize file I/O and allow transient 'exploration' actions.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// Initializes the database schema if not already present.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Records a state transition (A → B) for Markov chain model increment.
        /// Increments the count for the (prevComponent, nextComponent) pair.
        /// </summary>
        Task RecordTransitionAsync(string prevComponent, string nextComponent, string prevCategory = null, string nextCategory = null);

        /// <summary>
        /// Retrieves the transition count between two components.
        /// Used to build the conditional probability P(B | A).
        /// </summary>
        Task<double> GetTransitionCountAsync(string prevComponent, string nextComponent);

        /// <summary>
        /// Retrieves all outgoing transitions from a component.
        /// Used to generate ranked predictions for the next step.
        /// </summary>
        Task<Dictionary<string, double>> GetNextComponentsAsync(string prevComponent);

        /// <summary>
        /// Retrieves all N-gram transitions from the last N components for the given context window.
        /// Used for complex multi-step predictions.
        /// </summary>
        Task<Dictionary<string, double>> GetNGramTransitionsAsync(List<string> prevComponents);

        /// <summary>
        /// Records a user action (add, delete, wire, undo) for context tracking.
        /// </summary>
        Task LogUserActionAsync(UserAction action);

        /// <summary>
        /// Retrieves the full action log for a specific session.
        /// </summary>
        Task<List<UserAction>> GetSessionActionsAsync(string sessionId);

        /// <summary>
        /// Commits buffered actions to persistent storage (lazy write).
        /// Called by debounce timer or on exit.
        /// </summary>
        Task MarkComponentsAsPersistedAsync(List<string> componentGuids);

        /// <summary>
        /// Records suggestion feedback (accept/reject) for Q-learning updates.
        /// </summary>
        Task RecordFeedbackAsync(SuggestionFeedback feedback);

        /// <summary>
        /// Retrieves unprocessed feedback items for Q-table updates.
        /// </summary>
        Task<List<SuggestionFeedback>> GetUnprocessedFeedbackAsync();

        /// <summary>
        /// Marks feedback items as processed.
        /// </summary>
        Task MarkFeedbackProcessedAsync(List<long> feedbackIds);

        /// <summary>
        /// Loads the Q-table (reinforcement learning values).
        /// </summary>
        Task<Dictionary<string, Dictionary<string, double>>> LoadQTableAsync();

        /// <summary>
        /// Saves the Q-table.
        /// </summary>
        Task SaveQTableAsync(Dictionary<string, Dictionary<string, double>> qTable);

        /// <summary>
        /// Retrieves metadata (exploration rate, episode count, etc).
        /// </summary>
        Task<string> GetMetadataAsync(string key);

        /// <summary>
        /// Sets metadata value.
        /// </summary>
        Task SetMetadataAsync(string key, string value);

        /// <summary>
        /// Applies time decay to transition counts (run daily).
        /// Older transitions decay exponentially toward zero.
        /// </summary>
        Task ApplyTimeDecayAsync();

        /// <summary>
        /// Gets the total count of all transitions in the markov_transitions table.
        /// Useful for debugging and maturity checks.
        /// </summary>
        Task<int> GetTotalTransitionCountAsync();

        /// <summary>
        /// Closes the database connection.
        /// </summary>
        Task CloseAsync();
    }
}
