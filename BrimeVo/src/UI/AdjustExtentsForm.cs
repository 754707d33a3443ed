/*
 * Collects the settings for adjusting the ends of selected datums: pick a point or move by a typed
 * distance, which end to move, and whether the change is per view or for the model. The
 * constructor builds the controls, then fills them from static last-used values and updates which
 * choices are enabled. OK validates the distance, turns it into a signed length in feet (negative
 * for Shorten), stores the result in Options, saves the choices back to the static fields and
 * closes with OK. Cancel closes without changing Options or the saved choices, so callers should
 * read Options only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BrimeVo.Core;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;

namespace BrimeVo.UI
{
    /// <summary>Dialog for choosing how the extents of the selected datums are adjusted.</summary>
    public class AdjustExtentsForm : Form
    {
        /// <summary>
        /// Project unit settings used to parse the distance; when null, only a plain number is
        /// accepted.
        /// </summary>
        private readonly Units _units;

        /// <summary>
        /// Both mode buttons sit in the same group box, so checking one unchecks the other, and
        /// each change re-runs UpdateEnabledStates.
        /// </summary>
        private RadioButton _rbPick;
        private RadioButton _rbOffset;

        private Label _lblDistance;
        private TextBox _txtDistance;
        private RadioButton _rbLengthen;
        private RadioButton _rbShorten;

        private RadioButton _rbEndAuto;
        private RadioButton _rbEndTopRight;
        private RadioButton _rbEndBottomLeft;
        private RadioButton _rbEndBoth;

        private RadioButton _rbThisView;
        private RadioButton _rbAllViews;

        private Label _lblHint;
        /// <summary>
        /// Stays false while controls are created so UpdateEnabledStates cannot touch controls that
        /// do not exist yet; it is set before RestoreLastUsed so the checks made there do update
        /// the enabled states.
        /// </summary>
        private bool _ready;

        // "Last used" values. They live in static fields so they survive for the lifetime of
        // the Revit session; they do not persist between sessions.
        private static AdjustMode _lastMode = AdjustMode.PickPoint;
        private static EndChoice _lastEnd = EndChoice.Auto;
        private static ExtentScope _lastScope = ExtentScope.ThisViewOnly;
        /// <summary>
        /// Kept as the text the user typed, not as parsed feet, so the box shows the same input
        /// next time, for example 2' 6".
        /// </summary>
        private static string _lastDistance = "1'";
        /// <summary>
        /// True means the saved distance lengthens (positive offset); false means it shortens.
        /// </summary>
        private static bool _lastLengthen = true;

        /// <summary>
        /// Starts as a default AdjustOptions and is replaced only when OK passes validation.
        /// </summary>
        public AdjustOptions Options { get; private set; }

        public AdjustExtentsForm(int datumCount, string viewName, Units units)
        {
            _units = units;
            Options = new AdjustOptions();

            // Order matters: controls must exist before _ready is set, and saved values must be
            // restored before enabled states are calculated.
            BuildLayout(datumCount, viewName);

            _ready = true;
            RestoreLastUsed();
            UpdateEnabledStates();
            BrimeVoTheme.Apply(this, "AdjustExtents32.png");
        }

        private void BuildLayout(int datumCount, string viewName)
        {
            Text = "Adjust Extents";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 428);
            Font = SystemFonts.MessageBoxFont;

            Label lblIntro = new Label();
            // Picks singular or plural from the count: 1 gives "1 datum selected", 3 gives "3
            // datums selected" and 0 gives "0 datums selected".
            lblIntro.Text = datumCount + (datumCount == 1 ? " datum" : " datums") + " selected in \"" + viewName + "\"";
            lblIntro.Location = new Point(12, 12);
            lblIntro.Size = new Size(356, 18);
            // Builds on the dialog font set a few lines above, so that assignment must come first.
            lblIntro.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(lblIntro);

            GroupBox grpMode = new GroupBox();
            grpMode.Text = "How to move the ends";
            grpMode.Location = new Point(12, 36);
            grpMode.Size = new Size(356, 116);
            Controls.Add(grpMode);

            _rbPick = new RadioButton();
            _rbPick.Text = "Pick a point in the view";
            _rbPick.Location = new Point(12, 22);
            _rbPick.Size = new Size(330, 20);
            _rbPick.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbPick);

            _rbOffset = new RadioButton();
            _rbOffset.Text = "Move by a distance";
            _rbOffset.Location = new Point(12, 46);
            _rbOffset.Size = new Size(330, 20);
            _rbOffset.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbOffset);

            _lblDistance = new Label();
            _lblDistance.Text = "Distance:";
            _lblDistance.Location = new Point(32, 74);
            _lblDistance.Size = new Size(60, 20);
            _lblDistance.TextAlign = ContentAlignment.MiddleLeft;
            grpMode.Controls.Add(_lblDistance);

            _txtDistance = new TextBox();
            _txtDistance.Location = new Point(94, 72);
            _txtDistance.Size = new Size(76, 22);
            grpMode.Controls.Add(_txtDistance);

            // Lengthen/Shorten sit in their own panel so they form a radio group apart from
            // Pick/Offset.
            System.Windows.Forms.Panel pnlDirection = new System.Windows.Forms.Panel();
            // Lengthen and Shorten have no change handlers; their state is read only in OnOk.
            pnlDirection.Location = new Point(182, 72);
            pnlDirection.Size = new Size(166, 20);
            grpMode.Controls.Add(pnlDirection);

            _rbLengthen = new RadioButton();
            _rbLengthen.Text = "Lengthen";
            _rbLengthen.Location = new Point(0, 0);
            _rbLengthen.Size = new Size(84, 20);
            pnlDirection.Controls.Add(_rbLengthen);

            _rbShorten = new RadioButton();
            _rbShorten.Text = "Shorten";
            _rbShorten.Location = new Point(86, 0);
            _rbShorten.Size = new Size(80, 20);
            pnlDirection.Controls.Add(_rbShorten);

            GroupBox grpEnd = new GroupBox();
            grpEnd.Text = "Which end to move";
            grpEnd.Location = new Point(12, 160);
            grpEnd.Size = new Size(356, 118);
            Controls.Add(grpEnd);

            // The four end buttons share grpEnd, so exactly one stays checked once RestoreLastUsed
            // has run.
            _rbEndAuto = new RadioButton();
            _rbEndAuto.Text = "Auto - the end nearest the point you pick";
            _rbEndAuto.Location = new Point(12, 22);
            _rbEndAuto.Size = new Size(330, 20);
            grpEnd.Controls.Add(_rbEndAuto);

            _rbEndTopRight = new RadioButton();
            _rbEndTopRight.Text = "Top end (or right end, for horizontal datums)";
            _rbEndTopRight.Location = new Point(12, 45);
            _rbEndTopRight.Size = new Size(330, 20);
            grpEnd.Controls.Add(_rbEndTopRight);

            _rbEndBottomLeft = new RadioButton();
            _rbEndBottomLeft.Text = "Bottom end (or left end, for horizontal datums)";
            _rbEndBottomLeft.Location = new Point(12, 68);
            _rbEndBottomLeft.Size = new Size(330, 20);
            grpEnd.Controls.Add(_rbEndBottomLeft);

            _rbEndBoth = new RadioButton();
            _rbEndBoth.Text = "Both ends";
            _rbEndBoth.Location = new Point(12, 91);
            _rbEndBoth.Size = new Size(330, 20);
            grpEnd.Controls.Add(_rbEndBoth);

            GroupBox grpScope = new GroupBox();
            grpScope.Text = "Apply to";
            grpScope.Location = new Point(12, 286);
            grpScope.Size = new Size(356, 72);
            Controls.Add(grpScope);

            _rbThisView = new RadioButton();
            _rbThisView.Text = "This view only (2D extents)";
            _rbThisView.Location = new Point(12, 22);
            _rbThisView.Size = new Size(330, 20);
            grpScope.Controls.Add(_rbThisView);

            _rbAllViews = new RadioButton();
            _rbAllViews.Text = "All views (3D / model extents)";
            _rbAllViews.Location = new Point(12, 45);
            _rbAllViews.Size = new Size(330, 20);
            grpScope.Controls.Add(_rbAllViews);

            // Has no text until UpdateEnabledStates sets it for the current mode.
            _lblHint = new Label();
            _lblHint.Location = new Point(12, 364);
            _lblHint.Size = new Size(356, 16);
            _lblHint.ForeColor = SystemColors.GrayText;
            Controls.Add(_lblHint);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.Location = new Point(202, 390);
            btnOk.Size = new Size(80, 26);
            // OK has no DialogResult of its own, so a failed check in OnOk keeps the dialog open;
            // OnOk sets the result only on success.
            btnOk.Click += OnOk;
            Controls.Add(btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(288, 390);
            btnCancel.Size = new Size(80, 26);
            // Cancel closes the dialog directly, leaving Options and the static last-used values
            // untouched.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Each stored value matches exactly one button in its group, so one button per group ends
        /// up checked; changing the mode buttons here fires OnModeChanged.
        /// </summary>
        private void RestoreLastUsed()
        {
            _rbPick.Checked = _lastMode == AdjustMode.PickPoint;
            _rbOffset.Checked = _lastMode == AdjustMode.Offset;

            _rbEndAuto.Checked = _lastEnd == EndChoice.Auto;
            _rbEndTopRight.Checked = _lastEnd == EndChoice.TopOrRight;
            _rbEndBottomLeft.Checked = _lastEnd == EndChoice.BottomOrLeft;
            _rbEndBoth.Checked = _lastEnd == EndChoice.Both;

            _rbThisView.Checked = _lastScope == ExtentScope.ThisViewOnly;
            _rbAllViews.Checked = _lastScope == ExtentScope.AllViews;

            _txtDistance.Text = _lastDistance;
            _rbLengthen.Checked = _lastLengthen;
            _rbShorten.Checked = !_lastLengthen;
        }

        private void OnModeChanged(object sender, EventArgs e)
        {
            UpdateEnabledStates();
        }

        /// <summary>
        /// Pick mode disables the distance controls and Both and enables Auto; offset mode does the
        /// reverse. Top/right and bottom/left stay enabled in both modes.
        /// </summary>
        private void UpdateEnabledStates()
        {
            if (!_ready) return;

            bool pickMode = _rbPick.Checked;

            _lblDistance.Enabled = !pickMode;
            _txtDistance.Enabled = !pickMode;
            _rbLengthen.Enabled = !pickMode;
            _rbShorten.Enabled = !pickMode;

            // End choices that do not apply to the chosen mode are disabled, and a selection
            // left on one of them is moved to a choice that does apply.
            _rbEndAuto.Enabled = pickMode;
            _rbEndBoth.Enabled = !pickMode;

            // Example: a saved offset with Both ends, switched to Pick, moves the selection to
            // Auto; a pick with Auto, switched to Offset, moves it to the top/right end.
            if (pickMode && _rbEndBoth.Checked) _rbEndAuto.Checked = true;

            if (!pickMode && _rbEndAuto.Checked) _rbEndTopRight.Checked = true;

            _lblHint.Text = pickMode
                ? "After OK, click a point in the view to move the ends to."
                : "Distance accepts project units, e.g.  2' 6\"  or  30\".";
        }

        private void OnOk(object sender, EventArgs e)
        {
            AdjustMode mode = _rbPick.Checked ? AdjustMode.PickPoint : AdjustMode.Offset;

            // Stays 0.0 in pick mode, so the offset is zero unless a distance is entered.
            double feet = 0.0;
            if (mode == AdjustMode.Offset)
            {
                if (!TryParseLength(_txtDistance.Text, out feet))
                {
                    MessageBox.Show(this,
                        "That distance could not be read.\n\nTry a value in your project units, for example  2' 6\"  or  30\".",
                        "Adjust Extents", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    _txtDistance.Focus();
                    _txtDistance.SelectAll();
                    return;
                }

                // Any sign the user typed is dropped, so "-2'" with Lengthen gives +2.0; only the
                // Lengthen/Shorten buttons set the direction.
                feet = Math.Abs(feet);
                // Values under 1e-9 ft are treated as zero and rejected, because a zero offset
                // would move nothing.
                if (feet < 1e-9)
                {
                    MessageBox.Show(this, "Enter a distance greater than zero.",
                        "Adjust Extents", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    _txtDistance.Focus();
                    return;
                }

                // Example: 2' 6" parses to 2.5 ft and becomes -2.5 when Shorten is checked.
                if (_rbShorten.Checked) feet = -feet;
            }

            // Auto is used when none of the other three end buttons is checked; in offset mode
            // Auto has already been moved off by UpdateEnabledStates.
            EndChoice end = EndChoice.Auto;
            if (_rbEndTopRight.Checked) end = EndChoice.TopOrRight;
            else if (_rbEndBottomLeft.Checked) end = EndChoice.BottomOrLeft;
            else if (_rbEndBoth.Checked) end = EndChoice.Both;

            ExtentScope scope = _rbThisView.Checked ? ExtentScope.ThisViewOnly : ExtentScope.AllViews;

            Options = new AdjustOptions();
            Options.Mode = mode;
            Options.End = end;
            Options.Scope = scope;
            Options.OffsetFeet = feet;

            // Saved only after validation succeeds, and the distance is saved as the raw text, not
            // the signed value.
            _lastMode = mode;
            _lastEnd = end;
            _lastScope = scope;
            _lastDistance = _txtDistance.Text;
            _lastLengthen = _rbLengthen.Checked;

            DialogResult = DialogResult.OK;
            Close();
        }

        // Distances are read with the project's unit settings through UnitFormatUtils.TryParse;
        // the double.TryParse fallback covers a bare number when no units are available or the
        // unit parse rejects the string.
        private bool TryParseLength(string text, out double feet)
        {
            feet = 0.0;
            // Whitespace-only input passes this check but is rejected after Trim below.
            if (string.IsNullOrEmpty(text)) return false;
            text = text.Trim();
            if (text.Length == 0) return false;

            try
            {
                // UnitFormatUtils.TryParse returns lengths in Revit's internal units, which are
                // feet, so a successful parse needs no conversion; for example 2' 6" gives 2.5.
                if (_units != null &&
                    UnitFormatUtils.TryParse(_units, SpecTypeId.Length, text, out feet))
                {
                    return true;
                }
            }
            catch
            {
                // Fall through to the plain number parse below.
            }

            // A bare number is taken as feet: "30" with no units gives 30.0, not 30 inches. The
            // parse uses the current culture's number format and overwrites anything the unit
            // parse wrote to feet.
            return double.TryParse(text, out feet);
        }
    }
}
