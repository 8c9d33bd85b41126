// Stand-in for Grasshopper 1 (no registry serves it): the application-wide instances, set by
// whoever plays the host.
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; set; }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_ComponentServer ComponentServer { get; set; }
    }
}
