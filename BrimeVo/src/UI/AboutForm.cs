/*
 * Builds a fixed-size About dialog: a white header card with icon, name, version badge and
 * tagline; a details card of name/value rows for the Revit version, Revit build, runtime and
 * add-in file; legal text; and Copy details and Close buttons. Null or empty constructor arguments
 * are shown as "Unavailable". The constructor also builds a plain-text summary once, and the Copy
 * details button puts that on the clipboard. Theme colours are applied before this dialog's own
 * label colours, and the two cards are rounded after that.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace BrimeVo.UI
{
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// Plain-text summary built once in the constructor and copied by CopyDetails; unlike the
        /// on-screen rows it includes the full assembly path.
        /// </summary>
        private readonly string _details;
        private readonly Button _copyButton;
        /// <summary>
        /// These four labels are fields so ApplyAboutColors can recolour them after the theme has
        /// run.
        /// </summary>
        private readonly Label _tagline;
        private readonly Label _copyright;
        private readonly Label _license;
        private readonly Label _trademark;
        /// <summary>
        /// Both panels are fields so they can be rounded once the theme has been applied.
        /// </summary>
        private readonly Panel _hero;
        private readonly Panel _information;

        internal AboutForm(string version, string revitVersion, string revitBuild)
        {
            // Only null or empty input is replaced; for example a revitBuild of "" shows "Revit
            // build: Unavailable" on screen and in the copied text.
            string safeVersion = ValueOr(version, "Unavailable");
            string safeRevit = ValueOr(revitVersion, "Unavailable");
            string safeBuild = ValueOr(revitBuild, "Unavailable");
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the suffix reads
            // "64-bit" or "32-bit".
            string framework = ".NET " + Environment.Version + " · " + (IntPtr.Size * 8) + "-bit";
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Only the file name is shown in the dialog; the full path goes into _details alone.
            string assemblyName = Path.GetFileName(assembly.Location);

            Text = "About BrimeVo";
            ClientSize = new Size(600, 450);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            _hero = new Panel();
            // Child controls added to this panel are placed relative to its top-left corner, not
            // the form's.
            _hero.Location = new Point(20, 16);
            _hero.Size = new Size(560, 116);
            _hero.BackColor = Color.White;
            Controls.Add(_hero);

            PictureBox icon = new PictureBox();
            icon.Location = new Point(22, 18);
            icon.Size = new Size(80, 80);
            icon.SizeMode = PictureBoxSizeMode.Zoom;
            icon.BackColor = Color.Transparent;
            // LoadImage returns null when the file is missing or unreadable, and a PictureBox with
            // no image draws nothing, so the dialog still opens.
            icon.Image = LoadImage("About128.png");
            icon.TabStop = false;
            _hero.Controls.Add(icon);

            Label title = new Label();
            title.Location = new Point(124, 15);
            title.Size = new Size(405, 39);
            title.Text = "BrimeVo";
            title.Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold, GraphicsUnit.Point);
            title.ForeColor = BrimeVoTheme.Ink;
            title.BackColor = Color.White;
            _hero.Controls.Add(title);

            Label badge = new Label();
            badge.Location = new Point(127, 56);
            badge.Size = new Size(108, 25);
            badge.TextAlign = ContentAlignment.MiddleCenter;
            badge.Text = "VERSION " + safeVersion;
            badge.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold, GraphicsUnit.Point);
            badge.BackColor = BrimeVoTheme.Cyan;
            badge.ForeColor = BrimeVoTheme.Ink;
            _hero.Controls.Add(badge);

            _tagline = new Label();
            _tagline.Location = new Point(126, 86);
            _tagline.Size = new Size(410, 21);
            _tagline.Text = "Practical VDC productivity tools for Autodesk Revit";
            _tagline.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            _tagline.BackColor = Color.White;
            _hero.Controls.Add(_tagline);

            _information = new Panel();
            _information.Location = new Point(20, 146);
            _information.Size = new Size(560, 166);
            _information.BackColor = BrimeVoTheme.Card;
            Controls.Add(_information);

            Label heading = new Label();
            heading.Location = new Point(20, 13);
            heading.Size = new Size(510, 24);
            heading.Text = "INSTALLATION DETAILS";
            heading.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point);
            heading.ForeColor = BrimeVoTheme.Navy;
            heading.BackColor = BrimeVoTheme.Card;
            _information.Controls.Add(heading);

            // Rows are 27 px apart (46, 73, 100, 127) and 21 px tall, so the last row ends at 148,
            // inside the 166 px card.
            AddDetailRow(_information, 46, "Revit", safeRevit);
            AddDetailRow(_information, 73, "Revit build", safeBuild);
            AddDetailRow(_information, 100, "Runtime", framework);
            AddDetailRow(_information, 127, "Installation", "Per-user add-in · " + assemblyName);

            _copyright = new Label();
            _copyright.Location = new Point(26, 326);
            _copyright.Size = new Size(548, 20);
            _copyright.Text = "Copyright © 2026 Jordan Fielding. All rights reserved.";
            Controls.Add(_copyright);

            _license = new Label();
            _license.Location = new Point(26, 348);
            _license.Size = new Size(548, 20);
            _license.Text = "Licensed software. Use is subject to the applicable license terms.";
            Controls.Add(_license);

            _trademark = new Label();
            _trademark.Location = new Point(26, 372);
            _trademark.Size = new Size(548, 28);
            _trademark.Text = "BrimeVo is an independent add-in and is not affiliated with or endorsed by Autodesk.";
            _trademark.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
            Controls.Add(_trademark);

            _copyButton = new Button();
            _copyButton.Location = new Point(342, 407);
            _copyButton.Size = new Size(112, 31);
            _copyButton.Text = "Copy details";
            _copyButton.Click += CopyDetails;
            Controls.Add(_copyButton);

            Button close = new Button();
            close.Location = new Point(466, 407);
            close.Size = new Size(114, 31);
            close.Text = "Close";
            // Close returns OK, and because it is both AcceptButton and CancelButton, Enter and
            // Esc also close the dialog with OK.
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;

            _details = "BrimeVo v" + safeVersion + Environment.NewLine +
                "Revit: " + safeRevit + Environment.NewLine +
                "Revit build: " + safeBuild + Environment.NewLine +
                "Runtime: " + framework + Environment.NewLine +
                "Assembly: " + assemblyName + Environment.NewLine +
                "Location: " + assembly.Location;

            BrimeVoTheme.Apply(this, "About32.png");
            ApplyAboutColors();
            RoundPanel(_hero, 14);
            RoundPanel(_information, 12);
            BrimeVoTheme.RoundControl(badge, 8);
        }

        /// <summary>
        /// Puts a bold muted name at x 20 (106 wide) and its value at x 132 (402 wide), so the
        /// value ends at 534, inside the 560 px panel; callers choose the top so rows do not
        /// overlap.
        /// </summary>
        private static void AddDetailRow(Panel panel, int top, string name, string value)
        {
            Label nameLabel = new Label();
            nameLabel.Location = new Point(20, top);
            nameLabel.Size = new Size(106, 21);
            nameLabel.Text = name;
            nameLabel.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point);
            nameLabel.ForeColor = BrimeVoTheme.Muted;
            nameLabel.BackColor = BrimeVoTheme.Card;
            panel.Controls.Add(nameLabel);

            Label valueLabel = new Label();
            valueLabel.Location = new Point(132, top);
            valueLabel.Size = new Size(402, 21);
            valueLabel.Text = value;
            // Long values, such as a long assembly file name, are cut off with an ellipsis instead
            // of wrapping past the 21 px row height.
            valueLabel.AutoEllipsis = true;
            valueLabel.ForeColor = BrimeVoTheme.Ink;
            valueLabel.BackColor = BrimeVoTheme.Card;
            panel.Controls.Add(valueLabel);
        }

        /// <summary>
        /// Runs after BrimeVoTheme.Apply so these colours are not replaced by the theme.
        /// </summary>
        private void ApplyAboutColors()
        {
            _tagline.ForeColor = BrimeVoTheme.Muted;
            _copyright.ForeColor = BrimeVoTheme.Ink;
            _license.ForeColor = BrimeVoTheme.Muted;
            _trademark.ForeColor = BrimeVoTheme.Muted;
        }

        /// <summary>
        /// Rounds the control now and again after every Resize, so the rounding is redone for the
        /// control's new size.
        /// </summary>
        private static void RoundPanel(Control control, int radius)
        {
            BrimeVoTheme.RoundControl(control, radius);
            control.Resize += (sender, e) => BrimeVoTheme.RoundControl(control, radius);
        }

        /// <summary>
        /// _details is never empty, so the failures caught here are clipboard failures, such as the
        /// clipboard being held by another process; the button keeps its new text for the life of
        /// the dialog.
        /// </summary>
        private void CopyDetails(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(_details);
                _copyButton.Text = "Copied";
            }
            catch
            {
                _copyButton.Text = "Copy unavailable";
            }
        }

        /// <summary>
        /// Looks for the file in a Resources folder next to the executing assembly and returns null
        /// when it is missing or any step throws.
        /// </summary>
        private static Image LoadImage(string fileName)
        {
            try
            {
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(assemblyFolder, "Resources", fileName);
                if (!File.Exists(path)) return null;

                // Image.FromFile keeps the file open until the image is disposed, so the pixels
                // are copied into a new Bitmap and the source is released at once.
                using (Image source = Image.FromFile(path))
                {
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Whitespace-only strings are not treated as missing and are shown as they are.
        /// </summary>
        private static string ValueOr(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
