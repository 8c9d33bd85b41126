/*
 * Forwards changes in one Grasshopper document to a GH1Host, whose Raise methods fire its public
 * events. The constructor subscribes to the document's added and deleted object events. Each added
 * component is reported together with the host's current context, and each of its input parameters
 * gets a change handler, so that a wire made into one of them is reported as a connection between
 * two components. Removals carry only the instance id and the type name. UnregisterEvents removes
 * the three document-level subscriptions.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using AnomalyCopilot.Core.Models;

namespace AnomalyCopilot.GH1.Events
{
    /// <summary>
    /// Listens to Grasshopper document events and translates them into AnomalyCopilot events.
    /// </summary>
    public class ComponentEventListener
    {
        private readonly GH_Document _document;
        private readonly GH1Host _host;

        public ComponentEventListener(GH_Document document, GH1Host host)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _host = host ?? throw new ArgumentNullException(nameof(host));
            
            // Subscribing inside the constructor makes the listener live as soon as it exists;
            // GH1Host creates it in its own constructor.
            RegisterEvents();
        }

        private void RegisterEvents()
        {
            _document.ObjectsAdded += OnObjectsAdded;
            _document.ObjectsDeleted += OnObjectsDeleted;
            _document.SettingsChanged += OnSettingsChanged;
        }

        public void UnregisterEvents()
        {
            _document.ObjectsAdded -= OnObjectsAdded;
            _document.ObjectsDeleted -= OnObjectsDeleted;
            _document.SettingsChanged -= OnSettingsChanged;
        }

        private void OnObjectsAdded(object sender, GH_DocObjectEventArgs e)
        {
            // Only components are handled, so objects such as a loose parameter added on its own
            // raise nothing.
            foreach (var obj in e.Objects)
            {
                if (obj is IGH_Component component)
                {
                    // Wires made to this component's inputs are reported from their change events.
                    foreach (var input in component.Params.Input)
                    {
                        input.ObjectChanged += OnInputChanged;
                    }

                    var componentInfo = MapComponent(component);
                    // The context is read separately for each component from the document's
                    // current last objects, so in a multi-object add every component sees the same
                    // recent components.
                    var context = _host.GetCurrentContext();
                    _host.RaiseComponentAdded(componentInfo, context);
                }
            }
        }

        private void OnObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            foreach (var obj in e.Objects)
            {
                if (obj is IGH_Component component)
                {
                    // The type name falls back to "Unknown" when FullName is null, which matches
                    // MapComponent.
                    _host.RaiseComponentRemoved(component.InstanceGuid.ToString(), 
                        component.GetType().FullName ?? "Unknown");
                }
            }
        }

        private void OnInputChanged(object sender, GH_ObjectChangedEventArgs e)
        {
            // The newest source of an input is the wire just made; both ends must be components on
            // the document.
            if (e.Type != GH_ObjectEventType.Sources || !(sender is IGH_Param input) || input.Sources.Count == 0)
                return;

            // For example, an input wired first from A and then from B has B as its last source,
            // and B is the one reported.
            var source = input.Sources.Last();
            // The owners are found by a linear scan of every component for membership in its
            // parameter lists; a source that is a loose parameter rather than a component output
            // has no owner, so nothing is raised.
            var components = _document.Objects.OfType<IGH_Component>().ToList();
            var sourceComponent = components.FirstOrDefault(c => c.Params.Output.Contains(source));
            var targetComponent = components.FirstOrDefault(c => c.Params.Input.Contains(input));
            if (sourceComponent == null || targetComponent == null)
                return;

            // Parameter Name values are passed, not their nicknames.
            _host.RaiseWireConnected(sourceComponent.InstanceGuid.ToString(), targetComponent.InstanceGuid.ToString(),
                source.Name, input.Name);
        }

        private void OnSettingsChanged(object sender, GH_DocSettingsEventArgs e)
        {
        }

        /// <summary>
        /// Unlike the host's own mapping, this one leaves both type lists empty and the
        /// unfulfilled-inputs flag false, and AddedAt records when the event was handled, in UTC.
        /// </summary>
        private ComponentInfo MapComponent(IGH_Component component)
        {
            return new ComponentInfo
            {
                Guid = component.InstanceGuid.ToString(),
                TypeName = component.GetType().FullName ?? "Unknown",
                NickName = component.NickName,
                Category = component.Category ?? "Unknown",
                SubCategory = component.SubCategory ?? "Unknown",
                InputTypes = new System.Collections.Generic.List<string>(),
                OutputTypes = new System.Collections.Generic.List<string>(),
                HasUnfulfilledInputs = false,
                AddedAt = DateTime.UtcNow
            };
        }
    }
}
