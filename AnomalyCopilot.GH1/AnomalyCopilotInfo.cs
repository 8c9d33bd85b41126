using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;

namespace AnomalyCopilot.GH1
{
    /// <summary>
    /// Provides information about the AnomalyCopilot plugin.
    /// </summary>
    public class AnomalyCopilotInfo : GH_AssemblyInfo
    {
        public override string Name => "AnomalyCopilot";

        public override Bitmap Icon
        {
            get
            {
                // Return plugin icon if available
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // The manifest name is namespace plus folder plus file; renaming the folder or
                    // default namespace makes the lookup return null and the default icon appear.
                    var resourceName = "AnomalyCopilot.GH1.Resources.logo-24x24.png";
                    var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        // GDI+ expects the source stream to stay open for the Bitmap's lifetime,
                        // so it is not disposed here.
                        return new Bitmap(stream);
                    }
                }
                catch
                {
                    // Icon not available, use default
                }
                // Null tells Grasshopper to use its default icon.
                return null;
            }
        }

        public override string Description => "AI-powered component suggestion assistant for Grasshopper";

        /// <summary>
        /// This Guid identifies the assembly to Grasshopper and must stay fixed across releases.
        /// </summary>
        public override Guid Id => new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");

        public override string AuthorName => "Jordan Example";

        public override string AuthorContact => "https://plugin-author.example/";

        public override string Version
        {
            get
            {
                // Get version from assembly
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? $"{version.Major}.{version.Minor}.{version.Build}-alpha" : "0.1.2-alpha";
            }
        }
    }
}
