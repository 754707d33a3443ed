/*
 * Shows one of two small dialogs, chosen at construction: setting selected ducts to a height above
 * their level, or choosing which face a duct transition keeps flat. The mode decides the title,
 * which controls are built and which properties Apply fills. The top and bottom radio buttons
 * serve both modes, while the centerline option and the branch checkbox each belong to one mode.
 * Results are read from the properties after the dialog returns OK.
 */
namespace BrimeVo.UI
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    using Autodesk.Revit.DB;
    using Form = System.Windows.Forms.Form;
    using Point = System.Drawing.Point;

    using BrimeVo.Core;

    /// <summary>Small dialog for an immediate fitting flatten or simple elevation.</summary>
    public sealed class DuctAssistForm : Form
    {
        private readonly Units _units;
        private readonly bool _elevationMode;
        private readonly TextBox _height = new TextBox();
        private readonly RadioButton _bottom = new RadioButton();
        private readonly RadioButton _center = new RadioButton();
        private readonly RadioButton _top = new RadioButton();
        /// <summary>
        /// Only placed on the form in transition mode; in elevation mode it stays unchecked.
        /// </summary>
        private readonly CheckBox _branch = new CheckBox();

        /// <summary>
        /// Set only in elevation mode, in internal length units; it stays at its default otherwise.
        /// </summary>
        public double TargetAboveLevel { get; private set; }

        public DuctElevationFace ElevationFace { get; private set; }

        /// <summary>
        /// Set only in transition mode.
        /// </summary>
        public DuctTransitionFace TransitionFace { get; private set; }

        /// <summary>
        /// Reads the checkbox live rather than a value captured in OnApply.
        /// </summary>
        public bool AllowConnectedBranch { get { return _branch.Checked; } }

        /// <summary>
        /// The count is used only in the header text.
        /// </summary>
        public DuctAssistForm(Document document, int count, bool elevationMode)
        {
            _units = document.GetUnits();
            _elevationMode = elevationMode;
            BuildLayout(count);
            BrimeVoTheme.Apply(this, elevationMode ? "DuctElevation32.png" : "FlatTransition32.png");
        }

        private void BuildLayout(int count)
        {
            Text = _elevationMode ? "Set Duct Elevation" : "Flatten Duct Transition";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The height must be set first because the Apply and Cancel buttons are placed
            // relative to it.
            ClientSize = new Size(530, _elevationMode ? 264 : 284);

            Controls.Add(LabelAt(count + (_elevationMode ? " selected duct(s)" : " selected transition(s)"), 18, 14, 490, 25, true));
            GroupBox settings = new GroupBox();
            settings.Text = _elevationMode ? "Simple elevation" : "Transition face";
            settings.Location = new Point(18, 49);
            settings.Size = new Size(494, _elevationMode ? 125 : 107);
            Controls.Add(settings);

            if (_elevationMode)
            {
                settings.Controls.Add(LabelAt("Height above each duct's Reference Level", 15, 25, 290, 23, false));
                _height.Location = new Point(335, 23);
                _height.Size = new Size(135, 24);
                _height.Text = "9'-0\"";
                settings.Controls.Add(_height);
                settings.Controls.Add(LabelAt("Measure to:", 15, 65, 85, 23, false));
                // All three radio buttons share the settings group, so only one can be checked.
                // Bottom face is the default.
                RadioAt(_bottom, "Bottom face", 110, 62, 115, settings, true);
                RadioAt(_center, "Centerline", 239, 62, 105, settings, false);
                RadioAt(_top, "Top face", 363, 62, 100, settings, false);
                Controls.Add(LabelAt("Example: 9'-0\" Bottom means the duct's underside is 9'-0\" above its level. Sloped, pinned, and unsupported ducts are skipped.", 20, 184, 490, 38, false));
            }
            else
            {
                // Only two faces exist in this mode, and Flat top is preselected. The centerline
                // button is never added.
                RadioAt(_top, "Flat top", 20, 31, 205, settings, true);
                RadioAt(_bottom, "Flat bottom", 255, 31, 200, settings, false);
                _branch.Text = "Allow the smaller downstream run to move if needed";
                _branch.Location = new Point(22, 166);
                _branch.Size = new Size(472, 25);
                Controls.Add(_branch);
                Controls.Add(LabelAt("Works with a duct or bend directly beside the transition, if the fitting has editable OffsetHeight. BrimeVo keeps both connections and rolls back unsuccessful changes.", 20, 198, 490, 49, false));
            }

            Button apply = new Button();
            apply.Text = "Apply";
            apply.Location = new Point(336, ClientSize.Height - 39);
            apply.Size = new Size(82, 27);
            apply.Click += OnApply;
            Controls.Add(apply);
            AcceptButton = apply;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(428, ClientSize.Height - 39);
            cancel.Size = new Size(82, 27);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        /// <summary>
        /// Elevation mode rejects text that does not parse as a length, and non-finite values. It
        /// also rejects magnitudes above 10000 in internal units, then refocuses the box and leaves
        /// the dialog open. Setting DialogResult closes a modal form, so no explicit Close is
        /// needed.
        /// </summary>
        private void OnApply(object sender, EventArgs args)
        {
            if (_elevationMode)
            {
                double target;
                if (!UnitFormatUtils.TryParse(_units, SpecTypeId.Length, _height.Text.Trim(), out target)
                    || double.IsNaN(target) || double.IsInfinity(target) || Math.Abs(target) > 10000.0)
                {
                    MessageBox.Show(this, "Enter a valid length, such as 9'-0\" or 108\".", "Set Duct Elevation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _height.Focus();
                    return;
                }
                TargetAboveLevel = target;
                // Neither top nor bottom checked means the centerline button is, so Center is the
                // fallback.
                ElevationFace = _bottom.Checked ? DuctElevationFace.Bottom : _top.Checked ? DuctElevationFace.Top : DuctElevationFace.Center;
            }
            else TransitionFace = _top.Checked ? DuctTransitionFace.FlatTop : DuctTransitionFace.FlatBottom;
            DialogResult = DialogResult.OK;
        }

        private static Label LabelAt(string text, int x, int y, int width, int height, bool strong)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(x, y);
            label.Size = new Size(width, height);
            // Bold is used only for the selection-count header.
            if (strong) label.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            return label;
        }

        /// <summary>
        /// Positions and labels an existing button and adds it to the given parent, so grouping
        /// decides which buttons are mutually exclusive.
        /// </summary>
        private static void RadioAt(RadioButton button, string text, int x, int y, int width, Control parent, bool selected)
        {
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(width, 25);
            button.Checked = selected;
            parent.Controls.Add(button);
        }
    }
}
