// A few stock components of the host's library, as the example host registers them: each has one
// text input and one text output, which names the component and the value it was given.
using System;
using Grasshopper.Kernel;

namespace AnomalyCopilot.Example
{
    /// <summary>
    /// Subclasses give name, nickname and category only; the name also serves as the description,
    /// and the subcategory is always "Primitive".
    /// </summary>
    public abstract class StockComponent : GH_Component
    {
        protected StockComponent(string name, string nickname, string category)
            : base(name, nickname, name, category, "Primitive")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Input", "I", "Input value", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "O", "Output value", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // With nothing wired, GetData leaves input null and the output is just the nickname.
            // Wiring Curve into Divide gives "Div(Crv)", and then Divide into Loft gives
            // "Loft(Div(Crv))".
            string input = null;
            DA.GetData(0, ref input);
            DA.SetData(0, input == null ? NickName : $"{NickName}({input})");
        }
    }

    public class Curve : StockComponent
    {
        public Curve() : base("Curve", "Crv", "Params") { }
        /// <summary>
        /// Each type has its own fixed GUID, so it keeps the same ComponentGuid from one run to the
        /// next.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5D0F3F52-7F4C-4E39-9E1D-3B0C6C3A0001");
    }

    public class Divide : StockComponent
    {
        public Divide() : base("Divide", "Div", "Curve") { }
        public override Guid ComponentGuid => new Guid("5D0F3F52-7F4C-4E39-9E1D-3B0C6C3A0002");
    }

    public class Point : StockComponent
    {
        public Point() : base("Point", "Pt", "Params") { }
        public override Guid ComponentGuid => new Guid("5D0F3F52-7F4C-4E39-9E1D-3B0C6C3A0003");
    }

    public class Line : StockComponent
    {
        public Line() : base("Line", "Ln", "Curve") { }
        public override Guid ComponentGuid => new Guid("5D0F3F52-7F4C-4E39-9E1D-3B0C6C3A0004");
    }

    public class Loft : StockComponent
    {
        public Loft() : base("Loft", "Loft", "Surface") { }
        public override Guid ComponentGuid => new Guid("5D0F3F52-7F4C-4E39-9E1D-3B0C6C3A0005");
    }
}
