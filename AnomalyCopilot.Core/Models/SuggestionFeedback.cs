using System;

namespace AnomalyCopilot.Core.Models
{
    /// <summary>
    /// Represents user feedback on a suggestion (acceptance or rejection).
    /// Used to compute reward signals for Q-learning updates.
    /// </summary>
    public enum FeedbackType
    {
        /// <summary>
        /// Accepts are sent with reward 1.0 by the coordinator.
        /// </summary>
        Accept,   // User pressed Tab to accept
        /// <summary>
        /// Rejects are sent with reward -0.5 by the coordinator.
        /// </summary>
        Reject,   // User pressed Delete/Esc or deleted suggestion
        /// <summary>
        /// Ignore is listed but the coordinator never sends it.
        /// </summary>
        Ignore    // User dismissed without explicit accept/reject
    }

    /// <summary>
    /// Captures feedback on a suggestion outcome.
    /// </summary>
    public class SuggestionFeedback
    {
        /// <summary>
        /// Unique identifier for the suggestion being rated.
        /// </summary>
        public string SuggestionId { get; set; } = string.Empty;

        /// <summary>
        /// Context signature of the context that generated this suggestion.
        /// </summary>
        public string ContextSignature { get; set; } = string.Empty;

        /// <summary>
        /// The suggested component type.
        /// </summary>
        public string SuggestedComponent { get; set; } = string.Empty;

        /// <summary>
        /// Type of feedback (Accept, Reject, Ignore).
        /// </summary>
        public FeedbackType Feedback { get; set; }

        /// <summary>
        /// Reward value for RL: +1.0 for Accept, -0.5 for Reject.
        /// </summary>
        public double Reward { get; set; }

        /// <summary>
        /// Timestamp when feedback was recorded.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Session identifier.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Whether this feedback has been processed into the Q-table.
        /// </summary>
        public bool Processed { get; set; } = false;

        /// <summary>
        /// Database ID (for lazy processing).
        /// </summary>
        public long Id { get; set; }
    }
}
