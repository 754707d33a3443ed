/*
 * Restyles an existing Windows Forms dialog in place. Apply recolors and refonts the whole control
 * tree, grows the form, and moves its top-level controls down to make room for a navy header band
 * built by BuildHeader. It also asks DWM for rounded window corners once the form is shown.
 * Buttons are owner-painted as rounded rectangles, with the form's AcceptButton filled in the cyan
 * accent. Fonts prefer Bahnschrift and fall back to Segoe UI, and icons and the brand font are
 * read from a Resources folder beside the executing assembly. Apply measures the controls already
 * on the form and hooks Shown, so it has to run after they exist and before the form is first
 * shown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrimeVo.UI
{
    internal static class BrimeVoTheme
    {
        /// <summary>
        /// Shared palette: Surface is the form background and the button canvas fallback, Card
        /// fills group boxes, Muted replaces GrayText label color and disabled button text, and
        /// Alloy colors the version label.
        /// </summary>
        internal static readonly Color Navy = Color.FromArgb(11, 53, 87);
        internal static readonly Color Cyan = Color.FromArgb(0, 199, 234);
        internal static readonly Color Ink = Color.FromArgb(23, 27, 32);
        internal static readonly Color Muted = Color.FromArgb(100, 112, 122);
        internal static readonly Color Surface = Color.FromArgb(245, 247, 248);
        internal static readonly Color Card = Color.FromArgb(234, 239, 242);
        internal static readonly Color Border = Color.FromArgb(190, 201, 208);
        internal static readonly Color Alloy = Color.FromArgb(174, 183, 191);

        /// <summary>
        /// HeaderHeight is also the x offset of the header labels, so text starts right of the 42
        /// px icon placed at x 14 (14 + 42 = 56 &lt; 68).
        /// </summary>
        private const int HeaderHeight = 68;
        /// <summary>
        /// Minimum gap kept between the lowest control and the client bottom; it also serves as the
        /// icon's left inset.
        /// </summary>
        private const int MinimumFooterMargin = 14;
        /// <summary>
        /// Attribute id and value passed to DwmSetWindowAttribute to request rounded window
        /// corners.
        /// </summary>
        private const int DwmWindowCornerPreference = 33;
        private const int DwmCornerRound = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);

        /// <summary>
        /// Only the first call on a form does anything, because the header's name acts as a marker.
        /// </summary>
        internal static void Apply(Form form, string iconFileName)
        {
            // Without this check, a second call would add another HeaderHeight to the form and
            // shift every control down again.
            if (form.Controls.ContainsKey("BrimeVoHeader"))
            {
                return;
            }

            // Layout stays suspended through the resize and moves, and is resumed with an
            // immediate layout pass at the end.
            form.SuspendLayout();
            form.BackColor = Surface;
            form.ForeColor = Ink;
            form.Font = BodyFont(8.5F);
            // If AcceptButton is unset or is not a Button, the cast yields null and no button gets
            // the primary fill.
            Button primaryButton = form.AcceptButton as Button;
            // Styling runs before the header exists, so the header's own labels keep the fonts and
            // colors set in BuildHeader.
            StyleChildren(form, primaryButton);

            // Bounds are captured before the client area grows, so each control is shifted from
            // its designed position.
            Control[] originalControls = new Control[form.Controls.Count];
            form.Controls.CopyTo(originalControls, 0);
            Rectangle[] originalBounds = new Rectangle[originalControls.Length];
            for (int index = 0; index < originalControls.Length; index++)
            {
                originalBounds[index] = originalControls[index].Bounds;
            }

            Size originalMinimum = form.MinimumSize;
            int lowestControl = 0;
            foreach (Rectangle bounds in originalBounds)
            {
                lowestControl = Math.Max(lowestControl, bounds.Bottom);
            }

            // Example: client height 300 with the lowest control ending at 294 gives a margin of 6
            // and extraFooterSpace 8, so the new height is 300 + 68 + 8 = 376. A margin of 14 or
            // more adds nothing.
            int clientFooterContentMargin = form.ClientSize.Height - lowestControl;
            int extraFooterSpace = Math.Max(0, MinimumFooterMargin - clientFooterContentMargin);

            form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + HeaderHeight + extraFooterSpace);
            // An empty MinimumSize means no minimum and is left alone; otherwise it grows by the
            // same amount so the header and footer can't be resized away.
            if (!originalMinimum.IsEmpty)
            {
                form.MinimumSize = new Size(originalMinimum.Width, originalMinimum.Height + HeaderHeight + extraFooterSpace);
            }

            // Only top-level controls are moved; nested controls travel with their parents.
            for (int index = 0; index < originalControls.Length; index++)
            {
                Rectangle bounds = originalBounds[index];
                originalControls[index].Bounds = new Rectangle(bounds.X, bounds.Y + HeaderHeight, bounds.Width, bounds.Height);
            }

            Panel header = BuildHeader(form, iconFileName);
            form.Controls.Add(header);
            // Sending the header to the back puts it first in docking order, so it claims the top
            // band before other docked controls lay out.
            header.SendToBack();
            // Rounding needs a window handle, which is certain to exist once Shown fires.
            form.Shown += delegate { RoundWindow(form); };
            form.ResumeLayout(true);
        }

        /// <summary>
        /// Upper-cases the title and tests substrings in a fixed order, so the first match wins.
        /// "Duct Transition Fabrication" returns FlatTransition32.png before the FABRICATION test
        /// is reached. Null or unmatched titles get AdjustExtents32.png.
        /// </summary>
        internal static string IconForTitle(string title)
        {
            string value = title == null ? string.Empty : title.ToUpperInvariant();
            if (value.Contains("BUBBLE") || value.Contains("GRID / LEVEL")) return "Bubbles32.png";
            if (value.Contains("MATCH") || value.Contains("SHEET POSITION")) return "Sheets32.png";
            if (value.Contains("CEILING")) return "CeilingGrid32.png";
            if (value.Contains("FIREPROOF")) return "Fireproofing32.png";
            if (value.Contains("KING") || value.Contains("STUD")) return "KingStud32.png";
            if (value.Contains("CMU") || value.Contains("REBAR")) return "CmuRebar32.png";
            if (value.Contains("BATTEN") || value.Contains("SIDING")) return "BoardBatten32.png";
            if (value.Contains("SCAN")) return "ScanPlan32.png";
            if (value.Contains("TERRAIN") || value.Contains("SITE")) return "Terrain32.png";
            if (value.Contains("DUCT ELEVATION")) return "DuctElevation32.png";
            if (value.Contains("DUCT TRANSITION")) return "FlatTransition32.png";
            if (value.Contains("FABRICATION") || value.Contains("NATIVE PIPE")) return "FabricationPipe32.png";
            if (value.Contains("ALIGN") || value.Contains("LINKED DWG")) return "AlignLinks32.png";
            return "AdjustExtents32.png";
        }

        /// <summary>
        /// Sizes come from the client width after Apply has enlarged the height. The title and
        /// version labels are anchored right, so they follow later resizes.
        /// </summary>
        private static Panel BuildHeader(Form form, string iconFileName)
        {
            Panel header = new Panel();
            header.Name = "BrimeVoHeader";
            header.BackColor = Navy;
            header.Size = new Size(form.ClientSize.Width, HeaderHeight);
            header.Dock = DockStyle.Top;
            header.TabStop = false;

            PictureBox icon = new PictureBox();
            icon.Name = "BrimeVoToolIcon";
            icon.Location = new Point(MinimumFooterMargin, 13);
            icon.Size = new Size(42, 42);
            icon.SizeMode = PictureBoxSizeMode.Zoom;
            icon.BackColor = Navy;
            icon.TabStop = false;
            icon.Image = LoadToolIcon(iconFileName);
            header.Controls.Add(icon);

            Label tool = new Label();
            tool.AutoSize = false;
            tool.Location = new Point(HeaderHeight, 7);
            tool.Size = new Size(180, 20);
            tool.Text = "BrimeVo";
            tool.ForeColor = Cyan;
            tool.BackColor = Navy;
            tool.Font = BrandDisplayFont(9.5F);
            header.Controls.Add(tool);

            Label command = new Label();
            command.AutoSize = false;
            command.Location = new Point(HeaderHeight, 27);
            // Example: a client width of 500 gives a title 332 px wide from x 68 to 400, leaving
            // room for the version label at x 412. That label is 72 wide, ending 16 px from the
            // edge.
            command.Size = new Size(Math.Max(100, form.ClientSize.Width - 168), 27);
            command.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            command.AutoEllipsis = true;
            // Turning mnemonics off makes an ampersand in the form title display literally instead
            // of underlining the next letter.
            command.UseMnemonic = false;
            command.Text = form.Text;
            command.ForeColor = Color.FromArgb(245, 247, 248);
            command.BackColor = Navy;
            command.Font = DisplayFont(12.5F);
            header.Controls.Add(command);

            Label version = new Label();
            version.AutoSize = false;
            version.Location = new Point(form.ClientSize.Width - 88, 23);
            version.Size = new Size(72, 25);
            version.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            version.TextAlign = ContentAlignment.MiddleRight;
            version.Text = "v" + ReadVersion();
            version.ForeColor = Alloy;
            version.BackColor = Navy;
            version.Font = BodyFont(8F);
            header.Controls.Add(version);

            // A 3 px cyan strip along the header's bottom edge. It is disabled so it takes no
            // input, and it is kept at the front of the z-order.
            Panel divider = new Panel();
            divider.Name = "BrimeVoHeaderDivider";
            divider.BackColor = Cyan;
            divider.Dock = DockStyle.Bottom;
            divider.Height = 3;
            divider.Enabled = false;
            header.Controls.Add(divider);
            divider.BringToFront();
            return header;
        }

        /// <summary>
        /// Prefers the informational version string, otherwise the first three parts of the
        /// assembly version, such as 1.4.2. Any failure returns empty, so the label reads just "v".
        /// </summary>
        private static string ReadVersion()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyInformationalVersionAttribute attribute = Attribute.GetCustomAttribute(
                    assembly,
                    typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                if (attribute != null && !string.IsNullOrEmpty(attribute.InformationalVersion))
                {
                    return attribute.InformationalVersion;
                }

                return assembly.GetName().Version.ToString(3);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The image is copied into a new Bitmap and the loaded one disposed, so the file is not
        /// held open. An empty name, a missing file or a load failure returns null, leaving the
        /// PictureBox blank.
        /// </summary>
        private static Image LoadToolIcon(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            try
            {
                string addinRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(addinRoot, "Resources", fileName);
                if (!File.Exists(path)) return null;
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
        /// Walks the tree recursively, and the order of the type tests decides which branch a
        /// control takes; CheckedListBox, for example, is also a ListBox. Each new font keeps the
        /// control's point size, raised to at least 7 (6 pt becomes 7 pt). The control's bold flag
        /// is read before its font is replaced.
        /// </summary>
        private static void StyleChildren(Control parent, Button primary)
        {
            foreach (Control child in parent.Controls)
            {
                float size = Math.Max(7F, child.Font.SizeInPoints);
                bool bold = child.Font.Bold;
                if (child is Button)
                {
                    StyleButton((Button)child, child == primary);
                }
                else if (child is GroupBox)
                {
                    child.Font = BodyFont(size);
                    child.BackColor = Card;
                    child.ForeColor = Navy;
                }
                else if (child is TextBoxBase)
                {
                    TextBoxBase text = (TextBoxBase)child;
                    // Monospace fonts are kept so column-aligned text stays aligned.
                    if (!IsMonospace(text.Font))
                    {
                        text.Font = BodyFont(size);
                    }
                    // Read-only text boxes get a faint tint to set them apart from editable white
                    // ones.
                    text.BackColor = text.ReadOnly ? Color.FromArgb(239, 243, 245) : Color.White;
                    text.ForeColor = Ink;
                    text.BorderStyle = BorderStyle.FixedSingle;
                }
                else if (child is CheckedListBox || child is ListBox)
                {
                    if (!IsMonospace(child.Font))
                    {
                        child.Font = BodyFont(size);
                    }
                    child.BackColor = Color.White;
                    child.ForeColor = Ink;
                }
                else if (child is ComboBox)
                {
                    ComboBox combo = (ComboBox)child;
                    combo.Font = BodyFont(size);
                    combo.BackColor = Color.White;
                    combo.ForeColor = Ink;
                    combo.FlatStyle = FlatStyle.Standard;
                }
                else if (child is RadioButton || child is CheckBox)
                {
                    child.Font = BodyFont(size);
                    child.ForeColor = Ink;
                    ButtonBase choice = (ButtonBase)child;
                    choice.FlatStyle = FlatStyle.Standard;
                    choice.UseVisualStyleBackColor = true;
                }
                else if (child is Label)
                {
                    // Bold labels get the bold face and the rest the regular face. Labels colored
                    // GrayText become Muted, and every other label becomes Ink, including
                    // custom-colored ones.
                    child.Font = bold
                        ? (size >= 14F ? DisplayFont(size) : SemiBoldFont(size))
                        : BodyFont(size);
                    child.ForeColor = child.ForeColor == SystemColors.GrayText ? Muted : Ink;
                }
                else if (!(child is PictureBox) && !(child is Panel))
                {
                    child.Font = BodyFont(size);
                }

                // The primary button is passed down, so an AcceptButton inside a group box or
                // panel is still recognized. Group boxes are recolored before recursion, so
                // buttons inside them pick up Card as their background.
                if (child.HasChildren)
                {
                    StyleChildren(child, primary);
                }
            }
        }

        /// <summary>
        /// The parent's background is copied at styling time, and the hover and press colors equal
        /// it, so the built-in flat highlight is invisible. The visible face comes entirely from
        /// PaintButton. Clearing Region removes any earlier clip, such as one set by RoundControl.
        /// The mouse and focus handlers only invalidate, and PaintButton reads the live state on
        /// each repaint.
        /// </summary>
        private static void StyleButton(Button button, bool primary)
        {
            button.Font = SemiBoldFont(Math.Max(8F, button.Font.SizeInPoints));
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
            button.BackColor = button.Parent == null ? Surface : button.Parent.BackColor;
            button.ForeColor = Ink;
            button.FlatAppearance.MouseOverBackColor = button.BackColor;
            button.FlatAppearance.MouseDownBackColor = button.BackColor;
            Region previous = button.Region;
            button.Region = null;
            if (previous != null) previous.Dispose();

            button.Paint += delegate(object sender, PaintEventArgs e)
            {
                PaintButton(button, e, primary);
            };
            button.MouseEnter += delegate { button.Invalidate(); };
            button.MouseLeave += delegate { button.Invalidate(); };
            button.MouseDown += delegate { button.Invalidate(); };
            button.MouseUp += delegate { button.Invalidate(); };
            button.GotFocus += delegate { button.Invalidate(); };
            button.LostFocus += delegate { button.Invalidate(); };
        }

        /// <summary>
        /// Clears to the parent color and draws over the base painting. Hover is read from the
        /// current cursor position rather than tracked. Pressed also needs mouse capture and a held
        /// left button, and the disabled state overrides both.
        /// </summary>
        private static void PaintButton(Button button, PaintEventArgs e, bool primary)
        {
            Color canvas = button.Parent == null ? Surface : button.Parent.BackColor;
            e.Graphics.Clear(canvas);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            bool hot = button.ClientRectangle.Contains(button.PointToClient(Control.MousePosition));
            bool pressed = hot && button.Capture && (Control.MouseButtons & MouseButtons.Left) != 0;
            Color fill;
            if (!button.Enabled)
            {
                fill = Color.FromArgb(230, 234, 237);
            }
            else if (primary)
            {
                fill = pressed ? Color.FromArgb(0, 178, 211) : hot ? Color.FromArgb(28, 211, 240) : Cyan;
            }
            else
            {
                fill = pressed ? Color.FromArgb(210, 220, 226) : hot ? Color.FromArgb(235, 240, 243) : Color.FromArgb(225, 232, 236);
            }

            // The face is inset 1 px with a 3 px smaller size so the antialiased edge stays inside
            // the client area. A 75x23 button gives a face of 1,1,72,20.
            Rectangle face = new Rectangle(1, 1, Math.Max(1, button.Width - 3), Math.Max(1, button.Height - 3));
            using (GraphicsPath path = RoundedRectangle(face, 8))
            using (SolidBrush fillBrush = new SolidBrush(fill))
            {
                e.Graphics.FillPath(fillBrush, path);
            }

            // Text gets 5 px side margins, stays on one line, and is cut with an ellipsis when too
            // long.
            Rectangle textBounds = new Rectangle(5, 1, Math.Max(1, button.Width - 10), Math.Max(1, button.Height - 2));
            TextRenderer.DrawText(
                e.Graphics,
                button.Text,
                button.Font,
                textBounds,
                button.Enabled ? Ink : Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            if (button.Focused)
            {
                // Focus is shown as a semi-transparent navy outline inset 2 px, with a smaller
                // radius so it follows the outer curve.
                Rectangle focus = Rectangle.Inflate(face, -2, -2);
                using (GraphicsPath path = RoundedRectangle(focus, 6))
                using (Pen focusPen = new Pen(Color.FromArgb(135, Navy)))
                {
                    e.Graphics.DrawPath(focusPen, path);
                }
            }
        }

        /// <summary>
        /// GDI+ substitutes another family when the requested one is missing, so the returned Name
        /// is compared. On a mismatch or exception the font is dropped and Segoe UI is used
        /// instead. The caller owns the returned font.
        /// </summary>
        internal static Font BodyFont(float size)
        {
            try
            {
                Font bahn = new Font("Bahnschrift", size, FontStyle.Regular, GraphicsUnit.Point);
                if (string.Equals(bahn.Name, "Bahnschrift", StringComparison.OrdinalIgnoreCase))
                {
                    return bahn;
                }
                bahn.Dispose();
            }
            catch
            {
            }

            return new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Same lookup as BodyFont, but in the bold style, since there is no separate semibold face
        /// here.
        /// </summary>
        internal static Font SemiBoldFont(float size)
        {
            try
            {
                Font bahn = new Font("Bahnschrift", size, FontStyle.Bold, GraphicsUnit.Point);
                if (string.Equals(bahn.Name, "Bahnschrift", StringComparison.OrdinalIgnoreCase))
                {
                    return bahn;
                }
                bahn.Dispose();
            }
            catch
            {
            }

            return new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
        }

        internal static Font DisplayFont(float size)
        {
            return SemiBoldFont(size);
        }

        /// <summary>
        /// Uses the bundled brand family in bold, or in regular if bold is unavailable, and falls
        /// back to bold Bahnschrift when the family did not load.
        /// </summary>
        internal static Font BrandDisplayFont(float size)
        {
            return BrandFont(size, FontStyle.Bold, "Bahnschrift", FontStyle.Bold);
        }

        /// <summary>
        /// The collection stays in a static field because fonts created from its families depend on
        /// it. The loaded flag is set before loading is attempted.
        /// </summary>
        private static readonly System.Drawing.Text.PrivateFontCollection BrandFonts =
            new System.Drawing.Text.PrivateFontCollection();
        private static FontFamily _brandFamily;
        private static bool _brandFontLoaded;

        /// <summary>
        /// A failure creating a font from the brand family falls through to the named fallback
        /// font.
        /// </summary>
        private static Font BrandFont(float size, FontStyle wanted, string fallbackName, FontStyle fallbackStyle)
        {
            EnsureBrandFont();
            if (_brandFamily != null)
            {
                try
                {
                    FontStyle style = _brandFamily.IsStyleAvailable(wanted) ? wanted : FontStyle.Regular;
                    return new Font(_brandFamily, size, style, GraphicsUnit.Point);
                }
                catch
                {
                }
            }
            return new Font(fallbackName, size, fallbackStyle, GraphicsUnit.Point);
        }

        /// <summary>
        /// Runs its body only once: the flag is set first, so a missing file or a load exception is
        /// remembered and never retried. The first family in the collection is used.
        /// </summary>
        private static void EnsureBrandFont()
        {
            if (_brandFontLoaded) return;
            _brandFontLoaded = true;
            try
            {
                string addinRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(addinRoot, "Resources", "Fonts", "SportBreak.otf");
                if (!File.Exists(path)) return;
                BrandFonts.AddFontFile(path);
                if (BrandFonts.Families.Length > 0)
                {
                    _brandFamily = BrandFonts.Families[0];
                }
            }
            catch
            {
                _brandFamily = null;
            }
        }

        /// <summary>
        /// A name-substring check: names containing "Mono", "Courier" or "Consolas", such as
        /// "Cascadia Mono" or "Courier New", count as monospace. A null font counts as not
        /// monospace.
        /// </summary>
        private static bool IsMonospace(Font font)
        {
            if (font == null) return false;
            string family = font.FontFamily.Name ?? string.Empty;
            return family.IndexOf("Mono", StringComparison.OrdinalIgnoreCase) >= 0
                || family.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0
                || family.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Clips a control to a rounded shape, skipping controls under 2 px on a side. The new
        /// region is assigned before the old one is disposed.
        /// </summary>
        internal static void RoundControl(Control control, int radius)
        {
            if (control.Width < 2 || control.Height < 2) return;
            using (GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                Region previous = control.Region;
                control.Region = new Region(path);
                if (previous != null) previous.Dispose();
            }
        }

        /// <summary>
        /// The diameter is capped at the shorter side so the arcs never overlap. A 72x20 face with
        /// radius 8 keeps 16, while 30x10 caps at 10, making the ends semicircles. The arcs run
        /// clockwise from the top-left, and the caller disposes the path.
        /// </summary>
        private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Any exception from the call, such as the DLL or entry point not being found, is
        /// swallowed. The returned HRESULT is ignored, so the window simply keeps its default
        /// corners when the request fails.
        /// </summary>
        private static void RoundWindow(Form form)
        {
            try
            {
                int preference = DwmCornerRound;
                DwmSetWindowAttribute(
                    form.Handle,
                    DwmWindowCornerPreference,
                    ref preference,
                    Marshal.SizeOf(typeof(int)));
            }
            catch
            {
            }
        }
    }
}
