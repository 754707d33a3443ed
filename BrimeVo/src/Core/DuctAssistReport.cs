using System.Collections.Generic;

namespace BrimeVo.Core
{
    /// <summary>What a duct assist run changed, left alone or skipped, with a line per skipped element.</summary>
    public class DuctAssistReport
    {
        public int Changed;
        public int Unchanged;
        public int Skipped;
        public readonly List<string> Details = new List<string>();
    }
}
