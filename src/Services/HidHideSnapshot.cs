using System.Collections.Generic;

namespace StarLauncher.Services
{
    public sealed class HidHideSnapshot
    {
        public bool CloakingEnabled { get; set; }
        public bool InverseEnabled { get; set; }
        public List<string> Applications { get; set; }
        public List<string> Devices { get; set; }

        /// <summary>
        /// Both lists start empty, so they are never null unless a caller assigns null.
        /// </summary>
        public HidHideSnapshot()
        {
            Applications = new List<string>();
            Devices = new List<string>();
        }
    }

    public sealed class CommandResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
    }
}
