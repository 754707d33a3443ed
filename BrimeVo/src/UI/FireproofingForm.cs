/*
 * Shows a modal dialog that collects options for modelling fireproofing around structural members
 * and returns them as a FireproofingOptions. BuildLayout creates the controls and fills the
 * source, level and material lists. It then calls OnSourceChanged to set the IFC Generic Models
 * check box for the first source. OnCreate checks the thickness, end extension and member roles in
 * that order, parses lengths through TryParseLength, copies every control into a new options
 * object and closes with an OK result. Static fields keep the last accepted thickness, end
 * extension, shape filter and coverage, and the next dialog opened in the same process starts with
 * those values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BrimeVo.Core;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;

namespace BrimeVo.UI
{
    public class FireproofingForm : Form
    {
        /// <summary>
        /// These static values persist across form instances for the process lifetime and are
        /// written only when OnCreate accepts the input, so a cancelled dialog leaves them
        /// unchanged.
        /// </summary>
        private static string _lastThickness = "1 1/2\"";
        private static string _lastEndExtension = "0\"";
        private static string _lastShapeFilter = string.Empty;
        /// <summary>
        /// Used directly as a list index in BuildLayout, so it depends on the coverage list
        /// matching the enum order.
        /// </summary>
        private static FireproofingCoverage _lastCoverage = FireproofingCoverage.Smart;

        /// <summary>
        /// Null when no document is given; TryParseLength then skips the project-unit parse and
        /// uses only the inch fallback.
        /// </summary>
        private readonly Units _units;
        private ComboBox _source;
        private ComboBox _mode;
        private CheckBox _beams;
        private CheckBox _columns;
        private CheckBox _braces;
        private CheckBox _joists;
        private CheckBox _ifcGeneric;
        private CheckBox _activeView;
        private TextBox _shapeFilter;
        private ComboBox _level;
        private TextBox _thickness;
        private TextBox _endExtension;
        private ComboBox _coverage;
        private ComboBox _material;
        private CheckBox _shell;
        private CheckBox _replace;
        private CheckBox _preview;

        public FireproofingOptions Options { get; private set; }

        public FireproofingForm(Document document, IList<FireproofingSource> sources, IList<string> levels)
        {
            _units = document == null ? null : document.GetUnits();
            // Options starts as a default object, not null, so a caller that ignores the dialog
            // result still gets a usable instance after Cancel.
            Options = new FireproofingOptions();
            BuildLayout(document, sources, levels);
            BrimeVoTheme.Apply(this, "Fireproofing32.png");
        }

        private void BuildLayout(Document document, IList<FireproofingSource> sources, IList<string> levels)
        {
            Text = "Model Fireproofing";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 610);
            Font = SystemFonts.MessageBoxFont;

            var explanation = new Label
            {
                Text = "Create traceable fireproofing geometry in this container model from native, linked RVT, or linked IFC structural members.",
                Location = new Point(14, 11), Size = new Size(572, 32)
            };
            Controls.Add(explanation);

            var sourceGroup = new GroupBox { Text = "Source model", Location = new Point(12, 46), Size = new Size(576, 66) };
            Controls.Add(sourceGroup);
            Label sourceLabel = NewLabel("Model", 12, 27, 76);
            sourceGroup.Controls.Add(sourceLabel);
            _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(92, 23), Size = new Size(470, 24) };
            foreach (FireproofingSource source in sources) _source.Items.Add(source);
            if (_source.Items.Count > 0) _source.SelectedIndex = 0;
            // The handler is attached after the first item is selected, so that selection does not
            // fire it; _ifcGeneric does not exist yet at this point, and BuildLayout syncs it at
            // its end instead.
            _source.SelectedIndexChanged += OnSourceChanged;
            sourceGroup.Controls.Add(_source);

            var membersGroup = new GroupBox { Text = "Members to include", Location = new Point(12, 120), Size = new Size(576, 218) };
            Controls.Add(membersGroup);
            Label selectionLabel = NewLabel("Selection", 12, 27, 76);
            membersGroup.Controls.Add(selectionLabel);
            _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(92, 23), Size = new Size(470, 24) };
            _mode.Items.Add("All matching members");
            _mode.Items.Add("Only members without BrimeVo fireproofing");
            _mode.Items.Add("Pick specific members after clicking Create");
            // OnCreate casts the selected index straight to FireproofingMemberMode, so these three
            // items must stay in the enum's order.
            _mode.SelectedIndex = 0;
            membersGroup.Controls.Add(_mode);

            Label rolesLabel = NewLabel("Roles", 12, 61, 76);
            membersGroup.Controls.Add(rolesLabel);
            _beams = NewCheckBox("Beams / girders", 92, 58, 126, true);
            _columns = NewCheckBox("Columns", 224, 58, 92, true);
            _braces = NewCheckBox("Braces", 322, 58, 84, true);
            _joists = NewCheckBox("Joists", 412, 58, 84, true);
            membersGroup.Controls.Add(_beams);
            membersGroup.Controls.Add(_columns);
            membersGroup.Controls.Add(_braces);
            membersGroup.Controls.Add(_joists);

            Label shapeLabel = NewLabel("Shape / name", 12, 94, 80);
            membersGroup.Controls.Add(shapeLabel);
            _shapeFilter = new TextBox { Location = new Point(96, 90), Size = new Size(466, 23), Text = _lastShapeFilter };
            membersGroup.Controls.Add(_shapeFilter);
            Label filterHint = NewLabel("Comma-separated contains filter, such as W14, HSS8, JOIST. Blank includes all.", 92, 114, 470);
            filterHint.ForeColor = SystemColors.GrayText;
            membersGroup.Controls.Add(filterHint);

            Label levelLabel = NewLabel("Host level", 12, 145, 76);
            membersGroup.Controls.Add(levelLabel);
            _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(92, 141), Size = new Size(220, 24) };
            // "All levels" fills index 0, and OnCreate maps that index to an empty LevelFilter
            // rather than passing the label text.
            _level.Items.Add("All levels");
            foreach (string level in levels) _level.Items.Add(level);
            _level.SelectedIndex = 0;
            membersGroup.Controls.Add(_level);

            _activeView = NewCheckBox("Limit to members intersecting the active view crop / section box", 92, 171, 450, true);
            membersGroup.Controls.Add(_activeView);
            // This default is only provisional: the OnSourceChanged call at the end of BuildLayout
            // overwrites it for the selected source.
            _ifcGeneric = NewCheckBox("Include IFC-style members categorized as Generic Models", 92, 194, 450, true);
            membersGroup.Controls.Add(_ifcGeneric);

            var geometryGroup = new GroupBox { Text = "Fireproofing geometry", Location = new Point(12, 346), Size = new Size(576, 162) };
            Controls.Add(geometryGroup);
            geometryGroup.Controls.Add(NewLabel("Thickness", 12, 28, 98));
            _thickness = new TextBox { Location = new Point(114, 24), Size = new Size(110, 23), Text = _lastThickness };
            geometryGroup.Controls.Add(_thickness);
            geometryGroup.Controls.Add(NewLabel("Use project units, e.g. 1 1/2\"", 236, 28, 250));

            geometryGroup.Controls.Add(NewLabel("End extension", 12, 58, 98));
            _endExtension = new TextBox { Location = new Point(114, 54), Size = new Size(110, 23), Text = _lastEndExtension };
            geometryGroup.Controls.Add(_endExtension);

            geometryGroup.Controls.Add(NewLabel("Coverage", 12, 88, 98));
            _coverage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(114, 84), Size = new Size(238, 24) };
            _coverage.Items.Add("Smart by member type (recommended)");
            _coverage.Items.Add("Follow member profile");
            _coverage.Items.Add("Rectangular box enclosure");
            // Item order must follow FireproofingCoverage, since the enum is cast to an index here
            // and back again in OnCreate.
            _coverage.SelectedIndex = (int)_lastCoverage;
            geometryGroup.Controls.Add(_coverage);

            geometryGroup.Controls.Add(NewLabel("Material", 12, 118, 98));
            _material = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(114, 114), Size = new Size(238, 24) };
            PopulateMaterials(document);
            geometryGroup.Controls.Add(_material);

            _shell = NewCheckBox("Attempt a hollow shell by subtracting the member (slower)", 365, 86, 196, false);
            _shell.Size = new Size(196, 45);
            geometryGroup.Controls.Add(_shell);

            _replace = NewCheckBox("Replace prior BrimeVo fireproofing for each successfully rebuilt member", 24, 519, 552, true);
            Controls.Add(_replace);
            _preview = NewCheckBox("Preview scope only — report what will be modeled and create nothing", 24, 543, 552, false);
            Controls.Add(_preview);

            Label riskLabel = NewLabel("Failed members keep their previous BrimeVo fireproofing.", 14, 581, 360);
            riskLabel.ForeColor = SystemColors.GrayText;
            Controls.Add(riskLabel);

            var create = new Button { Text = "Create", Location = new Point(408, 574), Size = new Size(82, 27) };
            create.Click += OnCreate;
            Controls.Add(create);
            var cancel = new Button { Text = "Cancel", Location = new Point(498, 574), Size = new Size(82, 27), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = create;
            CancelButton = cancel;

            // Called by hand because setting the initial selection happened before the handler was
            // attached, and _ifcGeneric now exists.
            OnSourceChanged(this, EventArgs.Empty);
        }

        private void PopulateMaterials(Document document)
        {
            // The fallback entry uses InvalidElementId, so selecting it passes no specific
            // material on to Options.MaterialId.
            var automatic = new MaterialChoice { Id = ElementId.InvalidElementId, Name = "By Category" };
            _material.Items.Add(automatic);
            if (document != null)
            {
                var materials = new List<MaterialChoice>();
                foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(Material)))
                {
                    Material material = element as Material;
                    if (material != null) materials.Add(new MaterialChoice { Id = material.Id, Name = material.Name });
                }
                // Materials are sorted by name, ignoring case, before being added, so the list
                // order does not depend on the collector's order.
                materials.Sort(delegate(MaterialChoice left, MaterialChoice right)
                {
                    return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
                });
                foreach (MaterialChoice material in materials) _material.Items.Add(material);
            }
            _material.SelectedIndex = 0;

            // Starts at 1 to skip By Category and stops at the first match, so with materials
            // "Concrete", "SFRM Gray" and "Sprayed Cement" sorted in that order, index 2 (SFRM
            // Gray) is chosen; with no match the selection stays on By Category.
            for (int i = 1; i < _material.Items.Count; i++)
            {
                MaterialChoice material = _material.Items[i] as MaterialChoice;
                if (material == null) continue;
                string upper = material.Name.ToUpperInvariant();
                if (upper.Contains("FIREPROOF") || upper.Contains("SFRM") || upper.Contains("SPRAY"))
                {
                    _material.SelectedIndex = i;
                    break;
                }
            }
        }

        private void OnSourceChanged(object sender, EventArgs e)
        {
            FireproofingSource source = _source.SelectedItem as FireproofingSource;
            if (source == null) return;
            // A linked non-IFC source, a linked IFC source or a host IFC source checks the box;
            // only a host source that is not IFC clears it, and each source change overwrites the
            // user's own choice.
            _ifcGeneric.Checked = !source.IsHost || source.IsIfc;
        }

        private void OnCreate(object sender, EventArgs e)
        {
            double thickness;
            // Thickness must be strictly positive, while the end extension below may be zero; a
            // failed parse and an out-of-range value give the same message.
            if (!TryParseLength(_thickness.Text, out thickness) || thickness <= 0.0)
            {
                MessageBox.Show(this, "Enter a fireproofing thickness greater than zero.", "Model Fireproofing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _thickness.Focus();
                return;
            }
            double extension;
            if (!TryParseLength(_endExtension.Text, out extension) || extension < 0.0)
            {
                MessageBox.Show(this, "Enter a non-negative end extension.", "Model Fireproofing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _endExtension.Focus();
                return;
            }
            // Role check boxes are tested only after both lengths pass, so the user fixes length
            // errors first.
            if (!_beams.Checked && !_columns.Checked && !_braces.Checked && !_joists.Checked)
            {
                MessageBox.Show(this, "Choose at least one member role.", "Model Fireproofing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var options = new FireproofingOptions();
            options.Source = _source.SelectedItem as FireproofingSource;
            options.MemberMode = (FireproofingMemberMode)_mode.SelectedIndex;
            options.IncludeBeams = _beams.Checked;
            options.IncludeColumns = _columns.Checked;
            options.IncludeBraces = _braces.Checked;
            options.IncludeJoists = _joists.Checked;
            options.IncludeIfcGenericModels = _ifcGeneric.Checked;
            options.ActiveViewOnly = _activeView.Checked;
            options.ShapeFilter = _shapeFilter.Text.Trim();
            // An index of 0 or less covers both "All levels" and having no selection, and both
            // become an empty filter.
            options.LevelFilter = _level.SelectedIndex <= 0 ? string.Empty : _level.SelectedItem.ToString();
            options.ThicknessFeet = thickness;
            options.EndExtensionFeet = extension;
            options.Coverage = (FireproofingCoverage)_coverage.SelectedIndex;
            MaterialChoice material = _material.SelectedItem as MaterialChoice;
            options.MaterialId = material == null ? ElementId.InvalidElementId : material.Id;
            options.SubtractMember = _shell.Checked;
            options.ReplacePrevious = _replace.Checked;
            options.DiagnosticOnly = _preview.Checked;
            Options = options;
            // The trimmed text is stored rather than the parsed feet value, so the next dialog
            // shows exactly what the user typed, units included.
            _lastThickness = _thickness.Text.Trim();
            _lastEndExtension = _endExtension.Text.Trim();
            _lastShapeFilter = options.ShapeFilter;
            _lastCoverage = options.Coverage;
            DialogResult = DialogResult.OK;
            // Close is called after DialogResult is set, so the caller sees OK however the form
            // was shown.
            Close();
        }

        /// <summary>
        /// Returns a length in feet, trying the project's own unit formatting first and then
        /// reading a bare number as inches; empty or whitespace text fails at once with feet set to
        /// 0.
        /// </summary>
        private bool TryParseLength(string text, out double feet)
        {
            feet = 0.0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                // Revit's internal length unit is feet, so a successful parse here needs no
                // conversion; any exception from the parse is swallowed and the inch fallback runs
                // instead.
                if (_units != null && UnitFormatUtils.TryParse(_units, SpecTypeId.Length, text.Trim(), out feet)) return true;
            }
            catch { }
            double inches;
            // All trailing double quotes are trimmed and the rest is read as inches in the current
            // culture, so "18\"" gives 18 / 12 = 1.5 feet, while a mixed fraction such as "1 1/2"
            // fails here.
            if (double.TryParse(text.Trim().TrimEnd('"'), out inches))
            {
                feet = inches / 12.0;
                return true;
            }
            return false;
        }

        private static Label NewLabel(string text, int x, int y, int width)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, 20) };
        }

        private static CheckBox NewCheckBox(string text, int x, int y, int width, bool value)
        {
            return new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(width, 22), Checked = value };
        }

        /// <summary>
        /// ToString returns Name so the material list shows names while OnCreate reads the element
        /// id from the selected item.
        /// </summary>
        private class MaterialChoice
        {
            public ElementId Id;
            public string Name;
            public override string ToString() { return Name; }
        }
    }
}
