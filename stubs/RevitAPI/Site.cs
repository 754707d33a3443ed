// Part of the plain stand-in for Revit's API: Boolean operations (not rebuilt: they fail as
// Revit does when an operation cannot be made), offsets of planar curve loops, and the
// cylindrical face type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        /// <summary>Not rebuilt here: fails as Revit does when the operation cannot be made.</summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type)
        {
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
        }
    }

    /// <summary>The project's site location; latitude and longitude in radians.</summary>
    public class SiteLocation : Element
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        internal override void Read(System.Xml.Linq.XElement node, ModelReader reader)
        {
            Latitude = ((double?)node.Attribute("latitude") ?? 0) * Math.PI / 180;
            Longitude = ((double?)node.Attribute("longitude") ?? 0) * Math.PI / 180;
        }
        internal override void Write(System.Xml.Linq.XElement node)
        {
            node.SetAttributeValue("latitude", XYZ.R(Latitude * 180 / Math.PI));
            node.SetAttributeValue("longitude", XYZ.R(Longitude * 180 / Math.PI));
        }
    }

    public class ToposolidType : ElementType { }

    /// <summary>Terrain through points, on a level (saved with its points).</summary>
    public class Toposolid : Architecture.TopographySurface
    {
        public static Toposolid Create(Document document, IList<XYZ> points, ElementId typeId, ElementId levelId)
        {
            if (points == null || points.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("At least three points are needed.");
            if (!(document.GetElement(typeId) is ToposolidType) || !(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId or levelId is invalid.");
            Toposolid solid = document.Add(new Toposolid { Points = points.ToList(), TypeIdValue = typeId, LevelIdValue = levelId, Category = new Category(BuiltInCategory.OST_Toposolid) });
            solid.AddParameter("Comments", StorageType.String, "");
            return solid;
        }
    }

    public class CylindricalFace : Face
    {
        private CylindricalFace() { }
        public XYZ Axis { get { return XYZ.BasisZ; } }
        public XYZ Origin { get { return XYZ.Zero; } }
        public override double Area { get { return 0; } }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Older Revit's terrain: a surface through points (saved with its points).</summary>
    public class TopographySurface : Element
    {
        internal List<XYZ> Points = new List<XYZ>();
        public static TopographySurface Create(Document document, IList<XYZ> points)
        {
            if (points == null || points.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("At least three points are needed.");
            TopographySurface surface = document.Add(new TopographySurface { Points = points.ToList(), Category = new Category(BuiltInCategory.OST_Topography) });
            surface.AddParameter("Comments", StorageType.String, "");
            return surface;
        }
        internal override void Write(System.Xml.Linq.XElement node)
        {
            foreach (XYZ p in Points) node.Add(new System.Xml.Linq.XElement("Point", new System.Xml.Linq.XAttribute("at", p.ToText())));
        }
    }
}
