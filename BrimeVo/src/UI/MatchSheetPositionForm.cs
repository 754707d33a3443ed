/*
 * A modal dialog for choosing which sheets are moved to line up with a reference view. The
 * constructor pre-ticks targets, builds the controls and then fills the list. Each tick is stored
 * on its SheetTarget rather than in the list box. That lets Refill rebuild the list from _all
 * whenever the filter changes and restore each row's check from Ticked. _shown maps the visible
 * row indexes back to targets, and the check, tick-all and tick-none handlers work through it. On
 * Go, every ticked actionable target in _all becomes Chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrimeVo.Core;

namespace BrimeVo.UI
{
    /// <summary>Tick the sheets that should be moved so they share a reference view's position.</summary>
    public class MatchSheetPositionForm : Form
    {
        /// <summary>
        /// This holds the caller's own list, so the Ticked flags written here are visible on the
        /// caller's objects.
        /// </summary>
        private readonly List<SheetTarget> _all;
        private CheckedListBox _list;
        private TextBox _filter;
        private Label _counts;

        /// <summary>The ticked sheets, in project order.</summary>
        public List<SheetTarget> Chosen { get; private set; }

        /// <summary>
        /// Rows in the list box, in the same order, so list index i always refers to _shown[i].
        /// Refill rebuilds it each time.
        /// </summary>
        private readonly List<SheetTarget> _shown = new List<SheetTarget>();

        public MatchSheetPositionForm(string referenceLabel, List<SheetTarget> targets, string referenceWarning)
        {
            _all = targets;
            Chosen = new List<SheetTarget>();
            // By default every target that can be acted on is ticked and every other target is
            // unticked.
            foreach (SheetTarget target in _all) target.Ticked = target.Actionable;
            // BuildLayout has to run before Refill, because Refill reads _filter and writes _list
            // and _counts, which BuildLayout creates.
            BuildLayout(referenceLabel, referenceWarning);
            Refill();
            BrimeVoTheme.Apply(this, "Sheets32.png");
        }

        private void BuildLayout(string referenceLabel, string referenceWarning)
        {
            Text = "Match Sheet Position";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(700, 520);
            MinimumSize = new Size(560, 400);
            // This is set before the labels are built, since the bold reference label and the list
            // font derive their sizes from it.
            Font = SystemFonts.MessageBoxFont;

            var reference = new Label();
            reference.Text = "Reference:  " + referenceLabel;
            reference.Location = new Point(12, 12);
            // Width minus 24 leaves a 12-pixel margin on each side, for example 700 - 24 = 676.
            reference.Size = new Size(ClientSize.Width - 24, 18);
            reference.Font = new Font(Font, FontStyle.Bold);
            reference.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(reference);

            var explanation = new Label();
            explanation.Text = "Everything ticked below will line up with that view, measured by the model " +
                "- so grids land in the same place on every sheet.";
            explanation.Location = new Point(12, 32);
            explanation.Size = new Size(ClientSize.Width - 24, 18);
            explanation.ForeColor = SystemColors.GrayText;
            explanation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(explanation);

            // top is a running vertical cursor. A warning pushes the filter row and everything
            // below it down by 36 pixels.
            int top = 56;
            if (!string.IsNullOrEmpty(referenceWarning))
            {
                var warning = new Label();
                warning.Text = referenceWarning;
                warning.Location = new Point(12, top);
                warning.Size = new Size(ClientSize.Width - 24, 32);
                warning.ForeColor = Color.FromArgb(150, 60, 0);
                warning.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(warning);
                top += 36;
            }

            var filterLabel = new Label();
            filterLabel.Text = "Filter:";
            filterLabel.Location = new Point(12, top + 3);
            filterLabel.Size = new Size(44, 18);
            Controls.Add(filterLabel);

            _filter = new TextBox();
            _filter.Location = new Point(58, top);
            _filter.Size = new Size(300, 22);
            _filter.TextChanged += OnFilterChanged;
            Controls.Add(_filter);

            var tickAll = new Button();
            tickAll.Text = "Tick all"; tickAll.Location = new Point(478, top - 1);
            tickAll.Size = new Size(100, 25); tickAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            tickAll.Click += OnTickAll; Controls.Add(tickAll);

            var tickNone = new Button();
            tickNone.Text = "Tick none"; tickNone.Location = new Point(586, top - 1);
            tickNone.Size = new Size(100, 25); tickNone.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            tickNone.Click += OnTickNone; Controls.Add(tickNone);

            top += 32;
            // With the 520-pixel client height, bottom is 484 and countsTop is 470, so the counts
            // line sits just above the buttons.
            int bottom = ClientSize.Height - 36;          // the action buttons live here
            int countsTop = bottom - 14;

            _list = new CheckedListBox();
            _list.Location = new Point(12, top);
            // With no warning, top is 88 here and the height is 470 - 88 - 8 = 374. The floor of
            // 120 only applies when a tall layout would squeeze the list below that.
            _list.Size = new Size(ClientSize.Width - 24, Math.Max(120, countsTop - top - 8));
            _list.CheckOnClick = true;
            // Turning off integral height keeps the list at its exact size instead of snapping to
            // whole rows, so the bottom anchor stays aligned.
            _list.IntegralHeight = false;
            // Monospace, so the two columns line up.
            _list.Font = new Font(FontFamily.GenericMonospace, Font.Size);
            _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _list.ItemCheck += OnItemCheck;
            Controls.Add(_list);

            _counts = new Label();
            _counts.Location = new Point(12, countsTop);
            _counts.Size = new Size(420, 18);
            _counts.ForeColor = SystemColors.GrayText;
            _counts.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(_counts);

            var go = new Button();
            go.Text = "Go"; go.Location = new Point(500, bottom); go.Size = new Size(90, 26);
            go.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            go.Click += OnOk; Controls.Add(go);

            var cancel = new Button();
            cancel.Text = "Cancel"; cancel.Location = new Point(598, bottom); cancel.Size = new Size(90, 26);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = go;
            CancelButton = cancel;
        }

        private void Refill()
        {
            // The filter is trimmed and upper-cased to match the upper-cased row text. An empty
            // filter shows every target.
            string filter = _filter.Text == null ? "" : _filter.Text.Trim().ToUpperInvariant();
            _list.Items.Clear();
            _shown.Clear();
            foreach (SheetTarget target in _all)
            {
                string row = Row(target);
                // Matching is a case-insensitive substring test over the whole row, so text in the
                // note column matches too.
                if (filter.Length > 0 && row.ToUpperInvariant().IndexOf(filter) < 0) continue;
                _shown.Add(target);
                // The check state comes from Ticked, which is how ticks survive a filter change.
                _list.Items.Add(row, target.Ticked);
            }

            // The counts run over _all, not _shown, so they do not change with the filter. Any
            // action other than AlignExisting or PlaceView counts as skipped.
            int moved = 0, placed = 0, skipped = 0;
            foreach (SheetTarget target in _all)
            {
                if (target.Action == SheetAction.AlignExisting) moved++;
                else if (target.Action == SheetAction.PlaceView) placed++;
                else skipped++;
            }
            _counts.Text = moved + " to align, " + placed + " to place, " + skipped
                + " cannot be done automatically.";
        }

        /// <summary>
        /// The label is cut to 44 characters and padded to 46, so the note always starts at column
        /// 47. For example, a 50-character label loses its last 6 characters and is followed by two
        /// spaces.
        /// </summary>
        private static string Row(SheetTarget t)
        {
            string label = SheetPositionService.SheetLabel(t.Sheet);
            if (label.Length > 44) label = label.Substring(0, 44);
            return label.PadRight(46) + t.Note;
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Ignore any index that has no matching entry in _shown.
            if (e.Index < 0 || e.Index >= _shown.Count) return;
            // A sheet that cannot be written to is shown but not ticked.
            if (!_shown[e.Index].Actionable && e.NewValue == CheckState.Checked)
            {
                // Overwriting NewValue cancels the check, so the row stays unticked.
                e.NewValue = CheckState.Unchecked;
                return;
            }
            // The tick is written back to the target so it is kept when the list is refilled.
            _shown[e.Index].Ticked = e.NewValue == CheckState.Checked;
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            Refill();
        }

        private void OnTickAll(object sender, EventArgs e)
        {
            // Only what can actually be done gets ticked.
            for (int i = 0; i < _shown.Count; i++)
            {
                // Targets that are not actionable are left unticked.
                if (!_shown[i].Actionable) continue;
                _shown[i].Ticked = true;
                _list.SetItemChecked(i, true);
            }
        }

        /// <summary>
        /// Only the visible rows are cleared. Sheets hidden by the filter keep their ticks, which
        /// OnOk still counts.
        /// </summary>
        private void OnTickNone(object sender, EventArgs e)
        {
            for (int i = 0; i < _shown.Count; i++)
            {
                _shown[i].Ticked = false;
                _list.SetItemChecked(i, false);
            }
        }

        private void OnOk(object sender, EventArgs e)
        {
            var chosen = new List<SheetTarget>();
            // Ticks live on every sheet, not just the filtered ones.
            foreach (SheetTarget target in _all)
                if (target.Ticked && target.Actionable) chosen.Add(target);
            // When nothing is chosen, the dialog stays open and Chosen keeps its earlier value.
            if (chosen.Count == 0)
            {
                MessageBox.Show(this,
                    "Nothing is ticked. Note that ticks are kept while you filter, " +
                    "so this counts sheets that are currently hidden too.",
                    "Match Sheet Position", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Chosen is assigned before DialogResult, so a caller that reads it after an OK result
            // gets the final selection.
            Chosen = chosen;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
