// Part of the plain stand-in for Revit's API: built-in categories and parameters, the names the
// model file uses for them, and length formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Maps built-in categories and parameters to the display names the model file uses. Parameter
    /// lookups go by those names, so DOOR_HEIGHT and RBS_CURVE_HEIGHT_PARAM both reach a parameter
    /// called Height, and DOOR_WIDTH and RBS_CURVE_WIDTH_PARAM both reach one called Width, whereas
    /// Revit tells built-in parameters apart by id.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_Floors = -2000032, OST_Roofs = -2000035,
        OST_Ceilings = -2000038, OST_Columns = -2000100, OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320,
        OST_GenericModel = -2000151, OST_Casework = -2001000, OST_Furniture = -2000080, OST_MechanicalEquipment = -2001140,
        OST_CurtainWallPanels = -2000170, OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049, OST_FabricationPipework = -2008208, OST_Levels = -2000240, OST_Grids = -2000220,
        OST_Views = -2000279, OST_Sheets = -2003100, OST_Viewports = -2000510, OST_RvtLinks = -2001352,
        OST_ImportObjectStyles = -2000460, OST_InvisibleLines = -2000064, OST_Lines = -2000051, OST_DetailComponents = -2002000,
        OST_TextNotes = -2000300, OST_Topography = -2001340, OST_Toposolid = -2001354, OST_Materials = -2000700,
        OST_Site = -2001260, OST_PipeAccessory = -2008055, OST_Rooms = -2000160
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203, DOOR_HEIGHT = -1001300, DOOR_WIDTH = -1001301,
        FAMILY_LEVEL_PARAM = -1001352, LEVEL_IS_BUILDING_STORY = -1007110, LEVEL_UP_TO_LEVEL_PARAM = -1007111,
        SCHEDULE_LEVEL_OFFSET_PARAM = -1002130, RBS_PIPE_DIAMETER_PARAM = -1140250, LEVEL_ELEV = -1007000,
        WALL_USER_HEIGHT_PARAM = -1001360, WALL_BASE_OFFSET = -1001108, RBS_OFFSET_PARAM = -1140206,
        ELEM_FAMILY_PARAM = -1002052, SYMBOL_NAME_PARAM = -1002002, VIEW_NAME = -1005100, SHEET_NUMBER = -1011001,
        SHEET_NAME = -1011002, WALL_HEIGHT_TYPE = -1001103, WALL_BASE_CONSTRAINT = -1001107, RBS_DUCT_BOTTOM_ELEVATION = -1140230,
        RBS_CURVE_WIDTH_PARAM = -1140301, RBS_CURVE_HEIGHT_PARAM = -1140302
    }

    internal static class BuiltIns
    {
        private static readonly Dictionary<BuiltInParameter, string> Names = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments" }, { BuiltInParameter.ALL_MODEL_MARK, "Mark" },
            { BuiltInParameter.DOOR_HEIGHT, "Height" }, { BuiltInParameter.DOOR_WIDTH, "Width" },
            { BuiltInParameter.FAMILY_LEVEL_PARAM, "Level" }, { BuiltInParameter.LEVEL_IS_BUILDING_STORY, "Building Story" },
            { BuiltInParameter.LEVEL_UP_TO_LEVEL_PARAM, "Story Above" }, { BuiltInParameter.SCHEDULE_LEVEL_OFFSET_PARAM, "Elevation from Level" },
            { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter" }, { BuiltInParameter.LEVEL_ELEV, "Elevation" },
            { BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height" }, { BuiltInParameter.WALL_BASE_OFFSET, "Base Offset" },
            { BuiltInParameter.RBS_OFFSET_PARAM, "Middle Elevation" }, { BuiltInParameter.VIEW_NAME, "View Name" },
            { BuiltInParameter.SHEET_NUMBER, "Sheet Number" }, { BuiltInParameter.SHEET_NAME, "Sheet Name" },
            { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width" }, { BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height" }
        };

        internal static string ParameterName(BuiltInParameter parameter)
        {
            string name;
            return Names.TryGetValue(parameter, out name) ? name : parameter.ToString();
        }

        /// <summary>
        /// Names come from the enum text, so OST_GenericModel gives Generic Model and
        /// OST_DuctCurves gives Duct Curves, unlike Revit's Generic Models and Ducts.
        /// </summary>
        internal static string CategoryName(BuiltInCategory category)
        {
            string name = category.ToString();
            if (name.StartsWith("OST_")) name = name.Substring(4);
            // "StructuralFraming" -> "Structural Framing"
            return string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) ? " " + c : c.ToString()));
        }

        internal static BuiltInCategory ParseCategory(string text)
        {
            if (string.IsNullOrEmpty(text)) return BuiltInCategory.INVALID;
            BuiltInCategory value;
            if (Enum.TryParse(text.StartsWith("OST_") ? text : "OST_" + text.Replace(" ", ""), out value)) return value;
            throw new FormatException("Unknown category " + text);
        }
    }
}
