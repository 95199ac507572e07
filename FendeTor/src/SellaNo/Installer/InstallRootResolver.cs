using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SellaNo.Installer
{
    /// <summary>
    /// Pure resolution of the Darlin install root: the recorded registry value
    /// first, then the ImagePath of a registered Darlin service.
    /// </summary>
    internal static class InstallRootResolver
    {
        // Accepted shapes. Anything else — wrong folder, Program Files (x86) —
        // is refused.
        private static readonly Regex Allowed = new Regex(
            @"^[A-Za-z]:\\(Program Files|JallaRex)\\Wonders\.ai$",
            RegexOptions.IgnoreCase);

        // Executable path of the form "<root>\<Component>\...".
        // Group 1 = <root>: the root immediately above the component folder.
        private static readonly Regex ComponentUnderRoot = new Regex(
            @"^([A-Za-z]:\\(?:Program Files|JallaRex)\\Wonders\.ai)\\[^\\]+\\",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Resolve tries these services in this order; the first whose ImagePath yields an existing
        /// root wins.
        /// </summary>
        internal static readonly string[] ServiceNames = {
            "darlincpp", "darlinoperator", "darlinharness", "darlincache", "darlinlogic",
            "darlinlistening", "darlinsong", "darlintts", "darlinempathy", "darlinoffice"
        };

        /// <summary>
        /// Not referenced by the resolver, and it does not match the Allowed shape, so TryNormalize
        /// would reject it.
        /// </summary>
        internal const string DefaultInstallRoot = @"C:\Program Files\Sellano";

        /// <summary>Normalize a candidate to the canonical root: strip quotes,
        /// trailing separators and doubled backslashes, resolve relative
        /// segments, and require the accepted shape.</summary>
        internal static bool TryNormalize(string path, out string root)
        {
            root = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            // Quotes and doubled backslashes are removed before matching. For example "C:\\Program
            // Files\\\Sellano\" becomes C:\Program Files\Sellano.
            string collapsed = Regex.Replace(path.Trim().Trim('"'), @"\\{2,}", @"\")
                .TrimEnd('\\');
            // The shape is checked both before and after GetFullPath. The second check rejects a
            // candidate whose "..", "." or "Program Files (x86)" segments resolve elsewhere.
            if (!Allowed.IsMatch(collapsed))
            {
                return false;
            }
            string full;
            try
            {
                full = Path.GetFullPath(collapsed).TrimEnd('\\');
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            if (!Allowed.IsMatch(full))
            {
                return false;
            }
            root = full;
            return true;
        }

        /// <summary>Derive the validated root from an ImagePath, quoted (with
        /// trailing arguments) or unquoted.</summary>
        internal static bool TryFromServiceImagePath(string imagePath, out string root)
        {
            root = null;
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return false;
            }
            string trimmed = imagePath.Trim();
            string executable;
            if (trimmed.StartsWith("\"", StringComparison.Ordinal))
            {
                // Quoted form: the second quote closes the executable path;
                // trailing arguments are discarded.
                int close = trimmed.IndexOf('"', 1);
                // A close quote at index 1 means an empty path (""), and a missing one makes close
                // -1; both are refused.
                if (close <= 1)
                {
                    return false;
                }
                executable = trimmed.Substring(1, close - 1);
            }
            else
            {
                // The path is cut at the first ".exe", so trailing arguments are dropped. A folder
                // name containing ".exe" would cut it early.
                int exe = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exe < 0)
                {
                    return false;
                }
                executable = trimmed.Substring(0, exe + ".exe".Length);
            }
            Match m = ComponentUnderRoot.Match(executable);
            // Only the root above the first component folder is taken; a root exactly equal to an
            // executable's folder does not match.
            return m.Success && TryNormalize(m.Groups[1].Value, out root);
        }

        /// <summary>
        /// Chain: recorded registry value when it normalizes and exists -> a
        /// registered Darlin service's ImagePath -> the recorded value even
        /// without its directory -> none.
        /// </summary>
        internal static string Resolve(
            string recorded, IEnumerable<KeyValuePair<string, string>> serviceImagePaths,
            Func<string, bool> directoryExists, out string source)
        {
            string normalized;
            bool recordedUsable = TryNormalize(recorded, out normalized);
            // The recorded value only wins outright when its folder exists. Otherwise a service
            // with an existing root is preferred.
            if (recordedUsable && directoryExists(normalized))
            {
                source = "registry";
                return normalized;
            }
            if (serviceImagePaths != null)
            {
                foreach (KeyValuePair<string, string> svc in serviceImagePaths)
                {
                    string fromService;
                    if (TryFromServiceImagePath(svc.Value, out fromService)
                        && directoryExists(fromService))
                    {
                        source = "service " + svc.Key;
                        return fromService;
                    }
                }
            }
            // When nothing better exists, a valid recorded root is still returned even though its
            // directory is absent.
            if (recordedUsable)
            {
                source = "registry (directory missing)";
                return normalized;
            }
            source = "none";
            return null;
        }

        /// <summary>ImagePath of every registered Darlin service.</summary>
        internal static IEnumerable<KeyValuePair<string, string>> ServiceImagePaths()
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            try
            {
                // Uses the 64-bit view explicitly so service keys are read without WOW64
                // redirection from a 32-bit process.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    foreach (string name in ServiceNames)
                    {
                        using (RegistryKey svc = hklm.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Services\" + name))
                        {
                            string image = svc == null ? null
                                : svc.GetValue("ImagePath") as string;
                            if (!string.IsNullOrWhiteSpace(image))
                            {
                                found.Add(new KeyValuePair<string, string>(name, image));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Registry read failure: no service candidates.
            }
            return found;
        }
    }
}
