// Part of the plain stand-in for Revit's API: reads and writes the model file, an XML file with
// one node per element (node name = stand-in class), the way Revit opens and saves a project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    public class ModelReader
    {
        private readonly Dictionary<string, Document> _links = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        private readonly string _folder;
        private ModelReader(string folder) { _folder = folder; }

        /// <summary>Opens a model file as a document.</summary>
        public static Document Open(string path)
        {
            ModelReader reader = new ModelReader(Path.GetDirectoryName(Path.GetFullPath(path)));
            return reader.Load(Path.GetFullPath(path), false);
        }

        private Document Load(string path, bool linked)
        {
            XElement root = XDocument.Load(path).Root;
            Document document = new Document();
            document.PathName = path;
            document.IsLinked = linked;
            document.Title = (string)root.Attribute("title") ?? Path.GetFileNameWithoutExtension(path);
            document.Application = new Autodesk.Revit.ApplicationServices.Application();
            foreach (XElement node in root.Elements())
            {
                if (node.Name.LocalName == "Picks") { foreach (XElement pick in node.Elements()) document.Picks.Enqueue(pick); continue; }
                Type type = FindType(node.Name.LocalName);
                Element element = (Element)Activator.CreateInstance(type, true);
                ReadCommon(element, node);
                document.AddLoaded(element, (long)node.Attribute("id"));
            }
            foreach (XElement node in root.Elements().Where(n => n.Attribute("id") != null))
                document.GetElement(new ElementId((long)node.Attribute("id"))).Read(node, this);
            Mep.Link(document);
            ElementId active = Id((string)root.Attribute("activeView"));
            if (active != ElementId.InvalidElementId) document.ActiveView = document.GetElement(active) as View;
            document.SelectionIds.AddRange(Ids((string)root.Attribute("selection")));
            return document;
        }

        internal Document LoadLink(string file)
        {
            string path = Path.GetFullPath(Path.Combine(_folder, file));
            Document document;
            if (!_links.TryGetValue(path, out document)) _links[path] = document = Load(path, true);
            return document;
        }

        private static readonly Dictionary<string, Type> Types = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        private static Type FindType(string name)
        {
            Type type;
            if (!Types.TryGetValue(name, out type)) throw new FormatException("The model file names an unknown element class " + name + ".");
            return type;
        }

        private static void ReadCommon(Element element, XElement node)
        {
            element.Name = (string)node.Attribute("name");
            element.UniqueId = (string)node.Attribute("uniqueId");
            string category = (string)node.Attribute("category");
            if (category != null) element.Category = new Category(BuiltIns.ParseCategory(category));
            element.TypeIdValue = Id((string)node.Attribute("type"));
            element.LevelIdValue = Id((string)node.Attribute("level"));
            element.PinnedValue = (bool?)node.Attribute("pinned") ?? false;
            foreach (XElement e in node.Elements("Entity"))
            {
                Guid guid = Guid.Parse((string)e.Attribute("schema"));
                var schema = ExtensibleStorage.Schema.Register(guid, (string)e.Attribute("name"), new[] { (string)e.Attribute("field") });
                var entity = new ExtensibleStorage.Entity(schema);
                entity.Values[(string)e.Attribute("field")] = e.Value;
                element.Entities[guid] = entity;
            }
            foreach (XElement b in node.Elements("Box"))
                element.Boxes.Add(new BoundingBoxXYZ { Min = XYZ.Parse((string)b.Attribute("min")), Max = XYZ.Parse((string)b.Attribute("max")) });
            int index = 0;
            foreach (XElement c in node.Elements("Connector"))
            {
                foreach (string link in ((string)c.Attribute("links") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    element.PendingLinks.Add(new KeyValuePair<int, string>(index, link));
                index++;
            }
            foreach (XElement p in node.Elements("Param"))
            {
                StorageType type = (StorageType)Enum.Parse(typeof(StorageType), (string)p.Attribute("type") ?? "String");
                string text = (string)p.Attribute("value");
                object value = text == null ? null : type == StorageType.Double ? (object)Num(text) : type == StorageType.Integer ? (object)int.Parse(text, CultureInfo.InvariantCulture)
                    : type == StorageType.ElementId ? (object)Id(text) : text;
                element.AddParameter((string)p.Attribute("name"), type, value, (bool?)p.Attribute("readOnly") ?? false);
            }
        }

        internal static double Num(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }
        internal static ElementId Id(string text) { return string.IsNullOrEmpty(text) ? ElementId.InvalidElementId : new ElementId(long.Parse(text, CultureInfo.InvariantCulture)); }
        internal static IEnumerable<ElementId> Ids(string text)
        {
            return string.IsNullOrEmpty(text) ? Enumerable.Empty<ElementId>() : text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Id);
        }

        internal static Transform ReadTransform(XElement node)
        {
            XYZ origin = XYZ.Parse((string)node.Attribute("origin")) ?? XYZ.Zero;
            XYZ x = XYZ.Parse((string)node.Attribute("basisX"));
            if (x != null) return new Transform(origin, x, XYZ.Parse((string)node.Attribute("basisY")), XYZ.Parse((string)node.Attribute("basisZ")) ?? XYZ.BasisZ);
            double degrees = (double?)node.Attribute("rotation") ?? 0;
            Transform t = Transform.CreateRotation(XYZ.BasisZ, degrees * Math.PI / 180);
            t.Origin = origin;
            return t;
        }

        internal static void WriteTransform(XElement node, Transform t)
        {
            node.SetAttributeValue("origin", t.Origin.ToText());
            node.SetAttributeValue("basisX", t.BasisX.ToText());
            node.SetAttributeValue("basisY", t.BasisY.ToText());
            node.SetAttributeValue("basisZ", t.BasisZ.ToText());
            node.SetAttributeValue("rotation", XYZ.R(Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180 / Math.PI));
        }
    }

    public static class ModelWriter
    {
        /// <summary>Saves every element with its class, id, name, category, parameters, location and geometry.</summary>
        public static void Save(Document document, string path)
        {
            XElement root = new XElement("Model", new XAttribute("title", document.Title));
            if (document.ActiveView != null) root.SetAttributeValue("activeView", document.ActiveView.Id.ToString());
            if (document.SelectionIds.Count > 0) root.SetAttributeValue("selection", string.Join(" ", document.SelectionIds));
            foreach (Element element in document.AllElements)
            {
                XElement node = new XElement(element.GetType().Name, new XAttribute("id", element.Id.ToString()));
                if (!string.IsNullOrEmpty(element.Name)) node.SetAttributeValue("name", element.Name);
                node.SetAttributeValue("uniqueId", element.UniqueId);
                if (element.Category != null) node.SetAttributeValue("category", element.Category.BuiltInCategory.ToString());
                if (element.TypeIdValue != ElementId.InvalidElementId) node.SetAttributeValue("type", element.TypeIdValue.ToString());
                if (element.LevelIdValue != ElementId.InvalidElementId) node.SetAttributeValue("level", element.LevelIdValue.ToString());
                if (element.Pinned) node.SetAttributeValue("pinned", "true");
                element.Write(node);
                foreach (Parameter p in element.Parameters)
                {
                    XElement param = new XElement("Param", new XAttribute("name", p.Definition.Name), new XAttribute("type", p.StorageType.ToString()));
                    object v = p.RawValue;
                    if (v != null) param.SetAttributeValue("value", v is double ? XYZ.R((double)v) : Convert.ToString(v, CultureInfo.InvariantCulture));
                    node.Add(param);
                }
                foreach (var entity in element.Entities.Values)
                    foreach (var value in entity.Values)
                        node.Add(new XElement("Entity", new XAttribute("schema", entity.Schema.GUID), new XAttribute("name", entity.Schema.SchemaName ?? ""), new XAttribute("field", value.Key), value.Value));
                foreach (BoundingBoxXYZ b in element.Boxes)
                    node.Add(new XElement("Box", new XAttribute("min", b.Min.ToText()), new XAttribute("max", b.Max.ToText())));
                foreach (Solid solid in element.SavedSolids())
                {
                    BoundingBoxXYZ box = solid.GetBoundingBox();
                    if (box == null) continue;
                    node.Add(new XElement("SolidBox", new XAttribute("min", box.Min.ToText()), new XAttribute("max", box.Max.ToText()),
                        new XAttribute("volume", XYZ.R(solid.Volume))));
                }
                root.Add(node);
            }
            new XDocument(root).Save(path);
        }
    }
}
