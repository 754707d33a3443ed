using Autodesk.Revit.DB;

namespace BrimeVo.Core
{
    public class SheetTarget
    {
        public ViewSheet Sheet;
        /// <summary>
        /// At most one of ExistingViewport and ViewToPlace is expected to be set, depending on
        /// whether the sheet already holds the plan.
        /// </summary>
        public Viewport ExistingViewport;   // non-null when the plan is already placed here
        public View ViewToPlace;            // non-null when we'd place a new one
        public bool Ticked;
        /// <summary>
        /// Targets default to Skip, so a target becomes Actionable only once its Action is set.
        /// </summary>
        public SheetAction Action = SheetAction.Skip;
        public string Note = string.Empty;

        /// <summary>Actionable (match or place) rather than a skip.</summary>
        public bool Actionable { get { return Action != SheetAction.Skip; } }

        /// <summary>Sheet label followed by the note.</summary>
        public string Label
        {
            get
            {
                string label = SheetPositionService.SheetLabel(Sheet);
                // PadRight(1) only pads an empty label to one space, so the separator never starts
                // the string.
                return label.PadRight(1) + "   |   " + Note;
            }
        }
    }

    /// <summary>Where a plan sits on the current sheet, as a U/V rectangle.</summary>
    public class ViewRect
    {
        public double UMin;
        public double UMax;
        public double VMin;
        public double VMax;
        public string Source = string.Empty;   // what produced this rectangle

        /// <summary>
        /// Width and Height go negative if the min and max bounds are swapped; nothing here orders
        /// them.
        /// </summary>
        public double Width { get { return UMax - UMin; } }
        public double Height { get { return VMax - VMin; } }
        /// <summary>
        /// For UMin 0.1 and UMax 0.5, CentreU is 0.3.
        /// </summary>
        public double CentreU { get { return (UMin + UMax) * 0.5; } }
        public double CentreV { get { return (VMin + VMax) * 0.5; } }
    }

    public class ViewportFrame
    {
        public Viewport Viewport;
        public View View;
        public XYZ BoxCentre;             // model-space centre of the view's crop box
        public ViewRect Rect;             // outer corners, on the sheet
        public XYZ Right;                 // model-space unit vector for +U
        public XYZ Up;                    // model-space unit vector for +V
        public int Scale;
        public bool CropActive;
        public Transform ModelToSheet;
        public string MappingProblem = string.Empty;
        public double SizeError;
        public string Problem = string.Empty;          // why this frame can't be used, if it can't
        /// <summary>
        /// A frame counts as usable exactly when Problem is empty; MappingProblem does not affect
        /// Valid.
        /// </summary>
        public bool Valid { get { return string.IsNullOrEmpty(Problem); } }
    }

    /// <summary>One action and its outcome.</summary>
    public class MatchOutcome
    {
        public string SheetLabel = string.Empty;
        public bool Done;
        public string Note = string.Empty;
    }
}
