using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.Core.Models;
using System;
using System.Linq;

namespace AnomalyCopilot.Core.Services
{
    /// <summary>
    /// Analyzes the current Grasshopper canvas state to build component context.
    /// Tracks recent component additions, their relationships, and connection states.
    /// </summary>
    public class ContextAnalyzer : IContextAnalyzer
    {
        /// <summary>
        /// The window keeps only the last three components, which bounds the signature length and
        /// the Jaccard sets.
        /// </summary>
        private const int MaxRecentComponents = 3; // Track last N components for context

        /// <summary>
        /// Analyzes the current canvas and builds a component context object.
        /// Returns the context from the host.
        /// </summary>
        public ComponentContext AnalyzeContext(IGrasshopperHost host)
        {
            return host.GetCurrentContext();
        }

        /// <summary>
        /// Updates the context with a newly added component.
        /// Manages the rolling window of recent components.
        /// </summary>
        public ComponentContext UpdateContextWithNewComponent(ComponentContext currentContext, ComponentInfo newComponent)
        {
            // The caller's context is cloned so the stored previous context is not changed in
            // place.
            var updatedContext = currentContext.Clone();

            // Add new component and maintain window size
            updatedContext.RecentComponents.Add(newComponent);
            if (updatedContext.RecentComponents.Count > MaxRecentComponents)
            {
                // One add can exceed the limit by at most one, so a single removal of the oldest
                // entry restores the window.
                updatedContext.RecentComponents.RemoveAt(0);
            }

            updatedContext.FocusComponent = newComponent;
            // The flag follows the newest component only, replacing whatever the earlier focus
            // had.
            updatedContext.HasUnfulfilledInputs = newComponent.HasUnfulfilledInputs;
            updatedContext.Timestamp = DateTime.UtcNow;

            return updatedContext;
        }

        /// <summary>
        /// Determines if a component has unfulfilled inputs (orange pills).
        /// This helps decide whether to suggest input components.
        /// </summary>
        public bool HasUnfulfilledInputs(ComponentInfo component, IGrasshopperHost host)
        {
            return component.HasUnfulfilledInputs;
        }

        /// <summary>
        /// Determines if a component should be included in context (it has existed for at least the debounce threshold).
        /// </summary>
        public bool ShouldIncludeComponent(ComponentInfo component, TimeSpan debounceThreshold)
        {
            var age = DateTime.UtcNow - component.AddedAt;
            // A component counts only once it has been on the canvas for at least the threshold;
            // an exactly equal age is included.
            return age >= debounceThreshold;
        }

        /// <summary>
        /// Calculates the suggested ghost position (next to focus component).
        /// </summary>
        public (float x, float y) GetSuggestedPosition(ComponentContext context, float offsetX = 150, float offsetY = 0)
        {
            if (context.FocusComponent == null)
                return (0, 0); // No focus component yet

            // The offsets are returned as given, not added to any focus position; (0, 0) means no
            // focus.
            return (offsetX, offsetY);
        }
    }
}
