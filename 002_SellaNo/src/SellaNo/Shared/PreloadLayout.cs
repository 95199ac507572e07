using System;
using System.IO;
using System.Text;

namespace SellaNo.Shared {
    /// <summary>
    /// Names and layout of the staged first-run files; the helper lives in the "firstrun" folder
    /// directly under the install root.
    /// </summary>
    public static class PreloadLayout {
        public const string FirstRunFolder = "firstrun";
        public const string ManifestName = "firstrun.json";
        public const string LauncherName = "DarlinStart.exe";
        public const string ShortcutName = "Darlin.lnk";
        public const string StartMenuFolder = "Sellano";
        public const string SupplierValueName = "SUPPLIER";
        public const string StatusFileName = "firstrun-status.txt";
        public const string CalmeNiaName = "CalmeNia.exe";
        public const string WslInstallerName = "wsl.2.7.3.0.x64.msi";
        public const string RootfsName = "podman-machine-rootfs-amd64.tar.zst";
        public const string MsixScriptName = "MsixPack.ps1";
        public const int ExitSourceMissing = 50;
        public const int ExitStageFailed = 51;
        public const string DefaultAiEnv = "4";

        /// <summary>
        /// Throws on a null or empty version, so every list built from it fails the same way.
        /// </summary>
        public static string PodmanInstallerName(string podmanVersion) {
            RequireValue(podmanVersion, "podmanVersion");
            return "podman-" + podmanVersion + "-setup.exe";
        }

        /// <summary>
        /// The files staged under the first-run folder; the podman name depends on the version,
        /// e.g. "5.2" gives "podman-5.2-setup.exe".
        /// </summary>
        public static string[] FirstRunFiles(string podmanVersion) {
            return new string[] { CalmeNiaName, WslInstallerName, PodmanInstallerName(podmanVersion), RootfsName, MsixScriptName };
        }

        /// <summary>
        /// Only the two installers; the rootfs, script and CalmeNia stay after the tools step.
        /// </summary>
        public static string[] InstallersToDeleteAfterTools(string podmanVersion) {
            return new string[] { WslInstallerName, PodmanInstallerName(podmanVersion) };
        }

        /// <summary>
        /// Null unless the helper sits directly in a folder named "firstrun" (any case);
        /// C:\X\firstrun\h.exe gives "C:\X". Malformed paths give null rather than throwing.
        /// </summary>
        public static string RootFromHelperPath(string helperExePath) {
            if (string.IsNullOrWhiteSpace(helperExePath)) return null;
            try {
                var helperDir = Path.GetDirectoryName(helperExePath.Trim());
                if (string.IsNullOrEmpty(helperDir) || !string.Equals(Path.GetFileName(helperDir), FirstRunFolder, StringComparison.OrdinalIgnoreCase)) return null;
                return NormalizeRoot(Path.GetDirectoryName(helperDir));
            } catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException) {
                return null;
            }
        }

        public static string NormalizeRoot(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Quotes and trailing separators go so that "C:/App/" and "C:\App" compare equal.
            var root = path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
            if (root.Length == 0) return null;
            // A bare drive keeps its backslash: "C:" becomes "C:\", since "C:" alone means the
            // current folder on that drive.
            if (root.Length == 2 && root[1] == ':') return root + "\\";
            return root;
        }

        /// <summary>
        /// Case-insensitive; two null or blank paths are never the same root.
        /// </summary>
        public static bool SameRoot(string a, string b) {
            var left = NormalizeRoot(a);
            var right = NormalizeRoot(b);
            return left != null && right != null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Letters, digits, '_' and '-', 1 to 32 characters.
        /// </summary>
        public static bool IsSupplierName(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
            foreach (char c in value) if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            return true;
        }

        /// <summary>
        /// Written by concatenation with no escaping, so each value is refused if it holds a quote,
        /// backslash or control character; empty values throw too.
        /// </summary>
        public static string ManifestJson(string bundleVersion, string podmanVersion, string supplier) {
            RequireJsonSafe(bundleVersion, "bundleVersion");
            RequireJsonSafe(podmanVersion, "podmanVersion");
            RequireJsonSafe(supplier, "supplier");
            return "{\"bundleVersion\":\"" + bundleVersion + "\",\"requiredPodmanVersion\":\"" + podmanVersion + "\",\"supplier\":\"" + supplier + "\"}";
        }

        public static string ManifestJson(string bundleVersion, string podmanVersion, string supplier,
            string aiEnv, string oneApiBaseUrl, string logPresignUrl) {
            // A null or empty aiEnv is written as DefaultAiEnv; null URLs are written as empty
            // strings, which the reader accepts.
            var env = string.IsNullOrEmpty(aiEnv) ? DefaultAiEnv : aiEnv;
            var url = oneApiBaseUrl ?? "";
            var log = logPresignUrl ?? "";
            if (!IsJsonSafe(env)) throw new ArgumentException("aiEnv holds a quote, backslash or control character.", "aiEnv");
            if (!IsJsonSafe(url)) throw new ArgumentException("oneApiBaseUrl holds a quote, backslash or control character.", "oneApiBaseUrl");
            if (!IsJsonSafe(log)) throw new ArgumentException("logPresignUrl holds a quote, backslash or control character.", "logPresignUrl");
            var head = ManifestJson(bundleVersion, podmanVersion, supplier);
            // Drops the closing brace of the three-field form and appends the extra fields,
            // keeping the required fields first.
            return head.Substring(0, head.Length - 1) + ",\"aiEnv\":\"" + env + "\",\"oneApiBaseUrl\":\"" + url + "\",\"logPresignUrl\":\"" + log + "\"}";
        }

        public static bool IsJsonSafe(string value) {
            if (value == null) return false;
            // Anything below space is a control character; these cannot appear unescaped in a JSON
            // string.
            foreach (char c in value) if (c == '"' || c == '\\' || c < ' ') return false;
            return true;
        }

        public static bool IsAiEnvValue(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 3) return false;
            foreach (char c in value) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Empty counts as valid, meaning no URL; otherwise an absolute http or https URL that
        /// ManifestJson can write unescaped.
        /// </summary>
        public static bool IsManifestUrl(string value) {
            if (value == null) return false;
            if (value.Length == 0) return true;
            Uri url;
            return IsJsonSafe(value) && Uri.TryCreate(value, UriKind.Absolute, out url)
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps);
        }

