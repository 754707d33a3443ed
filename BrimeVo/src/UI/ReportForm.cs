/*
 * A resizable read-only report dialog. It shows a bold summary line above a monospace,
 * non-wrapping text box that holds the given lines joined with newlines, with Copy and Close
 * buttons. Copy places the whole body text on the clipboard, and both Enter and Esc close the
 * dialog with an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BrimeVo.UI
{
    /// <summary>A scrollable, copyable report.</summary>
    public class ReportForm : Form
    {
        private TextBox _body;

        public ReportForm(string title, string summary, IList<string> lines)
        {
            BuildLayout(title, summary, lines);
            BrimeVoTheme.Apply(this, BrimeVoTheme.IconForTitle(title));
        }

        private void BuildLayout(string title, string summary, IList<string> lines)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 440);
            MinimumSize = new Size(440, 300);
            Font = SystemFonts.MessageBoxFont;

            var header = new Label();
            header.Text = summary;
            header.Location = new Point(12, 12);
            header.Size = new Size(ClientSize.Width - 24, 34);
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(header);

            _body = new TextBox();
            _body.Multiline = true;
            _body.ReadOnly = true;
            _body.ScrollBars = ScrollBars.Both;
            _body.WordWrap = false;
            _body.Location = new Point(12, 50);
            // 440 - 98 gives a 342-pixel body, leaving room for the header above and the buttons
            // below.
            _body.Size = new Size(ClientSize.Width - 24, ClientSize.Height - 98);
            _body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _body.Font = new Font(FontFamily.GenericMonospace, 8.5f);
            // The lines are copied into an array for string.Join. An empty list gives an empty
            // body.
            _body.Text = string.Join(Environment.NewLine, ToArray(lines));
            // Places the caret at the start with nothing selected.
            _body.Select(0, 0);
            Controls.Add(_body);

            var copy = new Button();
            copy.Text = "Copy";
            copy.Location = new Point(ClientSize.Width - 178, ClientSize.Height - 38);
            copy.Size = new Size(80, 26);
            copy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            copy.Click += OnCopy;
            Controls.Add(copy);

            var close = new Button();
            close.Text = "Close";
            close.Location = new Point(ClientSize.Width - 92, ClientSize.Height - 38);
            close.Size = new Size(80, 26);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);

            // Close serves as both accept and cancel button, so Enter and Esc both end the dialog.
            AcceptButton = close;
            CancelButton = close;
        }

        private static string[] ToArray(IList<string> lines)
        {
            var array = new string[lines.Count];
            lines.CopyTo(array, 0);
            return array;
        }

        private void OnCopy(object sender, EventArgs e)
        {
            // Copy does nothing when the body is empty. Any clipboard exception is swallowed, so a
            // failed copy leaves the dialog open without an error.
            try { if (_body.TextLength > 0) Clipboard.SetText(_body.Text); } catch { }
        }
    }
}
