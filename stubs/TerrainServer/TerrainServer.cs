// A small local replacement for the three outside servers the terrain job calls: the USGS 3DEP
// getSamples batch service and the EPQS point service answer elevations interpolated from the
// grid file beside this program, in the JSON shapes they use; the map tile endpoint is a plain
// stand-in that answers a blank PNG tile. It listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TerrainServer
{
    /// <summary>
    /// The constructor reads the grid file, skipping blank and # lines. Its first line gives start
    /// latitude, start longitude, step in degrees, row count and column count, and each later line
    /// gives one grid row. Start then answers requests on a background thread until the listener
    /// closes. Elevation interpolates the four grid points around a location, and Sample wraps the
    /// result in the JSON object that both elevation endpoints return.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly HttpListener _listener = new HttpListener();
        private readonly double _lat0, _lon0, _step;
        private readonly double[,] _grid;
        private byte[] _tile;

        public Server(string prefix, string gridFile)
        {
            string[] lines = File.ReadAllLines(gridFile).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")).ToArray();
            double[] head = Numbers(lines[0]);
            _lat0 = head[0]; _lon0 = head[1]; _step = head[2];
            _grid = new double[(int)head[3], (int)head[4]];
            for (int r = 0; r < _grid.GetLength(0); r++)
            {
                double[] row = Numbers(lines[1 + r]);
                for (int c = 0; c < _grid.GetLength(1); c++) _grid[r, c] = row[c];
            }
            _listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() => { while (_listener.IsListening) { try { Answer(_listener.GetContext()); } catch (Exception) { } } }) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Close(); }

        /// <summary>Bilinear elevation in meters, or null outside the grid.</summary>
        public double? Elevation(double lat, double lon)
        {
            double r = (lat - _lat0) / _step, c = (lon - _lon0) / _step;
            int rows = _grid.GetLength(0), cols = _grid.GetLength(1);
            if (r < 0 || c < 0 || r > rows - 1 || c > cols - 1) return null;
            int r0 = Math.Min((int)r, rows - 2), c0 = Math.Min((int)c, cols - 2);
            double fr = r - r0, fc = c - c0;
            return _grid[r0, c0] * (1 - fr) * (1 - fc) + _grid[r0, c0 + 1] * (1 - fr) * fc + _grid[r0 + 1, c0] * fr * (1 - fc) + _grid[r0 + 1, c0 + 1] * fr * fc;
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
            if (path.EndsWith("/getSamples"))
            {
                string geometry = context.Request.QueryString["geometry"] ?? "";
                var samples = Regex.Matches(geometry, @"\[\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*\]").Cast<Match>()
                    .Select((m, i) => Sample(double.Parse(m.Groups[2].Value, Inv), double.Parse(m.Groups[1].Value, Inv), i));
                Send(context, "application/json", Encoding.UTF8.GetBytes("{\"samples\":[" + string.Join(",", samples) + "]}"));
            }
            else if (path.EndsWith("/v1/json"))
            {
                // The units and spatial reference query parameters are not read: the value is the
                // grid's own, whereas the EPQS service converts it to the units asked for.
                double lon = double.Parse(context.Request.QueryString["x"], Inv), lat = double.Parse(context.Request.QueryString["y"], Inv);
                Send(context, "application/json", Encoding.UTF8.GetBytes(Sample(lat, lon, 0)));
            }
            else if (Regex.IsMatch(path, @"^/\d+/\d+/\d+\.png$"))
            {
                Send(context, "image/png", BlankTile());
            }
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        private string Sample(double lat, double lon, int index)
        {
            double? value = Elevation(lat, lon);
            return "{\"location\":{\"x\":" + lon.ToString("R", Inv) + ",\"y\":" + lat.ToString("R", Inv) + ",\"spatialReference\":{\"wkid\":4326}},\"locationId\":" + index
                + ",\"value\":\"" + (value.HasValue ? value.Value.ToString("0.###", Inv) : "NoData") + "\",\"resolution\":" + (_step * 111320).ToString("0.###", Inv) + "}";
        }

        private byte[] BlankTile()
        {
            if (_tile != null) return _tile;
            using (Bitmap bitmap = new Bitmap(256, 256))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(242, 239, 233));
                bitmap.Save(stream, ImageFormat.Png);
                return _tile = stream.ToArray();
            }
        }

        private static void Send(HttpListenerContext context, string type, byte[] body)
        {
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static double[] Numbers(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, Inv)).ToArray();
        }

        /// <summary>TerrainServer [port]: serves on http://127.0.0.1:port/ (default 8765) until Enter or end of input.</summary>
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8765";
            using (Server server = new Server("http://127.0.0.1:" + port + "/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elevation-grid.txt")))
            {
                server.Start();
                Console.WriteLine("Terrain server on http://127.0.0.1:" + port + "/");
                if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
