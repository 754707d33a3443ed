/*
 * Builds a modal dialog that asks, separately for the two ends of the selected grids or levels,
 * whether to show, hide or leave each bubble, and returns the answer through Options. The
 * constructor lays out two matching radio groups, checks the buttons that match the choices held
 * in the static fields, and then applies the theme. Clicking OK reads both groups into a new
 * BubbleOptions. When that result does nothing, the dialog stays open and shows a message.
 * Otherwise it stores the result, keeps it for the next opening and closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrimeVo.Core;

namespace BrimeVo.UI
{
    /// <summary>
    /// Asks which ends of the chosen grids / levels should get their bubbles.
    /// </summary>
    public class BubbleForm : Form
    {
        // Remembered between runs of the same session.
        private static BubbleAction _lastTop = BubbleAction.Show;
        /// <summary>
        /// These are static, so every instance of the form shares them until the class is unloaded.
        /// They change only in OnOk, so cancelling keeps the earlier choice.
        /// </summary>
        private static BubbleAction _lastBottom = BubbleAction.Leave;

        /// <summary>
        /// Each trio sits in its own GroupBox, so WinForms keeps one button checked per end without
        /// the two ends interfering.
        /// </summary>
        private RadioButton _topShow;
        private RadioButton _topHide;
        private RadioButton _topLeave;

        private RadioButton _botShow;
        private RadioButton _botHide;
        private RadioButton _botLeave;

        private Button _ok;

        /// <summary>
        /// Stays the empty BubbleOptions created in the constructor unless OK succeeds, so callers
        /// should check DialogResult before reading it.
        /// </summary>
        public BubbleOptions Options { get; private set; }

        public BubbleForm(int datumCount, string viewName, BubbleTally tally)
        {
            Options = new BubbleOptions();
            // Layout must come first, because RestoreLastUsed writes to the radio buttons that
            // BuildLayout creates.
            BuildLayout(datumCount, viewName, tally);
            RestoreLastUsed();
            BrimeVoTheme.Apply(this, "Bubbles32.png");
        }

        private void BuildLayout(int datumCount, string viewName, BubbleTally tally)
        {
            Text = "Grid / Level Bubbles";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(392, 330);
            Font = SystemFonts.MessageBoxFont;

            Label header = new Label();
            // A count of 1 gives "1 datum selected in ...", while 0 or 2 give the plural "datums".
            header.Text = datumCount + (datumCount == 1 ? " datum" : " datums")
                + " selected in \"" + viewName + "\"";
            header.Location = new Point(12, 12);
            header.Size = new Size(368, 18);
            header.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(header);

            int y = 36;
            BuildEndGroup("Top end  (right end, for horizontal datums)",
                          y, tally.TopOrRightOn, tally.Readable,
                          out _topShow, out _topHide, out _topLeave);

            // Each group is 96 tall, so a step of 106 leaves a 10-pixel gap: the group at 36 ends
            // at 132 and the next starts at 142.
            y += 106;
            BuildEndGroup("Bottom end  (left end, for horizontal datums)",
                          y, tally.BottomOrLeftOn, tally.Readable,
                          out _botShow, out _botHide, out _botLeave);

            // 254 clears the second group, which ends at 238, and the 32-tall note then ends at
            // 286, above the buttons at 292.
            y += 112;
            Label note = new Label();
            note.Text = "Bubble visibility is always per-view in Revit. Other views keep\n"
                      + "whatever they have now.";
            note.Location = new Point(14, y);
            note.Size = new Size(368, 32);
            note.ForeColor = SystemColors.GrayText;
            Controls.Add(note);

            _ok = new Button();
            _ok.Text = "OK";
            _ok.Location = new Point(214, 292);
            _ok.Size = new Size(80, 26);
            _ok.Click += OnOk;
            Controls.Add(_ok);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(300, 292);
            cancel.Size = new Size(80, 26);
            // Cancel closes the modal dialog through its DialogResult alone and never runs OnOk,
            // so Options and the remembered choices are untouched.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = _ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The three buttons come back through out parameters so the caller can keep them in the
        /// top or bottom fields. The count line reads, for example, "Currently on for 3 of 5."
        /// </summary>
        private void BuildEndGroup(string title, int y, int currentlyOn, int readable,
            out RadioButton show, out RadioButton hide, out RadioButton leave)
        {
            GroupBox group = new GroupBox();
            group.Text = title;
            group.Location = new Point(12, y);
            group.Size = new Size(368, 96);
            Controls.Add(group);

            show = new RadioButton();
            show.Text = "Show bubble";
            show.Location = new Point(14, 22);
            show.Size = new Size(160, 20);
            group.Controls.Add(show);

            hide = new RadioButton();
            hide.Text = "Hide bubble";
            hide.Location = new Point(14, 44);
            hide.Size = new Size(160, 20);
            group.Controls.Add(hide);

            leave = new RadioButton();
            leave.Text = "Leave alone";
            leave.Location = new Point(180, 22);
            leave.Size = new Size(170, 20);
            group.Controls.Add(leave);

            Label counts = new Label();
            counts.Text = "Currently on for " + currentlyOn + " of " + readable + ".";
            counts.Location = new Point(16, 68);
            counts.Size = new Size(340, 18);
            counts.ForeColor = SystemColors.GrayText;
            group.Controls.Add(counts);
        }

        private void RestoreLastUsed()
        {
            // Exactly one of each trio matches the stored action, so one button per end starts
            // checked.
            _topShow.Checked  = _lastTop == BubbleAction.Show;
            _topHide.Checked  = _lastTop == BubbleAction.Hide;
            _topLeave.Checked = _lastTop == BubbleAction.Leave;

            _botShow.Checked  = _lastBottom == BubbleAction.Show;
            _botHide.Checked  = _lastBottom == BubbleAction.Hide;
            _botLeave.Checked = _lastBottom == BubbleAction.Leave;
        }

        private void OnOk(object sender, EventArgs e)
        {
            BubbleOptions options = new BubbleOptions();
            options.TopOrRight   = Read(_topShow, _topHide);
            options.BottomOrLeft = Read(_botShow, _botHide);

            // A result that does nothing returns without setting DialogResult, which leaves the
            // dialog open for another choice.
            if (options.DoesNothing)
            {
                MessageBox.Show(this,
                    "Both ends are set to \"Leave alone\", so there is nothing to do.",
                    "Grid / Level Bubbles", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Options and the remembered choices are written only here, after the check has
            // passed.
            Options = options;
            _lastTop = options.TopOrRight;
            _lastBottom = options.BottomOrLeft;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Show wins over Hide. With neither checked, the end falls back to Leave.
        /// </summary>
        private static BubbleAction Read(RadioButton show, RadioButton hide)
        {
            if (show.Checked) return BubbleAction.Show;
            if (hide.Checked) return BubbleAction.Hide;
            return BubbleAction.Leave;
        }
    }
}
