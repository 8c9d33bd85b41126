using System;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using AnomalyCopilot.Core.Interfaces;
using AnomalyCopilot.Core.Models;
using AnomalyCopilot.GH1.Events;
using AnomalyCopilot.GH1.Rendering;

namespace AnomalyCopilot.GH1
{
    /// <summary>
    /// Grasshopper 1 implementation of IGrasshopperHost.
    /// Bridges Grasshopper events to the platform-agnostic core services.
    /// </summary>
    public class GH1Host : IGrasshopperHost
    {
        private readonly GH_Document _document;
        private readonly ComponentEventListener _eventListener;
        private readonly KeyboardHandler _keyboardHandler;
        private GhostRenderer _ghostRenderer;
        /// <summary>
        /// Held as object and reached by reflection, so a renamed coordinator method fails silently
        /// rather than at compile time.
        /// </summary>
        private object _coordinator; // Store as object to avoid circular dependency issues during construction

        // Event declarations
        public event EventHandler<ComponentAddedEventArgs> ComponentAdded;
        public event EventHandler<WireConnectedEventArgs> WireConnected;
        public event EventHandler<ComponentRemovedEventArgs> ComponentRemoved;
        public event EventHandler UndoPerformed;
        public event EventHandler RedoPerformed;

        public GH1Host(GH_Document document)
        {
            // Every member below assumes a non-null document.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // The listener subscribes to document events as it is built, so events can be raised
            // before any coordinator is set.
            _eventListener = new ComponentEventListener(_document, this);
            _keyboardHandler = new KeyboardHandler(this);
        }

        /// <summary>
        /// Gets the host kind.
        /// </summary>
        public HostKind Kind => HostKind.GH1;

        /// <summary>
        /// Gets whether the host is ready for interaction.
        /// </summary>
        public bool IsReady => _document != null && _document.Enabled;

        /// <summary>
        /// Gets the current session/document identifier.
        /// </summary>
        public string SessionId => _document?.DocumentID.ToString() ?? Guid.NewGuid().ToString();

        /// <summary>
        /// Shows a ghost suggestion in the active document.
        /// </summary>
        public void ShowGhost(ComponentSuggestion suggestion)
        {
            if (_ghostRenderer == null)
            {
                // The renderer is created lazily on first use, so a session that never shows a
                // ghost never builds a conduit.
                _ghostRenderer = new GhostRenderer(_document);
            }
            _ghostRenderer.ShowGhost(suggestion);
        }

        /// <summary>
        /// Hides any currently displayed ghost suggestion.
        /// </summary>
        public void HideGhost()
        {
            _ghostRenderer?.HideGhost();
        }

        /// <summary>
        /// Materializes a suggestion as an actual component in the document.
        /// </summary>
        public void MaterializeSuggestion(ComponentSuggestion suggestion)
        {
            if (suggestion == null || _document == null)
                return;

            try
            {
                // Find the component type in Grasshopper's component server
                var server = Grasshopper.Instances.ComponentServer;
                // Lookup is by the suggestion's ComponentType name; an unknown name only hides the
                // ghost.
                var proxy = server.FindObjectByName(suggestion.ComponentType, true, true);
                if (proxy == null)
                {
                    // Component not found, hide ghost and exit
                    HideGhost();
                    return;
                }

                // Create a new instance
                var newObj = proxy.CreateInstance();
                if (newObj == null)
                {
                    HideGhost();
                    return;
                }

                // Set position if provided
                newObj.Attributes.Pivot = new PointF(suggestion.SuggestedPosition.Item1, suggestion.SuggestedPosition.Item2);

                // Add to document
                _document.AddObject(newObj, false, int.MaxValue);
                // false requests a recompute without expiring every object.
                _document.NewSolution(false);
            }
            catch (Exception)
            {
                // Silently fail; don't interrupt plugin
            }
            finally
            {
                // Runs on every path, so the ghost is always cleared after an accept attempt,
                // whether it succeeded or not.
                HideGhost();
            }
        }

