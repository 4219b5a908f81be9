/*
 * Carries SQL and portal version fields. Both versions default to 0.0 and the three strings
 * default to empty, though null is allowed.
 */
using System;

namespace MinoLin
{
    public class AllariaVersionInfo
    {
        public Version SqlVersion { get; set; } = new Version();
        public string? SqlProductLevel { get; set; } = string.Empty;
        public string? SqlEdition { get; set; } = string.Empty;
        public string? SqlVersionTag { get; set; } = string.Empty;
        public Version PortalVersion { get; set; } = new Version();
    }

}
