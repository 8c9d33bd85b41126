using System;
using System.Collections.Generic;
using System.Linq;

namespace AnomalyCopilot.Core.Models
{
    /// <summary>
    /// Represents the current state of the Grasshopper canvas in terms of recently added components
    /// and their connection states. This context is used to drive suggestions via Q-learning.
    /// </summary>
    public class ComponentContext
    {
        /// <summary>
        /// The last N components added to the canvas (typically last 3).
        /// </summary>
        public List<ComponentInfo> RecentComponents { get; set; } = new List<ComponentInfo>();

        /// <summary>
        /// The component the user last interacted with, used as the focus for next-step suggestions.
        /// </summary>
        public ComponentInfo FocusComponent { get; set; }

        /// <summary>
        /// Indicates whether the focus component has unfulfilled inputs (orange pills in Grasshopper).
        /// True if any parameter on the focus component has no connection.
        /// </summary>
        public bool HasUnfulfilledInputs { get; set; }

        /// <summary>
        /// Timestamp when this context was created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Session identifier to group actions from the same Grasshopper session.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Computes a simple Base64-encoded signature of this context for quick matching in Q-table lookups.
        /// </summary>
        public string GetSignature()
        {
            // Unlike ComponentSignature this leaves out the focus outputs and does not hash, so
            // the result grows with the window and can be decoded.
            var componentTypes = string.Join("|", RecentComponents.Select(c => c.TypeName));
            var categories = string.Join("|", RecentComponents.Select(c => c.Category));
            var fulfillment = HasUnfulfilledInputs ? "unfulfilled" : "fulfilled";
            var combined = $"{componentTypes}::{categories}::{fulfillment}";

            // This is plain Base64 of UTF-8 text, so equal inputs always give equal strings.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(combined));
        }

        /// <summary>
        /// Creates a clone of this context for context analysis without mutation.
        /// </summary>
        public ComponentContext Clone()
        {
            // Items are cloned with their own Clone, so later edits to the copy's list or items do
            // not affect this context.
            return new ComponentContext
            {
                RecentComponents = RecentComponents.Select(c => c.Clone()).ToList(),
                FocusComponent = FocusComponent?.Clone(),
                HasUnfulfilledInputs = HasUnfulfilledInputs,
                Timestamp = Timestamp,
                SessionId = SessionId
            };
        }
    }
}
