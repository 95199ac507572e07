using System;
using System.Collections.Generic;

namespace SellaNo.Installer
{
    /// <summary>
    /// user_region is about the USER, so it comes from the Windows region code
    /// (e.g. TW) or the time zone — never from an edge geoip table.
    /// </summary>
    internal sealed class UserRegionResult
    {
        internal string Region;
        internal string Source;
    }

    internal static class UserRegion
    {
        static readonly string[] KnownLocales =
            { "TW", "JP", "CN", "CA", "US", "HK" };
        static readonly Dictionary<string, string> TimeZones =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Taipei Standard Time", "TW" },
                { "Tokyo Standard Time", "JP" },
                { "China Standard Time", "CN" },
            };

        internal static UserRegionResult Resolve(string regionIso, string timeZoneId)
        {
            // Only the six listed codes count as locale hits. A code such as DE falls through to
            // the time zone.
            string code = (regionIso ?? "").Trim().ToUpperInvariant();
            // An empty or null region code is not in the list, so it falls through to the time
            // zone.
            if (Array.IndexOf(KnownLocales, code) >= 0)
                return new UserRegionResult { Region = code, Source = "locale" };
            string region;
            // The time zone id is trimmed and compared case-insensitively, so " tokyo standard
            // time" still maps to JP.
            if (timeZoneId != null && TimeZones.TryGetValue(timeZoneId.Trim(), out region))
                return new UserRegionResult { Region = region, Source = "timezone" };
            // A present-but-wrong value is worse than explicit disclosure:
            // an unmapped locale (de-DE) with no mapped zone (UTC) reports none.
            return new UserRegionResult { Region = "unknown", Source = "none" };
        }
    }
}
