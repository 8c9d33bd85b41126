using System;

namespace AnomalyCopilot.Core.Models
{
    /// <summary>
    /// Represents the types of actions a user can perform on the Grasshopper canvas.
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Only added, deleted and wire-connected actions are logged by the coordinator; the others
        /// are defined for hosts that raise them.
        /// </summary>
        ComponentAdded,
        ComponentDeleted,
        WireConnected,
        WireDisconnected,
        Undo,
        Redo
    }

    /// <summary>
    /// Captures a single user action on the canvas for learning and context tracking.
    /// </summary>
    public class UserAction
    {
        /// <summary>
        /// Type of action performed.
        /// </summary>
        public ActionType ActionType { get; set; }

        /// <summary>
        /// Component GUID (for add/delete actions).
        /// </summary>
        public string ComponentGuid { get; set; }

        /// <summary>
        /// Component type/name (for add/delete actions).
        /// </summary>
        public string ComponentType { get; set; }

        /// <summary>
        /// Component category (for add/delete actions).
        /// </summary>
        public string ComponentCategory { get; set; }

        /// <summary>
        /// Source component GUID (for wire actions).
        /// </summary>
        public string SourceComponentGuid { get; set; }

        /// <summary>
        /// Target component GUID (for wire actions).
        /// </summary>
        public string TargetComponentGuid { get; set; }

        /// <summary>
        /// Timestamp of the action.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Session identifier.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Whether this action has been fully persisted (true = committed component).
        /// </summary>
        public bool Persisted { get; set; } = false;

        /// <summary>
        /// Whether this wire action became connected (vs. disconnected).
        /// </summary>
        public bool BecameConnected { get; set; } = false;

        /// <summary>
        /// Context signature at the time of this action.
        /// </summary>
        public string ContextSignature { get; set; }

        /// <summary>
        /// Database record ID.
        /// </summary>
        public long Id { get; set; }
    }
}
