using System.Windows.Forms;

namespace BrimeVoSetup
{
    // One row per supported Revit year, and what the installer will do for it.
    //
    // When the user's exact Revit year is not included in this release the row
    // says exactly which build is used instead, so the result is never silent.
    internal class Row
    {
        public int  Year;            // Revit release year, e.g. 2023
        public bool RevitInstalled;  // is that Revit version on THIS machine

        public int RuntimeCode;      // 0 = .NET Framework, otherwise the .NET version number
        public int PayloadYear;      // year of the build that gets installed, 0 = none
        public bool AlreadyInstalled;

        /// <summary>
        /// A row can be acted on only when some build exists for it, whether exact or borrowed from
        /// another year.
        /// </summary>
        public bool Actionable { get { return PayloadYear > 0; } }

        public string Text
        {
            get
            {
                string text = "Revit " + Year;
                text = text.PadRight(12);
                text += (RevitInstalled ? "installed" : "not on this PC");
                // Padding to column 30 after the first pad to 12 keeps the outcome text aligned
                // across rows, e.g. "Revit 2023  installed" is filled out to 30 characters.
                text = text.PadRight(30);

                if (PayloadYear == 0)
                    text += "no compatible build in this installer";
                else if (PayloadYear == Year)
                {
                    text += "exact build, " + RuntimeLabel;
                    if (AlreadyInstalled) text += "   (already installed - will update)";
                }
                else
                {
                    // There is no build for this exact Revit year, so say which
                    // one is used rather than implying the Revit-year-specific
                    // build was installed.
                    text += "using the " + PayloadYear + " build, " + RuntimeLabel;
                    // An update note is added here as well, since a build borrowed from another
                    // year can already be installed too.
                    if (AlreadyInstalled) text += "   (already installed - will update)";
                }

                return text;
            }
        }

        private string RuntimeLabel
        {
            get
            {
                if (RuntimeCode == 0) return ".NET Framework";
                // A non-zero code is shown as the version number itself, e.g. 8 gives ".NET 8".
                return ".NET " + RuntimeCode;
            }
        }
    }
}
