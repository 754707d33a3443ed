/*
 * Builds a modal dialog that collects what the ceiling grid command needs: a family type to place,
 * whether to limit ceilings to the active view, the host model or one loaded link as the source,
 * and the replace and flip switches. Family types come from CeilingGridService and are grouped by
 * family into a family combo that drives a type combo. The source combo lists the host first and
 * then the loaded links. Earlier answers live in static fields, which are restored after the lists
 * are filled and overwritten only when Place succeeds. The result is returned through Options
 * together with DialogResult.OK.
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
    /// <summary>
    /// Picks the line-based grid family to place, and how: which ceilings, from the
    /// host model or one link, whether to replace earlier instances and whether to flip.
    /// </summary>
    public class CeilingGridForm : Form
    {
        // Remembered between runs.
        private static string _lastFamily = string.Empty;
        /// <summary>
        /// These are static, so every instance shares them until the class is unloaded. The empty
        /// names make the restore steps skip family and type on a first opening, and "HOST" matches
        /// the host entry's key.
        /// </summary>
        private static string _lastType = string.Empty;
        private static bool _lastAllFamilies;
        private static bool _lastActiveViewOnly = true;
        private static bool _lastReplace = true;
        private static bool _lastFlip;
        private static string _lastSourceKey = "HOST";

        /// <summary>
        /// May be null, in which case the constructor and LoadSources skip every query against it.
        /// </summary>
        private readonly Document _doc;

        private ComboBox _familyCombo;
        private ComboBox _typeCombo;
        private CheckBox _allFamilies;
        private CheckBox _activeViewOnly;
        private ComboBox _sourceCombo;
        private CheckBox _replace;
        private CheckBox _flip;
        private Label _familyNote;
        private Button _ok;

        /// <summary>
        /// Left as the default CeilingGridOptions unless Place succeeds.
        /// </summary>
        public CeilingGridOptions Options { get; private set; }

        // Grouped by family name, so a family with several types reads naturally and
        // the pick is family first, then type - not one long flat list.
        private readonly Dictionary<string, List<FamilySymbol>> _byFamily
            = new Dictionary<string, List<FamilySymbol>>();

        /// <summary>
        /// A combo entry for a source model. The combo displays ToString, so Label is what the user
        /// sees. Key, which is "HOST" or a link's UniqueId, is what gets remembered, and Link stays
        /// null for the host.
        /// </summary>
        private class SourceItem
        {
            public RevitLinkInstance Link;
            public string Key;
            public string Label;

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// A combo entry wrapping a family type. Its display text is also the name that SelectType
        /// matches when restoring.
        /// </summary>
        private class SymbolItem
        {
            public readonly FamilySymbol Symbol;

            public SymbolItem(FamilySymbol symbol)
            {
                Symbol = symbol;
            }

            public override string ToString()
            {
                return CeilingGridService.SafeName(Symbol);
            }
        }

        /// <summary>
        /// The form still opens with no document; families are then not loaded.
        /// </summary>
        public CeilingGridForm(Document doc, int ceilingCount, string viewName)
        {
            // _doc must be set before BuildLayout, because building the scope group already calls
            // LoadSources, which reads it.
            _doc = doc;
            Options = new CeilingGridOptions();
            BuildLayout(ceilingCount, viewName);
            if (_doc != null)
            {
                // Runs after BuildLayout because it fills combos created there. It uses the
                // remembered flag because the checkbox is still unticked at this point.
                LoadFamilies(_lastAllFamilies);
            }
            // When the remembered flag is true, ticking the box here raises CheckedChanged and
            // reloads the families. The family is then selected before the type, because choosing
            // a family rebuilds the type list.
            RestoreLastUsed();
            BrimeVoTheme.Apply(this, "CeilingGrid32.png");
        }

        private void BuildLayout(int ceilingCount, string viewName)
        {
            Text = "Ceiling Grid";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(430, 452);
            Font = SystemFonts.MessageBoxFont;

            Label header = new Label();
            // A count of 1 gives "1 host ceiling", while any other count uses the plural.
            header.Text = ceilingCount + (ceilingCount == 1 ? " host ceiling" : " host ceilings")
                + " visible in \"" + viewName + "\"";
            header.Location = new Point(12, 12);
            header.Size = new Size(406, 18);
            header.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(header);

            // The groups stack top to bottom: family at 36 ending at 168, scope at 178 ending at
            // 298, and options at 308 ending at 402, which leaves room for the buttons at 414.
            BuildFamilyGroup(36);

            BuildScopeGroup(178);

            BuildOptionsGroup(308);

            _ok = new Button();
            _ok.Text = "Place";
            _ok.Location = new Point(252, 414);
            _ok.Size = new Size(80, 26);
            _ok.Click += OnOk;
            Controls.Add(_ok);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(338, 414);
            cancel.Size = new Size(80, 26);
            // Cancel closes through DialogResult alone, leaving Options and the remembered values
            // as they were.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = _ok;
            CancelButton = cancel;
        }

        private void BuildFamilyGroup(int y)
        {
            GroupBox group = new GroupBox();
            group.Text = "Grid family";
            group.Location = new Point(12, y);
            group.Size = new Size(406, 132);
            Controls.Add(group);

            Label familyLabel = new Label();
            familyLabel.Text = "Family";
            familyLabel.Location = new Point(14, 26);
            familyLabel.Size = new Size(60, 18);
            group.Controls.Add(familyLabel);

            _familyCombo = new ComboBox();
            _familyCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _familyCombo.Location = new Point(78, 23);
            _familyCombo.Size = new Size(312, 22);
            // Any change of selection rebuilds the type list, including selections made in code,
            // such as LoadFamilies picking index 0.
            _familyCombo.SelectedIndexChanged += OnFamilyChanged;
            group.Controls.Add(_familyCombo);

            Label typeLabel = new Label();
            typeLabel.Text = "Type";
            typeLabel.Location = new Point(14, 56);
            typeLabel.Size = new Size(60, 18);
            group.Controls.Add(typeLabel);

            _typeCombo = new ComboBox();
            _typeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _typeCombo.Location = new Point(78, 53);
            _typeCombo.Size = new Size(312, 22);
            group.Controls.Add(_typeCombo);

            _allFamilies = new CheckBox();
            _allFamilies.Text = "Show all loaded families, not just line-based ones";
            _allFamilies.Location = new Point(16, 82);
            _allFamilies.Size = new Size(374, 20);
            // Toggling reloads the family list with or without the line-based filter.
            _allFamilies.CheckedChanged += OnAllFamiliesChanged;
            group.Controls.Add(_allFamilies);

            _familyNote = new Label();
            _familyNote.Location = new Point(16, 104);
            _familyNote.Size = new Size(374, 20);
            _familyNote.ForeColor = SystemColors.GrayText;
            group.Controls.Add(_familyNote);
        }

        private void BuildScopeGroup(int y)
        {
            GroupBox group = new GroupBox();
            group.Text = "Which ceilings";
            group.Location = new Point(12, y);
            group.Size = new Size(406, 120);
            Controls.Add(group);

            _activeViewOnly = new CheckBox();
            _activeViewOnly.Text = "Only ceilings visible in the active view";
            _activeViewOnly.Location = new Point(16, 22);
            _activeViewOnly.Size = new Size(374, 20);
            group.Controls.Add(_activeViewOnly);

            Label srcLabel = new Label();
            srcLabel.Text = "Source model";
            srcLabel.Location = new Point(16, 55);
            srcLabel.Size = new Size(88, 18);
            group.Controls.Add(srcLabel);

            _sourceCombo = new ComboBox();
            _sourceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _sourceCombo.Location = new Point(106, 51);
            _sourceCombo.Size = new Size(284, 22);
            group.Controls.Add(_sourceCombo);

            // Filled here during layout, before the constructor's restore step looks up the
            // remembered source key.
            LoadSources();

            Label hint = new Label();
            hint.Text = "Choose the host model or one loaded RVT / IFC link.";
            hint.Location = new Point(106, 78);
            hint.Size = new Size(360, 18);
            hint.ForeColor = SystemColors.GrayText;
            group.Controls.Add(hint);
        }

        private void BuildOptionsGroup(int y)
        {
            GroupBox group = new GroupBox();
            group.Text = "Options";
            group.Location = new Point(12, y);
            group.Size = new Size(406, 94);
            Controls.Add(group);

            _replace = new CheckBox();
            _replace.Text = "Replace this tool's previous grid instances";
            _replace.Location = new Point(16, 22);
            _replace.Size = new Size(374, 20);
            group.Controls.Add(_replace);

            _flip = new CheckBox();
            _flip.Text = "Flip each instance 180 degrees";
            _flip.Location = new Point(16, 46);
            _flip.Size = new Size(374, 20);
            group.Controls.Add(_flip);

            Label note = new Label();
            note.Text = "Replace only clears instances this tool placed on the same ceilings.";
            note.Location = new Point(16, 70);
            note.Size = new Size(380, 18);
            note.ForeColor = SystemColors.GrayText;
            group.Controls.Add(note);
        }

        /// <summary>
        /// Line-based families only, unless all loaded families are asked for.
        /// </summary>
        private void LoadFamilies(bool allFamilies)
        {
            // Cleared first so that a reload after toggling the checkbox does not merge the old
            // and new symbols.
            _byFamily.Clear();

            // Symbols are bucketed by family name, keeping the service's order within each family.
            // For example, two types of family A and one of family B give two keys, with A holding
            // both of its types.
            List<FamilySymbol> symbols = CeilingGridService.GetLineBasedSymbols(_doc, allFamilies);
            foreach (FamilySymbol symbol in symbols)
            {
                string family = CeilingGridService.SafeFamilyName(symbol);
                if (!_byFamily.ContainsKey(family))
                {
                    _byFamily[family] = new List<FamilySymbol>();
                }
                _byFamily[family].Add(symbol);
            }

            _familyCombo.Items.Clear();
            // Family names appear in the dictionary's enumeration order and are not sorted here.
            foreach (string name in _byFamily.Keys)
            {
                _familyCombo.Items.Add(name);
            }

            if (_familyCombo.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, so OnFamilyChanged fills the type
                // list for the first family. The note reads "1 family available." or, for three,
                // "3 families available."
                _familyCombo.SelectedIndex = 0;
                _familyNote.Text = _byFamily.Count + " famil"
                    + (_byFamily.Count == 1 ? "y" : "ies") + " available.";
            }
            else
            {
                // No family will be selected, so types from an earlier list are cleared here. The
                // note suggests the checkbox only when the line-based filter was applied.
                _typeCombo.Items.Clear();
                _familyNote.Text = allFamilies
                    ? "No families loaded in this model."
                    : "No line-based families loaded - tick the box above to see all.";
            }
        }

        private void OnAllFamiliesChanged(object sender, EventArgs e)
        {
            // Captured before the reload, which resets the selection to the first family, and
            // reselected afterwards if it is still listed. The previously chosen type is not kept,
            // so the type falls to that family's first type.
            string previouslySelected = _familyCombo.SelectedItem as string;
            LoadFamilies(_allFamilies.Checked);
            SelectFamily(previouslySelected);
        }

        private void OnFamilyChanged(object sender, EventArgs e)
        {
            // Cleared before the checks so that a missing or unknown family leaves an empty type
            // list rather than stale types.
            _typeCombo.Items.Clear();

            string family = _familyCombo.SelectedItem as string;
            if (family == null || !_byFamily.ContainsKey(family))
            {
                return;
            }

            foreach (FamilySymbol symbol in _byFamily[family])
            {
                _typeCombo.Items.Add(new SymbolItem(symbol));
            }

            if (_typeCombo.Items.Count > 0)
            {
                _typeCombo.SelectedIndex = 0;
            }
        }

        private void SelectFamily(string family)
        {
            if (string.IsNullOrEmpty(family))
            {
                return;
            }

            // IndexOf uses string equality, so the match is exact and case-sensitive. A family
            // that is no longer listed leaves the current selection in place.
            int index = _familyCombo.Items.IndexOf(family);
            if (index >= 0)
            {
                _familyCombo.SelectedIndex = index;
            }
        }

        private void SelectType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }

            // Matches on display text and takes the first hit. With no match, the family's first
            // type stays selected.
            for (int i = 0; i < _typeCombo.Items.Count; i++)
            {
                SymbolItem item = _typeCombo.Items[i] as SymbolItem;
                if (item != null && item.ToString() == typeName)
                {
                    _typeCombo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void RestoreLastUsed()
        {
            _allFamilies.Checked = _lastAllFamilies;
            SelectFamily(_lastFamily);
            SelectType(_lastType);
            _activeViewOnly.Checked = _lastActiveViewOnly;
            SelectSource(_lastSourceKey);
            _replace.Checked = _lastReplace;
            _flip.Checked = _lastFlip;
        }

        private void LoadSources()
        {
            _sourceCombo.Items.Clear();

            // The host entry always goes first, with key "HOST" and no link. Without a document,
            // its label uses a fixed name and no links are listed.
            SourceItem host = new SourceItem();
            host.Key = "HOST";
            host.Label = "Host model — " + (_doc == null ? "Coordination Model" : _doc.Title);
            _sourceCombo.Items.Add(host);

            List<SourceItem> links = new List<SourceItem>();
            if (_doc == null)
            {
                _sourceCombo.SelectedIndex = 0;
                return;
            }

            foreach (Element element in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)))
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                // Links with no link document are skipped, so only links whose model can be read
                // are offered.
                if (link == null || link.GetLinkDocument() == null)
                {
                    continue;
                }

                SourceItem item = new SourceItem();
                item.Link = link;
                item.Key = link.UniqueId;
                string kind = IsIfcLink(link) ? "IFC" : "RVT";
                // A label reads like "[RVT] name  (instance 123)", where the element id tells
                // apart two instances of the same link.
                item.Label = "[" + kind + "] " + CeilingGridService.SafeName(link)
                    + "  (instance " + link.Id + ")";
                links.Add(item);
            }
            // Only the links are sorted, case-insensitively by label, so the host stays at index
            // 0.
            links.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            foreach (SourceItem item in links)
            {
                _sourceCombo.Items.Add(item);
            }

            _sourceCombo.SelectedIndex = 0;
        }

        private void SelectSource(string key)
        {
            for (int i = 0; i < _sourceCombo.Items.Count; i++)
            {
                SourceItem item = _sourceCombo.Items[i] as SourceItem;
                // Keys are compared ordinally. When the remembered link is no longer present, the
                // loop falls through and the host at index 0 is chosen.
                if (item != null && string.Equals(item.Key, key, StringComparison.Ordinal))
                {
                    _sourceCombo.SelectedIndex = i;
                    return;
                }
            }
            if (_sourceCombo.Items.Count > 0) _sourceCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Decides only the [IFC] or [RVT] tag. A link counts as IFC when ".ifc", in any case,
        /// appears in its name or in its document's title or path; any exception gives RVT.
        /// </summary>
        private static bool IsIfcLink(RevitLinkInstance link)
        {
            try
            {
                Document d = link.GetLinkDocument();
                string text = CeilingGridService.SafeName(link) + " " + (d == null ? string.Empty : d.Title + " " + d.PathName);
                return text.IndexOf(".IFC", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Without a chosen type, the message points at the all-families box and the dialog
            // stays open.
            SymbolItem chosen = _typeCombo.SelectedItem as SymbolItem;
            if (chosen == null)
            {
                MessageBox.Show(this,
                    "Pick the family type to place on the grid lines first.\n\nIf your grid family is not in the list, tick \"Show all loaded families\" - some families report a placement type that does not look line-based even though they place on a line.",
                    "Ceiling Grid", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            CeilingGridOptions options = new CeilingGridOptions();
            options.Symbol = chosen.Symbol;
            options.ActiveViewOnly = _activeViewOnly.Checked;
            SourceItem src = _sourceCombo.SelectedItem as SourceItem;
            // The host entry has no Link, so choosing it sends IncludeLinks false and an empty
            // link id, while a link entry sends its UniqueId.
            options.IncludeLinks = src != null && src.Link != null;
            options.SelectedLinkUniqueId = options.IncludeLinks ? src.Key : string.Empty;
            options.ReplacePrevious = _replace.Checked;
            options.Flip180 = _flip.Checked;

            Options = options;
            // Values are remembered only on success. The type is kept by display name so that
            // SelectType can find it in the list at the next opening.
            _lastFamily = _familyCombo.SelectedItem as string;
            _lastType = chosen.ToString();
            _lastAllFamilies = _allFamilies.Checked;
            _lastActiveViewOnly = options.ActiveViewOnly;
            // Falls back to "HOST" when no source is selected.
            _lastSourceKey = src == null ? "HOST" : src.Key;
            _lastReplace = options.ReplacePrevious;
            _lastFlip = options.Flip180;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
