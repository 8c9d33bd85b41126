// Stand-in for RhinoCommon's display conduits (no registry serves it): it holds the Enabled flag.
// There is no Rhino viewport here, so DrawOverlay is never called.
using System;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }

        protected virtual void DrawOverlay(DrawEventArgs e)
        {
        }
    }

    public class DrawEventArgs : EventArgs
    {
    }
}
