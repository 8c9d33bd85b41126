// Stand-in for Grasshopper 1's kernel (no registry serves it): only the members that the plug-in
// and the example host call. It keeps real state and raises real events; it draws nothing and
// has no geometry.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction
    {
        Proceed
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => string.Empty;
    }

    public class GH_DocumentServer
    {
        public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document document);

        public event DocumentAddedEventHandler DocumentAdded;

        /// <summary>
        /// Grasshopper's document server keeps the documents it is given; this stub keeps none and
        /// only raises DocumentAdded.
        /// </summary>
        public void AddDocument(GH_Document document) => DocumentAdded?.Invoke(this, document);
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(params IGH_DocumentObject[] objects)
        {
            Objects = objects;
        }

        public IList<IGH_DocumentObject> Objects { get; }
    }

    public class GH_DocSettingsEventArgs : EventArgs
    {
    }

    public class GH_Document
    {
        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;
        public event EventHandler<GH_DocSettingsEventArgs> SettingsChanged;

        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
        public bool Enabled { get; set; } = true;
        public Guid DocumentID { get; } = Guid.NewGuid();

        /// <summary>
        /// Inserts the object at index (or last) and raises ObjectsAdded. Callers solve with
        /// NewSolution, so update is not used.
        /// </summary>
        public void AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            Objects.Insert(Math.Min(index, Objects.Count), obj);
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(obj));
        }

        public void RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (Objects.Remove(obj))
                ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(obj));
        }

        /// <summary>
        /// Solves every component once, in document order; nothing is cached, so every solution
        /// expires all objects.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            // expireAllObjects is ignored here, and every component is re-solved each time;
            // Grasshopper recomputes only expired objects unless the flag is set.
            foreach (var component in Objects.OfType<GH_Component>())
                component.Solve();
        }
    }

    public class GH_Attributes
    {
        public PointF Pivot { get; set; }
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; }
        string NickName { get; }
        string Category { get; }
        string SubCategory { get; }
        GH_Attributes Attributes { get; }
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public enum GH_ObjectEventType
    {
        Sources
    }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(GH_ObjectEventType type)
        {
            Type = type;
        }

        public GH_ObjectEventType Type { get; }
    }

    public interface IGH_Param
    {
        event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;

        string Name { get; }
        string TypeName { get; }
        bool Optional { get; }
        List<IGH_Param> Sources { get; }

        /// <summary>
        /// The values of the last solution.
        /// </summary>
        List<object> VolatileData { get; }

        /// <summary>
        /// Wires source to this parameter and raises ObjectChanged for its sources.
        /// </summary>
        void AddSource(IGH_Param source);
    }

    public class GH_TextParam : IGH_Param
    {
        public GH_TextParam(string name)
        {
            Name = name;
        }

        public event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;

        public string Name { get; }
        public string TypeName => "Text";
        public bool Optional { get; set; }
        public List<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public List<object> VolatileData { get; } = new List<object>();

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(GH_ObjectEventType.Sources));
        }
    }

    public enum GH_ParamAccess
    {
        item
    }

    public abstract class GH_ParamManager
    {
        private readonly List<IGH_Param> _params;

        protected GH_ParamManager(List<IGH_Param> parameters)
        {
            _params = parameters;
        }

        public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            // Only the name is kept, and nickname, description and access are ignored. No index is
            // returned, whereas Grasshopper's AddTextParameter returns the new parameter's index.
            _params.Add(new GH_TextParam(name));
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<IGH_Param> parameters) : base(parameters)
        {
        }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters)
        {
        }
    }

    public interface IGH_DataAccess
    {
        /// <summary>
        /// Reads the first value that the sources of input index hold.
        /// </summary>
        bool GetData<T>(int index, ref T destination);

        bool SetData(int index, object data);
    }

    public abstract class GH_Component : IGH_Component, IGH_DataAccess
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public string Name { get; }
        public string NickName { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_Attributes Attributes { get; } = new GH_Attributes();
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// Clears the outputs and runs SolveInstance once.
        /// </summary>
        internal void Solve()
        {
            foreach (var output in Params.Output)
                output.VolatileData.Clear();
            SolveInstance(this);
        }

        bool IGH_DataAccess.GetData<T>(int index, ref T destination)
        {
            // The value comes straight from the sources' last outputs and is matched with a plain
            // type test. Grasshopper instead collects the data into the input parameter and
            // converts it to T where it can.
            var value = Params.Input[index].Sources.SelectMany(s => s.VolatileData).FirstOrDefault();
            if (!(value is T typed))
                return false;
            destination = typed;
            return true;
        }

        bool IGH_DataAccess.SetData(int index, object data)
        {
            Params.Output[index].VolatileData.Add(data);
            return true;
        }
    }

    /// <summary>
    /// A registered object type; CreateInstance makes a new object of it.
    /// </summary>
    public class GH_ObjectProxy
    {
        public GH_ObjectProxy(Type type)
        {
            Type = type;
            Name = CreateInstance().Name;
        }

        public Type Type { get; }
        public string Name { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        private readonly List<GH_ObjectProxy> _proxies = new List<GH_ObjectProxy>();

        public void AddProxy(GH_ObjectProxy proxy) => _proxies.Add(proxy);

        /// <summary>
        /// Finds a registered object by its name or by its type's full name. Nothing here is hidden
        /// or obsolete, so the two flags change nothing.
        /// </summary>
        public GH_ObjectProxy FindObjectByName(string name, bool includeHidden, bool includeObsolete)
        {
            return _proxies.FirstOrDefault(p => p.Name == name || p.Type.FullName == name);
        }
    }
}
