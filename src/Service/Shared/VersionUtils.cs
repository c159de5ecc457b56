/*
 * Compares version strings in three ways. One treats them as trimmed, case-insensitive text; one
 * compares numeric Version parts, counting a missing build and revision as zero. The last tests
 * for a downgrade, using numbers when both sides parse and text otherwise.
 */
using System;

namespace PDV_Launcher.Service.Shared
{
    public static class VersionUtils
    {
        public static bool AreVersionsDifferent(string versionA, string versionB)
        {
            if (string.IsNullOrWhiteSpace(versionA)) versionA = "0.0.0";
            if (string.IsNullOrWhiteSpace(versionB)) versionB = "0.0.0";
            // Purely textual, so "1.0" and "1.0.0" count as different, while a blank and "0.0.0"
            // count as equal.
            return !string.Equals(versionA.Trim(), versionB.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool MesmaVersao(string a, string b)
        {
            // Blank input never matches anything, not even another blank.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;

            if (Version.TryParse(a.Trim(), out Version va) && Version.TryParse(b.Trim(), out Version vb))
            {
                return va.Major == vb.Major
                    && va.Minor == vb.Minor
                    && Math.Max(va.Build, 0) == Math.Max(vb.Build, 0)
                    && Math.Max(va.Revision, 0) == Math.Max(vb.Revision, 0);
            }
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static int Comparar(string a, string b)
        {
            Version va = ParseOuZero(a);
            Version vb = ParseOuZero(b);
            Version normalA = new Version(va.Major, va.Minor, Math.Max(va.Build, 0), Math.Max(va.Revision, 0));
            Version normalB = new Version(vb.Major, vb.Minor, Math.Max(vb.Build, 0), Math.Max(vb.Revision, 0));
            // Example: "1.10" compares greater than "1.9", and unparsable text counts as 0.0.0.0.
            return normalA.CompareTo(normalB);
        }

        public static bool IsDowngrade(string localVersion, string remoteVersion)
        {
            if (string.IsNullOrWhiteSpace(localVersion)) return false;
            if (string.IsNullOrWhiteSpace(remoteVersion)) return true;
            if (Version.TryParse(remoteVersion.Trim(), out _) && Version.TryParse(localVersion.Trim(), out _))
                return Comparar(remoteVersion, localVersion) < 0;
            // The text fallback compares character by character, so a remote "1.10-beta" against a
            // local "1.9-beta" counts as a downgrade.
            return string.Compare(remoteVersion.Trim(), localVersion.Trim(), StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static Version ParseOuZero(string texto)
        {
            return Version.TryParse(texto?.Trim(), out Version versao) ? versao : new Version(0, 0, 0, 0);
        }
    }
}
