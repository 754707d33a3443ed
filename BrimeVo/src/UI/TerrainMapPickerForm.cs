/*
 * Shows a pannable, zoomable slippy map in a dialog so the user can click a terrain center, then
 * exposes the pin's latitude and longitude to the caller. Mouse and button events move a Web
 * Mercator "world pixel" center and zoom, and each repaint draws the visible 256-pixel tiles plus
 * the pin and a coverage rectangle sized from the width and height in feet. A tile missing from
 * memory gets a placeholder and a background request. The request reads a disk cache or the
 * OpenStreetMap tile server, then hands the decoded bitmap back on the UI thread through
 * BeginInvoke. A closed flag shared between the form and its workers stops late results from
 * touching the form after it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrimeVo.UI
{
    /// <summary>
    /// Desktop map picker for choosing the terrain center. Shows cached map
    /// tiles, a center pin and the terrain coverage rectangle around it.
    /// </summary>
    internal sealed class TerrainMapPickerForm : Form
    {
        /// <summary>
        /// Edge length of one map tile in pixels; a zoom level's world is this times 2^zoom pixels
        /// wide and tall.
        /// </summary>
        private const int TilePixels = 256;
        /// <summary>
        /// Latitudes are clamped to plus or minus this value so the Mercator Y formula stays
        /// finite.
        /// </summary>
        private const double MaxLatitude = 85.05112878;

        private readonly MapPanel _map = new MapPanel();
        private readonly Label _status = new Label();
        private readonly Button _usePin = new Button();
        /// <summary>
        /// Decoded tiles keyed "zoom/x/y", read and written only on the UI thread; the form owns
        /// and disposes them.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _tiles =
            new Dictionary<string, Bitmap>();
        /// <summary>
        /// Keys with a download in flight, so repeated repaints do not queue the same tile twice.
        /// </summary>
        private readonly HashSet<string> _pending = new HashSet<string>();
        /// <summary>
        /// Keys whose download or decode failed; they are not retried while the dialog is open.
        /// </summary>
        private readonly HashSet<string> _failedTiles = new HashSet<string>();
        /// <summary>
        /// Caps concurrent tile reads at four; worker tasks wait here before fetching.
        /// </summary>
        private readonly SemaphoreSlim _downloads = new SemaphoreSlim(4);
        private readonly double _widthFeet;
        private readonly double _heightFeet;

        /// <summary>
        /// View center, which drag and paint use; separate from the pin, which only a click sets.
        /// </summary>
        private double _centerLatitude;
        private double _centerLongitude;
        private double _pinLatitude;
        private double _pinLongitude;
        private bool _hasPin;
        /// <summary>
        /// Tile zoom level, kept in 3..19 by ChangeZoom, though the constructor may set 4 or 16.
        /// </summary>
        private int _zoom;
        private bool _dragging;
        private bool _dragMoved;
        /// <summary>
        /// Drag state: the mouse-down point and the world-pixel center at that moment, so panning
        /// is computed from the total offset rather than per event.
        /// </summary>
        private Point _dragStart;
        private double _dragCenterX;
        private double _dragCenterY;
        /// <summary>
        /// Set once the form closes; background callbacks check it before touching the form.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Set after any tile fails, adding a manual-coordinate hint to the status text.
        /// </summary>
        private bool _tilesUnavailable;

        /// <summary>
        /// Only meaningful when the dialog ends with OK, which the Use this pin handler allows only
        /// after a pin exists.
        /// </summary>
        internal double Latitude { get { return _pinLatitude; } }
        internal double Longitude { get { return _pinLongitude; } }

        internal TerrainMapPickerForm(double latitude, double longitude,
            bool hasCoordinate, double widthFeet, double heightFeet)
        {
            Text = "Choose Terrain Center";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(780, 584);

            _widthFeet = widthFeet;
            _heightFeet = heightFeet;
            _centerLatitude = ClampLatitude(latitude);
            _centerLongitude = WrapLongitude(longitude);
            // A known coordinate opens close in at zoom 16 with a pin already placed; otherwise
            // the map opens at zoom 4 with no pin.
            _zoom = hasCoordinate ? 16 : 4;
            _hasPin = hasCoordinate;
            _pinLatitude = _centerLatitude;
            _pinLongitude = _centerLongitude;

            _status.Location = new Point(16, 12);
            _status.Size = new Size(748, 30);
            Controls.Add(_status);

            _map.Location = new Point(16, 50);
            _map.Size = new Size(748, 450);
            _map.BackColor = Color.FromArgb(226, 234, 238);
            _map.Paint += PaintMap;
            _map.MouseDown += MapMouseDown;
            _map.MouseMove += MapMouseMove;
            _map.MouseUp += MapMouseUp;
            _map.MouseWheel += MapMouseWheel;
            Controls.Add(_map);

            // OSM requires an attribution on the produced tiles. Keep it
            // visible on the map panel rather than only in the status strip.
            var attribution = new LinkLabel();
            attribution.Text = "© OpenStreetMap contributors";
            attribution.BackColor = Color.White;
            attribution.AutoSize = true;
            attribution.Location = new Point(545, 425);
            attribution.LinkClicked += delegate
            {
                Process.Start(new ProcessStartInfo(
                    "https://www.openstreetmap.org/copyright")
                { UseShellExecute = true });
            };
            _map.Controls.Add(attribution);
            attribution.BringToFront();

            var navigationHelp = new Label();
            navigationHelp.Text = "Drag to pan  •  scroll or +/- to zoom  •  click to place the center pin";
            navigationHelp.Location = new Point(16, 513);
            navigationHelp.Size = new Size(575, 22);
            Controls.Add(navigationHelp);

            var zoomIn = new Button();
            zoomIn.Text = "+";
            zoomIn.Location = new Point(16, 540);
            zoomIn.Size = new Size(40, 28);
            zoomIn.Click += delegate { ChangeZoom(1); };
            Controls.Add(zoomIn);

            var zoomOut = new Button();
            zoomOut.Text = "−";
            zoomOut.Location = new Point(64, 540);
            zoomOut.Size = new Size(40, 28);
            zoomOut.Click += delegate { ChangeZoom(-1); };
            Controls.Add(zoomOut);

            _usePin.Text = "Use this pin";
            _usePin.Location = new Point(560, 540);
            _usePin.Size = new Size(102, 28);
            // The button starts disabled without a pin and is enabled in MapMouseUp when a click
            // places one.
            _usePin.Enabled = _hasPin;
            _usePin.Click += delegate
            {
                if (!_hasPin) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_usePin);

            var cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(670, 540);
            cancel.Size = new Size(94, 28);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = _usePin;
            CancelButton = cancel;
            UpdateStatus();
            BrimeVoTheme.Apply(this, "Terrain32.png");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Mark closed before disposing tiles so worker callbacks queued after this point
            // return instead of adding new bitmaps.
            _closed = true;
            foreach (Bitmap tile in _tiles.Values) tile.Dispose();
            _tiles.Clear();
            base.OnFormClosed(e);
        }

        private void UpdateStatus()
        {
            string size = _widthFeet.ToString("0.#", CultureInfo.InvariantCulture)
                + " x " + _heightFeet.ToString("0.#", CultureInfo.InvariantCulture)
                + " ft coverage";
            _status.Text = _hasPin
                ? "Center: " + _pinLatitude.ToString("F7", CultureInfo.InvariantCulture)
                    + ", " + _pinLongitude.ToString("F7", CultureInfo.InvariantCulture)
                    + "   |   " + size
                : "Click the site center to place a pin   |   " + size;
            // The hint is appended after the pin text, so it survives every later UpdateStatus
            // call.
            if (_tilesUnavailable)
                _status.Text += "   |   Map tiles unavailable; use manual coordinates";
        }

        private void ChangeZoom(int delta)
        {
            // Clamps to 3..19; at zoom 19 a further +1 gives 19 again and returns without a
            // repaint.
            int nextZoom = Math.Max(3, Math.Min(19, _zoom + delta));
            if (nextZoom == _zoom) return;
            _zoom = nextZoom;
            _map.Invalidate();
        }

        private void MapMouseWheel(object sender, MouseEventArgs e)
        {
            // One wheel event changes zoom by a single level whatever the delta size.
            ChangeZoom(e.Delta > 0 ? 1 : -1);
        }

        private void MapMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragMoved = false;
            _dragStart = e.Location;
            // The view center is captured in world pixels so MapMouseMove can subtract the mouse
            // offset directly.
            _dragCenterX = WorldX(_centerLongitude, _zoom);
            _dragCenterY = WorldY(_centerLatitude, _zoom);
            // Capture keeps MouseMove and MouseUp arriving when the cursor leaves the panel during
            // a drag.
            _map.Capture = true;
            _map.Focus();
        }

        private void MapMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            int dx = e.X - _dragStart.X;
            int dy = e.Y - _dragStart.Y;
            // A drag counts only once the Manhattan offset exceeds 4 pixels; dx=3, dy=2 gives 5,
            // which is a drag, so small jitter still counts as a click.
            if (Math.Abs(dx) + Math.Abs(dy) > 4) _dragMoved = true;
            if (!_dragMoved) return;
            // Subtracting the offset moves the map with the cursor; FromWorld wraps X around the
            // world and clamps Y to its top and bottom.
            FromWorld(_dragCenterX - dx, _dragCenterY - dy, _zoom,
                out _centerLatitude, out _centerLongitude);
            _map.Invalidate();
        }

        private void MapMouseUp(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            _map.Capture = false;
            // A real drag only pans; just a click without movement places the pin.
            if (_dragMoved) return;

            // The click's offset from the panel center is added to the center's world pixel, then
            // converted back to latitude and longitude.
            double worldX = WorldX(_centerLongitude, _zoom)
                + e.X - _map.Width / 2.0;
            double worldY = WorldY(_centerLatitude, _zoom)
                + e.Y - _map.Height / 2.0;
            FromWorld(worldX, worldY, _zoom,
                out _pinLatitude, out _pinLongitude);
            _hasPin = true;
            _usePin.Enabled = true;
            UpdateStatus();
            _map.Invalidate();
        }

        /// <summary>
        /// Draws the tile grid under the current center and zoom, then the pin and its coverage
        /// rectangle when a pin exists.
        /// </summary>
        private void PaintMap(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(_map.BackColor);
            int tilesPerSide = 1 << _zoom;
            double worldX = WorldX(_centerLongitude, _zoom);
            double worldY = WorldY(_centerLatitude, _zoom);
            // World pixel at the panel's top-left; tile indices and screen positions are both
            // measured from it.
            double originX = worldX - _map.Width / 2.0;
            double originY = worldY - _map.Height / 2.0;
            // Floor, not truncation, so negative origins near the western wrap still select the
            // tile to their left.
            int firstTileX = (int)Math.Floor(originX / TilePixels);
            int lastTileX = (int)Math.Floor((originX + _map.Width) / TilePixels);
            int firstTileY = (int)Math.Floor(originY / TilePixels);
            int lastTileY = (int)Math.Floor((originY + _map.Height) / TilePixels);

            for (int tileY = firstTileY; tileY <= lastTileY; tileY++)
            for (int tileX = firstTileX; tileX <= lastTileX; tileX++)
            {
                // Rows above the top or below the bottom of the world have no tiles and are left
                // as background.
                if (tileY < 0 || tileY >= tilesPerSide) continue;
                // Columns wrap around the world; at zoom 3, with 8 tiles per side, tileX -1
                // becomes 7.
                int wrappedX = ((tileX % tilesPerSide) + tilesPerSide) % tilesPerSide;
                string key = _zoom + "/" + wrappedX + "/" + tileY;
                // Screen position uses the unwrapped index, so a wrapped tile is drawn where it
                // appears on screen.
                int px = (int)Math.Round(tileX * TilePixels - originX);
                int py = (int)Math.Round(tileY * TilePixels - originY);
                Bitmap tile;
                if (_tiles.TryGetValue(key, out tile))
                {
                    g.DrawImageUnscaled(tile, px, py);
                }
                else
                {
                    using (var brush = new SolidBrush(Color.FromArgb(235, 240, 242)))
                        g.FillRectangle(brush, px, py, TilePixels, TilePixels);
                    using (var pen = new Pen(Color.FromArgb(213, 223, 229)))
                        g.DrawRectangle(pen, px, py, TilePixels, TilePixels);
                    // Placeholder now; the request triggers a repaint when the tile arrives.
                    RequestTile(key, _zoom, wrappedX, tileY);
                }
            }

            if (!_hasPin) return;
            // The pin's horizontal offset from the center is shifted by one world width when
            // needed so it is drawn at the nearest copy; at zoom 4 the world is 4096 pixels, so an
            // offset of 3000 becomes -1096.
            double pinWorldX = WorldX(_pinLongitude, _zoom) - worldX;
            double worldSize = TilePixels * Math.Pow(2, _zoom);
            if (pinWorldX > worldSize / 2) pinWorldX -= worldSize;
            if (pinWorldX < -worldSize / 2) pinWorldX += worldSize;
            float screenX = (float)(_map.Width / 2.0 + pinWorldX);
            float screenY = (float)(_map.Height / 2.0
                + WorldY(_pinLatitude, _zoom) - worldY);
            // The constant divided by the world's pixel width gives meters per pixel at the
            // equator, scaled by the cosine of the pin's latitude for Mercator stretch.
            double metersPerPixel = 40075016.6855785
                * Math.Cos(_pinLatitude * Math.PI / 180.0)
                / (TilePixels * Math.Pow(2, _zoom));
            // Feet convert to meters at 0.3048, then to pixels; a 500 ft side is 152.4 m.
            float widthPixels = (float)(_widthFeet * 0.3048 / metersPerPixel);
            float heightPixels = (float)(_heightFeet * 0.3048 / metersPerPixel);
            RectangleF coverage = new RectangleF(
                screenX - widthPixels / 2, screenY - heightPixels / 2,
                widthPixels, heightPixels);
            using (var fill = new SolidBrush(Color.FromArgb(50, 0, 199, 234)))
                g.FillRectangle(fill, coverage);
            using (var border = new Pen(Color.FromArgb(0, 136, 183), 2f))
                g.DrawRectangle(border, coverage.X, coverage.Y,
                    coverage.Width, coverage.Height);
            using (var halo = new SolidBrush(Color.White))
                g.FillEllipse(halo, screenX - 8, screenY - 8, 16, 16);
            using (var dot = new SolidBrush(BrimeVoTheme.Cyan))
                g.FillEllipse(dot, screenX - 5, screenY - 5, 10, 10);
            using (var outline = new Pen(BrimeVoTheme.Navy, 2f))
                g.DrawEllipse(outline, screenX - 5, screenY - 5, 10, 10);
        }

        /// <summary>
        /// Starts at most one background fetch per key, and none for failed keys or after close;
        /// results come back through BeginInvoke so the tile sets are only changed on the UI
        /// thread.
        /// </summary>
        private void RequestTile(string key, int zoom, int x, int y)
        {
            if (_pending.Contains(key) || _failedTiles.Contains(key) || _closed)
                return;
            _pending.Add(key);
            Task.Run(delegate
            {
                byte[] bytes = null;
                // The semaphore is released in finally so a throwing read cannot use up one of the
                // four download slots.
                _downloads.Wait();
                // Any read failure becomes a null result, which the UI callback records as a
                // failed tile.
                try { bytes = ReadTile(zoom, x, y); }
                catch { bytes = null; }
                finally { _downloads.Release(); }
                if (_closed) return;
                try
                {
                    // BeginInvoke marshals onto the UI thread; it throws if the window handle is
                    // gone, which the outer catch absorbs.
                    BeginInvoke(new Action(delegate
                    {
                        // Removed from pending whatever the outcome, so only the failed set stops
                        // later requests.
                        _pending.Remove(key);
                        if (_closed) return;
                        try
                        {
                            if (bytes == null)
                            {
                                _failedTiles.Add(key);
                                _tilesUnavailable = true;
                                UpdateStatus();
                                return;
                            }
                            // Copying into a new Bitmap lets the stream and source image be
                            // disposed right away.
                            using (var stream = new MemoryStream(bytes))
                            using (var image = Image.FromStream(stream))
                                _tiles[key] = new Bitmap(image);
                            _map.Invalidate();
                        }
                        catch
                        {
                            _failedTiles.Add(key);
                            _tilesUnavailable = true;
                            UpdateStatus();
                        }
                    }));
                }
                catch
                {
                    // The form closed between the worker and UI callback.
                }
            });
        }

        /// <summary>
        /// Returns tile bytes from a per-user disk cache under LocalApplicationData, refreshing
        /// from the server when the file is older than seven days; it throws only when the server
        /// fails and no cached file exists.
        /// </summary>
        private static byte[] ReadTile(int zoom, int x, int y)
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "BrimeVo", "MapTiles",
                zoom.ToString(CultureInfo.InvariantCulture),
                x.ToString(CultureInfo.InvariantCulture));
            string cachedFile = Path.Combine(
                directory, y.ToString(CultureInfo.InvariantCulture) + ".png");
            bool hasCache = File.Exists(cachedFile);
            // A cached file younger than seven days is returned without any network request.
            if (hasCache && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachedFile)
                    < TimeSpan.FromDays(7))
                return File.ReadAllBytes(cachedFile);

            string url = "https://tile.openstreetmap.org/" + zoom
                + "/" + x + "/" + y + ".png";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "BrimeVo-Revit-Terrain/" + App.Version;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            // With a stale cache copy the request is conditional, letting the server answer Not
            // Modified.
            if (hasCache) request.IfModifiedSince = File.GetLastWriteTimeUtc(cachedFile);

            byte[] bytes;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    responseStream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
            }
            catch (WebException ex)
            {
                // A Not Modified reply is handled in this WebException path; touching the file's
                // timestamp makes it count as fresh for another seven days.
                using (var response = ex.Response as HttpWebResponse)
                {
                    if (hasCache && response != null
                            && response.StatusCode == HttpStatusCode.NotModified)
                    {
                        File.SetLastWriteTimeUtc(cachedFile, DateTime.UtcNow);
                        return File.ReadAllBytes(cachedFile);
                    }
                }
                // Any other failure falls back to the stale cached copy; with no copy the
                // exception reaches RequestTile.
                if (hasCache) return File.ReadAllBytes(cachedFile);
                throw;
            }

            // Cache write failures are ignored; the downloaded bytes are still returned for
            // display.
            try
            {
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(cachedFile, bytes);
            }
            catch
            {
                // A read-only profile or antivirus lock should not block map use.
            }
            return bytes;
        }

        /// <summary>
        /// Longitude to world-pixel X: -180 maps to 0 and +180 to the full world width.
        /// </summary>
        private static double WorldX(double longitude, int zoom)
        {
            return ((WrapLongitude(longitude) + 180.0) / 360.0)
                * TilePixels * Math.Pow(2, zoom);
        }

        private static double WorldY(double latitude, int zoom)
        {
            double radians = ClampLatitude(latitude) * Math.PI / 180.0;
            // Mercator projection to world-pixel Y; latitude 0 gives tan 0 plus 1/cos 0 = 1 and
            // log 0, so Y is half the world height.
            return (1.0 - Math.Log(Math.Tan(radians)
                + 1.0 / Math.Cos(radians)) / Math.PI) / 2.0
                * TilePixels * Math.Pow(2, zoom);
        }

        /// <summary>
        /// Inverse of WorldX and WorldY for the given zoom.
        /// </summary>
        private static void FromWorld(double x, double y, int zoom,
            out double latitude, out double longitude)
        {
            double scale = TilePixels * Math.Pow(2, zoom);
            // Wraps X into 0..scale, so panning past the date line continues smoothly.
            x = ((x % scale) + scale) % scale;
            // Y is clamped to the world; Y = 0 gives atan(sinh(pi)), about 85.05 degrees, the top
            // edge.
            y = Math.Max(0.0, Math.Min(scale, y));
            longitude = WrapLongitude((x / scale) * 360.0 - 180.0);
            latitude = Math.Atan(Math.Sinh(
                Math.PI * (1.0 - 2.0 * y / scale))) * 180.0 / Math.PI;
        }

        private static double WrapLongitude(double longitude)
        {
            // Brings any longitude into -180..180; 190 becomes -170 and -190 becomes 170.
            return ((longitude + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        private static double ClampLatitude(double latitude)
        {
            return Math.Max(-MaxLatitude, Math.Min(MaxLatitude, latitude));
        }

        /// <summary>
        /// Panel with double buffering to avoid tile flicker, a full repaint on resize and tab
        /// focus so it can take focus on mouse-down.
        /// </summary>
        private sealed class MapPanel : Panel
        {
            internal MapPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                TabStop = true;
            }
        }
    }
}
