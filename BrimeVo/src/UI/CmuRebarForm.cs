/*
 * Builds a modal dialog that collects every setting for creating schematic vertical CMU bars and
 * returns them as a CmuRebarOptions when the user clicks Create. Choosing a source model clears
 * the cached wall and wall-type choices. They are rebuilt lazily, by scanning that model's walls,
 * the first time a scope other than picking in Revit is selected. The checklist shows those cached
 * choices, filtered by the Find text, while each choice keeps its own ticked state. OnCreate
 * validates the lengths, derives the bar diameter, copies the ticked keys into the options and
 * closes the dialog only when everything passes.
 */
namespace BrimeVo.UI
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    using Autodesk.Revit.DB;
    using Form = System.Windows.Forms.Form;
    using Point = System.Drawing.Point;

    using BrimeVo.Core;

    /// <summary>Explicit source, scope, geometry, and CMU-verification choices.</summary>
    public sealed class CmuRebarForm : Form
    {
        /// <summary>
        /// Units of the host document, used by Length to parse every typed length into internal
        /// units.
        /// </summary>
        private readonly Units _units;
        private readonly ComboBox _source = new ComboBox();
        private readonly ComboBox _scope = new ComboBox();
        private readonly ComboBox _layout = new ComboBox();
        private readonly ComboBox _size = new ComboBox();
        private readonly TextBox _diameter = new TextBox();
        private readonly TextBox _spacing = new TextBox();
        private readonly TextBox _start = new TextBox();
        private readonly TextBox _end = new TextBox();
        private readonly TextBox _bottom = new TextBox();
        private readonly TextBox _top = new TextBox();
        private readonly CheckBox _detected = new CheckBox();
        private readonly CheckBox _replace = new CheckBox();
        private readonly CheckBox _preview = new CheckBox();
        private readonly Label _findLabel = new Label();
        private readonly TextBox _filter = new TextBox();
        private readonly CheckedListBox _scopeList = new CheckedListBox();
        private readonly Button _checkShown = new Button();
        private readonly Button _clearShown = new Button();
        private readonly Label _scopeHint = new Label();
        /// <summary>
        /// Choice caches for the current source: one entry per basic wall, and one per wall type.
        /// Both are filled by LoadSourceChoices and are the lasting home of each Ticked state,
        /// because the visible list is rebuilt from them.
        /// </summary>
        private readonly List<ScopeChoice> _wallChoices = new List<ScopeChoice>();
        private readonly List<ScopeChoice> _typeChoices = new List<ScopeChoice>();
        /// <summary>
        /// Set while the checklist is rebuilt or bulk-checked so that OnItemCheck ignores those
        /// programmatic check events.
        /// </summary>
        private bool _populating;
        /// <summary>
        /// False until LoadSourceChoices has run for the selected source. UpdateScope uses it to
        /// defer the model scan until a list-based scope needs it.
        /// </summary>
        private bool _choicesLoaded;

        /// <summary>
        /// Null until Create succeeds. Callers read it after the dialog returns OK.
        /// </summary>
        public CmuRebarOptions Options { get; private set; }

        public CmuRebarForm(Document host, IList<CmuRebarSource> sources)
        {
            _units = host.GetUnits();
            Text = "CMU Rebar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(640, 681);

            AddLabel(this, "Create schematic vertical bars from a host or linked model. Source walls stay untouched.", 15, 11, 610, 32);
            var source = Group("Wall source and scope", 12, 47, 616, 323);
            Controls.Add(source);
            AddLabel(source, "Source model", 12, 28, 100, 22); Combo(source, _source, 120, 25, 482);
            foreach (var item in sources) _source.Items.Add(item);
            _source.SelectedIndexChanged += delegate
            {
                // A new source invalidates both caches. UpdateScope reloads them at once if a
                // list-based scope is already selected.
                _choicesLoaded = false;
                _wallChoices.Clear();
                _typeChoices.Clear();
                UpdateScope();
            };
            AddLabel(source, "Apply to", 12, 62, 100, 22); Combo(source, _scope, 120, 59, 482);
            _scope.Items.Add("Pick individual walls in Revit");
            _scope.Items.Add("All walls detected as CMU in this source");
            _scope.Items.Add("Checked wall types (all their instances)");
            _scope.Items.Add("Checked individual walls from the list");
            _scope.SelectedIndexChanged += delegate { UpdateScope(); };

            // Scrollable-style checklist: choose exactly which walls or types this command may modify.
            _findLabel.Text = "Find"; _findLabel.Location = new Point(12, 98); _findLabel.Size = new Size(100, 22);
            source.Controls.Add(_findLabel);
            _filter.Location = new Point(120, 94); _filter.Size = new Size(482, 23);
            _filter.TextChanged += delegate { RefreshList(); };
            source.Controls.Add(_filter);
            _scopeList.Location = new Point(120, 123); _scopeList.Size = new Size(482, 160); _scopeList.CheckOnClick = true;
            _scopeList.ItemCheck += OnItemCheck;
            source.Controls.Add(_scopeList);
            // Shares the checklist's area; UpdateScope shows exactly one of the two.
            _scopeHint.Location = new Point(120, 129); _scopeHint.Size = new Size(482, 148);
            source.Controls.Add(_scopeHint);
            _checkShown.Text = "Check shown"; _checkShown.Location = new Point(120, 287); _checkShown.Size = new Size(110, 26);
            _checkShown.Click += delegate { SetShown(true); };
            source.Controls.Add(_checkShown);
            _clearShown.Text = "Clear shown"; _clearShown.Location = new Point(238, 287); _clearShown.Size = new Size(110, 26);
            _clearShown.Click += delegate { SetShown(false); };
            source.Controls.Add(_clearShown);

            var geometry = Group("Bar size and station layout", 12, 380, 616, 160);
            Controls.Add(geometry);
            AddLabel(geometry, "Layout", 12, 27, 99, 23); Combo(geometry, _layout, 120, 24, 482);
            _layout.Items.Add("From wall start - use start offset");
            _layout.Items.Add("Center-out - bar at wall midpoint, then outward");
            _layout.Items.Add("Equal margins - same edge gap at both ends");
            _layout.SelectedIndex = 0;

            // Start offset only applies when anchored to the wall start, so it greys out in the two centered modes.
            _layout.SelectedIndexChanged += delegate { _start.Enabled = _layout.SelectedIndex == 0; };
            AddLabel(geometry, "Bar size", 12, 61, 99, 23); Combo(geometry, _size, 120, 58, 143);
            foreach (string item in new[] { "#3", "#4", "#5", "#6", "#7", "#8", "Custom" }) _size.Items.Add(item);
            _size.SelectedIndex = 2;
            // Index 6 is "Custom"; the diameter box is only editable for it. Indexes 0 to 5 map to
            // a bar diameter in OnCreate.
            _size.SelectedIndexChanged += delegate { _diameter.Enabled = _size.SelectedIndex == 6; };
            AddLabel(geometry, "Diameter", 275, 61, 73, 23); Box(geometry, _diameter, 352, 58, 92, "5/8\""); _diameter.Enabled = false;
            AddLabel(geometry, "custom size", 453, 61, 140, 23);
            AddLabel(geometry, "Spacing", 12, 94, 99, 23); Box(geometry, _spacing, 120, 91, 143, "48\"");
            AddLabel(geometry, "Start offset", 275, 94, 73, 23); Box(geometry, _start, 352, 91, 92, "8\"");
            AddLabel(geometry, "start mode only", 453, 94, 140, 23);
            AddLabel(geometry, "End clearance", 12, 127, 102, 23); Box(geometry, _end, 120, 124, 143, "4\"");
            AddLabel(geometry, "Bottom trim", 275, 127, 73, 23); Box(geometry, _bottom, 352, 124, 92, "0\"");
            AddLabel(geometry, "Top trim", 453, 127, 66, 23); Box(geometry, _top, 521, 124, 81, "0\"");

            var safety = Group("CMU verification", 12, 550, 616, 80);
            Controls.Add(safety);
            _detected.Text = "Require a CMU material layer or recognizable wall type";
            _detected.Location = new Point(14, 25); _detected.Size = new Size(588, 23); _detected.Checked = true;
            safety.Controls.Add(_detected);
            AddLabel(safety, "For manually confirmed walls, turn off to allow a wall-center fallback.", 33, 51, 568, 22);

            _replace.Text = "Replace prior BrimeVo bars on these walls";
            // The checkbox sits at the form level, outside the three groups.
            _replace.Location = new Point(18, 637); _replace.Size = new Size(310, 24); _replace.Checked = true;
            Controls.Add(_replace);
            _preview.Text = "Preview only";
            _preview.Location = new Point(18, 660); _preview.Size = new Size(130, 24);
            Controls.Add(_preview);

            var create = new Button { Text = "Create", Location = new Point(444, 654), Size = new Size(82, 27) };
            create.Click += OnCreate;
            Controls.Add(create);
            var cancel = new Button { Text = "Cancel", Location = new Point(534, 654), Size = new Size(82, 27), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = create; CancelButton = cancel;
            // Scope is set before source so that the source's change handler runs UpdateScope with
            // a scope already chosen. Scope 0 needs no scan, so opening the dialog does not load
            // the model's walls.
            _scope.SelectedIndex = 0;
            if (_source.Items.Count > 0) _source.SelectedIndex = 0;
            BrimeVoTheme.Apply(this, "CmuRebar32.png");
        }

		/// <summary>
		/// Scans the selected source document once and fills both caches. Each basic wall adds a
		/// wall entry, and its type gets one type entry with a wall count. CMU recognition runs
		/// once per type and is copied to that type's walls. Recognized entries start ticked and
		/// carry a "[CMU] " prefix, others get "[?] ". With no source or document, both lists stay
		/// empty but still count as loaded.
		/// </summary>
		private void LoadSourceChoices()
		{
			_typeChoices.Clear();
			_wallChoices.Clear();
			CmuRebarSource source = _source.SelectedItem as CmuRebarSource;
			if (source == null || source.Document == null)
			{
				_choicesLoaded = true;
				UpdateScope();
				return;
			}
			Dictionary<string, ScopeChoice> types = new Dictionary<string, ScopeChoice>();
			Dictionary<string, int> counts = new Dictionary<string, int>();
			foreach (Element element in new FilteredElementCollector(source.Document).OfClass(typeof(Wall)).WhereElementIsNotElementType())
			{
				Wall wall = element as Wall;
				WallType type = source.Document.GetElement(wall.GetTypeId()) as WallType;
				// Non-basic wall kinds and walls without a readable WallType are left out of both
				// lists.
				if (type == null || type.Kind != WallKind.Basic) continue;
				string key = type.Id.ToString();
				ScopeChoice choice;
				if (!types.TryGetValue(key, out choice))
				{
					bool detected = CmuRebarService.IsRecognizedCmuType(type);
					choice = new ScopeChoice { Key = key, Detected = detected, Ticked = detected, Label = type.Name };
					// The first wall of a type creates the type entry; later walls only raise its
					// count.
					types.Add(key, choice); counts.Add(key, 0);
				}
				counts[key]++;
				string levelName = "";
				// A missing or failing level lookup only drops the level part of the label.
				try { Element level = source.Document.GetElement(wall.LevelId); if (level != null) levelName = " | " + level.Name; }
				catch { }
				_wallChoices.Add(new ScopeChoice
				{
					Key = wall.Id.ToString(), Detected = choice.Detected, Ticked = choice.Detected,
					Label = (choice.Detected ? "[CMU] " : "[?] ") + type.Name + levelName + " | ID " + wall.Id
				});
			}
			foreach (ScopeChoice choice in types.Values)
			{
				// Counts are known only after the scan, so type labels are finished here. A type
				// with 3 walls becomes "[CMU] TypeName  (3 walls)".
				choice.Label = (choice.Detected ? "[CMU] " : "[?] ") + choice.Label + "  (" + counts[choice.Key] + " walls)";
				_typeChoices.Add(choice);
			}
			// Sorting by the finished label groups entries by prefix. Ignoring case, '?' sorts
			// before 'C', so unrecognized "[?] " entries list ahead of "[CMU] " ones.
			_typeChoices.Sort(delegate(ScopeChoice a, ScopeChoice b) { return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase); });
			_wallChoices.Sort(delegate(ScopeChoice a, ScopeChoice b) { return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase); });
			_choicesLoaded = true;
			UpdateScope();
		}

		/// <summary>
		/// Brings the scope area in line with the selected scope. Index 0 is picking in Revit and 1
		/// is all detected CMU walls; both show a hint. Index 2 lists wall types and 3 lists
		/// individual walls; both show the checklist.
		/// </summary>
		private void UpdateScope()
		{
			int scope = _scope.SelectedIndex;
			// The load calls back into this method with _choicesLoaded true, so returning here
			// avoids a second refresh.
			if (scope > 0 && !_choicesLoaded) { LoadSourceChoices(); return; }
			bool custom = scope == 2 || scope == 3;
			_findLabel.Visible = custom; _filter.Visible = custom; _scopeList.Visible = custom;
			_checkShown.Visible = custom; _clearShown.Visible = custom; _scopeHint.Visible = !custom;
			if (scope == 0) _scopeHint.Text = "After clicking Create, pick individual walls in Revit and click Finish. This limits the run to your picks.";
			else if (scope == 1)
			{
				int detected = 0;
				foreach (ScopeChoice choice in _wallChoices) if (choice.Detected) detected++;
				// The count comes from the cached wall entries, so it matches the walls the scan
				// recognized in this source.
				_scopeHint.Text = detected + " detected CMU wall(s) in this source. Preview first on large models; walls with unusual geometry may still be skipped with a reason.";
			}
			// Scope 1 is defined by detection, so the requirement is forced on and locked. Scopes
			// 2 and 3 turn it off each time they are selected; scope 0 keeps whatever the user
			// last chose.
			if (scope == 1) { _detected.Checked = true; _detected.Enabled = false; }
			else { _detected.Enabled = true; if (scope == 2 || scope == 3) _detected.Checked = false; }
			RefreshList();
		}

		/// <summary>
		/// Rebuilds the visible checklist from the cache matching the scope, keeping entries whose
		/// label contains the trimmed Find text, ignoring case. For other scopes the list is left
		/// empty. Filtered-out entries keep their Ticked state and return with it when the filter
		/// changes.
		/// </summary>
		private void RefreshList()
		{
			_populating = true;
			try
			{
				_scopeList.Items.Clear();
				if (_scope.SelectedIndex != 2 && _scope.SelectedIndex != 3) return;
				List<ScopeChoice> source = _scope.SelectedIndex == 2 ? _typeChoices : _wallChoices;
				string filter = _filter.Text.Trim();
				foreach (ScopeChoice choice in source)
					if (filter.Length == 0 || choice.Label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						_scopeList.Items.Add(choice, choice.Ticked);
			}
			finally { _populating = false; }
		}

		/// <summary>
		/// ItemCheck is raised before the box changes, so the new state is read from NewValue and
		/// stored on the choice itself.
		/// </summary>
		private void OnItemCheck(object sender, ItemCheckEventArgs args)
		{
			if (_populating) return;
			ScopeChoice choice = _scopeList.Items[args.Index] as ScopeChoice;
			if (choice != null) choice.Ticked = args.NewValue == CheckState.Checked;
		}

		/// <summary>
		/// Ticks or clears only the entries currently shown by the filter, writing the cache and
		/// the boxes together while the event is suppressed.
		/// </summary>
		private void SetShown(bool tick)
		{
			_populating = true;
			try
			{
				for (int i = 0; i < _scopeList.Items.Count; i++)
				{
					ScopeChoice choice = _scopeList.Items[i] as ScopeChoice;
					if (choice != null) choice.Ticked = tick;
					_scopeList.SetItemChecked(i, tick);
				}
			}
			finally { _populating = false; }
		}

        /// <summary>
        /// Validation stops at the first failure with a warning and leaves the dialog open. Spacing
        /// must be positive. Start offset, end clearance and trims must be zero or more, and
        /// diameter must be smaller than spacing.
        /// </summary>
        private void OnCreate(object sender, EventArgs args)
        {
            double spacing, diameter, start = 0, end, bottom, top;
            // The start offset is parsed and checked only for layout 0, through short-circuiting.
            // For the other layouts its text is ignored, even if it is invalid.
            if (!Length(_spacing.Text, out spacing) || spacing <= 0 || (_layout.SelectedIndex == 0 && (!Length(_start.Text, out start) || start < 0))
                || !Length(_end.Text, out end) || end < 0 || !Length(_bottom.Text, out bottom) || bottom < 0 || !Length(_top.Text, out top) || top < 0)
            { Warn("Enter a positive spacing and non-negative offsets/trims in project units."); return; }
            if (_layout.SelectedIndex != 0) start = 0;
            // Sizes at indexes 0 to 5 are the bar numbers 3 to 8 in eighths of an inch, converted
            // to feet. Index 2 (#5) gives 5/8 = 0.625 in, which is about 0.052 ft.
            diameter = _size.SelectedIndex == 6 ? 0 : (_size.SelectedIndex + 3) / 8.0 / 12.0;
            if (_size.SelectedIndex == 6 && (!Length(_diameter.Text, out diameter) || diameter <= 0))
            { Warn("Enter a positive custom bar diameter."); return; }
            // Both values are in internal units here, so the default 48" spacing (4 ft) easily
            // passes a #5 bar.
            if (diameter >= spacing) { Warn("Bar diameter must be smaller than spacing."); return; }
            Options = new CmuRebarOptions
            {
                Source = _source.SelectedItem as CmuRebarSource,
                Scope = (CmuRebarScope)_scope.SelectedIndex, Layout = (CmuRebarLayout)_layout.SelectedIndex, Spacing = spacing, Diameter = diameter,
                StartOffset = start, EndClearance = end, BottomTrim = bottom, TopTrim = top,
                DetectedOnly = _detected.Checked, ReplacePrevious = _replace.Checked, PreviewOnly = _preview.Checked
            };
            if (Options.Source == null) { Warn("Choose a loaded wall source."); return; }
            // Keys are taken from the whole cache, not just the filtered view, so ticked entries
            // hidden by the Find text are still included.
            if (Options.Scope == CmuRebarScope.CheckedWallTypes)
                foreach (ScopeChoice choice in _typeChoices) if (choice.Ticked) Options.IncludedTypeIds.Add(choice.Key);
            if (Options.Scope == CmuRebarScope.CheckedWalls)
                foreach (ScopeChoice choice in _wallChoices) if (choice.Ticked) Options.IncludedWallIds.Add(choice.Key);
            if ((Options.Scope == CmuRebarScope.CheckedWallTypes && Options.IncludedTypeIds.Count == 0)
                || (Options.Scope == CmuRebarScope.CheckedWalls && Options.IncludedWallIds.Count == 0))
            { Warn("Check at least one wall or wall type in the list."); return; }
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Parses a length in the document's display units into internal units (decimal feet),
        /// accepting forms such as 48" or 4'-0". A parse failure or an exception gives false.
        /// </summary>
        private bool Length(string input, out double feet)
        {
            feet = 0;
            try { return UnitFormatUtils.TryParse(_units, SpecTypeId.Length, input.Trim(), out feet); }
            catch { return false; }
        }

        private void Warn(string text) { MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        private static GroupBox Group(string text, int x, int y, int width, int height) { return new GroupBox { Text = text, Location = new Point(x, y), Size = new Size(width, height) }; }
        private static void AddLabel(Control parent, string text, int x, int y, int width, int height) { parent.Controls.Add(new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height) }); }
        /// <summary>
        /// DropDownList restricts each combo to its listed items, which keeps the SelectedIndex
        /// checks elsewhere meaningful.
        /// </summary>
        private static void Combo(Control parent, ComboBox box, int x, int y, int width)
        { box.DropDownStyle = ComboBoxStyle.DropDownList; box.Location = new Point(x, y); box.Size = new Size(width, 24); parent.Controls.Add(box); }
        private static void Box(Control parent, TextBox box, int x, int y, int width, string value)
        { box.Location = new Point(x, y); box.Size = new Size(width, 23); box.Text = value; parent.Controls.Add(box); }

        /// <summary>
        /// One checklist row. Key is the element id text of the wall or type. Ticked persists the
        /// check across list rebuilds, and ToString supplies the text the CheckedListBox displays.
        /// </summary>
        private sealed class ScopeChoice
        {
            public string Key;
            public string Label;
            public bool Detected;
            public bool Ticked;
            public override string ToString() { return Label; }
        }
    }
}
