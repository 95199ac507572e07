/*
 * Extracts edge and second-level region codes from a Via header. Each comma-separated hop is
 * matched for a dot, an optional "l2", then 2–4 letters and digits before "[", and the code is
 * lowercased. For example, ".l2lax6[" sets L2Region to lax6 and ".dfw2[" sets EdgeRegion to dfw2.
 * When several hops match, the later one overwrites the earlier.
 */
using System;
using System.Text.RegularExpressions;

namespace SellaNo.Installer
{
    /// <summary>
    /// EdgeRegion and L2Region are different hops of one response (.dfw2[...],
    /// .l2lax6[...]); each is reported in its own field.
    /// </summary>
    internal sealed class ViaRegions
    {
        internal string EdgeRegion;
        internal string L2Region;
    }

    internal static class ViaHeader
    {
        static readonly Regex Cluster = new Regex(
            @"\.(l2)?([a-z]{2,4}\d+)\s*\[",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static ViaRegions Parse(string via)
        {
            var r = new ViaRegions();
            if (string.IsNullOrWhiteSpace(via)) return r;
            foreach (string hop in via.Split(','))
            {
                Match m = Cluster.Match(hop);
                if (!m.Success) continue;
                if (m.Groups[1].Success) r.L2Region = m.Groups[2].Value.ToLowerInvariant();
                else r.EdgeRegion = m.Groups[2].Value.ToLowerInvariant();
            }
            return r;
        }
    }
}
