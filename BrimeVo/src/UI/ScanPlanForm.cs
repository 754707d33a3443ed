/*
 * A fixed-size dialog that gathers the settings for a laser-scan station plan. These are the host
 * model and link instances to treat as obstructions, scanner height, effective range and station
 * spacing, door and furniture handling, manual or grid placement, and whether to offer a PDF.
 * Length fields are parsed with the document's units, so any project-format length is accepted and
 * converted to Revit's internal feet. OnCreate validates the values, builds a ScanPlanOptions
 * holding the checked link ids, and only then sets Options and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BrimeVo.Core;

namespace BrimeVo.UI
{
    /// <summary>Collects laser-scanner placement assumptions and obstruction sources.</summary>
    public sealed class ScanPlanForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// These are captured at construction so that ParseLength reads text the same way the
        /// project formats lengths.
        /// </summary>
        private readonly Autodesk.Revit.DB.Units _units;
        private readonly CheckBox _host = new CheckBox();
        private readonly CheckedListBox _links = new CheckedListBox();
        private readonly CheckBox _doorsBlock = new CheckBox();
        private readonly CheckBox _furniture = new CheckBox();
        private readonly CheckBox _pdf = new CheckBox();
        private readonly RadioButton _automatic = new RadioButton();
        private readonly TextBox _height = new TextBox();
        private readonly TextBox _range = new TextBox();
        private readonly TextBox _spacing = new TextBox();

        public ScanPlanOptions Options { get; private set; }

        public ScanPlanForm(Document document, IList<RevitLinkInstance> links)
        {
            _units = document.GetUnits();
            BuildLayout(links);
            BrimeVoTheme.Apply(this, "ScanPlan32.png");
        }

        private void BuildLayout(IList<RevitLinkInstance> links)
        {
            Text = "Laser Scan Plan";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(620, 575);

            Controls.Add(LabelAt("Plan preliminary X7 scan stations from modeled obstructions. " +
                "Visibility and registration are estimates; verify them on site.", 16, 10, 588, 43));

            var geometry = GroupAt("Geometry to consider", 12, 59, 596, 190);
            Controls.Add(geometry);
            _host.Text = "Host model"; _host.Checked = true;
            _host.Location = new System.Drawing.Point(18, 22); _host.Size = new System.Drawing.Size(250, 23);
            geometry.Controls.Add(_host);
            geometry.Controls.Add(LabelAt("Loaded RVT / IFC links", 18, 48, 230, 20));
            _links.Location = new System.Drawing.Point(18, 68); _links.Size = new System.Drawing.Size(558, 89);
            _links.CheckOnClick = true;
            // Every link passed in is listed and checked by default. LinkChoice keeps the element
            // id and displays the name.
            foreach (var link in links)
            {
                var entry = new LinkChoice { Id = link.Id, Name = link.Name };
                int index = _links.Items.Add(entry);
                _links.SetItemChecked(index, true);
            }
            geometry.Controls.Add(_links);
            geometry.Controls.Add(LabelAt("Uncheck models that should not block a sightline (for example, MEP).",
                18, 163, 558, 20));

            var assumptions = GroupAt("Planning assumptions", 12, 257, 596, 190);
            Controls.Add(assumptions);
            assumptions.Controls.Add(LabelAt("Scanner height", 18, 28, 120, 22));
            // The default texts are feet strings that go through the same unit parsing as user
            // input.
            BoxAt(_height, "5'", 144, 25, 102, assumptions);
            assumptions.Controls.Add(LabelAt("above the plan's level", 257, 28, 290, 22));
            assumptions.Controls.Add(LabelAt("Effective range", 18, 60, 120, 22));
            BoxAt(_range, "60'", 144, 57, 102, assumptions);
            assumptions.Controls.Add(LabelAt("Planning limit, not the scanner's maximum specification",
                257, 60, 315, 24));
            assumptions.Controls.Add(LabelAt("Station spacing", 18, 92, 120, 22));
            BoxAt(_spacing, "20'", 144, 89, 102, assumptions);
            assumptions.Controls.Add(LabelAt("Conservative grid spacing for suggestions", 257, 92, 315, 22));
            _doorsBlock.Text = "Treat modeled doors as closed obstructions";
            _doorsBlock.Location = new System.Drawing.Point(18, 122); _doorsBlock.Size = new System.Drawing.Size(340, 23);
            assumptions.Controls.Add(_doorsBlock);
            _furniture.Text = "Include modeled furniture and casework";
            _furniture.Location = new System.Drawing.Point(18, 150); _furniture.Size = new System.Drawing.Size(340, 23);
            assumptions.Controls.Add(_furniture);

            var placement = GroupAt("Station placement", 12, 455, 596, 70);
            Controls.Add(placement);
            // The manual option has no field. Because it shares a group box with _automatic, the
            // two are mutually exclusive, and only _automatic.Checked is read, as SuggestGrid.
            var manual = new RadioButton();
            manual.Text = "Pick stations in the plan (Esc finishes)";
            manual.Location = new System.Drawing.Point(18, 20); manual.Size = new System.Drawing.Size(270, 22);
            manual.Checked = true;
            placement.Controls.Add(manual);
            _automatic.Text = "Suggest a grid inside a picked rectangle";
            _automatic.Location = new System.Drawing.Point(302, 20); _automatic.Size = new System.Drawing.Size(276, 22);
            placement.Controls.Add(_automatic);
            placement.Controls.Add(LabelAt("Suggested positions are a starting layout, not an optimized minimum.",
                18, 44, 558, 20));

            _pdf.Text = "Offer a PDF export after creating the plan";
            _pdf.Location = new System.Drawing.Point(20, 537); _pdf.Size = new System.Drawing.Size(355, 23);
            _pdf.Checked = true;
            Controls.Add(_pdf);
            var create = new Button();
            create.Text = "Create Plan"; create.Location = new System.Drawing.Point(396, 535); create.Size = new System.Drawing.Size(100, 28);
            create.Click += OnCreate; Controls.Add(create);
            var cancel = new Button();
            cancel.Text = "Cancel"; cancel.Location = new System.Drawing.Point(507, 535); cancel.Size = new System.Drawing.Size(92, 28);
            cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            AcceptButton = create; CancelButton = cancel;
        }

        private void OnCreate(object sender, EventArgs args)
        {
            double height, range, spacing;
            // The limits are in feet: height 2 to 10, range 10 to 250, spacing 5 to 32 and no more
            // than range. For example, height 5, range 60 and spacing 20 pass. Range 30 with
            // spacing 32 fails on the last test even though both values are inside their own
            // limits.
            if (!ParseLength(_height.Text, out height) || height < 2 || height > 10 ||
                !ParseLength(_range.Text, out range) || range < 10 || range > 250 ||
                !ParseLength(_spacing.Text, out spacing) || spacing < 5 || spacing > 32 ||
                spacing > range)
            {
                MessageBox.Show(this,
                    "Enter a scanner height of 2–10 ft, an effective range of 10–250 ft, and station spacing of 5–32 ft no greater than the effective range. Project length units are accepted.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var options = new ScanPlanOptions
            {
                ScannerHeightFeet = height, EffectiveRangeFeet = range, StationSpacingFeet = spacing,
                IncludeHost = _host.Checked, DoorsBlock = _doorsBlock.Checked,
                IncludeFurniture = _furniture.Checked, SuggestGrid = _automatic.Checked,
                OfferPdf = _pdf.Checked
            };
            // Checked items arrive in list order. The as-cast skips anything that is not a
            // LinkChoice.
            foreach (var item in _links.CheckedItems)
            {
                var link = item as LinkChoice;
                if (link != null) options.LinkIds.Add(link.Id);
            }
            // This is true only when the host is included and every listed link is checked. With
            // no links loaded, the host alone counts as all sources.
            options.AllLoadedSources = options.IncludeHost && options.LinkIds.Count == _links.Items.Count;
            // This check runs after the options are built but before Options is set, so a rejected
            // form leaves Options unchanged.
            if (!options.IncludeHost && options.LinkIds.Count == 0)
            {
                MessageBox.Show(this, "Select the host model or at least one loaded link.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Options = options;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Blank text returns false. Any exception from parsing is also treated as failure, leaving
        /// feet at 0.
        /// </summary>
        private bool ParseLength(string text, out double feet)
        {
            feet = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            try { return UnitFormatUtils.TryParse(_units, SpecTypeId.Length, text.Trim(), out feet); }
            catch { return false; }
        }

        private sealed class LinkChoice
        {
            internal ElementId Id; internal string Name;
            /// <summary>
            /// The checked list box shows the link's name through this override.
            /// </summary>
            public override string ToString() { return Name; }
        }

        private static GroupBox GroupAt(string text, int x, int y, int width, int height)
        {
            return new GroupBox { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(width, height) };
        }

        private static Label LabelAt(string text, int x, int y, int width, int height)
        {
            return new Label { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(width, height) };
        }

        /// <summary>
        /// This configures an existing field's text box rather than creating one, so the value can
        /// still be read later. The height is fixed at 23.
        /// </summary>
        private static void BoxAt(TextBox box, string text, int x, int y, int width, Control parent)
        {
            box.Location = new System.Drawing.Point(x, y); box.Size = new System.Drawing.Size(width, 23);
            box.Text = text; parent.Controls.Add(box);
        }
    }
}
