using System;

namespace AnomalyCopilot.Core.Models
{
    /// <summary>
    /// A predicted next component, shown on the canvas as a ghost until it is accepted or rejected.
    /// </summary>
    public class ComponentSuggestion
    {
        /// <summary>
        /// Unique identifier, given at creation; feedback on the suggestion is stored under it.
        /// </summary>
        public string SuggestionId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// The suggested component type, as learned (the type name).
        /// </summary>
        public string ComponentType { get; set; } = string.Empty;

        /// <summary>
        /// Name shown on the ghost.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Category of the suggested component.
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Signature of the context that produced this suggestion (Q-table state).
        /// </summary>
        public string ContextSignature { get; set; } = string.Empty;

        /// <summary>
        /// Combined Markov and RL score in [0, 1].
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// True when the suggestion was made in cold-start mode.
        /// </summary>
        public bool IsSeedSuggestion { get; set; }

        /// <summary>
        /// Canvas position (x, y) for the ghost and the materialized component.
        /// </summary>
        public (float, float) SuggestedPosition { get; set; }

        /// <summary>
        /// Timestamp when the suggestion was generated.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    }
}
