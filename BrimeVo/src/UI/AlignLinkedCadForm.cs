/*
 * Shows a fixed-size dialog where the user picks a linked file to move, a reference link and a
 * placement method, and previews the resulting move before accepting. The moving combo drives the
 * reference list: each change of moving link rebuilds the references so the moving link is not
 * offered as its own reference. Every control change builds a fresh options object and runs
 * LinkPlacementService.Calculate to update the translation and rotation preview and to enable or
 * disable Align. Align runs the calculation once more and, only if it succeeds, stores the options
 * in Options and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrimeVo.Core;

namespace BrimeVo.UI
{
    /// <summary>Compact styled form for direct link-to-link placement.</summary>
    public sealed class AlignLinkedCadForm : Form
    {
        /// <summary>
        /// Full reference list, kept apart from the combo so that each refill can bring back a link
        /// that was hidden while it was the selected moving link.
        /// </summary>
        private readonly List<LinkPlacementItem> _references;
        private ComboBox _moving; private ComboBox _reference; private ComboBox _method; private CheckBox _matchElevation;
        private Label _methodDescription; private Label _previewMove; private Label _previewRotation; private Label _warning; private Button _align;
        /// <summary>
        /// Set only when Align succeeds, so it stays null after Cancel or any other close.
        /// </summary>
        public LinkPlacementOptions Options { get; private set; }
        /// <summary>
        /// Order matters here. BuildLayout wires the change handlers first, so selecting the first
        /// moving link already refills references and previews, using origin-and-rotation because
        /// the method list is still empty. Selecting the first method then shows its description
        /// and refreshes again. The explicit calls at the end cover an empty moving list, where no
        /// selection event fires.
        /// </summary>
        public AlignLinkedCadForm(IList<LinkPlacementItem> movingLinks, IList<LinkPlacementItem> referenceLinks)
        {
            _references = new List<LinkPlacementItem>(referenceLinks); BuildLayout();
            foreach (LinkPlacementItem item in movingLinks) _moving.Items.Add(item); if (_moving.Items.Count > 0) _moving.SelectedIndex = 0;
            _method.Items.Add(new AlignmentChoice { Mode = LinkAlignmentMode.OriginAndRotation, Label = "Match insertion origin and rotation  (recommended)", Description = "Places the moving link's insertion origin on the reference origin and matches its plan rotation. Best when both files use the same coordinates." });
            _method.Items.Add(new AlignmentChoice { Mode = LinkAlignmentMode.OriginOnly, Label = "Match insertion origin only", Description = "Moves the selected link origin onto the reference origin but preserves the moving link's current rotation." });
            _method.Items.Add(new AlignmentChoice { Mode = LinkAlignmentMode.ExtentsCenter, Label = "Match visible extents center", Description = "Centers the moving link's visible geometry on the reference link. Use this only when the files do not share meaningful origins." });
            // The warning colour is assigned after the theme is applied, so it is the last colour
            // written to that label.
            _method.SelectedIndex = 0; RefillReferences(); RefreshPreview(null, EventArgs.Empty); BrimeVoTheme.Apply(this, "AlignLinks32.png"); _warning.ForeColor = Color.FromArgb(145, 77, 0);
        }
        private void BuildLayout()
        {
            Text = "Align Links"; ClientSize = new Size(680, 430); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Label subtitle = new Label { Location = new Point(18, 14), Size = new Size(644, 35), Text = "Move any supported linked file directly onto another link without finding either link in the canvas." }; Controls.Add(subtitle);
            // A change of moving link refills the reference list. Reference and elevation changes
            // only refresh the preview. A method change also updates the description text.
            AddLabel("Linked file to move", 18, 55); _moving = AddCombo(18, 76, 644); _moving.SelectedIndexChanged += OnMovingChanged;
            AddLabel("Reference model or link", 18, 112); _reference = AddCombo(18, 133, 644); _reference.SelectedIndexChanged += RefreshPreview;
            AddLabel("Placement method", 18, 169); _method = AddCombo(18, 190, 644); _method.SelectedIndexChanged += OnMethodChanged;
            _methodDescription = new Label { Location = new Point(22, 220), Size = new Size(632, 36), ForeColor = SystemColors.GrayText }; Controls.Add(_methodDescription);
            _matchElevation = new CheckBox { Location = new Point(20, 258), Size = new Size(360, 23), Text = "Also match elevation (Z) to the reference link", Checked = false }; _matchElevation.CheckedChanged += RefreshPreview; Controls.Add(_matchElevation);
            Panel summary = new Panel { Location = new Point(18, 290), Size = new Size(644, 73), BackColor = BrimeVoTheme.Card }; Controls.Add(summary);
            Label summaryTitle = new Label { Location = new Point(14, 9), Size = new Size(610, 19), Text = "CALCULATED PLACEMENT", Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold), ForeColor = BrimeVoTheme.Navy, BackColor = BrimeVoTheme.Card }; summary.Controls.Add(summaryTitle);
            _previewMove = new Label { Location = new Point(14, 31), Size = new Size(615, 18), BackColor = BrimeVoTheme.Card }; summary.Controls.Add(_previewMove);
            _previewRotation = new Label { Location = new Point(14, 50), Size = new Size(615, 18), BackColor = BrimeVoTheme.Card }; summary.Controls.Add(_previewRotation);
            _warning = new Label { Location = new Point(20, 369), Size = new Size(420, 42), Text = "Only the selected link instance will move. The linked source files and reference instance are never modified." }; Controls.Add(_warning);
            Button cancel = new Button { Location = new Point(464, 389), Size = new Size(92, 29), Text = "Cancel", DialogResult = DialogResult.Cancel }; Controls.Add(cancel);
            _align = new Button { Location = new Point(568, 389), Size = new Size(94, 29), Text = "Align link" }; _align.Click += OnAlign; Controls.Add(_align);
            // Enter clicks Align. Esc clicks Cancel, whose DialogResult closes the form without
            // setting Options.
            AcceptButton = _align; CancelButton = cancel;
        }
        private void AddLabel(string text, int left, int top) { Label label = new Label { Location = new Point(left, top), Size = new Size(300, 19), Text = text, Font = new Font(Font, FontStyle.Bold) }; Controls.Add(label); }
        /// <summary>
        /// DropDownList allows no free text, so SelectedItem is always one of the added objects or
        /// null.
        /// </summary>
        private ComboBox AddCombo(int left, int top, int width) { ComboBox box = new ComboBox { Location = new Point(left, top), Size = new Size(width, 25), DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = width }; Controls.Add(box); return box; }
        private void OnMovingChanged(object sender, EventArgs e) { RefillReferences(); RefreshPreview(sender, e); }
        /// <summary>
        /// Rebuilds the reference list without the link now chosen to move, comparing by element
        /// Id; items where either element is null are always kept. It then reselects the earlier
        /// reference if that item is still listed, else the first item, else none (-1). Example:
        /// references A, B, C with B moving and C selected give A, C, with C kept at index 1.
        /// </summary>
        private void RefillReferences()
        {
            LinkPlacementItem selectedReference = _reference == null ? null : _reference.SelectedItem as LinkPlacementItem; LinkPlacementItem selectedMoving = _moving.SelectedItem as LinkPlacementItem;
            _reference.Items.Clear(); foreach (LinkPlacementItem item in _references) if (selectedMoving == null || item.Element == null || selectedMoving.Element == null || !item.Element.Id.Equals(selectedMoving.Element.Id)) _reference.Items.Add(item);
            int index = -1; if (selectedReference != null) for (int i = 0; i < _reference.Items.Count; i++) { LinkPlacementItem item = _reference.Items[i] as LinkPlacementItem; if (item == selectedReference) { index = i; break; } } if (index < 0 && _reference.Items.Count > 0) index = 0; _reference.SelectedIndex = index;
        }
        /// <summary>
        /// With no method selected the description is blank, and the preview is still refreshed.
        /// </summary>
        private void OnMethodChanged(object sender, EventArgs e) { AlignmentChoice choice = _method.SelectedItem as AlignmentChoice; _methodDescription.Text = choice == null ? string.Empty : choice.Description; RefreshPreview(sender, e); }
        /// <summary>
        /// Builds a new options object from the current control values on every call. With no
        /// method selected, the mode falls back to origin-and-rotation.
        /// </summary>
        private LinkPlacementOptions CurrentOptions()
        {
            AlignmentChoice choice = _method.SelectedItem as AlignmentChoice; return new LinkPlacementOptions { Moving = _moving.SelectedItem as LinkPlacementItem, Reference = _reference.SelectedItem as LinkPlacementItem, Mode = choice == null ? LinkAlignmentMode.OriginAndRotation : choice.Mode, MatchElevation = _matchElevation.Checked };
        }
        /// <summary>
        /// Any exception from the calculation replaces the translation text with its message and
        /// disables Align. Otherwise Align is enabled only when the plan reports movement.
        /// </summary>
        private void RefreshPreview(object sender, EventArgs e)
        { try { LinkAlignmentPlan plan = LinkPlacementService.Calculate(CurrentOptions()); _previewMove.Text = "Translation:  " + LinkPlacementService.FormatVector(plan.Translation); _previewRotation.Text = "Rotation:  " + LinkPlacementService.FormatDegrees(plan.RotationRadians) + "     Elevation:  " + (plan.MatchElevation ? "match reference" : "preserve current"); _align.Enabled = plan.HasMovement; } catch (Exception exception) { _previewMove.Text = exception.Message; _previewRotation.Text = string.Empty; _align.Enabled = false; } }
        /// <summary>
        /// The calculation is repeated as a final check and its result is discarded. Only if it
        /// does not throw are the options captured and the dialog closed with OK; otherwise the
        /// message is shown and the form stays open.
        /// </summary>
        private void OnAlign(object sender, EventArgs e)
        { try { LinkPlacementService.Calculate(CurrentOptions()); Options = CurrentOptions(); DialogResult = DialogResult.OK; Close(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Align Links", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
        /// <summary>
        /// Holds one method entry. ToString returns Label so the combo displays it, while Mode and
        /// Description are read back through SelectedItem.
        /// </summary>
        private sealed class AlignmentChoice { public LinkAlignmentMode Mode; public string Label; public string Description; public override string ToString() { return Label; } }
    }
}
