using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using AnomalyCopilot.Core.Models;

namespace AnomalyCopilot.GH1.Events
{
    /// <summary>
    /// Handles keyboard events for suggestion acceptance/rejection and manual triggers.
    /// - TAB: Accept current suggestion
    /// - ESC: Reject current suggestion
    /// - Ctrl+Space: Manual suggestion trigger
    /// </summary>
    public class KeyboardHandler
    {
        private readonly GH1Host _host;
        private bool _registered;

        public KeyboardHandler(GH1Host host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Registers keyboard event handlers with the Grasshopper canvas.
        /// </summary>
        public void Register()
        {
            if (_registered)
                return;

            // Binds to whichever canvas is active at registration; with none, nothing registers
            // and a later call may try again.
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.KeyDown += OnCanvasKeyDown;
                _registered = true;
            }
        }

        /// <summary>
        /// Unregisters keyboard event handlers from the Grasshopper canvas.
        /// </summary>
        public void Unregister()
        {
            if (!_registered)
                return;

            // If the active canvas has changed since Register, removal targets a different canvas
            // and the original handler stays attached.
            var canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null)
            {
                canvas.KeyDown -= OnCanvasKeyDown;
            }
            // The flag is cleared even when no canvas was found.
            _registered = false;
        }

        private void OnCanvasKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                var coordinator = _host.GetCoordinator();
                // Keys pass through untouched until a coordinator is set.
                if (coordinator == null)
                    return;

                // TAB: Accept suggestion
                if (e.KeyCode == Keys.Tab && !e.Control && !e.Alt && !e.Shift)
                {
                    InvokeCoordinatorMethod(coordinator, "AcceptSuggestionAsync");
                    
                    e.Handled = true;
                    // Tab and Ctrl+Space suppress the key press as well; Escape is only marked
                    // handled.
                    e.SuppressKeyPress = true;
                    return;
                }

                // ESC: Reject suggestion
                if (e.KeyCode == Keys.Escape && !e.Control && !e.Alt && !e.Shift)
                {
                    InvokeCoordinatorMethod(coordinator, "RejectSuggestionAsync");
                    
                    e.Handled = true;
                    return;
                }
                // Ctrl+Space: Manual suggestion trigger
                if (e.KeyCode == Keys.Space && e.Control && !e.Alt && !e.Shift)
                {
                    InvokeCoordinatorMethod(coordinator, "ManualRequestSuggestionAsync");
                    
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            catch (Exception)
            {
                // Silently ignore to avoid disrupting UI thread
            }
        }

        /// <summary>
        /// Helper to invoke a method on the SuggestionCoordinator by name and wait for its task.
        /// </summary>
        private void InvokeCoordinatorMethod(object coordinator, string methodName)
        {
            var methodInfo = coordinator.GetType().GetMethod(methodName, 
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            
            if (methodInfo != null)
            {
                var task = methodInfo.Invoke(coordinator, null) as Task;
                if (task != null)
                {
                    // Blocks the UI thread until the async work finishes; an exception is rethrown
                    // and then swallowed by the caller.
                    task.GetAwaiter().GetResult();
                }
            }
        }
    }
}
