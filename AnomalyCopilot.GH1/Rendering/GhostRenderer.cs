/*
 * Holds one current suggestion and draws it over the Grasshopper canvas as a translucent rounded
 * box containing the name and a key hint, with a colored confidence badge. ShowGhost stores the
 * suggestion, creates the GhostDisplayConduit on first use, which hooks the canvas paint, and then
 * invalidates the canvas; every repaint after that calls back into DrawGhost. HideGhost clears the
 * suggestion, so later repaints draw nothing. The GraphicsExtensions helpers build the rounded
 * outline that both the box and the badge use.
 */
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using AnomalyCopilot.Core.Models;

namespace AnomalyCopilot.GH1.Rendering
{
    /// <summary>
    /// Handles rendering of ghost suggestions on the Grasshopper canvas.
    /// Displays suggested components as semi-transparent overlays at specified positions.
    /// </summary>
    public class GhostRenderer
    {
        private readonly GH_Document _document;
        /// <summary>
        /// Null means nothing is drawn; HideGhost takes effect through this field, because the
        /// conduit's paint handler calls DrawGhost whether or not the conduit is enabled.
        /// </summary>
        private ComponentSuggestion _currentSuggestion;
        /// <summary>
        /// Created lazily on the first ShowGhost and reused afterwards, so the paint handler is
        /// attached once rather than once per suggestion.
        /// </summary>
        private GhostDisplayConduit _conduit;

        public GhostRenderer(GH_Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Shows a ghost suggestion on the canvas.
        /// </summary>
        public void ShowGhost(ComponentSuggestion suggestion)
        {
            // A null suggestion leaves any ghost already on screen unchanged.
            if (suggestion == null)
                return;

            // Replacing the field is all it takes to switch ghosts; the next repaint draws the new
            // one.
            _currentSuggestion = suggestion;

            // Create and enable the conduit if needed
            if (_conduit == null)
            {
                _conduit = new GhostDisplayConduit(this);
                // The conduit draws in OnCanvasPaint, so it is attached to the active canvas once.
                _conduit.AttachToCanvas(Grasshopper.Instances.ActiveCanvas);
            }

            // Enabled is set on every call because HideGhost turns it off.
            _conduit.Enabled = true;

            // Invalidate canvas to trigger redraw
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Hides the ghost suggestion.
        /// </summary>
        public void HideGhost()
        {
            _currentSuggestion = null;
            
            if (_conduit != null)
            {
                _conduit.Enabled = false;
            }

            // The repaint runs the paint handler with the cleared suggestion, which removes the
            // box from the screen.
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Draws the ghost suggestion on the canvas.
        /// Called from the GhostDisplayConduit overlay.
        /// </summary>
        internal void DrawGhost(GH_Canvas canvas, Graphics graphics)
        {
            if (_currentSuggestion == null || canvas == null || graphics == null)
                return;

            try
            {
                // Transform canvas coordinates to screen coordinates
                var canvasLocation = new PointF(_currentSuggestion.SuggestedPosition.Item1, _currentSuggestion.SuggestedPosition.Item2);
                // The suggested position is in canvas space; the projected point becomes the
                // top-left corner of a fixed 100 by 40 box.
                var screenLocation = canvas.Viewport.ProjectPoint(canvasLocation);

                // Create ghost component bounds
                var ghostBounds = new RectangleF(screenLocation.X, screenLocation.Y, 100, 40);

                // Draw semi-transparent background
                using (var backgroundBrush = new SolidBrush(Color.FromArgb(80, 100, 150, 200)))
                {
                    // An alpha of 80 out of 255 makes the fill about 31 percent opaque, so
                    // whatever lies beneath shows through; the border uses 150 so it stands out
                    // more.
                    graphics.FillRoundedRectangle(backgroundBrush, ghostBounds, 5);
                }

                // Draw border
                using (var pen = new Pen(Color.FromArgb(150, 100, 150, 200), 2))
                {
                    graphics.DrawRoundedRectangle(pen, ghostBounds, 5);
                }

                // Draw component name and hint
                var displayText = _currentSuggestion.DisplayName + "\n[TAB] Accept | [ESC] Reject";
                // The newline in the text splits it into the name and the key hint, and the format
                // centers both lines in the box.
                using (var font = new Font("Segoe UI", 8, FontStyle.Regular))
                using (var textBrush = new SolidBrush(Color.White))
                {
                    using var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    graphics.DrawString(displayText, font, textBrush, ghostBounds, format);
                }

                // Draw confidence badge
                var badgeBounds = new RectangleF(ghostBounds.Right - 30, ghostBounds.Top - 10, 30, 15);
                // The badge is 30 by 15, lines up with the box's right edge and starts 10 above
                // its top, so it overlaps the top 5 units of the box.
                var confidenceColor = GetConfidenceColor(_currentSuggestion.Confidence);
                // FromArgb(200, color) keeps the band color's RGB and replaces its alpha with 200.
                using (var badgeBrush = new SolidBrush(Color.FromArgb(200, confidenceColor)))
                {
                    graphics.FillRoundedRectangle(badgeBrush, badgeBounds, 3);
                }

                using (var font = new Font("Segoe UI", 7, FontStyle.Bold))
                using (var badgeTextBrush = new SolidBrush(Color.White))
                {
                    // P0 rounds to a whole percent; for example, 0.724 shows as 72 with the
                    // current culture's percent sign.
                    var confidenceText = $"{_currentSuggestion.Confidence:P0}";
                    using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    graphics.DrawString(confidenceText, font, badgeTextBrush, badgeBounds, format);
                }
            }
            catch (Exception)
            {
                // Silently handle any rendering errors
            }
        }

        /// <summary>
        /// Three bands: 0.7 and above is green, from 0.4 up to but not including 0.7 is orange, and
        /// below 0.4 is red. For example, 0.55 and exactly 0.4 both give orange, and values outside
        /// 0 to 1 fall into the end bands.
        /// </summary>
        private Color GetConfidenceColor(double confidence)
        {
            if (confidence >= 0.7)
                return Color.Green;
            if (confidence >= 0.4)
                return Color.Orange;
            return Color.Red;
        }
    }

    /// <summary>
    /// Extension methods for Graphics to support rounded rectangle drawing.
    /// </summary>
    internal static class GraphicsExtensions
    {
        /// <summary>
        /// Each helper builds a new path per call and disposes it after the single fill or stroke.
        /// </summary>
        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF rect, float radius)
        {
            using (var path = GetRoundedRectPath(rect, radius))
            {
                graphics.FillPath(brush, path);
            }
        }

        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF rect, float radius)
        {
            using (var path = GetRoundedRectPath(rect, radius))
            {
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The arcs run clockwise from the top-left corner, each sweeping 90 degrees inside a
        /// radius-by-radius square, so a radius of 5 gives corners curved at 2.5 units. The path
        /// joins consecutive arcs with straight edges, and CloseFigure adds the final left edge.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath GetRoundedRectPath(RectangleF rect, float radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
            path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
            path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