        /// <summary>
        /// Registers keyboard handlers.
        /// </summary>
        public void RegisterKeyHandlers()
        {
            _keyboardHandler.Register();
        }

        /// <summary>
        /// Unregisters keyboard handlers.
        /// </summary>
        public void UnregisterKeyHandlers()
        {
            _keyboardHandler.Unregister();
        }

        /// <summary>
        /// Sets the suggestion coordinator (called by plugin after coordinator is created).
        /// Used by keyboard handler to trigger accept/reject actions.
        /// </summary>
        public void SetCoordinator(object coordinator)
        {
            _coordinator = coordinator;
        }

        /// <summary>
        /// Gets the current suggestion coordinator (for keyboard handler).
        /// </summary>
        internal object GetCoordinator() => _coordinator;

        /// <summary>
        /// Gets the current context of the Grasshopper document.
        /// </summary>
        public ComponentContext GetCurrentContext()
        {
            var context = new ComponentContext
            {
                SessionId = SessionId,
                Timestamp = DateTime.UtcNow
            };

            // Extract the three objects added last; the document keeps them in the order added
            var recentObjs = _document.Objects
                .Skip(Math.Max(0, _document.Objects.Count - 3))
                .ToList();

            // Parameters and other non-component objects take slots in the three but are dropped,
            // so fewer than three components may be collected.
            foreach (var obj in recentObjs)
            {
                if (obj is IGH_Component component)
                {
                    context.RecentComponents.Add(MapToComponentInfo(component));
                }
            }

            // Set focus component (last in the collected list)
            if (context.RecentComponents.Any())
            {
                // The focus is the last collected, which is the one added most recently.
                context.FocusComponent = context.RecentComponents.Last();
                // Check unfulfilled inputs for focus component
                context.HasUnfulfilledInputs = HasUnfulfilledInputs(context.FocusComponent);
            }

            return context;
        }

        // Trigger non-Grasshopper events (called from event listener)
        internal void RaiseComponentAdded(ComponentInfo component, ComponentContext context)
        {
            ComponentAdded?.Invoke(this, new ComponentAddedEventArgs
            {
                Component = component,
                Context = context
            });
        }

        internal void RaiseWireConnected(string sourceGuid, string targetGuid, string sourceParam, string targetParam)
        {
            WireConnected?.Invoke(this, new WireConnectedEventArgs
            {
                SourceComponentGuid = sourceGuid,
                TargetComponentGuid = targetGuid,
                SourceParameterName = sourceParam,
                TargetParameterName = targetParam
            });
        }

        internal void RaiseComponentRemoved(string guid, string typeName)
        {
            ComponentRemoved?.Invoke(this, new ComponentRemovedEventArgs
            {
                ComponentGuid = guid,
                ComponentType = typeName
            });
        }

        internal void RaiseUndo()
        {
            UndoPerformed?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseRedo()
        {
            RedoPerformed?.Invoke(this, EventArgs.Empty);
        }

        // Helper to map Grasshopper component to our ComponentInfo model
        private ComponentInfo MapToComponentInfo(IGH_Component component)
        {
            return new ComponentInfo
            {
                Guid = component.InstanceGuid.ToString(),
                TypeName = component.GetType().FullName ?? "Unknown",
                NickName = component.NickName,
                Category = component.Category ?? "Unknown",
                SubCategory = component.SubCategory ?? "Unknown",
                InputTypes = component.Params.Input.Select(p => p.TypeName).ToList(),
                OutputTypes = component.Params.Output.Select(p => p.TypeName).ToList(),
                HasUnfulfilledInputs = HasUnfulfilledInputs(component),
                AddedAt = DateTime.UtcNow
            };
        }

        private bool HasUnfulfilledInputs(IGH_Component component)
        {
            // An input counts as unfulfilled only when it has no sources and is not optional.
            return component.Params.Input.Any(p => !p.Sources.Any() && !p.Optional);
        }

        private bool HasUnfulfilledInputs(ComponentInfo componentInfo)
        {
            // The per-input check already made when the component was mapped.
            return componentInfo.HasUnfulfilledInputs;
        }
    }
}
