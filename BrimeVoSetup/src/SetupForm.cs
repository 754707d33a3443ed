/*
 * Lets the user pick Revit years from a checklist, then copies the embedded add-in build,
 * manifest, icons and fonts into that year's per-user add-in folder, or deletes them again. The
 * constructor runs a fixed sequence: it reads the embedded version, collects payload years and
 * their runtimes from resource names, builds one row per year that has Revit installed or a
 * payload, lays out the controls and fills the checklist. The _rows list and the checklist items
 * share the same index, which OnItemCheck, Ticked and RefreshRows all rely on. Install and Remove
 * each act on the ticked actionable rows, log every outcome to the text box, then refresh the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace BrimeVoSetup
{
    // Installs BrimeVo into a users own %AppData%, for each Revit year they choose.
    // No administrator rights are needed: everything the installer writes lives
    // under %AppData%.
    //
    // Which build of BrimeVo is copied for each year: the build for that year when
    // it runs on the same .NET runtime as that Revit, otherwise the closest build
    // that does.
    public class SetupForm : Form
    {
        // Payload resources that carry a Revit year or a runtime name in the resource name.
        const string DllPrefix = "payload.dll.";
        /// <summary>
        /// Text resource per payload year, for example payload.runtime.2025, whose content is
        /// matched against net48, net8 and net10 in FindPayloadYears; a missing or unmatched one
        /// leaves the year-based fallback.
        /// </summary>
        const string RuntimePrefix = "payload.runtime.";
        /// <summary>
        /// Every resource with this prefix is written to Resources under the package folder, named
        /// by the rest of the resource name.
        /// </summary>
        const string IconPrefix = "payload.icon.";
        /// <summary>
        /// Same as the icon prefix, but the files land in Resources\Fonts.
        /// </summary>
        const string FontPrefix = "payload.font.";
        /// <summary>
        /// The manifest copied to BrimeVo.addin for every year, whichever payload build is picked.
        /// </summary>
        const string AddinResource = "payload.addin";
        const string VersionResource = "payload.version";
        const string BrandLogoResource = "brand.logo";

        /// <summary>
        /// Manifest and package folder names that InstallYear and OnRemove delete, so an old
        /// install under this name is cleared away.
        /// </summary>
        const string LegacyManifestName = "RevitPowerTools.addin";
        const string LegacyFolderName = "RevitPowerTools";

        /// <summary>
        /// Bounds of the years BuildRows checks; a payload year outside 2020 to 2035 gets no row
        /// and cannot be chosen.
        /// </summary>
        const int FirstYear = 2020;
        const int LastYear = 2035;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and the
        /// clipboard.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        /// <summary>
        /// All payload resources are embedded in this executable itself.
        /// </summary>
        readonly Assembly _asm = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Sorted ascending and free of duplicates once FindPayloadYears has run; PickBuildFor's
        /// tie rule depends on that order.
        /// </summary>
        readonly List<int> _payloadYears = new List<int>();
        /// <summary>
        /// Payload year to runtime code (0, 8 or 10), with an entry for every payload year.
        /// </summary>
        readonly Dictionary<int, int> _payloadRuntimes = new Dictionary<int, int>();
        /// <summary>
        /// One entry per checklist item, in the same order.
        /// </summary>
        readonly List<Row> _rows = new List<Row>();
        string _version = "";
        CheckedListBox _list;
        TextBox _log;
        Button _install;
        Button _remove;

        public SetupForm()
        {
            // ReadTextResource returns null for a missing resource, so a build without a version
            // resource shows "Version ?".
            _version = ReadTextResource(VersionResource);
            if (string.IsNullOrEmpty(_version)) _version = "?";

            FindPayloadYears();
            BuildRows();
            BuildLayout();
            FillList();
        }

        // Which Revit runtime a year needs when nothing else on this PC says otherwise.
        // 0 = .NET Framework 4.8, 8 = .NET 8, 10 = .NET 10.
        static int FallbackRuntimeCode(int year)
        {
            // For example, 2024 gives 0, 2025 and 2026 give 8, and 2027 or later gives 10.
            if (year <= 2024) return 0;
            if (year <= 2026) return 8;
            return 10;
        }

        int PayloadRuntimeCode(int year)
        {
            int code;
            // Years without a payload have no entry, so they get the year-based guess.
            return _payloadRuntimes.TryGetValue(year, out code) ? code : FallbackRuntimeCode(year);
        }

        // The payload year whose build is copied for a Revit year: the closest build that
        // runs on the right runtime, earlier years preferred on a tie, 0 when there is none.
        int PickBuildFor(int year, int wantedRuntime)
        {
            // An exact payload for the year wins at once, but only if its runtime matches;
            // otherwise it competes like any other candidate.
            if (_payloadYears.Contains(year) && PayloadRuntimeCode(year) == wantedRuntime) return year;

            // 0 doubles as "no build"; its bestBelow is true, so the tie rule never prefers 0 over
            // a real candidate.
            int best = 0;
            int bestDistance = int.MaxValue;
            foreach (int candidate in _payloadYears)
            {
                // Builds for another runtime are skipped, because a .NET Framework build cannot
                // load in a .NET 8 Revit and the reverse also holds.
                if (PayloadRuntimeCode(candidate) != wantedRuntime) continue;
                int distance = Math.Abs(candidate - year);
                bool candidateBelow = candidate <= year;
                bool bestBelow = best <= year;
                // Example: for Revit 2026 wanting runtime 8, with payloads 2025 and 2027 both on
                // runtime 8, 2025 is visited first at distance 1; 2027 ties at distance 1 but lies
                // above 2026, so 2025 is kept.
                if (distance < bestDistance || (distance == bestDistance && candidateBelow && !bestBelow))
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        void FindPayloadYears()
        {
            foreach (string name in _asm.GetManifestResourceNames())
            {
                // Only resources named payload.dll.<year> count; a suffix that is not a whole
                // number, such as a file extension, fails TryParse and is ignored.
                if (!name.StartsWith(DllPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                int year;
                if (int.TryParse(name.Substring(DllPrefix.Length), out year) && !_payloadYears.Contains(year))
                    _payloadYears.Add(year);
            }
            _payloadYears.Sort();

            foreach (int year in _payloadYears)
            {
                // The runtime text is looked up only after sorting, so every listed year gets a
                // _payloadRuntimes entry.
                string runtime = ReadTextResource(RuntimePrefix + year);
                int code = FallbackRuntimeCode(year);
                // net48 must match exactly, while net8 and net10 are prefixes, so net8.0 style
                // names are accepted.
                if (string.Equals(runtime, "net48", StringComparison.OrdinalIgnoreCase)) code = 0;
                else if (!string.IsNullOrEmpty(runtime) && runtime.StartsWith("net10", StringComparison.OrdinalIgnoreCase)) code = 10;
                else if (!string.IsNullOrEmpty(runtime) && runtime.StartsWith("net8", StringComparison.OrdinalIgnoreCase)) code = 8;
                _payloadRuntimes[year] = code;
            }
        }

        void BuildRows()
        {
            for (int year = FirstYear; year <= LastYear; year++)
            {
                bool revitInstalled = IsRevitInstalled(year);
                bool payloadIncluded = _payloadYears.Contains(year);

                // A year is listed if Revit is on this PC or the installer carries a build for it,
                // so a payload can be installed ahead of Revit.
                if (!revitInstalled && !payloadIncluded) continue;

                Row row = new Row();
                row.Year = year;
                row.RevitInstalled = revitInstalled;
                // An installed Revit is asked what runtime it uses; for an absent Revit the
                // payload's own runtime is assumed, so the exact build always matches itself.
                row.RuntimeCode = revitInstalled ? InstalledRuntimeCode(year) : PayloadRuntimeCode(year);
                // PayloadYear is 0 when no build of that runtime exists.
                row.PayloadYear = PickBuildFor(year, row.RuntimeCode);
                row.AlreadyInstalled = IsAlreadyInstalled(year);
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Any read failure or missing resource yields null rather than an exception.
        /// </summary>
        string ReadTextResource(string name)
        {
            try
            {
                using (Stream s = _asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (StreamReader reader = new StreamReader(s))
                    {
                        // Trimmed so a trailing newline in the version or runtime text does not
                        // break the comparisons.
                        return reader.ReadToEnd().Trim();
                    }
                }
            }
            catch { return null; }
        }

        Image ReadImageResource(string name)
        {
            try
            {
                using (Stream s = _asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (Image raw = Image.FromStream(s))
                    {
                        return new Bitmap(raw);  // copy so the stream isn't disposed prematurely
                    }
                }
            }
            catch { return null; }
        }

        void BuildLayout()
        {
            Text = "BrimeVo Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // Every control below is placed at fixed pixel positions within this 600 by 510 client
            // area.
            ClientSize = new Size(600, 510);
            Font = SystemFonts.MessageBoxFont;
            BackColor = ColorTranslator.FromHtml("#F5F7F8");

            // Uses the executable's own icon; failure to extract it just leaves the default.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel banner = new Panel();
            banner.Location = new Point(0, 0);
            banner.Size = new Size(600, 90);
            banner.BackColor = ColorTranslator.FromHtml("#AEB7BF");
            // Without a logo resource the banner falls back to a bold text label.
            Image brandLogo = ReadImageResource(BrandLogoResource);
            if (brandLogo != null)
            {
                PictureBox logo = new PictureBox();
                logo.Image = brandLogo;
                logo.Location = new Point(14, 10);
                logo.Size = new Size(300, 64);
                logo.SizeMode = PictureBoxSizeMode.Zoom;
                banner.Controls.Add(logo);
            }
            else
            {
                Label lblLogo = new Label();
                lblLogo.Text = "BrimeVo";
                lblLogo.Location = new Point(14, 22);
                lblLogo.Size = new Size(300, 30);
                lblLogo.Font = new Font(Font.FontFamily, Font.Size + 7, FontStyle.Bold);
                banner.Controls.Add(lblLogo);
            }

            Label lblVer = new Label();
            lblVer.Text = "Version " + _version;
            lblVer.Location = new Point(436, 27);
            lblVer.Size = new Size(150, 20);
            lblVer.TextAlign = ContentAlignment.MiddleRight;
            lblVer.ForeColor = ColorTranslator.FromHtml("#171B20");
            banner.Controls.Add(lblVer);
            Controls.Add(banner);

            Label intro = new Label();
            intro.Text = "Installs for you only - no administrator rights needed. Versions found on this PC are ticked already.";
            intro.Location = new Point(14, 100);
            intro.Size = new Size(572, 34);
            intro.ForeColor = ColorTranslator.FromHtml("#6F7881");
            Controls.Add(intro);

            _list = new CheckedListBox();
            _list.Location = new Point(14, 136);
            _list.Size = new Size(572, 140);
            _list.CheckOnClick = true;
            _list.IntegralHeight = false;
            // A monospaced font keeps the columns of each row's text aligned.
            _list.Font = new Font(FontFamily.GenericMonospace, Font.Size);
            // Registered before any items exist, so the filter also applies to ticks set while
            // filling the list.
            _list.ItemCheck += OnItemCheck;
            Controls.Add(_list);

            _install = new Button();
            _install.Text = "Install";
            _install.Location = new Point(14, 286);
            _install.Size = new Size(100, 28);
            _install.BackColor = ColorTranslator.FromHtml("#00C7EA");
            _install.ForeColor = ColorTranslator.FromHtml("#171B20");
            _install.FlatStyle = FlatStyle.Flat;
            _install.FlatAppearance.BorderSize = 0;
            _install.UseVisualStyleBackColor = false;
            _install.Click += OnInstall;
            Controls.Add(_install);

            _remove = new Button();
            _remove.Text = "Remove";
            _remove.Location = new Point(122, 286);
            _remove.Size = new Size(100, 28);
            _remove.Click += OnRemove;
            Controls.Add(_remove);

            Button close = new Button();
            close.Text = "Close";
            close.Location = new Point(486, 286);
            close.Size = new Size(100, 28);
            close.Click += delegate { Close(); };
            Controls.Add(close);

            _log = new TextBox();
            _log.Location = new Point(14, 324);
            _log.Size = new Size(572, 172);
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.BackColor = SystemColors.Window;
            Controls.Add(_log);

            // Escape triggers the Close button.
            CancelButton = close;
        }

        void FillList()
        {
            _list.Items.Clear();

            // With no payload at all, the list stays empty and both action buttons are disabled.
            if (_payloadYears.Count == 0)
            {
                Say("This installer has no add-in files inside it. It was built incorrectly - nothing can be installed.");
                _install.Enabled = false;
                _remove.Enabled = false;
                return;
            }

            foreach (Row row in _rows)
            {
                // A row starts ticked only when Revit is present and the row is actionable; rows
                // for payload-only years start unticked.
                _list.Items.Add(row.Text, row.RevitInstalled && row.Actionable);
            }
            Say("Builds inside this installer: " + string.Join(", ", YearStrings()) + ".");
            {
                int noBuild = 0;
                // Counts installed Revit years that got no actionable row, so the user is told why
                // they cannot be ticked.
                foreach (Row row in _rows) if (row.RevitInstalled && !row.Actionable) noBuild++;
                if (noBuild > 0)
                {
                    Say("");
                    Say(noBuild + " Revit version(s) on this PC have no compatible build here. They need a build made on the same .NET runtime - see the project README.");
                }
                if (IsRevitRunning())
                {
                    Say("");
                    Say("WARNING: Revit is running. Close it before installing, or the files will be locked and the copy will fail.");
                }
            }
        }

        string[] YearStrings()
        {
            string[] years = new string[_payloadYears.Count];
            for (int i = 0; i < _payloadYears.Count; i++) years[i] = _payloadYears[i].ToString();
            return years;
        }

        void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Guards against indexes that no longer have a row while the list is being rebuilt.
            if (e.Index < 0 || e.Index >= _rows.Count) return;
            // Only the change to Checked is blocked; unticking is always allowed.
            if (!_rows[e.Index].Actionable && e.NewValue == CheckState.Checked)
                e.NewValue = CheckState.Unchecked;   // a version with no build stays untickable
        }

        // A year counts as installed when its RevitAPI.dll is found.
        static bool IsRevitInstalled(int year)
        {
            // Installed means only that the DLL file exists; nothing checks that Revit runs.
            return RevitApiPath(year) != null;
        }

        // Where a Revit year's RevitAPI.dll lives under Program Files, or null.
        static string RevitApiPath(int year)
        {
            string[] roots;
            try
            {
                // The special folder comes first; the literal path also covers cases where the
                // special folder resolves elsewhere, such as the x86 folder in a 32-bit process.
                roots = new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"C:\Program Files"
                };

                foreach (string root in roots)
                {
                    // GetFolderPath can return an empty string, which is skipped rather than
                    // combined.
                    if (string.IsNullOrEmpty(root)) continue;
                    string path = Path.Combine(root, @"Autodesk\Revit " + year + @"\RevitAPI.dll");
                    if (File.Exists(path)) return path;
                }
            }
            catch { }
            return null;
        }

        // What Revit runs on for its API, asked of Revit's own RevitAPI.dll. Any failure
        // reading the file falls back to the version number.
        static int InstalledRuntimeCode(int year)
        {
            // An absent DLL gives the year-based guess.
            string api = RevitApiPath(year);
            if (api == null) return FallbackRuntimeCode(year);

            try
            {
                // The target framework name is stored as plain ASCII in the assembly's attributes;
                // 10 is tested first, and each test scans the whole file when there is no match.
                if (FileContainsAscii(api, ".NETCoreApp,Version=v10.0")) return 10;
                if (FileContainsAscii(api, ".NETCoreApp,Version=v8.0")) return 8;
                // Older years with neither marker are taken as .NET Framework; a newer year with
                // neither marker, such as 2026, drops through to the fallback, which gives 8.
                if (year <= 2024) return 0;
            }
            catch { }
            return FallbackRuntimeCode(year);
        }

        /// <summary>
        /// Streams the file one byte at a time; exceptions from opening or reading it reach the
        /// caller, which catches them.
        /// </summary>
        static bool FileContainsAscii(string path, string value)
        {
            byte[] needle = Encoding.ASCII.GetBytes(value);
            int matched = 0;
            using (FileStream stream = File.OpenRead(path))
            {
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == needle[matched])
                    {
                        matched++;
                        if (matched == needle.Length) return true;
                    }
                    else
                    {
                        // On a mismatch the scan restarts, counting the current byte as a first
                        // match only if it equals the needle's first byte.
                        matched = (b == needle[0]) ? 1 : 0;
                    }
                }
            }
            return false;
        }

        static string AddinFolder(int year)
        {
            // Under %AppData% so nothing needs administrator rights.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // For example, %AppData%\Autodesk\Revit\Addins\2025.
            return Path.Combine(appData, @"Autodesk\Revit\Addins\" + year);
        }

        static bool IsAlreadyInstalled(int year)
        {
            try
            {
                string dir = AddinFolder(year);
                // Either the current manifest or the legacy one marks the year as already
                // installed.
                return File.Exists(Path.Combine(dir, "BrimeVo.addin"))
                    || File.Exists(Path.Combine(dir, LegacyManifestName));
            }
            catch { }
            return false;
        }

        static bool IsRevitRunning()
        {
            // Looks up processes by name only; any failure to list them reads as not running.
            try { return Process.GetProcessesByName("Revit").Length > 0; }
            catch { return false; }
        }

        List<Row> Ticked()
        {
            List<Row> rows = new List<Row>();
            for (int i = 0; i < _rows.Count && i < _list.Items.Count; i++)
            {
                // Both the tick and Actionable are checked, so a row that cannot be installed is
                // never returned.
                if (_list.GetItemChecked(i) && _rows[i].Actionable) rows.Add(_rows[i]);
            }
            // The empty-case message is shown here, so callers only need to return on an empty
            // list.
            if (rows.Count == 0)
                MessageBox.Show(this, "Tick at least one Revit version first.",
                    "BrimeVo Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return rows;
        }

        void OnInstall(object sender, EventArgs e)
        {
            List<Row> rows = Ticked();
            if (rows.Count == 0) return;
            // Choosing OK follows the prompt and stops without installing; Cancel carries on with
            // the install anyway.
            if (IsRevitRunning() &&
                MessageBox.Show(this, "Revit is running. Its files are locked while it is open and the install will probably fail.\n\nClose Revit and try again?",
                    "BrimeVo Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            {
                return;
            }
            Say("");
            int ok = 0;
            foreach (Row row in rows)
            {
                // A failure for one year is logged inside InstallYear and does not stop the
                // remaining years.
                if (InstallYear(row)) ok++;
            }
            Say("");
            Say(ok + " of " + rows.Count + " installed.");
            if (ok > 0)
            {
                Say("Start Revit and look for the \"BrimeVo\" tab.");
            }
            // Refreshes AlreadyInstalled even when every year failed.
            RefreshRows();
        }

        bool InstallYear(Row row)
        {
            string addinDir = AddinFolder(row.Year);
            string pkgDir = Path.Combine(addinDir, "BrimeVo");
            string dllPath = Path.Combine(pkgDir, "BrimeVo.dll");
            string manifestPath = Path.Combine(addinDir, "BrimeVo.addin");
            // The .new files sit beside their targets, so the final swap stays on the same volume.
            string stagedDll = dllPath + ".new";
            string stagedManifest = manifestPath + ".new";
            try
            {
                Directory.CreateDirectory(pkgDir);
                // CreateDirectory does nothing for folders that already exist, so reinstalling
                // over an old install is fine.
                Directory.CreateDirectory(Path.Combine(pkgDir, "Resources"));
                Directory.CreateDirectory(Path.Combine(pkgDir, "Resources", "Fonts"));

                // Stage everything first, then swap it in, so a half written add-in is
                // never visible to Revit. The two files are replaced with backups in
                // case a move fails part way through.
                WriteResource(DllPrefix + row.PayloadYear, stagedDll);
                // Only the DLL and manifest are staged; icons and fonts below are written straight
                // to their final paths and overwrite any existing files.
                WriteResource(AddinResource, stagedManifest);
                foreach (string name in _asm.GetManifestResourceNames())
                {
                    if (name.StartsWith(IconPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string file = name.Substring(IconPrefix.Length);
                        // For example, payload.icon.logo.png becomes Resources\logo.png.
                        WriteResource(name, Path.Combine(pkgDir, @"Resources\" + file));
                    }
                }
                foreach (string name in _asm.GetManifestResourceNames())
                {
                    if (name.StartsWith(FontPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string file = name.Substring(FontPrefix.Length);
                        WriteResource(name, Path.Combine(pkgDir, @"Resources\Fonts\" + file));
                    }
                }

                // The DLL is swapped before the manifest, so the manifest never points at a DLL
                // that has not been placed yet.
                ReplaceWithBackup(stagedDll, dllPath, dllPath + ".bak");
                ReplaceWithBackup(stagedManifest, manifestPath, manifestPath + ".bak");
                // A fresh install must not keep an earlier install's .broken marker.
                TryDelete(Path.Combine(addinDir, "BrimeVo.addin.broken"));
                // Runs only after the new files are in place, so an install that fails earlier
                // leaves the legacy add-in untouched.
                RetireLegacyInstall(addinDir);

                // For example, Revit 2026 served by the 2025 build logs "(2025 build)" after the
                // year.
                string buildNote = row.PayloadYear == row.Year ? "" : "  (" + row.PayloadYear + " build)";
                Say("Revit " + row.Year + buildNote + "  ->  " + addinDir);
                return true;
            }
            catch (IOException ioe)
            {
                Say("Revit " + row.Year + "  FAILED - file in use. Is Revit open? " + ioe.Message);
                return false;
            }
            catch (UnauthorizedAccessException uae)
            {
                Say("Revit " + row.Year + "  FAILED - access denied. " + uae.Message);
                return false;
            }
            catch (Exception ex)
            {
                Say("Revit " + row.Year + "  FAILED - " + ex.Message);
                return false;
            }
            finally
            {
                // After a successful swap the staged files are already gone; after a failure this
                // clears the leftover .new files.
                TryDelete(stagedDll);
                TryDelete(stagedManifest);
            }
        }

        void OnRemove(object sender, EventArgs e)
        {
            List<Row> rows = Ticked();
            if (rows.Count == 0) return;
            if (MessageBox.Show(this, "Remove BrimeVo for the ticked version(s)?",
                    "BrimeVo Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            Say("");
            foreach (Row row in rows)
            {
                string addinDir = AddinFolder(row.Year);
                try
                {
                    // TryDelete swallows every error, so the checks further down decide whether
                    // removal worked.
                    TryDelete(Path.Combine(addinDir, "BrimeVo.addin"));
                    TryDelete(Path.Combine(addinDir, "BrimeVo.addin.bak"));
                    TryDelete(Path.Combine(addinDir, "BrimeVo.addin.broken"));
                    TryDelete(Path.Combine(addinDir, LegacyManifestName));
                    TryDelete(Path.Combine(addinDir, LegacyManifestName + ".bak"));
                    TryDelete(Path.Combine(addinDir, LegacyManifestName + ".broken"));
                    string pkgDir = Path.Combine(addinDir, "BrimeVo");
                    TryDelete(Path.Combine(pkgDir, "BrimeVo.dll.bak"));
                    // Deletes the package folder recursively, including icons, fonts and the DLL.
                    TryDeleteDirectory(pkgDir);
                    TryDeleteDirectory(Path.Combine(addinDir, LegacyFolderName));
                    // A file in use is left behind by the deletes above; that is not a removal.
                    if (File.Exists(Path.Combine(addinDir, "BrimeVo.addin")) || Directory.Exists(pkgDir))
                        throw new IOException("files are still in use. Is Revit open?");
                    // Legacy leftovers are not rechecked, so a locked legacy file does not turn
                    // this into a failure.
                    Say("Revit " + row.Year + "  removed.");
                }
                catch (Exception ex)
                {
                    Say("Revit " + row.Year + "  could not be removed - " + ex.Message);
                }
            }
            RefreshRows();
        }

        // Re-reads which rows are already installed, keeping the current ticks, so the
        // list reflects an install or a removal without the form having to be closed.
        void RefreshRows()
        {
            List<bool> ticked = new List<bool>();
            // Ticks are saved by index before Clear erases them; the row list itself is unchanged,
            // so the indexes still match.
            for (int i = 0; i < _rows.Count && i < _list.Items.Count; i++) ticked.Add(_list.GetItemChecked(i));

            foreach (Row row in _rows) row.AlreadyInstalled = IsAlreadyInstalled(row.Year);

            _list.Items.Clear();
            for (int i = 0; i < _rows.Count; i++)
            {
                bool wasTicked = i < ticked.Count && ticked[i];
                // A row that cannot be installed is never re-ticked, even if it was somehow ticked
                // before.
                _list.Items.Add(_rows[i].Text, wasTicked && _rows[i].Actionable);
            }
        }

        void WriteResource(string resourceName, string targetPath)
        {
            using (Stream s = _asm.GetManifestResourceStream(resourceName))
            {
                // A missing resource fails the whole year's install through InstallYear's catch
                // blocks.
                if (s == null) throw new FileNotFoundException("Missing from this installer: " + resourceName);
                // File.Create overwrites an existing file at the target.
                using (FileStream fs = File.Create(targetPath))
                {
                    s.CopyTo(fs);
                }
            }
        }

        static void ReplaceWithBackup(string stagedPath, string targetPath, string backupPath)
        {
            // File.Replace requires the target to exist, so a first install uses a plain move
            // instead.
            if (File.Exists(targetPath))
            {
                // An old backup is removed first, so each install keeps only the backup of the
                // version it replaced.
                TryDelete(backupPath);
                File.Replace(stagedPath, targetPath, backupPath, true);
            }
            else
            {
                File.Move(stagedPath, targetPath);
            }
        }

        static void TryDelete(string path)
        {
            // Every error is swallowed; callers that care check for the file afterwards.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        // Removes an install left under the add-in's former name.
        static void RetireLegacyInstall(string addinDir)
        {
            TryDelete(Path.Combine(addinDir, LegacyManifestName));
            TryDelete(Path.Combine(addinDir, LegacyManifestName + ".bak"));
            TryDelete(Path.Combine(addinDir, LegacyManifestName + ".broken"));
            TryDeleteDirectory(Path.Combine(addinDir, LegacyFolderName));
        }

        void Say(string line)
        {
            // AppendText also scrolls the log to the new line.
            _log.AppendText(line + Environment.NewLine);
        }
    }
}
