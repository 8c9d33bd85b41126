// Stand-in for Grasshopper 1's canvas (no registry serves it): it holds the document, raises key
// and paint events when the host asks for them, and draws only its background.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public delegate void CanvasPaintBeginEventHandler(GH_Canvas sender);
        public delegate void CanvasPaintEndEventHandler(GH_Canvas sender);

        public event KeyEventHandler KeyDown;
        public event CanvasPaintBeginEventHandler CanvasPaintBegin;
        public event CanvasPaintEndEventHandler CanvasPaintEnd;
        public event EventHandler Invalidated;

        public GH_Document Document { get; set; }

        /// <summary>
        /// The graphics being painted on; set only while Paint runs.
        /// </summary>
        public Graphics Graphics { get; private set; }

        public GH_Viewport Viewport { get; } = new GH_Viewport();

        /// <summary>
        /// Asks for a repaint; the host paints when it chooses, so this only raises Invalidated.
        /// </summary>
        public void Invalidate() => Invalidated?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// A key press on the canvas: raises KeyDown and returns the arguments the handlers saw.
        /// </summary>
        public KeyEventArgs PressKey(Keys keyData)
        {
            var e = new KeyEventArgs(keyData);
            KeyDown?.Invoke(this, e);
            return e;
        }

        /// <summary>
        /// Paints the canvas into the bitmap: CanvasPaintBegin is raised with its Graphics, then the
        /// background is painted over the whole bitmap, then CanvasPaintEnd is raised.
        /// </summary>
        public void Paint(Bitmap bitmap)
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                Graphics = graphics;
                try
                {
                    CanvasPaintBegin?.Invoke(this);
                    graphics.Clear(Color.Gainsboro);
                    CanvasPaintEnd?.Invoke(this);
                }
                finally
                {
                    Graphics = null;
                }
            }
        }
    }

    /// <summary>
    /// Maps canvas space to control space. This canvas is never panned or zoomed, so the map is
    /// the identity.
    /// </summary>
    public class GH_Viewport
    {
        public PointF ProjectPoint(PointF point) => point;
    }
}
