// Part of the plain stand-in for Revit's API: grids and levels as datum planes with a model
// curve and, per view, each end's extent type (model or view-specific), the view's own curve
// and each end's bubble; unit parsing as Revit's imperial project units read lengths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Grids and levels keep one model curve and, for each view id, a view curve, two extent types
    /// and two bubble flags, and each change is undone through the document's log. ForgeTypeId and
    /// Units carry no data, so TryParse reads every text as feet and inches whatever units and spec
    /// it is given, whereas Revit parses by the units' format for that spec.
    /// </summary>
    public enum DatumEnds { End0 = 0, End1 = 1 }
    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }

    public class DatumPlane : Element
    {
        private sealed class InView
        {
            public Curve Curve;
            public DatumExtentType[] Extent = new DatumExtentType[2];
            public bool[] Bubble = new bool[2];
            public InView Copy() { return new InView { Curve = Curve, Extent = (DatumExtentType[])Extent.Clone(), Bubble = (bool[])Bubble.Clone() }; }
        }

        private Curve _model;
        private readonly Dictionary<ElementId, InView> _views = new Dictionary<ElementId, InView>();

        private InView State(View view)
        {
            InView state;
            if (!_views.TryGetValue(view.Id, out state)) _views[view.Id] = state = new InView { Bubble = new[] { false, true } };
            return state;
        }

        private void Change(View view, Action<InView> change)
        {
            InView state = State(view), old = state.Copy();
            Changed(() => _views[view.Id] = old);
            InView updated = state.Copy();
            change(updated);
            _views[view.Id] = updated;
        }

        public bool CanBeVisibleInView(View view)
        {
            return view.ViewType != ViewType.ThreeD && view.ViewType != ViewType.DrawingSheet && view.ViewType != ViewType.Schedule;
        }

        /// <summary>The curve in a view: its own curve where an end is view-specific, else the model curve.</summary>
        public IList<Curve> GetCurvesInView(DatumExtentType extentType, View view)
        {
            Curve curve = extentType == DatumExtentType.ViewSpecific ? State(view).Curve ?? _model : _model;
            return curve == null ? new List<Curve>() : new List<Curve> { curve };
        }

        public void SetCurveInView(DatumExtentType extentType, View view, Curve curve)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (extentType == DatumExtentType.Model)
            {
                Curve old = _model;
                Changed(() => _model = old);
                _model = curve;
            }
            else Change(view, s => s.Curve = curve);
        }


        public void SetDatumExtentType(DatumEnds end, View view, DatumExtentType type)
        {
            Change(view, s => { s.Extent[(int)end] = type; if (type == DatumExtentType.ViewSpecific && s.Curve == null) s.Curve = _model; });
        }

        public bool IsBubbleVisibleInView(DatumEnds end, View view) { return State(view).Bubble[(int)end]; }
        public void ShowBubbleInView(DatumEnds end, View view) { Change(view, s => s.Bubble[(int)end] = true); }
        public void HideBubbleInView(DatumEnds end, View view) { Change(view, s => s.Bubble[(int)end] = false); }

        internal override void Read(XElement node, ModelReader reader)
        {
            XYZ from = XYZ.Parse((string)node.Attribute("from"));
            XYZ through = XYZ.Parse((string)node.Attribute("through"));
            if (from != null) _model = through == null ? (Curve)Line.CreateBound(from, XYZ.Parse((string)node.Attribute("to"))) : Arc.Create(from, XYZ.Parse((string)node.Attribute("to")), through);
            foreach (XElement v in node.Elements("InView"))
            {
                InView state = State(new View { Id = ModelReader.Id((string)v.Attribute("view")) });
                XYZ a = XYZ.Parse((string)v.Attribute("from"));
                if (a != null) state.Curve = Line.CreateBound(a, XYZ.Parse((string)v.Attribute("to")));
                state.Extent[0] = (DatumExtentType)Enum.Parse(typeof(DatumExtentType), (string)v.Attribute("extent0") ?? "Model");
                state.Extent[1] = (DatumExtentType)Enum.Parse(typeof(DatumExtentType), (string)v.Attribute("extent1") ?? "Model");
                state.Bubble[0] = (bool?)v.Attribute("bubble0") ?? false;
                state.Bubble[1] = (bool?)v.Attribute("bubble1") ?? true;
            }
        }

        internal override void Write(XElement node)
        {
            if (_model != null)
            {
                node.SetAttributeValue("from", _model.GetEndPoint(0).ToText());
                node.SetAttributeValue("to", _model.GetEndPoint(1).ToText());
                if (_model is Arc) node.SetAttributeValue("through", _model.Evaluate(0.5, true).ToText());
            }
            foreach (var pair in _views.OrderBy(p => p.Key.Value))
            {
                XElement v = new XElement("InView", new XAttribute("view", pair.Key.ToString()));
                if (pair.Value.Curve != null) { v.SetAttributeValue("from", pair.Value.Curve.GetEndPoint(0).ToText()); v.SetAttributeValue("to", pair.Value.Curve.GetEndPoint(1).ToText()); }
                v.SetAttributeValue("extent0", pair.Value.Extent[0]);
                v.SetAttributeValue("extent1", pair.Value.Extent[1]);
                v.SetAttributeValue("bubble0", pair.Value.Bubble[0]);
                v.SetAttributeValue("bubble1", pair.Value.Bubble[1]);
                node.Add(v);
            }
        }
    }

    public class Grid : DatumPlane
    {
        public bool IsCurved { get { return GetCurvesInView(DatumExtentType.Model, null).FirstOrDefault() is Arc; } }
    }

    public class ViewSection : View
    {
        internal override ViewType DefaultType { get { return ViewType.Section; } }
    }

    public class ForgeTypeId
    {
        /// <summary>
        /// The id string is dropped, so unlike Revit's ForgeTypeId this one keeps no TypeId, and
        /// two spec ids cannot be told apart.
        /// </summary>
        internal ForgeTypeId(string id) { }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get { return new ForgeTypeId("autodesk.spec.aec:length-2.0.0"); } }
    }

    public class Units
    {
        internal Units() { }
    }

    public static class UnitFormatUtils
    {
        private static readonly Regex Imperial = new Regex(
            @"^\s*(?:(?<ft>-?\d+(?:\.\d+)?)\s*'\s*-?\s*)?(?:(?<in>\d+(?:\.\d+)?)?\s*(?:(?<num>\d+)\s*/\s*(?<den>\d+))?\s*"")?\s*$");

        /// <summary>Lengths as Revit's imperial project units read them, in feet.</summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string text, out double value)
        {
            // The units and specTypeId arguments are never read here, unlike Revit, where they
            // choose how the text is parsed.
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            Match m = Imperial.Match(text);
            if (!m.Success || (!m.Groups["ft"].Success && !m.Groups["in"].Success && !m.Groups["num"].Success)) return false;
            if (!text.Contains("'") && !text.Contains("\"")) return false;
            double feet = m.Groups["ft"].Success ? double.Parse(m.Groups["ft"].Value, CultureInfo.InvariantCulture) : 0;
            double inches = m.Groups["in"].Success ? double.Parse(m.Groups["in"].Value, CultureInfo.InvariantCulture) : 0;
            if (m.Groups["num"].Success)
            {
                double den = double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture);
                if (den == 0) return false;
                inches += double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture) / den;
            }
            value = feet + (feet < 0 ? -inches : inches) / 12.0;
            return true;
        }
    }
}
