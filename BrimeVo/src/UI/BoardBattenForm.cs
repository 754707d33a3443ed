/*
 * Collects board-and-batten settings in a fixed dialog and, on Create, turns them into a
 * BoardBattenOptions value exposed through Options. Length boxes accept text in the document's
 * project units and fall back to plain inch numbers; every value is converted to feet before
 * validation. Combo positions map straight onto option values, such as the layout enum, the finish
 * side and whether walls are picked later. The material list is filled from the document's
 * materials. The last accepted width, projection and spacing are kept in static fields and reused
 * as defaults the next time the dialog opens.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BrimeVo.Core;

namespace BrimeVo.UI
{
    /// <summary>Wall-local board-and-batten dialog.</summary>
    public sealed class BoardBattenForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Project units from the document, which ParseLength uses to read typed lengths in the
        /// project's length format.
        /// </summary>
        private readonly Units _units;
        /// <summary>
        /// Set only by a successful Create, so it is null after Cancel.
        /// </summary>
        public BrimeVo.Core.BoardBattenOptions Options { get; private set; }
        private readonly ComboBox _selection = new ComboBox();
        private readonly ComboBox _side = new ComboBox();
        private readonly ComboBox _layout = new ComboBox();
        private readonly ComboBox _material = new ComboBox();
        private readonly TextBox _width = new TextBox();
        private readonly TextBox _depth = new TextBox();
        private readonly TextBox _spacing = new TextBox();
        private readonly TextBox _bottom = new TextBox();
        private readonly TextBox _top = new TextBox();
        private readonly CheckBox _replace = new CheckBox();
        private readonly CheckBox _preview = new CheckBox();
        private readonly CheckBox _continuous = new CheckBox();
        /// <summary>
        /// Static, so the last accepted width, projection and spacing carry over to later instances
        /// in the same process. The bottom and top trims always restart at 0".
        /// </summary>
        private static string _lastWidth = "1 1/2\"";
        private static string _lastDepth = "3/4\"";
        private static string _lastSpacing = "16\"";

        /// <summary>
        /// The units are read before the layout is built. The selected-wall count only labels the
        /// first walls option and chooses the default.
        /// </summary>
        public BoardBattenForm(Document document, int selectedWalls)
        {
            _units = document.GetUnits();
            BuildLayout(document, selectedWalls);
            BrimeVoTheme.Apply(this, "BoardBatten32.png");
        }

        private void BuildLayout(Document document, int selectedWalls)
        {
            Text = "Board & Batten";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(586, 482);

            Label intro = LabelAt("Place vertical battens on straight host walls. Strips stop at door and window cutouts, then continue above the opening.", 14, 10, 552, 36);
            Controls.Add(intro);

            GroupBox wallGroup = GroupAt("Walls and side", 12, 49, 562, 116);
            Controls.Add(wallGroup);
            wallGroup.Controls.Add(LabelAt("Walls", 12, 28, 112, 22));
            SetupCombo(_selection, 128, 25, 418);
            // Index 0 uses the current selection and index 1 means picking walls later
            // (PickWalls). With no walls selected, the picking option is preselected.
            _selection.Items.Add("Use selected walls (" + selectedWalls + ")");
            _selection.Items.Add("Pick walls after clicking Create");
            _selection.SelectedIndex = selectedWalls > 0 ? 0 : 1;
            wallGroup.Controls.Add(_selection);
            wallGroup.Controls.Add(LabelAt("Finish side", 12, 58, 112, 22));
            SetupCombo(_side, 128, 55, 208);
            // OnCreate maps index 0 to Exterior and any other index to Interior.
            _side.Items.Add("Exterior siding face");
            _side.Items.Add("Interior finish face");
            _side.SelectedIndex = 0;
            wallGroup.Controls.Add(_side);
            wallGroup.Controls.Add(LabelAt("Exterior is typical for siding.", 348, 58, 202, 22));
            _continuous.Text = "Align parallel selected walls as one continuous facade (recommended)";
            _continuous.Location = new System.Drawing.Point(128, 84);
            _continuous.Size = new System.Drawing.Size(418, 22);
            _continuous.Checked = true;
            wallGroup.Controls.Add(_continuous);

            GroupBox layoutGroup = GroupAt("Batten layout", 12, 173, 562, 125);
            Controls.Add(layoutGroup);
            layoutGroup.Controls.Add(LabelAt("Start logic", 12, 27, 112, 22));
            SetupCombo(_layout, 128, 24, 418);
            // Item order must follow the numeric order of BattenLayout, because OnCreate casts the
            // selected index directly to that enum.
            _layout.Items.Add("Center-out - batten at wall center, work outward");
            _layout.Items.Add("Start at left edge");
            _layout.Items.Add("Start at right edge");
            _layout.Items.Add("Equal edge margins at the requested spacing");
            _layout.SelectedIndex = 0;
            layoutGroup.Controls.Add(_layout);
            layoutGroup.Controls.Add(LabelAt("Center spacing", 12, 58, 112, 22));
            SetupBox(_spacing, 128, 55, 108, _lastSpacing);
            layoutGroup.Controls.Add(_spacing);
            layoutGroup.Controls.Add(LabelAt("Batten center-to-center; accepts project units.", 247, 58, 300, 22));
            layoutGroup.Controls.Add(LabelAt("Continuous mode creates one shared grid for upper, lower, and projecting parallel walls. Openings still clip each wall.", 12, 85, 530, 34));

            GroupBox sizeGroup = GroupAt("Strip size and vertical extent", 12, 306, 562, 118);
            Controls.Add(sizeGroup);
            sizeGroup.Controls.Add(LabelAt("Width", 12, 29, 72, 22));
            SetupBox(_width, 90, 25, 102, _lastWidth);
            sizeGroup.Controls.Add(_width);
            sizeGroup.Controls.Add(LabelAt("Projection", 204, 29, 80, 22));
            SetupBox(_depth, 286, 25, 102, _lastDepth);
            sizeGroup.Controls.Add(_depth);
            sizeGroup.Controls.Add(LabelAt("out from wall", 394, 29, 145, 22));
            sizeGroup.Controls.Add(LabelAt("Bottom trim", 12, 62, 72, 22));
            SetupBox(_bottom, 90, 58, 102, "0\"");
            sizeGroup.Controls.Add(_bottom);
            sizeGroup.Controls.Add(LabelAt("Top trim", 204, 62, 80, 22));
            SetupBox(_top, 286, 58, 102, "0\"");
            sizeGroup.Controls.Add(_top);
            sizeGroup.Controls.Add(LabelAt("Material", 12, 91, 72, 22));
            SetupCombo(_material, 90, 88, 456);
            PopulateMaterials(document);
            sizeGroup.Controls.Add(_material);

            _replace.Text = "Replace this tool's previous battens on each successful wall";
            _replace.Location = new System.Drawing.Point(20, 434);
            _replace.Size = new System.Drawing.Size(360, 22);
            _replace.Checked = true;
            Controls.Add(_replace);
            _preview.Text = "Preview only";
            _preview.Location = new System.Drawing.Point(20, 457);
            _preview.Size = new System.Drawing.Size(180, 22);
            Controls.Add(_preview);

            Button create = new Button { Text = "Create", Location = new System.Drawing.Point(390, 450), Size = new System.Drawing.Size(82, 27) };
            create.Click += OnCreate;
            Controls.Add(create);
            Button cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(480, 450), Size = new System.Drawing.Size(82, 27), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>
        /// All five lengths must parse. Width and projection must be above zero, spacing strictly
        /// greater than width so that centre spacing exceeds one batten, and both trims zero or
        /// more. The || chain stops at the first failure, and one shared message covers every case.
        /// Example: 1 1/2" width (0.125 ft) with 16" spacing (about 1.333 ft) passes, while 1 1/2"
        /// spacing fails.
        /// </summary>
        private void OnCreate(object sender, EventArgs e)
        {
            double width; double depth; double spacing; double bottom; double top;
            if (!ParseLength(_width.Text, out width) || width <= 0 || !ParseLength(_depth.Text, out depth) || depth <= 0 ||
                !ParseLength(_spacing.Text, out spacing) || spacing <= width || !ParseLength(_bottom.Text, out bottom) || bottom < 0 ||
                !ParseLength(_top.Text, out top) || top < 0)
            {
                MessageBox.Show(this, "Enter positive width and projection, center spacing greater than width, and non-negative top/bottom trims. Use project units.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Both a null selection and "By Category" produce InvalidElementId.
            MaterialChoice material = _material.SelectedItem as MaterialChoice;
            Options = new BrimeVo.Core.BoardBattenOptions
            {
                WidthFeet = width,
                DepthFeet = depth,
                SpacingFeet = spacing,
                BottomOffsetFeet = bottom,
                TopOffsetFeet = top,
                Layout = (BattenLayout)_layout.SelectedIndex,
                Side = _side.SelectedIndex == 0 ? ShellLayerType.Exterior : ShellLayerType.Interior,
                MaterialId = material == null ? ElementId.InvalidElementId : material.Id,
                ReplacePrevious = _replace.Checked,
                PreviewOnly = _preview.Checked,
                PickWalls = _selection.SelectedIndex == 1,
                AlignAcrossWalls = _continuous.Checked
            };
            // Only text that passed validation is remembered, stored trimmed as typed rather than
            // as converted feet.
            _lastWidth = _width.Text.Trim(); _lastDepth = _depth.Text.Trim(); _lastSpacing = _spacing.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Converts text to feet. It first tries Revit's parser with the project units and the
        /// length spec, swallowing any exception; Revit's internal length unit is feet. If that
        /// fails, the text without trailing double quotes is read as a number of inches, so "18"
        /// gives 1.5 ft. Blank text is rejected before either attempt. On false, callers ignore
        /// feet.
        /// </summary>
        private bool ParseLength(string text, out double feet)
        {
            feet = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, text.Trim(), out feet))
                    return true;
            }
            catch { }
            double inches;
            if (double.TryParse(text.Trim().TrimEnd('"'), out inches)) { feet = inches / 12.0; return true; }
            return false;
        }

        /// <summary>
        /// "By Category", with InvalidElementId, is always first and selected by default. Every
        /// Material in the document follows, sorted by name ignoring case so the order does not
        /// depend on collector order.
        /// </summary>
        private void PopulateMaterials(Document document)
        {
            _material.Items.Add(new MaterialChoice { Id = ElementId.InvalidElementId, Name = "By Category" });
            List<MaterialChoice> materials = new List<MaterialChoice>();
            foreach (Material material in new FilteredElementCollector(document).OfClass(typeof(Material)))
                materials.Add(new MaterialChoice { Id = material.Id, Name = material.Name });
            materials.Sort(delegate(MaterialChoice a, MaterialChoice b) { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            foreach (MaterialChoice choice in materials) _material.Items.Add(choice);
            _material.SelectedIndex = 0;
        }

        /// <summary>
        /// ToString returns Name so the combo displays it, while Id is read back on Create.
        /// </summary>
        private sealed class MaterialChoice
        {
            public ElementId Id;
            public string Name;
            public override string ToString() { return Name; }
        }

        private static GroupBox GroupAt(string text, int x, int y, int w, int h)
        {
            return new GroupBox { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, h) };
        }

        private static Label LabelAt(string text, int x, int y, int w, int h)
        {
            return new Label { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, h) };
        }

        /// <summary>
        /// DropDownList prevents free text, so SelectedIndex always refers to one of the added
        /// items, which the index-based mappings in OnCreate rely on.
        /// </summary>
        private static void SetupCombo(ComboBox box, int x, int y, int w)
        {
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Location = new System.Drawing.Point(x, y);
            box.Size = new System.Drawing.Size(w, 24);
        }

        /// <summary>
        /// Positions a text box and sets its starting text, either a remembered value or a fixed
        /// default.
        /// </summary>
        private static void SetupBox(TextBox box, int x, int y, int w, string value)
        {
            box.Location = new System.Drawing.Point(x, y);
            box.Size = new System.Drawing.Size(w, 23);
            box.Text = value;
        }
    }
}
