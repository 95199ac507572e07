using System;
using System.Globalization;

namespace SellaNo.Installer
{
    /// <summary>
    /// Local ISO-8601 timestamps matching PowerShell yyyy-MM-ddTHH:mm:ss.fffzzz so
    /// installer_telemetry.jsonl and _download.log stay byte-format equal.
    /// </summary>
    internal static class TelemetryClock
    {
        internal static string Iso8601Local(DateTime local)
        {
            // Unspecified-kind values are treated as already local. The zzz specifier then prints
            // the local offset, for example +08:00.
            if (local.Kind == DateTimeKind.Utc) local = local.ToLocalTime();
            return local.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }
    }
}
