/*
 * Shows a modal dialog that gathers terrain import settings, either for an online USGS elevation
 * grid or for a local XYZ/CSV point file. The constructor builds the layout and prefills latitude
 * and longitude from the document's site location. It then calls UpdateSource so only the chosen
 * source's fields are editable. ChooseOnMap and Browse write picked values back into the text
 * boxes. Accept parses and range-checks those boxes through Number, publishes Options and closes
 * with OK; on a bad value it shows the message and keeps the dialog open.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BrimeVo.Core;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;

namespace BrimeVo.UI
{
    internal sealed class TerrainImportForm : Form
    {
        /// <summary>
        /// Assigned only in Accept after every check passes, so it stays null when the dialog is
        /// cancelled; read it only after ShowDialog returns OK.
        /// </summary>
        internal TerrainImportOptions Options { get; private set; }
        private readonly ComboBox _source = new ComboBox();
        /// <summary>
        /// Latitude through rotation feed the online grid, while _path and _anchorZ feed the file
        /// import; UpdateSource enables one group and disables the other.
        /// </summary>
        private readonly TextBox _latitude = new TextBox(), _longitude = new TextBox(),
            _width = new TextBox(), _depth = new TextBox(), _spacing = new TextBox(),
            _rotation = new TextBox(), _path = new TextBox(), _anchorZ = new TextBox();
        private readonly Button _browse = new Button();
        private readonly Button _map = new Button();
        private readonly Button _create = new Button(), _cancel = new Button();
        private readonly Label _sourceNote = new Label();
        private readonly ToolTip _tips = new ToolTip();

        internal TerrainImportForm(Document document)
        {
            Text = "Existing Terrain";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(620, 594);

            Label heading = AddLabel("Create native Revit terrain from public elevation data or a local XYZ file. Pick its placement point after Continue.",
                18, 13, 580, 38);
            heading.ForeColor = BrimeVoTheme.Ink;
            GroupBox source = Group("Elevation source", 14, 58, 592, 92);
            AddLabel("Source", 13, 30, 94, 22, source);
            _source.DropDownStyle = ComboBoxStyle.DropDownList;
            _source.Items.Add("USGS 3DEP bare-earth DEM (online, U.S.)");
            _source.Items.Add("Local XYZ/CSV points (offline)");
            _source.SelectedIndex = 0; _source.Location = new Point(112, 26); _source.Size = new Size(330, 25);
            // Switching the source re-runs UpdateSource, so the enabled fields always match the
            // selected item.
            _source.SelectedIndexChanged += (sender, args) => UpdateSource();
            source.Controls.Add(_source);
            _map.Text = "Choose on map..."; _map.Location = new Point(451, 25); _map.Size = new Size(121, 27);
            _map.Click += new EventHandler(ChooseOnMap); source.Controls.Add(_map);
            _sourceNote.Location = new Point(112, 57); _sourceNote.Size = new Size(460, 27); source.Controls.Add(_sourceNote);

            GroupBox usgs = Group("USGS coverage area - dimensions in feet", 14, 158, 592, 220);
            AddLabel("Latitude (WGS84)", 13, 28, 132, 22, usgs); Box(usgs, _latitude, 151, 25, 132, "");
            AddLabel("Longitude", 299, 28, 110, 22, usgs); Box(usgs, _longitude, 415, 25, 157, "");
            AddLabel("Area width (E-W)", 13, 64, 132, 22, usgs); Box(usgs, _width, 151, 61, 132, "500");
            AddLabel("Area height (N-S)", 299, 64, 110, 22, usgs); Box(usgs, _depth, 415, 61, 157, "500");
            AddLabel("Point interval", 13, 101, 132, 22, usgs); Box(usgs, _spacing, 151, 98, 132, "50");
            AddLabel("Rotation (deg.)", 299, 101, 110, 22, usgs); Box(usgs, _rotation, 415, 98, 157, "0");
            AddLabel("Coverage is a rectangle centered on the map pin. For 500 x 500 ft, it reaches 250 ft east, west, north and south.",
                13, 134, 560, 35, usgs);
            AddLabel("Point interval is the distance between elevation samples. Smaller intervals add detail but take longer to download and model.",
                13, 175, 560, 36, usgs);
            _tips.SetToolTip(_width, "Total east-west size, centered on the pin. Not a radius.");
            _tips.SetToolTip(_depth, "Total north-south size, centered on the pin. Not a radius.");
            _tips.SetToolTip(_spacing, "Distance between USGS elevation sample points, in feet.");
            _tips.SetToolTip(_rotation, "Turns east/north sample coordinates into Revit X/Y; it does not rotate the geographic area being sampled.");
            _tips.SetToolTip(_latitude, "Revit Site Location may be a placeholder. Verify the real site.");

            GroupBox file = Group("Local XYZ/CSV file - coordinates in feet", 14, 388, 592, 102);
            AddLabel("Point file", 13, 29, 94, 22, file); Box(file, _path, 112, 26, 369, "");
            _browse.Text = "Browse..."; _browse.Location = new Point(489, 24); _browse.Size = new Size(82, 28);
            _browse.Click += new EventHandler(Browse); file.Controls.Add(_browse);
            AddLabel("Source Z at picked point", 13, 63, 170, 22, file); Box(file, _anchorZ, 190, 60, 92, "0");
            AddLabel("X east, Y north offsets; Z source elevation. Header optional.",
                294, 63, 280, 30, file);

            Label warning = AddLabel("Planning-grade existing ground only. Verify coordinates, resolution and vertical datum against survey before design, grading or cut/fill.",
                18, 500, 580, 40);
            warning.ForeColor = BrimeVoTheme.Muted;
            _create.Text = "Continue"; _create.Location = new Point(406, 552); _create.Size = new Size(94, 27);
            _create.Click += new EventHandler(Accept); Controls.Add(_create);
            _cancel.Text = "Cancel"; _cancel.Location = new Point(510, 552); _cancel.Size = new Size(94, 27);
            // Cancel closes the dialog without running Accept, so Options is left unset.
            _cancel.DialogResult = DialogResult.Cancel; Controls.Add(_cancel);
            // Enter runs Accept through _create, which has no DialogResult of its own, so the
            // dialog stays open until Accept succeeds.
            AcceptButton = _create; CancelButton = _cancel;
            // Any failure while reading the site location is swallowed, leaving the coordinate
            // boxes empty for manual entry.
            try
            {
                SiteLocation site = document.SiteLocation;
                // The site location's latitude and longitude are held in radians and converted to
                // degrees here, e.g. 0.6981 rad × 180/π ≈ 40.0°.
                double lat = site.Latitude * 180.0 / Math.PI; double lon = site.Longitude * 180.0 / Math.PI;
                // Both values must be more than 0.001° from zero to prefill. A site left at 0,0
                // leaves the boxes blank, and so does a site with either coordinate that close to
                // zero.
                if (Math.Abs(lat) > 0.001 && Math.Abs(lon) > 0.001)
                {
                    _latitude.Text = lat.ToString("F7", CultureInfo.InvariantCulture);
                    _longitude.Text = lon.ToString("F7", CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // Runs once after all controls exist, so the initial state matches index 0, the online
            // source.
            UpdateSource();
            BrimeVoTheme.Apply(this, "Terrain32.png");
        }

        private void UpdateSource()
        {
            // Index 0 is the USGS entry and index 1 the local file, following the order in which
            // the items were added.
            bool online = _source.SelectedIndex == 0;
            foreach (Control c in new Control[] { _latitude, _longitude, _width, _depth, _spacing, _rotation })
            {
                c.Enabled = online;
            }
            _path.Enabled = !online; _anchorZ.Enabled = !online;
            _browse.Enabled = !online;
            _map.Enabled = online;
            _sourceNote.Text = online
                ? "Verify prefilled site coordinates. Fallback may take minutes."
                : "Use X,Y,Z rows in feet. X/Y must be local offsets, not state-plane coordinates.";
        }

        private void ChooseOnMap(object sender, EventArgs e)
        {
            double lat = 0, lon = 0, width = 0, depth = 0;
            // The && chain stops at the first failed parse, and a coordinate outside ±85 latitude
            // or ±180 longitude also marks the pair invalid. This is narrower than the ±90
            // latitude that Accept allows.
            bool valid = double.TryParse(_latitude.Text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out lat)
                && double.TryParse(_longitude.Text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out lon)
                && lat >= -85 && lat <= 85 && lon >= -180 && lon <= 180;
            if (!valid)
            {
                lat = 39.0; lon = -98.0; // neutral U.S. fallback
            }
            // An unparsable or non-positive width falls back to 500 ft, and depth below does the
            // same, so the picker always receives a positive rectangle.
            if (!double.TryParse(_width.Text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out width) || width <= 0)
            {
                width = 500.0;
            }
            if (!double.TryParse(_depth.Text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out depth) || depth <= 0)
            {
                depth = 500.0;
            }
            // The valid flag is passed with the centre so the picker knows whether the coordinates
            // came from the form or from the fallback.
            using (TerrainMapPickerForm picker = new TerrainMapPickerForm(
                lat, lon, valid, width, depth))
            {
                // Closing the picker without OK leaves the existing coordinate text unchanged.
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Written as invariant-culture F7 strings so that Number in Accept parses them
                // back unchanged.
                _latitude.Text = picker.Latitude.ToString("F7", CultureInfo.InvariantCulture);
                _longitude.Text = picker.Longitude.ToString("F7", CultureInfo.InvariantCulture);
            }
        }

        private void Browse(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Point files (*.csv;*.xyz;*.txt)|*.csv;*.xyz;*.txt|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) { _path.Text = dialog.FileName; }
            }
        }

        private void Accept(object sender, EventArgs e)
        {
            try
            {
                // A fresh options object is built on each attempt; it is published only at the
                // end, so a half-filled one never escapes when a check throws.
                TerrainImportOptions options = new TerrainImportOptions();
                options.UseUsgs = _source.SelectedIndex == 0;
                if (options.UseUsgs)
                {
                    // Each Number call throws a FormatException naming the field, which the catch
                    // below turns into a warning.
                    options.Latitude = Number(_latitude, "latitude"); options.Longitude = Number(_longitude, "longitude");
                    options.WidthFeet = Number(_width, "width"); options.DepthFeet = Number(_depth, "depth");
                    options.SpacingFeet = Number(_spacing, "spacing"); options.RotationDegrees = Number(_rotation, "rotation");
                    // Rejects out-of-range values: latitude ±90, longitude ±180, width and depth
                    // 10–10,000 ft, spacing 2–500 ft.
                    if (options.Latitude < -90 || options.Latitude > 90 || options.Longitude < -180
                        || options.Longitude > 180 || options.WidthFeet < 10 || options.DepthFeet < 10
                        || options.SpacingFeet < 2 || options.SpacingFeet > 500
                        || options.WidthFeet > 10000 || options.DepthFeet > 10000)
                    {
                        throw new FormatException("Check the coordinates and grid size. Width/depth: 10-10,000 ft; spacing: 2-500 ft; maximum 900 online points.");
                    }
                    // Samples per row are the spans rounded up plus one endpoint. For example, 500
                    // / 50 = 10 gives 11 samples and an 11 × 11 grid of 121 points, while 505 / 50
                    // = 10.1 rounds up to 11 and gives 12 samples.
                    int nx = (int)Math.Ceiling(options.WidthFeet / options.SpacingFeet) + 1;
                    int ny = (int)Math.Ceiling(options.DepthFeet / options.SpacingFeet) + 1;
                    // The product is taken as a long before it is compared with the service's
                    // online limit. A 500 × 500 ft area at 10 ft spacing needs 51 × 51 = 2601
                    // points.
                    if ((long)nx * ny > TerrainImportService.OnlinePointLimit)
                    {
                        throw new FormatException("This grid needs " + ((long)nx * ny) + " points. Increase sample spacing or reduce the site area (limit 900).");
                    }
                }
                else
                {
                    // The path is trimmed; a blank or nonexistent path fails the File.Exists check
                    // below.
                    options.CsvPath = _path.Text.Trim();
                    // The anchor elevation is parsed before the file check, so a bad number is
                    // reported before a missing file.
                    options.CsvAnchorElevationFeet = Number(_anchorZ, "source elevation at picked point");
                    if (!File.Exists(options.CsvPath)) { throw new FormatException("Choose an existing point file."); }
                }
                // Options is set before DialogResult and Close, so the caller finds it populated
                // when ShowDialog returns.
                Options = options; DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                // Every exception type is shown the same way, and the dialog stays open so the
                // user can correct the input.
                MessageBox.Show(this, ex.Message, "Check terrain inputs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Float accepts a period decimal and an exponent but
        /// rejects group separators, so "1,5" fails. It parses "NaN" and "Infinity", which the
        /// extra checks then reject.
        /// </summary>
        private static double Number(TextBox box, string label)
        {
            double value;
            if (!double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new FormatException("Enter a valid " + label + " number using a period for decimals.");
            }
            return value;
        }
        /// <summary>
        /// The group is added directly to the form and returned so callers can place controls
        /// inside it.
        /// </summary>
        private GroupBox Group(string title, int x, int y, int width, int height)
        {
            GroupBox group = new GroupBox(); group.Text = title; group.Location = new Point(x, y);
            group.Size = new Size(width, height); Controls.Add(group); return group;
        }
        /// <summary>
        /// When no parent is given, the label goes onto the form itself.
        /// </summary>
        private Label AddLabel(string text, int x, int y, int width, int height, Control parent = null)
        {
            Label label = new Label(); label.Text = text; label.Location = new Point(x, y); label.Size = new Size(width, height);
            (parent ?? (Control)this).Controls.Add(label); return label;
        }
        /// <summary>
        /// Every text box gets the same fixed height of 23 and its starting text, then joins the
        /// given container.
        /// </summary>
        private static void Box(Control parent, TextBox box, int x, int y, int width, string initial)
        {
            box.Location = new Point(x, y); box.Size = new Size(width, 23); box.Text = initial; parent.Controls.Add(box);
        }
    }
}
