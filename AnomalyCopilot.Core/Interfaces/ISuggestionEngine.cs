using AnomalyCopilot.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AnomalyCopilot.Core.Interfaces
{
    /// <summary>
    /// Core PPC (Predictive Proactive Composer) engine interface.
    /// Combines context analysis, Q-table lookups, Markov chain predictions,
    /// and reward feedback to generate ranked component suggestions.
    /// </summary>
    public interface ISuggestionEngine
    {
        /// <summary>
        /// Predicts the next N components based on current context.
        /// Combines known habits (Q-table) with probabilistic models (Markov chains).
        /// </summary>
        /// <param name="context">Current component context (recent actions, focus component, etc).</param>
        /// <param name="topN">Number of top suggestions to return (typically 1).</param>
        /// <returns>List of suggestions ranked by confidence (highest first).</returns>
        Task<List<ComponentSuggestion>> PredictNextComponentsAsync(ComponentContext context, int topN = 1);

        /// <summary>
        /// Records feedback (accept/reject) on a suggestion for reinforcement learning.
        /// </summary>
        /// <param name="feedback">User feedback record.</param>
        /// <returns>Task.</returns>
        Task RecordFeedbackAsync(SuggestionFeedback feedback);

        /// <summary>
        /// Records a user action (component added, wire changed, undo, etc).
        /// Used to build the Markov chain corpus and update context.
        /// </summary>
        /// <param name="action">User action record.</param>
        /// <returns>Task.</returns>
        Task RecordUserActionAsync(UserAction action);

        /// <summary>
        /// Checks if the engine is in cold-start mode (no personal corpus yet).
        /// In cold-start, returns default/hardwired categories instead of empty.
        /// </summary>
        bool IsInColdStartMode();

        /// <summary>
        /// Gets the confidence threshold below which suggestions are not shown.
        /// Adjusts upward in cold-start to prefer safety.
        /// </summary>
        double GetConfidenceThreshold();

        /// <summary>
        /// Gets the exploration rate (epsilon) for epsilon-greedy Q-learning.
        /// Higher in cold-start, decays over time as corpus matures.
        /// </summary>
        double GetExplorationRate();
    }
}
