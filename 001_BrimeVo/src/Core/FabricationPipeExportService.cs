using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace BrimeVo.Core
{
    /// <summary>One host or linked document that pipes are read from.</summary>
    public sealed class FabricationPipeSource
    {
        public Document Document;
        public RevitLinkInstance Link;
        public string DisplayName;
        public bool IsHost { get { return Link == null; } }
        /// <summary>
        /// Maps linked-model coordinates into the host. For the host it is identity.
        /// </summary>
        public Transform ToHost = Transform.Identity;
        public override string ToString() { return DisplayName; }
    }

    public sealed class FabricationPipeTraceOptions
    {
        public FabricationPipeSource Source;
        public ElementId PipeTypeId;
        public ElementId SystemTypeId;
        public bool PreviewOnly;
        /// <summary>
        /// Both options default to true, so tracing and fitting creation happen unless turned off.
        /// </summary>
        public bool TraceConnectedRun = true;
        public bool CreateFittings = true;
    }
}
