/*
 * A Grasshopper component with no inputs that outputs three text values about the plugin: a
 * version string built from the assembly version, a fixed description and a fixed status line. Its
 * icon is read from an embedded PNG resource, and it falls back to null when that resource is
 * missing or cannot be loaded.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;

namespace AnomalyCopilot.GH1.Components
{
    /// <summary>
    /// Display plugin information in Grasshopper.
    /// </summary>
    public class PluginInfoComponent : GH_Component
    {
        /// <summary>
        /// The base arguments are, in order, the display name, nickname, tooltip description,
        /// ribbon tab and panel, so the component appears under the AnomalyCopilot tab in the Info
        /// panel.
        /// </summary>
        public PluginInfoComponent()
          : base("AnomalyCopilot Info", "AC Info",
            "Displays information about the AnomalyCopilot plugin",
            "AnomalyCopilot", "Info")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs needed
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The order of registration fixes the output indices 0, 1 and 2 that SolveInstance
            // writes to, so reordering these means changing the SetData indices as well.
            pManager.AddTextParameter("Version", "V", "Plugin version", GH_ParamAccess.item);
            pManager.AddTextParameter("Description", "D", "Plugin description", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "S", "Current plugin status", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionString = version != null 
                ? $"{version.Major}.{version.Minor}.{version.Build}-alpha" 
                : "0.1.2-alpha";

            DA.SetData(0, $"AnomalyCopilot v{versionString}");
            DA.SetData(1, "Local AI-powered autocomplete assistant for Grasshopper. Learns from your workflow to suggest relevant components using Markov chains and reinforcement learning. 100% local and private.");
            DA.SetData(2, "Phase 0 - Foundation complete. Core functionality coming soon.");
        }

        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var resourceName = "AnomalyCopilot.GH1.Resources.logo-24x24.png";
                    var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch
                {
                    // Icon not available, use default
                }
                return null;
            }
        }

        /// <summary>
        /// Grasshopper identifies this component type in saved files by this id, so it has to stay
        /// constant across builds.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B1C2D3E4-F5A6-4B7C-8D9E-0F1A2B3C4D5E");
    }
}
