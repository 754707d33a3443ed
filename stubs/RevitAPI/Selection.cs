// Part of the plain stand-in for Revit's API: references and the user's selection. Picks take
// the model file's next answer in order; when none is left they throw OperationCanceledException,
// as Esc does in Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; LinkedElementId = ElementId.InvalidElementId; }
        internal Reference(ElementId id, ElementId linked) { ElementId = id; LinkedElementId = linked ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; internal set; }
        public ElementId LinkedElementId { get; internal set; }
        public XYZ GlobalPoint { get; internal set; }
        /// <summary>Stable form "uniqueId[:face[/hatch]]".</summary>
        internal string Stable;
        public Reference CreateLinkReference(RevitLinkInstance instance)
        {
            return new Reference(instance.Id, ElementId) { Stable = Stable, GlobalPoint = GlobalPoint == null ? null : instance.GetTotalTransform().OfPoint(GlobalPoint),
                LinkDocument = instance.GetLinkDocument(), ToHost = instance.GetTotalTransform(), FaceIndex = FaceIndex };
        }
        internal Document LinkDocument;
        internal Document SourceDocument;
        internal Transform ToHost;
        internal int FaceIndex = -1;
        /// <summary>
        /// Ignores the document and returns the stored form, so a reference built from an element
        /// or from a pick gives null. Revit builds the string for any valid reference.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) { return Stable; }

        /// <summary>"uniqueId:face:SURFACE[/hatch]" in the given document.</summary>
        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] fields = representation.Split('/')[0].Split(':');
            Element element = document.GetElement(fields[0]);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The stable representation does not name an element of this document.");
            int face;
            return new Reference(element.Id, null) { Stable = representation, SourceDocument = document, FaceIndex = fields.Length > 1 && int.TryParse(fields[1], out face) ? face : -1 };
        }

        /// <summary>The face a hatch reference lies on, and its hatch index (0 when none).</summary>
        internal PlanarFace ResolveHatchFace(Document host, out int hatch)
        {
            hatch = 0;
            string[] parts = (Stable ?? "").Split('/');
            if (parts.Length > 1) int.TryParse(parts[1], out hatch);
            Document source = LinkDocument ?? SourceDocument ?? host;
            HostObject element = source.GetElement(LinkDocument != null ? LinkedElementId : ElementId) as HostObject;
            if (LinkDocument != null && element == null) element = source.GetElement(parts[0].Split(':')[0]) as HostObject;
            return element == null ? null : element.FaceAt(FaceIndex);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element element);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class PickedBox
    {
        public XYZ Min { get; internal set; }
        public XYZ Max { get; internal set; }
    }

    public enum PickBoxStyle { Crossing, Enclosing, Directional }

    public class Selection
    {
        private readonly Document _document;
        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() { return _document.SelectionIds.Where(id => _document.GetElement(id) != null).ToList(); }

        public Reference PickObject(ObjectType type) { return PickObject(type, null, null); }
        public Reference PickObject(ObjectType type, string prompt) { return PickObject(type, null, prompt); }
        public Reference PickObject(ObjectType type, ISelectionFilter filter) { return PickObject(type, filter, null); }
        /// <summary>
        /// The prompt is not shown anywhere, whereas Revit puts it on the status bar while the user
        /// picks.
        /// </summary>
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
        {
            while (true)
            {
                XElement answer = Next("Element");
                Reference reference = ToReference(answer, type);
                if (reference != null && Allowed(reference, filter)) return reference;
                Console.WriteLine("[Pick] refused " + answer);
            }
        }

        public IList<Reference> PickObjects(ObjectType type) { return PickObjects(type, null, null); }
        public IList<Reference> PickObjects(ObjectType type, string prompt) { return PickObjects(type, null, prompt); }
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter) { return PickObjects(type, filter, null); }
        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt)
        {
            XElement answer = Next("Elements");
            return answer.Elements().Select(e => ToReference(e, type)).Where(r => r != null && Allowed(r, filter)).ToList();
        }

        public XYZ PickPoint() { return PickPoint(null); }
        public XYZ PickPoint(string prompt) { return XYZ.Parse((string)Next("Point").Attribute("at")); }

        public PickedBox PickBox(PickBoxStyle style) { return PickBox(style, null); }
        /// <summary>
        /// The style and prompt are ignored and only the two corners of the next answer are used.
        /// Revit draws the picking rectangle in the given style and shows the prompt.
        /// </summary>
        public PickedBox PickBox(PickBoxStyle style, string prompt)
        {
            XElement answer = Next("Box");
            return new PickedBox { Min = XYZ.Parse((string)answer.Attribute("min")), Max = XYZ.Parse((string)answer.Attribute("max")) };
        }

        private XElement Next(string kind)
        {
            if (_document.Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            XElement answer = _document.Picks.Dequeue();
            Console.WriteLine("[Pick] " + kind + ": " + answer.ToString(SaveOptions.DisableFormatting));
            if (answer.Name.LocalName == "Esc") throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return answer;
        }

        /// <summary>An answer "Element id=.." or, for a linked element, "Element link=.. id=..".</summary>
        private Reference ToReference(XElement answer, ObjectType type)
        {
            ElementId id = ModelReader.Id((string)answer.Attribute("id"));
            ElementId link = ModelReader.Id((string)answer.Attribute("link"));
            XYZ at = XYZ.Parse((string)answer.Attribute("at"));
            if (link != ElementId.InvalidElementId)
            {
                if (type != ObjectType.LinkedElement) return null;
                RevitLinkInstance instance = _document.GetElement(link) as RevitLinkInstance;
                return instance == null ? null : new Reference(link, id) { GlobalPoint = at, LinkDocument = instance.GetLinkDocument() };
            }
            if (type == ObjectType.LinkedElement || _document.GetElement(id) == null) return null;
            // Face, Edge, PointOnElement and Subelement picks get this same whole-element
            // reference, with no face or edge in it. Revit instead returns a reference to the
            // picked face, edge or point.
            return new Reference(id, null) { GlobalPoint = at };
        }

        private bool Allowed(Reference reference, ISelectionFilter filter)
        {
            if (filter == null) return true;
            Element element = _document.GetElement(reference.ElementId);
            return filter.AllowElement(element) && (reference.LinkedElementId == ElementId.InvalidElementId || filter.AllowReference(reference, reference.GlobalPoint));
        }
    }
}
