using System;
using System.Collections.Generic;

namespace AnomalyCopilot.Core.Models
{
    /// <summary>
    /// Describes one component placed on the Grasshopper canvas, as seen by the core services.
    /// </summary>
    public class ComponentInfo
    {
        /// <summary>
        /// Instance GUID of the component on the canvas.
        /// </summary>
        public string Guid { get; set; } = string.Empty;

        /// <summary>
        /// Component type name (the full .NET type name in GH1); suggestions are learned by it.
        /// </summary>
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// Nickname shown on the canvas.
        /// </summary>
        public string NickName { get; set; } = string.Empty;

        /// <summary>
        /// Component category and subcategory (ribbon tab and panel).
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string SubCategory { get; set; } = string.Empty;

        /// <summary>
        /// Type names of the input and output parameters.
        /// </summary>
        public List<string> InputTypes { get; set; } = new List<string>();
        public List<string> OutputTypes { get; set; } = new List<string>();

        /// <summary>
        /// True if any required input has no connection (orange pills).
        /// </summary>
        public bool HasUnfulfilledInputs { get; set; }

        /// <summary>
        /// Timestamp when the component was added.
        /// </summary>
        public DateTime AddedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Creates a copy that shares no list with this component.
        /// </summary>
        public ComponentInfo Clone()
        {
            var copy = (ComponentInfo)MemberwiseClone();
            copy.InputTypes = new List<string>(InputTypes);
            copy.OutputTypes = new List<string>(OutputTypes);
            return copy;
        }
    }
}
