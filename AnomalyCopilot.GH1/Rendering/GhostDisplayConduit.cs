using System;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino.Display;

namespace AnomalyCopilot.GH1.Rendering
{
    /// <summary>
    /// Display conduit that renders ghost suggestions on the Grasshopper canvas.
    /// </summary>
    public class GhostDisplayConduit : DisplayConduit
    {
        private readonly GhostRenderer _renderer;

        public GhostDisplayConduit(GhostRenderer renderer)
        {
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            try
            {
                // This conduit draws nothing in Rhino viewports; the real drawing happens in
                // OnCanvasPaint.
                if (Instances.ActiveCanvas != null)
                {
                    // In Grasshopper, we draw on the canvas directly, not here
                }
            }
            catch (Exception)
            {
                // Silently handle any drawing errors
            }
        }

        /// <summary>
        /// Attaches a paint event handler to the Grasshopper canvas.
        /// </summary>
        public void AttachToCanvas(GH_Canvas canvas)
        {
            if (canvas == null)
                return;

            // Drawing hooks the end of the canvas paint, so the ghost is drawn over the canvas's
            // own content for that frame.
            canvas.CanvasPaintEnd += OnCanvasPaint;
        }

        /// <summary>
        /// Detaches the paint event handler from the Grasshopper canvas.
        /// </summary>
        public void DetachFromCanvas(GH_Canvas canvas)
        {
            if (canvas == null)
                return;

            // Must be called with the same canvas that was attached, or the handler stays
            // subscribed.
            canvas.CanvasPaintEnd -= OnCanvasPaint;
        }

        private void OnCanvasPaint(GH_Canvas sender)
        {
            try
            {
                if (sender?.Graphics != null)
                {
                    _renderer.DrawGhost(sender, sender.Graphics);
                }
            }
            catch (Exception)
            {
                // Silently handle any drawing errors
            }
        }
    }
}