        public static bool TryReadManifest(string json, out string bundleVersion, out string podmanVersion, out string supplier) {
            return TryReadManifest(json, out bundleVersion, out podmanVersion, out supplier,
                out var ignoredAiEnv, out var ignoredUrl, out var ignoredLog);
        }

        /// <summary>
        /// Reads only the flat object of strings ManifestJson writes. Fails on an unknown or
        /// repeated key, a non-string value, trailing text, or an empty or missing value for the
        /// first three keys; all outputs stay null on failure.
        /// </summary>
        public static bool TryReadManifest(string json, out string bundleVersion, out string podmanVersion, out string supplier,
                out string aiEnv, out string oneApiBaseUrl, out string logPresignUrl) {
            bundleVersion = podmanVersion = supplier = aiEnv = oneApiBaseUrl = logPresignUrl = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            var knownKeys = new string[] { "bundleVersion", "requiredPodmanVersion", "supplier",
                "aiEnv", "oneApiBaseUrl", "logPresignUrl" };
            var values = new string[knownKeys.Length];
            int pos = 0;
            if (!Take(json, ref pos, '{')) return false;
            // Field separators are only checked after the first field, so an empty object "{}"
            // fails on the key read.
            for (int fields = 0; ; fields++) {
                if (fields > 0) {
                    if (Take(json, ref pos, '}')) break;
                    if (!Take(json, ref pos, ',')) return false;
                }
                if (!ReadString(json, ref pos, out var key)) return false;
                if (!Take(json, ref pos, ':')) return false;
                if (!ReadString(json, ref pos, out var value)) return false;
                int knownIndex = Array.IndexOf(knownKeys, key);
                if (knownIndex < 0 || values[knownIndex] != null) return false;
                // The first three keys are required and must be non-empty; the last three may be
                // empty.
                if (knownIndex < 3 && value.Length == 0) return false;
                values[knownIndex] = value;
            }
            Skip(json, ref pos);
            if (pos != json.Length) return false;
            if (values[0] == null || values[1] == null || values[2] == null) return false;
            bundleVersion = values[0];
            podmanVersion = values[1];
            supplier = values[2];
            // Missing or empty aiEnv reads as DefaultAiEnv, matching what the writer substitutes.
            aiEnv = string.IsNullOrEmpty(values[3]) ? DefaultAiEnv : values[3];
            oneApiBaseUrl = values[4] ?? "";
            logPresignUrl = values[5] ?? "";
            return true;
        }

        static void RequireValue(string value, string name) {
            if (string.IsNullOrEmpty(value)) throw new ArgumentException(name + " is empty.", name);
        }

        static void RequireJsonSafe(string value, string name) {
            RequireValue(value, name);
            if (!IsJsonSafe(value)) throw new ArgumentException(name + " holds a quote, backslash or control character.", name);
        }

        static void Skip(string s, ref int pos) { while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }

        static bool Take(string s, ref int pos, char expected) {
            Skip(s, ref pos);
            if (pos >= s.Length || s[pos] != expected) return false;
            pos++;
            return true;
        }

        // Only the strict form ManifestJson writes: no escapes, no control characters inside the value.
        static bool ReadString(string s, ref int pos, out string value) {
            value = null;
            if (!Take(s, ref pos, '"')) return false;
            var b = new StringBuilder();
            while (pos < s.Length) {
                var c = s[pos++];
                if (c == '"') {
                    value = b.ToString();
                    return true;
                }
                if (c == '\\' || c < ' ') return false;
                b.Append(c);
            }
            return false;
        }
    }
}
