// Plays Grasshopper 1's part for the plug-in, on the stand-in in stubs/Grasshopper: it makes the
// servers and a canvas, loads the plug-in as Grasshopper would, then turns commands read from
// standard input, one a line, into what a user does on the canvas.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using AnomalyCopilot.GH1;

namespace AnomalyCopilot.Example
{
    public static class Program
    {
        private static int Main()
        {
            var document = Start();
            string line;
            // Reading stops at the end of input, where ReadLine gives null, or at a line that is
            // just "quit" after trimming.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // An exception from one command is printed and the loop goes on, so one bad line
                // does not end the session; exceptions from Start are not caught here.
                try
                {
                    Run(line, document);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            // Shutdown runs once, after the loop ends by either route.
            AnomalyCopilotPlugin.Shutdown();
            return 0;
        }

        /// <summary>
        /// Starts as Grasshopper would: servers and canvas, the components, the plug-in's info and
        /// priority loader, then a new document on the canvas.
        /// </summary>
        public static GH_Document Start()
        {
            // All three instances are set before any plug-in type is created below, so they are
            // already in place when the priority loader runs.
            Instances.ComponentServer = new GH_ComponentServer();
            Instances.DocumentServer = new GH_DocumentServer();
            Instances.ActiveCanvas = new GH_Canvas();
            // The canvas only reports that it was invalidated; nothing is painted until a paint
            // command asks for it.
            Instances.ActiveCanvas.Invalidated += (sender, e) => Console.WriteLine("canvas redrawn");

            // The plug-in's concrete types are used three times below: as components, as assembly
            // info and as priority loaders.
            var plugin = typeof(AnomalyCopilotPlugin).Assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            // The stock types come first, and FindObjectByName returns the first match, so a
            // plug-in component named like a stock one is never found by that name.
            var components = new[] { typeof(Curve), typeof(Divide), typeof(Point), typeof(Line), typeof(Loft) }
                .Concat(plugin.Where(t => typeof(GH_Component).IsAssignableFrom(t)));
            // Each proxy creates one instance in its constructor to read the name, so every listed
            // type is constructed once here.
            foreach (var type in components)
                Instances.ComponentServer.AddProxy(new GH_ObjectProxy(type));

            foreach (var type in plugin.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
            {
                // Each info type needs a parameterless constructor; otherwise Activator throws,
                // and since Start is not guarded, the program stops before reading any command.
                var info = (GH_AssemblyInfo)Activator.CreateInstance(type);
                var icon = info.Icon;
                Console.WriteLine($"{info.Name} {info.Version} by {info.AuthorName}, icon {(icon == null ? "none" : $"{icon.Width}x{icon.Height}")}");
            }
            foreach (var type in plugin.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();

            // AddDocument raises DocumentAdded, so anything subscribed during PriorityLoad sees
            // this document.
            var document = new GH_Document();
            // Objects are always appended, so the printed index is Count - 1, the same number that
            // wire, delete and list use.
            document.ObjectsAdded += (sender, e) => Console.WriteLine($"added {document.Objects.IndexOf(e.Objects[0])} {e.Objects[0].Name}");
            document.ObjectsDeleted += (sender, e) => Console.WriteLine($"deleted {e.Objects[0].Name}");
            Instances.DocumentServer.AddDocument(document);
            Instances.ActiveCanvas.Document = document;
            return document;
        }

        /// <summary>
        /// Runs one command on the canvas; a wrong command, name or number throws.
        /// </summary>
        public static void Run(string line, GH_Document document)
        {
            // A count of 2 splits only at the first space, so "add Divide Surface" keeps the whole
            // name as the argument; the Trim below removes any extra spaces left at its start.
            var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var argument = words.Length == 2 ? words[1].Trim() : string.Empty;
            var numbers = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or blank line gives no words, so FirstOrDefault is null and the line is
            // ignored.
            switch (words.FirstOrDefault())
            {
                case null:
                    return;
                // The when guards send a command with a missing or wrong argument to default,
                // which reports it as unknown.
                case "add" when argument.Length > 0:
                    var proxy = Instances.ComponentServer.FindObjectByName(argument, true, true)
                        ?? throw new ArgumentException($"no component named {argument}");
                    var obj = proxy.CreateInstance();
                    // New objects stack 60 units below the lowest pivot: pivots at 0 and 60 give
                    // the next one Y = 120, and the first object starts at 0.
                    var next = document.Objects.Count == 0 ? 0 : document.Objects.Max(o => o.Attributes.Pivot.Y) + 60;
                    obj.Attributes.Pivot = new PointF(0, next);
                    // int.MaxValue is clamped to Count, which appends.
                    document.AddObject(obj, false, int.MaxValue);
                    // Every change is followed by a solution, so list shows outputs of the current
                    // graph.
                    document.NewSolution(false);
                    return;
                case "wire" when numbers.Length == 2:
                    // Only the first output and the first input are wired; the stock components
                    // have exactly one of each.
                    var source = Component(document, numbers[0]).Params.Output.FirstOrDefault()
                        ?? throw new ArgumentException($"object {numbers[0]} has no output");
                    var target = Component(document, numbers[1]).Params.Input.FirstOrDefault()
                        ?? throw new ArgumentException($"object {numbers[1]} has no input");
                    target.AddSource(source);
                    document.NewSolution(false);
                    Console.WriteLine($"wired {numbers[0]} to {numbers[1]}");
                    return;
                case "delete" when numbers.Length == 1:
                    // Later objects move down by one: deleting 1 of objects 0, 1, 2 makes the old
                    // 2 become 1.
                    document.RemoveObject(Component(document, numbers[0]), false);
                    document.NewSolution(false);
                    return;
                case "tab":
                    // Key commands only raise KeyDown; what happens depends on the handlers
                    // subscribed to it.
                    Instances.ActiveCanvas.PressKey(Keys.Tab);
                    return;
                case "esc":
                    Instances.ActiveCanvas.PressKey(Keys.Escape);
                    return;
                case "ctrl+space":
                    Instances.ActiveCanvas.PressKey(Keys.Control | Keys.Space);
                    return;
                case "list":
                    for (var i = 0; i < document.Objects.Count; i++)
                    {
                        // The cast holds because add creates objects only from the registered
                        // component types.
                        var component = (IGH_Component)document.Objects[i];
                        var pivot = component.Attributes.Pivot;
                        var values = string.Join(" | ", component.Params.Output.SelectMany(p => p.VolatileData));
                        Console.WriteLine($"{i} {component.Name} ({component.GetType().FullName}) at ({pivot.X}, {pivot.Y}): {values}");
                    }
                    return;
                case "paint" when argument.Length > 0:
                    // Painting fills the whole 400 by 200 bitmap, and the result is written as PNG
                    // whatever extension the path has.
                    using (var bitmap = new Bitmap(400, 200))
                    {
                        Instances.ActiveCanvas.Paint(bitmap);
                        bitmap.Save(argument, ImageFormat.Png);
                    }
                    Console.WriteLine($"painted {argument}");
                    return;
                default:
                    throw new ArgumentException($"unknown command: {line.Trim()}");
            }
        }

        private static IGH_Component Component(GH_Document document, string number)
        {
            // Accepts only an integer from 0 to Count - 1.
            if (int.TryParse(number, out var index) && index >= 0 && index < document.Objects.Count)
                return (IGH_Component)document.Objects[index];
            throw new ArgumentException($"no object {number}");
        }
    }
}
