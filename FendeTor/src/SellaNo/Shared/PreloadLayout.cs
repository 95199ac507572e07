/*
 * Describes the on-disk layout of a preload package and its manifest. Path helpers normalize roots
 * and find the package root from a helper exe placed in the firstrun folder, and name helpers
 * build the files expected there. ManifestJson writes a flat JSON object by plain concatenation,
 * which stays valid only because every value first passes IsJsonSafe. TryReadManifest parses that
 * same shape back with a small cursor reader made of Skip, Take and ReadString.
 */
using System;
using System.IO;
using System.Text;

namespace SellaNo.Shared {
    public static class PreloadLayout {
        /// <summary>
        /// Both sides go through NormalizeRoot and are compared case-insensitively, so e:/ and E:\
        /// match; a null or blank side never matches.
        /// </summary>
        public static bool SameRoot(string a, string b) {
            var x = NormalizeRoot(a);
            var y = NormalizeRoot(b);
            return x != null && y != null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public static string PodmanInstallerName(string podmanVersion) {
            // A null or empty version throws ArgumentException; for example, "5.1" yields
            // "podman-5.1-setup.exe".
            RequireValue(podmanVersion, "podmanVersion");
            return "podman-" + podmanVersion + "-setup.exe";
        }

        public const string FirstRunFolder = "firstrun";
        public const string CalmeNiaName = "CalmeNia.exe";
        public const string WslInstallerName = "wsl.2.7.3.0.x64.msi";
        public const string RootfsName = "podman-machine-rootfs-amd64.tar.zst";
        public const string MsixScriptName = "MsixPack.ps1";
        public const string ManifestName = "firstrun.json";
        public const string LauncherName = "DarlinStart.exe";
        public const string ShortcutName = "Darlin.lnk";
        public const string StartMenuFolder = "Sellano";
        public const string SupplierValueName = "SUPPLIER";
        public const string StatusFileName = "firstrun-status.txt";

        public const int ExitSourceMissing = 50;
        public const int ExitStageFailed = 51;

        public const string DefaultAiEnv = "4";

        /// <summary>
        /// Returns five names; the Podman one needs a non-empty version, so an empty version throws
        /// here too.
        /// </summary>
        public static string[] FirstRunFiles(string podmanVersion) {
            return new[] { CalmeNiaName, WslInstallerName, PodmanInstallerName(podmanVersion),
                           RootfsName, MsixScriptName };
        }

        public static string[] InstallersToDeleteAfterTools(string podmanVersion) {
            return new[] { WslInstallerName, PodmanInstallerName(podmanVersion) };
        }

        // root = parent of the firstrun folder; null unless the helper sits in a folder named
        // "firstrun" and the root can be normalized.
        public static string RootFromHelperPath(string helperExePath) {
            if (string.IsNullOrWhiteSpace(helperExePath)) return null;
            try {
                // For example, D:\pkg\firstrun\helper.exe gives D:\pkg\firstrun here and D:\pkg
                // below; E:\firstrun\helper.exe gives E:\ as the root.
                var helperDir = Path.GetDirectoryName(helperExePath.Trim());
                if (string.IsNullOrEmpty(helperDir) ||
                    !string.Equals(Path.GetFileName(helperDir), FirstRunFolder, StringComparison.OrdinalIgnoreCase))
                    return null;
                return NormalizeRoot(Path.GetDirectoryName(helperDir));
            } catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException) {
                return null;
            }
        }

        public static string NormalizeRoot(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Surrounding whitespace goes first, then quotes; then slashes turn into backslashes
            // and trailing backslashes drop, so ` "C:/Data/" ` becomes C:\Data. A path made only
            // of separators ends up empty and gives null.
            var trimmed = path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
            if (trimmed.Length == 0) return null;
            // Drive root keeps its separator: `E:` and `E:\` both become `E:\`.
            if (trimmed.Length == 2 && trimmed[1] == ':') return trimmed + "\\";
            return trimmed;
        }

        public static bool IsSupplierName(string value) {
            // Accepts 1 to 32 ASCII letters, digits, underscores or hyphens; anything else,
            // including non-ASCII letters, fails.
            if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
            foreach (var c in value) {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                    return false;
            }
            return true;
        }

        public static string ManifestJson(string bundleVersion, string podmanVersion, string supplier) {
            // Each value must be non-empty and free of quotes, backslashes and control characters,
            // so it can sit between quotes with no escaping; otherwise an ArgumentException names
            // the parameter.
            RequireJsonSafe(bundleVersion, "bundleVersion");
            RequireJsonSafe(podmanVersion, "podmanVersion");
            RequireJsonSafe(supplier, "supplier");
            return "{\"bundleVersion\":\"" + bundleVersion + "\"" +
                   ",\"requiredPodmanVersion\":\"" + podmanVersion + "\"" +
                   ",\"supplier\":\"" + supplier + "\"}";
        }

