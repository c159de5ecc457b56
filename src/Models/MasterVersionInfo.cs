/*
 * Carries one settable string, CurrentFolder, and has no logic.
 */
using System.Text.Json.Serialization;

namespace PDV_Launcher.Models
{
    public class MasterVersionInfo
    {
        public string CurrentFolder { get; set; }
    }
}
