using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace BrimeVo.Commands
{
    /// <summary>
    /// Picks elements of one source model after a dialog: host elements directly, or elements of
    /// the chosen link through that link instance, keeping only those the test allows.
    /// </summary>
    internal sealed class SourcePicker : ISelectionFilter
    {
        private readonly RevitLinkInstance _link;
        private readonly Func<Element, bool> _allow;

        private SourcePicker(RevitLinkInstance link, Func<Element, bool> allow)
        {
            _link = link;
            _allow = allow;
        }

        public bool AllowElement(Element element)
        {
            if (_link == null) return element != null && _allow(element);
            return element != null && element.Id == _link.Id;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            if (_link == null) return true;
            Document linked = _link.GetLinkDocument();
            return linked != null && _allow(linked.GetElement(reference.LinkedElementId));
        }

        /// <summary>The picked elements of the source (several or one); null when the user pressed Esc.</summary>
        internal static List<Element> Pick(UIDocument uidoc, RevitLinkInstance link, Func<Element, bool> allow, string prompt, bool several = true)
        {
            SourcePicker filter = new SourcePicker(link, allow);
            ObjectType type = link == null ? ObjectType.Element : ObjectType.LinkedElement;
            Document source = link == null ? uidoc.Document : link.GetLinkDocument();
            List<Element> picked = new List<Element>();
            try
            {
                IList<Reference> references = several
                    ? uidoc.Selection.PickObjects(type, filter, prompt)
                    : new List<Reference> { uidoc.Selection.PickObject(type, filter, prompt) };
                foreach (Reference reference in references)
                {
                    Element element = source.GetElement(link == null ? reference.ElementId : reference.LinkedElementId);
                    if (element != null) picked.Add(element);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
            return picked;
        }
    }
}