        // An empty aiEnv falls back to the default.
        public static string ManifestJson(string bundleVersion, string podmanVersion, string supplier,
                                          string aiEnv, string oneApiBaseUrl, string logPresignUrl) {
            // Null URLs become empty strings, which IsJsonSafe accepts, so they are written as ""
            // rather than rejected.
            var env = string.IsNullOrEmpty(aiEnv) ? DefaultAiEnv : aiEnv;
            var oneApi = oneApiBaseUrl ?? "";
            var presign = logPresignUrl ?? "";
            if (!IsJsonSafe(env)) throw new ArgumentException("aiEnv holds a quote, backslash or control character.", "aiEnv");
            if (!IsJsonSafe(oneApi)) throw new ArgumentException("oneApiBaseUrl holds a quote, backslash or control character.", "oneApiBaseUrl");
            if (!IsJsonSafe(presign)) throw new ArgumentException("logPresignUrl holds a quote, backslash or control character.", "logPresignUrl");
            var baseManifest = ManifestJson(bundleVersion, podmanVersion, supplier);
            // baseManifest always ends with '}', so this is a pure append.
            return baseManifest.Substring(0, baseManifest.Length - 1) +
                   ",\"aiEnv\":\"" + env + "\"" +
                   ",\"oneApiBaseUrl\":\"" + oneApi + "\"" +
                   ",\"logPresignUrl\":\"" + presign + "\"}";
        }

        /// <summary>
        /// Null fails and empty passes; DEL and non-ASCII characters are allowed, since only chars
        /// below 0x20, quote and backslash are rejected.
        /// </summary>
        public static bool IsJsonSafe(string value) {
            if (value == null) return false;
            foreach (var c in value) {
                if (c == '"' || c == '\\' || c < 0x20) return false;
            }
            return true;
        }

        // '^[0-9]{1,3}$'
        public static bool IsAiEnvValue(string value) {
            // For example, "4" and "007" pass, while "1000", "-1" and "" fail.
            if (string.IsNullOrEmpty(value) || value.Length > 3) return false;
            foreach (var c in value) {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        // http(s) or empty.
        public static bool IsManifestUrl(string value) {
            if (value == null) return false;
            if (value.Length == 0) return true;
            Uri uri;
            return IsJsonSafe(value) && Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // The manifest is flat: known string keys, no escapes, no nesting.
        public static bool TryReadManifest(string json, out string bundleVersion,
                                           out string podmanVersion, out string supplier) {
            // Reads all six keys and discards the last three, so a manifest that also carries the
            // optional keys still parses here.
            string env, oneApi, presign;
            return TryReadManifest(json, out bundleVersion, out podmanVersion, out supplier,
                                   out env, out oneApi, out presign);
        }

        public static bool TryReadManifest(string json, out string bundleVersion,
                                           out string podmanVersion, out string supplier,
                                           out string aiEnv, out string oneApiBaseUrl,
                                           out string logPresignUrl) {
            // Outputs start null, so every false return leaves them null.
            bundleVersion = podmanVersion = supplier = aiEnv = oneApiBaseUrl = logPresignUrl = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            var names = new[] { "bundleVersion", "requiredPodmanVersion", "supplier",
                                "aiEnv", "oneApiBaseUrl", "logPresignUrl" };
            var values = new string[names.Length];
            var pos = 0;
            if (!Take(json, ref pos, '{')) return false;
            // The first pair is read straight after '{'; each later pass either ends on '}' or
            // needs a ',' first. So "{}" fails, and so does a trailing comma, since a string is
            // expected in both places.
            for (var pair = 0; ; pair++) {
                if (pair > 0) {
                    if (Take(json, ref pos, '}')) break;
                    if (!Take(json, ref pos, ',')) return false;
                }
                string name;
                // Values must be strings too; numbers, true or nested objects fail because
                // ReadString needs an opening quote.
                if (!ReadString(json, ref pos, out name)) return false;
                if (!Take(json, ref pos, ':')) return false;
                string value;
                if (!ReadString(json, ref pos, out value)) return false;
                int index;
                // Unknown keys, matched case-sensitively, and repeated keys both reject the whole
                // manifest.
                if (!((index = Array.IndexOf(names, name)) >= 0) || values[index] != null) return false;
                // First three are required and must be non-empty; the last three are optional.
                if (index < 3 && value.Length == 0) return false;
                values[index] = value;
            }
            // Only whitespace may follow the closing brace.
            Skip(json, ref pos);
            if (pos != json.Length) return false;
            if (!(values[0] != null && values[1] != null && values[2] != null)) return false;
            bundleVersion = values[0];
            podmanVersion = values[1];
            supplier = values[2];
            // A missing or empty aiEnv takes DefaultAiEnv, and missing URLs become empty, matching
            // what the six-value ManifestJson writes. For example,
            // {"bundleVersion":"1","requiredPodmanVersion":"5","supplier":"X"} reads back with
            // aiEnv set to DefaultAiEnv and both URLs "".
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
            if (!IsJsonSafe(value)) throw new ArgumentException(
                name + " holds a quote, backslash or control character.", name);
        }

        /// <summary>
        /// Advances past whitespace only; Take calls it before every token.
        /// </summary>
        static void Skip(string s, ref int pos) {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        /// <summary>
        /// Whitespace is consumed even when the expected char is missing, so a failed Take of '}'
        /// still leaves pos ready for the ',' check.
        /// </summary>
        static bool Take(string s, ref int pos, char expected) {
            Skip(s, ref pos);
            if (pos >= s.Length || s[pos] != expected) return false;
            pos++;
            return true;
        }

        /// <summary>
        /// On success, pos sits just past the closing quote; a string that runs to the end of the
        /// input fails.
        /// </summary>
        static bool ReadString(string s, ref int pos, out string value) {
            value = null;
            if (!Take(s, ref pos, '"')) return false;
            var text = new StringBuilder();
            while (pos < s.Length) {
                var c = s[pos++];
                if (c == '"') { value = text.ToString(); return true; }
                // Escapes and control characters are not accepted.
                if (c == '\\' || c < 0x20) return false;
                text.Append(c);
            }
            return false;
        }
    }
}
