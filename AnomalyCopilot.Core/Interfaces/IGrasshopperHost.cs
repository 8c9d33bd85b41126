using AnomalyCopilot.Core.Models;
using System;

namespace AnomalyCopilot.Core.Interfaces
{
    /// <summary>
    /// Enumeration of supported Grasshopper versions.
    /// </summary>
    public enum HostKind
    {
        GH1,   // Grasshopper 1
        GH2    // Grasshopper 2
    }

    /// <summary>
    /// Event arguments for component added to canvas.
    /// </summary>
    public class ComponentAddedEventArgs : EventArgs
    {
        /// <summary>
        /// The context is used only for the first addition the coordinator sees; after that it
        /// extends its own stored context.
        /// </summary>
        public ComponentInfo Component { get; set; }
        public ComponentContext Context { get; set; }
    }

    /// <summary>
    /// Event arguments for wire connection changed.
    /// </summary>
    public class WireConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Empty strings rather than null are the defaults, so logged wire actions never carry null
        /// identifiers.
        /// </summary>
        public string SourceComponentGuid { get; set; } = string.Empty;
        public string TargetComponentGuid { get; set; } = string.Empty;
        public string SourceParameterName { get; set; } = string.Empty;
        public string TargetParameterName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Event arguments for component removed from canvas.
    /// </summary>
    public class ComponentRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// A removal carries only identity and type, no category, so deletion logs leave the
        /// category empty.
        /// </summary>
        public string ComponentGuid { get; set; } = string.Empty;
        public string ComponentType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Abstraction that decouples Core from concrete Grasshopper 1/Grasshopper 2 classes.
    /// Two adapter implementations (GH1 and GH2) wrap the concrete host classes while
    /// presenting a uniform interface. This allows the same Core code to run in both versions.
    ///
    /// Core MUST NOT reference concrete Grasshopper classes directly — it depends only on
    /// this interface. Adapters (in AnomalyCopilot.GH1 and AnomalyCopilot.GH2) resolve
    /// concrete versions at runtime.
    /// </summary>
    public interface IGrasshopperHost
    {
        /// <summary>
        /// Indicates which Grasshopper version is hosting this interface.
        /// </summary>
        HostKind Kind { get; }

        /// <summary>
        /// Event raised when a component is added to the active canvas.
        /// </summary>
        event EventHandler<ComponentAddedEventArgs> ComponentAdded;

        /// <summary>
        /// Event raised when a wire connection is made or removed on the canvas.
        /// </summary>
        event EventHandler<WireConnectedEventArgs> WireConnected;

        /// <summary>
        /// Event raised when a component is deleted from the canvas.
        /// </summary>
        event EventHandler<ComponentRemovedEventArgs> ComponentRemoved;

        /// <summary>
        /// Event raised when a user performs an undo operation.
        /// </summary>
        event EventHandler UndoPerformed;

        /// <summary>
        /// Event raised when a user performs a redo operation.
        /// </summary>
        event EventHandler RedoPerformed;

        /// <summary>
        /// Displays a ghost component suggestion on the canvas.
        /// A ghost is a non-committed preview of a predicted component.
        /// </summary>
        void ShowGhost(ComponentSuggestion suggestion);

        /// <summary>
        /// Removes the currently displayed ghost from the canvas.
        /// </summary>
        void HideGhost();

        /// <summary>
        /// Materializes a ghost suggestion into a committed component on the canvas.
        /// </summary>
        void MaterializeSuggestion(ComponentSuggestion suggestion);

        /// <summary>
        /// Registers keyboard handlers for Tab (accept) and Delete/Esc (reject).
        /// </summary>
        void RegisterKeyHandlers();

        /// <summary>
        /// Unregisters keyboard handlers.
        /// </summary>
        void UnregisterKeyHandlers();

        /// <summary>
        /// Gets the current context of the canvas (recent components, focus component, connection states).
        /// </summary>
        ComponentContext GetCurrentContext();

        /// <summary>
        /// Indicates whether the canvas is ready for interaction.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Gets a session ID for grouping actions from this session.
        /// </summary>
        string SessionId { get; }
    }
}
