/*
 * Collects king stud settings for a Revit document in a modal WinForms dialog and returns them as
 * a KingStudOptions object. The constructor builds every control first. It then restores the
 * settings kept in static fields from the last successful Create, and those restores fire the
 * handlers that load levels and door types for the chosen source through KingStudService. Door
 * types live in one full list whose Ticked flags hold the selection, and a second list mirrors
 * only the rows the text filter shows. Create checks every length, and only when all pass does it
 * fill Options, save the remembered settings and close with OK.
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
    public class KingStudForm : Form
    {
        /// <summary>
        /// Remembered settings are shared by every instance for the life of the process. Only a
        /// successful Create writes them, and the next dialog reads them back in RestoreLastUsed
        /// and as the starting text of its boxes. Cancel leaves them unchanged.
        /// </summary>
        private static string _lastSourceKey = "HOST";
        private static KingStudDoorMode _lastMode = KingStudDoorMode.CheckedDoorTypes;
        private static KingStudWallMode _lastWallMode = KingStudWallMode.FramedOnly;
        private static KingStudDepthMode _lastDepthMode = KingStudDepthMode.WallCore;
        private static KingStudHeightMode _lastHeightMode = KingStudHeightMode.NextLevel;
        private static KingStudAnchorMode _lastAnchorMode = KingStudAnchorMode.Auto;
        private static string _lastStudWidth = "1 5/8\"";
        private static string _lastCustomDepth = "3 5/8\"";
        private static string _lastClearance = "0\"";
        private static string _lastBottomInset = "0\"";
        private static string _lastTopInset = "0\"";
        private static int _lastStudCount = 1;
        private static bool _lastActiveView = true;
        private static bool _lastReplace = true;

        private readonly Document _host;
        private readonly Units _units;
        private readonly IList<KingStudSource> _sources;
        /// <summary>
        /// Holds every door type for the current source. Each type's Ticked flag is the selection,
        /// and it is kept even while the filter hides the row.
        /// </summary>
        private readonly List<KingStudDoorType> _allTypes = new List<KingStudDoorType>();
        /// <summary>
        /// Holds only the types the filter shows, in the same order as the checked list's rows, so
        /// a row index from ItemCheck maps straight to its type.
        /// </summary>
        private readonly List<KingStudDoorType> _shownTypes = new List<KingStudDoorType>();

        private ComboBox _source, _mode, _wallMode, _level;
        private CheckBox _activeView, _ifcGeneric;
        private TextBox _typeFilter;
        private CheckedListBox _doorTypes;
        private Label _typeCount;
        private TextBox _studWidth;
        private ComboBox _depthMode, _heightMode, _anchorMode;
        private TextBox _customDepth;
        private NumericUpDown _studCount;
        private TextBox _clearance, _bottomInset, _topInset;
        private ComboBox _material;
        private CheckBox _replace, _preview;

        /// <summary>
        /// Starts as a default object and is replaced only when Create passes validation, so a
        /// caller gets defaults rather than null after Cancel.
        /// </summary>
        public KingStudOptions Options { get; private set; }

        public KingStudForm(Document host, IList<KingStudSource> sources)
        {
            _host = host;
            // With no host document the units stay null, which sends every length through the
            // plain inch fallback in TryParseLength.
            _units = host == null ? null : host.GetUnits();
            // A null source list becomes empty, leaving the source combo with no items and passing
            // a null source to every load call.
            _sources = sources ?? new List<KingStudSource>();
            Options = new KingStudOptions();
            // Controls must exist before RestoreLastUsed writes into them and before its handler
            // calls load levels and door types. The theme is applied last, over the finished
            // layout.
            BuildLayout();
            RestoreLastUsed();
            BrimeVoTheme.Apply(this, "KingStud32.png");
        }

        private void BuildLayout()
        {
            Text = "Model King Studs";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(690, 815);
            Font = SystemFonts.MessageBoxFont;

            var header = NewLabel("Create traceable, full-height king studs from host or linked doors—no external family required.",
                14, 11, 660);
            Controls.Add(header);

            BuildSourceGroup(42);
            BuildScopeGroup(116);
            BuildDoorTypesGroup(228);
            BuildGeometryGroup(470);

            _replace = NewCheckBox("Replace prior BrimeVo king studs only after each doorway rebuild succeeds", 24, 720, 640, true);
            Controls.Add(_replace);
            _preview = NewCheckBox("Preview scope only — report what will be modeled and create nothing", 24, 744, 640, false);
            Controls.Add(_preview);

            var note = NewLabel("Defaults exclude suspicious door types and non-framed walls.", 14, 778, 470);
            note.ForeColor = SystemColors.GrayText;
            Controls.Add(note);

            // The Create button has no DialogResult of its own, so a failed check in OnCreate
            // keeps the dialog open. OnCreate sets OK itself on success.
            var ok = new Button();
            ok.Text = "Create";
            ok.Location = new Point(498, 771);
            ok.Size = new Size(82, 28);
            ok.Click += OnCreate;
            Controls.Add(ok);

            var cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(588, 771);
            cancel.Size = new Size(82, 28);
            // Cancel closes the dialog without running OnCreate, so Options and the remembered
            // settings stay as they were.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // Enter runs OnCreate and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void BuildSourceGroup(int y)
        {
            GroupBox g = NewGroup("Door source", 12, y, 666, 66);
            Controls.Add(g);
            g.Controls.Add(NewLabel("Model", 12, 27, 78));
            _source = new ComboBox();
            _source.DropDownStyle = ComboBoxStyle.DropDownList;
            _source.Location = new Point(92, 23);
            _source.Size = new Size(558, 24);
            foreach (KingStudSource source in _sources) _source.Items.Add(source);
            // The first source is selected before the handler is attached, so nothing loads here;
            // RestoreLastUsed triggers the first load.
            if (_source.Items.Count > 0) _source.SelectedIndex = 0;
            _source.SelectedIndexChanged += OnSourceChanged;
            g.Controls.Add(_source);
        }

        private void BuildScopeGroup(int y)
        {
            GroupBox g = NewGroup("Scope and eligibility", 12, y, 666, 104);
            Controls.Add(g);
            g.Controls.Add(NewLabel("Selection", 12, 28, 78));
            // Item order must follow the KingStudDoorMode values, because OnCreate casts the
            // selected index straight to that enum and RestoreLastUsed casts it back. The third
            // item, index 2, is what OnModeChanged treats as picking doors.
            _mode = NewCombo(92, 24, 250);
            _mode.Items.Add("Checked door types");
            _mode.Items.Add("Only checked types without BrimeVo king studs");
            _mode.Items.Add("Pick specific doors after clicking Create");
            _mode.SelectedIndexChanged += OnModeChanged;
            g.Controls.Add(_mode);

            g.Controls.Add(NewLabel("Walls", 356, 28, 52));
            // As with selection, the order of these items has to follow KingStudWallMode.
            _wallMode = NewCombo(410, 24, 240);
            _wallMode.Items.Add("Framed / non-masonry only");
            _wallMode.Items.Add("All wall-hosted doors");
            _wallMode.Items.Add("All selected door elements");
            g.Controls.Add(_wallMode);

            g.Controls.Add(NewLabel("Level", 12, 58, 78));
            // LoadLevels fills this combo whenever the source changes, with All levels at index 0.
            _level = NewCombo(92, 54, 250);
            g.Controls.Add(_level);
            _activeView = NewCheckBox("Limit to active view crop / section box", 356, 55, 294, true);
            g.Controls.Add(_activeView);
            // OnSourceChanged overwrites this box to match the source's IsIfc flag, and every
            // change to it reloads the door types.
            _ifcGeneric = NewCheckBox("Include IFC-style doors categorized as Generic Models", 92, 79, 400, false);
            _ifcGeneric.CheckedChanged += OnIfcChanged;
            g.Controls.Add(_ifcGeneric);
        }

        private void BuildDoorTypesGroup(int y)
        {
            GroupBox g = NewGroup("Door types to include", 12, y, 666, 234);
            Controls.Add(g);
            g.Controls.Add(NewLabel("Filter", 12, 28, 48));
            _typeFilter = new TextBox();
            _typeFilter.Location = new Point(62, 24);
            _typeFilter.Size = new Size(270, 23);
            _typeFilter.TextChanged += OnTypeFilterChanged;
            g.Controls.Add(_typeFilter);
            Button recommended = NewButton("Recommended", 346, 23, 98);
            recommended.Click += OnRecommended;
            g.Controls.Add(recommended);
            Button all = NewButton("All", 450, 23, 82);
            all.Click += OnAll;
            g.Controls.Add(all);
            Button none = NewButton("None", 538, 23, 82);
            none.Click += OnNone;
            g.Controls.Add(none);

            _doorTypes = new CheckedListBox();
            _doorTypes.Location = new Point(12, 54);
            _doorTypes.Size = new Size(638, 150);
            // CheckOnClick ticks a row on the first click. OnTypeCheck then stores the tick in
            // that row's KingStudDoorType.
            _doorTypes.CheckOnClick = true;
            _doorTypes.IntegralHeight = false;
            _doorTypes.ItemCheck += OnTypeCheck;
            g.Controls.Add(_doorTypes);
            _typeCount = NewLabel(string.Empty, 12, 208, 620);
            _typeCount.ForeColor = SystemColors.GrayText;
            g.Controls.Add(_typeCount);
        }

        private void BuildGeometryGroup(int y)
        {
            GroupBox g = NewGroup("King stud geometry", 12, y, 666, 238);
            Controls.Add(g);
            g.Controls.Add(NewLabel("Stud width", 12, 29, 94));
            // The boxes start from the remembered text, and RestoreLastUsed writes the same text
            // again.
            _studWidth = NewText(_lastStudWidth, 108, 25, 100);
            g.Controls.Add(_studWidth);
            g.Controls.Add(NewLabel("Stud depth", 228, 29, 78));
            // Index 2, Custom, is the only mode that enables the custom depth box and makes its
            // value required in OnCreate.
            _depthMode = NewCombo(308, 25, 190);
            _depthMode.Items.Add("Auto — wall core");
            _depthMode.Items.Add("Full wall thickness");
            _depthMode.Items.Add("Custom");
            _depthMode.SelectedIndexChanged += OnDepthChanged;
            g.Controls.Add(_depthMode);
            _customDepth = NewText(_lastCustomDepth, 508, 25, 92);
            g.Controls.Add(_customDepth);

            g.Controls.Add(NewLabel("Studs per jamb", 12, 63, 94));
            _studCount = new NumericUpDown();
            _studCount.Location = new Point(108, 59);
            _studCount.Size = new Size(100, 23);
            // The range is one to four studs per jamb, and remembered counts are clamped to it on
            // restore.
            _studCount.Minimum = 1;
            _studCount.Maximum = 4;
            g.Controls.Add(_studCount);
            g.Controls.Add(NewLabel("Jamb clearance", 228, 63, 94));
            _clearance = NewText(_lastClearance, 324, 59, 100);
            g.Controls.Add(_clearance);
            var studExplain = NewLabel("Each jamb receives the selected number of adjacent rectangular studs.", 438, 61, 210);
            studExplain.ForeColor = SystemColors.GrayText;
            studExplain.Size = new Size(210, 36);
            g.Controls.Add(studExplain);

            g.Controls.Add(NewLabel("Vertical extent", 12, 103, 94));
            _heightMode = NewCombo(108, 99, 200);
            _heightMode.Items.Add("Next source level above");
            _heightMode.Items.Add("Source wall extents");
            g.Controls.Add(_heightMode);
            g.Controls.Add(NewLabel("Bottom offset", 320, 103, 86));
            _bottomInset = NewText(_lastBottomInset, 408, 99, 72);
            g.Controls.Add(_bottomInset);
            g.Controls.Add(NewLabel("Top setback", 488, 103, 82));
            _topInset = NewText(_lastTopInset, 572, 99, 72);
            g.Controls.Add(_topInset);

            g.Controls.Add(NewLabel("Door anchor", 12, 141, 94));
            // The order of these items must follow KingStudAnchorMode, since the index is cast to
            // that enum.
            _anchorMode = NewCombo(108, 137, 536);
            _anchorMode.Items.Add("Auto — exact wall opening first");
            _anchorMode.Items.Add("Family origin is opening center");
            _anchorMode.Items.Add("Family origin is one jamb — hand direction");
            _anchorMode.Items.Add("Family origin is one jamb — opposite hand");
            g.Controls.Add(_anchorMode);
            g.Controls.Add(NewLabel("Material", 12, 179, 94));
            _material = NewCombo(108, 175, 316);
            PopulateMaterials();
            g.Controls.Add(_material);
            var materialNote = NewLabel("Auto reads the exact wall cutout; jamb modes provide a deterministic family override.",
                108, 204, 530);
            materialNote.ForeColor = SystemColors.GrayText;
            g.Controls.Add(materialNote);
        }

        private void RestoreLastUsed()
        {
            // Each remembered enum is used as a list index, so its value has to lie within its
            // combo's items.
            SelectSource(_lastSourceKey);
            _mode.SelectedIndex = (int)_lastMode;
            _wallMode.SelectedIndex = (int)_lastWallMode;
            _depthMode.SelectedIndex = (int)_lastDepthMode;
            _heightMode.SelectedIndex = (int)_lastHeightMode;
            _anchorMode.SelectedIndex = (int)_lastAnchorMode;
            _studWidth.Text = _lastStudWidth;
            _customDepth.Text = _lastCustomDepth;
            _clearance.Text = _lastClearance;
            _bottomInset.Text = _lastBottomInset;
            _topInset.Text = _lastTopInset;
            // Clamps the remembered count into the control's range, because setting Value outside
            // Minimum and Maximum throws. For example, a stored 7 becomes 4 and a stored 0 becomes
            // 1.
            _studCount.Value = Math.Max(_studCount.Minimum, Math.Min(_studCount.Maximum, _lastStudCount));
            _activeView.Checked = _lastActiveView;
            _replace.Checked = _lastReplace;
            // Called directly because SelectSource raises SelectedIndexChanged only when the index
            // actually moves, and the first source was already selected during layout. The depth
            // and mode calls repeat what their index change events did, so the enabled states
            // match the restored choices.
            OnSourceChanged(this, EventArgs.Empty);
            OnDepthChanged(this, EventArgs.Empty);
            OnModeChanged(this, EventArgs.Empty);
        }

        private void SelectSource(string key)
        {
            // Compares StableKey exactly and case-sensitively, and skips any item that is not a
            // KingStudSource.
            for (int i = 0; i < _source.Items.Count; i++)
            {
                var item = _source.Items[i] as KingStudSource;
                if (item != null && string.Equals(item.StableKey, key, StringComparison.Ordinal))
                {
                    _source.SelectedIndex = i;
                    return;
                }
            }
            // When the remembered source no longer exists, the first source is selected instead.
            if (_source.Items.Count > 0) _source.SelectedIndex = 0;
        }

        private void OnSourceChanged(object sender, EventArgs e)
        {
            KingStudSource source = _source.SelectedItem as KingStudSource;
            // The IFC box follows the source. Changing it fires OnIfcChanged, which reloads the
            // door types, and LoadDoorTypes below runs again anyway.
            _ifcGeneric.Checked = source != null && source.IsIfc;
            LoadLevels(source);
            LoadDoorTypes(source);
        }

        private void OnIfcChanged(object sender, EventArgs e)
        {
            LoadDoorTypes(_source.SelectedItem as KingStudSource);
        }

        private void LoadLevels(KingStudSource source)
        {
            // Keeps the chosen level across sources by its text. If the new source lists the same
            // name it stays selected; otherwise the selection returns to All levels at index 0.
            string previous = _level.SelectedItem == null ? null : _level.SelectedItem.ToString();
            _level.Items.Clear();
            _level.Items.Add("All levels");
            foreach (string level in KingStudService.CollectLevelNames(source)) _level.Items.Add(level);
            int index = string.IsNullOrEmpty(previous) ? -1 : _level.Items.IndexOf(previous);
            _level.SelectedIndex = index >= 0 ? index : 0;
        }

        private void LoadDoorTypes(KingStudSource source)
        {
            _allTypes.Clear();
            // Discards the previous source's types. The new list and its Ticked flags come from
            // KingStudService, and the IFC box decides whether Generic Models are included.
            _allTypes.AddRange(KingStudService.CollectDoorTypes(source, _ifcGeneric.Checked));
            RefillTypes();
        }

        private void RefillTypes()
        {
            // Rebuilds the rows from _allTypes, matching the trimmed filter anywhere in
            // DisplayName regardless of case. An empty filter shows every type.
            string filter = (_typeFilter.Text ?? string.Empty).Trim();
            _doorTypes.Items.Clear();
            _shownTypes.Clear();
            // The totals count every ticked type, hidden or not, because Create includes hidden
            // ticked types too. For example, three ticked types with 4, 2 and 6 doors report 3
            // types and 12 instances even if the filter shows only one of them.
            int ticked = 0;
            int instances = 0;
            foreach (KingStudDoorType type in _allTypes)
            {
                if (type.Ticked) { ticked++; instances += type.Count; }
                if (filter.Length > 0 && type.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                _shownTypes.Add(type);
                _doorTypes.Items.Add(type, type.Ticked);
            }
            _typeCount.Text = ticked + " of " + _allTypes.Count + " type(s) selected — " + instances
                + " door instance(s) before wall/view filters.";
        }

        private void OnTypeFilterChanged(object sender, EventArgs e) { RefillTypes(); }

        private void OnTypeCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the row's state changes, so the new state is read from
            // NewValue rather than from the list. The bounds check skips an index with no matching
            // type.
            if (e.Index < 0 || e.Index >= _shownTypes.Count) return;
            _shownTypes[e.Index].Ticked = e.NewValue == CheckState.Checked;
            UpdateTypeCount();
        }

        private void UpdateTypeCount()
        {
            // Gives the same totals as RefillTypes without rebuilding the rows.
            int ticked = 0, instances = 0;
            foreach (KingStudDoorType type in _allTypes)
                if (type.Ticked) { ticked++; instances += type.Count; }
            _typeCount.Text = ticked + " of " + _allTypes.Count + " type(s) selected — " + instances
                + " door instance(s) before wall/view filters.";
        }

        /// <summary>
        /// Mode 0 ticks only recommended types, 1 ticks all, and any other value, such as the 2
        /// from None, clears all. It acts on every type, including ones the filter hides, and then
        /// rebuilds the rows.
        /// </summary>
        private void SetTicks(int mode)
        {
            foreach (KingStudDoorType type in _allTypes)
                type.Ticked = mode == 1 || (mode == 0 && type.Recommended);
            RefillTypes();
        }

        private void OnRecommended(object sender, EventArgs e) { SetTicks(0); }
        private void OnAll(object sender, EventArgs e) { SetTicks(1); }
        private void OnNone(object sender, EventArgs e) { SetTicks(2); }

        private void OnModeChanged(object sender, EventArgs e)
        {
            // Index 2 is Pick specific doors. There the type list and filter are disabled because
            // doors are chosen after Create, though ticked types are still passed on.
            bool typed = _mode.SelectedIndex != 2;
            _doorTypes.Enabled = typed;
            _typeFilter.Enabled = typed;
        }

        private void OnDepthChanged(object sender, EventArgs e)
        {
            // The custom depth box is editable only in Custom mode, index 2.
            _customDepth.Enabled = _depthMode.SelectedIndex == 2;
        }

        private class MaterialChoice
        {
            /// <summary>
            /// Pairs a material id with its name; ToString supplies the text the combo shows.
            /// </summary>
            public ElementId Id;
            public string Name;
            public override string ToString() { return Name; }
        }

        private void PopulateMaterials()
        {
            // Index 0, By Category, carries InvalidElementId. It stays selected when the host is
            // null or when no name matches below.
            _material.Items.Add(new MaterialChoice { Id = ElementId.InvalidElementId, Name = "By Category" });
            if (_host == null) { _material.SelectedIndex = 0; return; }
            var materials = new List<MaterialChoice>();
            foreach (Element element in new FilteredElementCollector(_host).OfClass(typeof(Material)))
            {
                Material material = element as Material;
                if (material == null) continue;
                materials.Add(new MaterialChoice { Id = material.Id, Name = material.Name });
            }
            // Materials are sorted by name, ignoring case, before they are added, so the default
            // chosen below is the first match in alphabetical order.
            materials.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            foreach (MaterialChoice material in materials) _material.Items.Add(material);
            _material.SelectedIndex = 0;
            // Starts at 1 to skip By Category and selects the first material whose upper-cased
            // name contains METAL, STEEL or STUD. For example, Concrete, Gypsum and Metal Stud
            // Layer give Metal Stud Layer; with none of those words By Category stays selected.
            for (int i = 1; i < _material.Items.Count; i++)
            {
                MaterialChoice item = _material.Items[i] as MaterialChoice;
                string name = item == null ? string.Empty : item.Name.ToUpperInvariant();
                if (name.Contains("METAL") || name.Contains("STEEL") || name.Contains("STUD"))
                {
                    _material.SelectedIndex = i;
                    break;
                }
            }
        }

        private void OnCreate(object sender, EventArgs e)
        {
            // The selection combo's index becomes the mode. With Pick specific an empty type set
            // is allowed, since doors are picked later.
            KingStudDoorMode mode = (KingStudDoorMode)_mode.SelectedIndex;
            HashSet<string> included = new HashSet<string>();
            // Ticked types are read from _allTypes, so types hidden by the filter still count.
            foreach (KingStudDoorType type in _allTypes) if (type.Ticked) included.Add(type.Key);
            if (mode != KingStudDoorMode.PickSpecific && included.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one door type, or choose Pick specific doors.",
                    "Model King Studs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            double studWidth, customDepth, clearance, bottom, top;
            // Each check returns early on failure and focuses the bad box. No options or
            // remembered settings change until every value parses. Outside Custom depth mode the
            // custom depth box is disabled and only a fallback, so text there that does not parse
            // leaves the default depth instead of stopping Create.
            if (!PositiveLength(_studWidth, "Enter a stud width greater than zero.", out studWidth)) return;
            if (_depthMode.SelectedIndex != 2 && !(TryParseLength(_customDepth.Text, out customDepth) && customDepth > 0))
                customDepth = new KingStudOptions().CustomDepthFeet;
            else if (!PositiveLength(_customDepth, "Enter a custom stud depth greater than zero.", out customDepth)) return;
            if (!NonNegativeLength(_clearance, "Enter a non-negative jamb clearance.", out clearance)) return;
            if (!NonNegativeLength(_bottomInset, "Enter a non-negative bottom inset.", out bottom)) return;
            if (!NonNegativeLength(_topInset, "Enter a non-negative top inset.", out top)) return;

            KingStudOptions options = new KingStudOptions();
            options.Source = _source.SelectedItem as KingStudSource;
            options.DoorMode = mode;
            options.WallMode = (KingStudWallMode)_wallMode.SelectedIndex;
            options.DepthMode = (KingStudDepthMode)_depthMode.SelectedIndex;
            options.HeightMode = (KingStudHeightMode)_heightMode.SelectedIndex;
            options.AnchorMode = (KingStudAnchorMode)_anchorMode.SelectedIndex;
            options.IncludedTypeKeys = included;
            options.ActiveViewOnly = _activeView.Checked;
            options.IncludeIfcGenericDoors = _ifcGeneric.Checked;
            // Index 0, All levels, and no selection both give an empty LevelFilter. Any other
            // index passes the level's display text.
            options.LevelFilter = _level.SelectedIndex <= 0 ? string.Empty : _level.SelectedItem.ToString();
            options.StudWidthFeet = studWidth;
            options.CustomDepthFeet = customDepth;
            options.JambClearanceFeet = clearance;
            options.BottomInsetFeet = bottom;
            options.TopInsetFeet = top;
            options.StudsPerJamb = (int)_studCount.Value;
            MaterialChoice material = _material.SelectedItem as MaterialChoice;
            // A missing selection falls back to InvalidElementId, the same id By Category carries.
            options.MaterialId = material == null ? ElementId.InvalidElementId : material.Id;
            options.ReplacePrevious = _replace.Checked;
            options.DiagnosticOnly = _preview.Checked;
            Options = options;
            // A null source is remembered as HOST, the same key the static field starts with.
            _lastSourceKey = options.Source == null ? "HOST" : options.Source.StableKey;
            _lastMode = options.DoorMode;
            _lastWallMode = options.WallMode;
            _lastDepthMode = options.DepthMode;
            _lastHeightMode = options.HeightMode;
            _lastAnchorMode = options.AnchorMode;
            // The trimmed text is remembered rather than the parsed feet, so the next dialog shows
            // the value as typed. The custom depth text is kept even when another depth mode meant
            // it was ignored.
            _lastStudWidth = _studWidth.Text.Trim();
            _lastCustomDepth = _customDepth.Text.Trim();
            _lastClearance = _clearance.Text.Trim();
            _lastBottomInset = _bottomInset.Text.Trim();
            _lastTopInset = _topInset.Text.Trim();
            _lastStudCount = options.StudsPerJamb;
            _lastActiveView = options.ActiveViewOnly;
            _lastReplace = options.ReplacePrevious;
            // Setting OK before Close is what a ShowDialog caller sees as the result.
            DialogResult = DialogResult.OK;
            Close();
        }

        private bool PositiveLength(TextBox box, string message, out double value)
        {
            // Zero fails this check, while NonNegativeLength accepts it.
            if (TryParseLength(box.Text, out value) && value > 0) return true;
            ShowLengthError(box, message);
            return false;
        }

        private bool NonNegativeLength(TextBox box, string message, out double value)
        {
            if (TryParseLength(box.Text, out value) && value >= 0) return true;
            ShowLengthError(box, message);
            return false;
        }

        private void ShowLengthError(TextBox box, string message)
        {
            // Shows the message and then focuses the box so it can be corrected; the caller
            // returns and the dialog stays open.
            MessageBox.Show(this, message, "Model King Studs", MessageBoxButtons.OK, MessageBoxIcon.Information);
            box.Focus();
        }

        private bool TryParseLength(string text, out double feet)
        {
            // Returns feet. Revit parses first using the document's length units, which yields
            // internal feet, and any exception from that call is swallowed and treated as no
            // match.
            feet = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                if (_units != null && UnitFormatUtils.TryParse(_units, SpecTypeId.Length,
                    text.Trim(), out feet)) return true;
            }
            catch { }
            // The fallback reads a plain number, with an optional trailing inch mark, as inches in
            // the current culture's format. For example, 3.5" gives 3.5 / 12 = 0.2917 feet. Mixed
            // fractions such as 1 5/8" do not parse here, so they rely on the Revit step.
            double inches;
            if (double.TryParse(text.Trim().TrimEnd('"'), out inches)) { feet = inches / 12.0; return true; }
            return false;
        }

        /// <summary>
        /// The layout helpers give fixed sizes, and NewCombo makes drop-down lists in which only
        /// listed items can be chosen.
        /// </summary>
        private static GroupBox NewGroup(string text, int x, int y, int width, int height)
        {
            return new GroupBox { Text = text, Location = new Point(x, y), Size = new Size(width, height) };
        }

        private static Label NewLabel(string text, int x, int y, int width)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, 20) };
        }

        private static CheckBox NewCheckBox(string text, int x, int y, int width, bool value)
        {
            return new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(width, 20), Checked = value };
        }

        private static ComboBox NewCombo(int x, int y, int width)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Size = new Size(width, 24) };
        }

        private static TextBox NewText(string text, int x, int y, int width)
        {
            return new TextBox { Text = text, Location = new Point(x, y), Size = new Size(width, 23) };
        }

        private static Button NewButton(string text, int x, int y, int width)
        {
            return new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 26) };
        }
    }
}
