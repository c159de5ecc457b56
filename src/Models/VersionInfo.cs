/*
 * Plain settable strings for a release: version, two URLs, checksum, progress and manifest URL,
 * with no behaviour.
 */
using System.Text.Json.Serialization;

namespace PDV_Launcher.Models
{
    public class VersionInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string UrlR2 { get; set; }
        public string Checksum { get; set; }
        public string progress { get; set; }
        public string ManifestUrl { get; set; }
    }
}
