using AnomalyCopilot.Core.Models;

namespace AnomalyCopilot.Core.Interfaces
{
    /// <summary>
    /// Analyzes the current Grasshopper canvas state to build component context.
    /// Tracks recent component additions, their relationships, and connection states.
    /// </summary>
    public interface IContextAnalyzer
    {
        /// <summary>
        /// Analyzes the current canvas and builds a component context object.
        /// </summary>
        /// <param name="host">The Grasshopper host interface.</param>
        /// <returns>Component context capturing recent additions and current state.</returns>
        ComponentContext AnalyzeContext(IGrasshopperHost host);

        /// <summary>
        /// Updates the context with a newly added component.
        /// </summary>
        /// <param name="currentContext">The existing context.</param>
        /// <param name="newComponent">The component that was just added.</param>
        /// <returns>Updated context.</returns>
        ComponentContext UpdateContextWithNewComponent(ComponentContext currentContext, ComponentInfo newComponent);

        /// <summary>
        /// Determines if a component has unfulfilled inputs (orange pills).
        /// This helps decide whether to suggest input components.
        /// </summary>
        bool HasUnfulfilledInputs(ComponentInfo component, IGrasshopperHost host);
    }
}
