/*
 * Gathers installer switches from environment variables and command-line arguments into one set of
 * flags. Read fills the flags once. Preload comes only from the environment; the other three start
 * from the environment and are then overridden by NAME=value arguments. Any quiet-style switch
 * sets SilenceSwitchSeen, and LogLine renders the result as 0/1 flags.
 */
using System;

namespace SellaNo.Shared {

    public sealed class PreloadPolicy {
        public const string PreloadVariable = "PRELOAD_INSTALL";

        public const string SkipActivationVariable = "SKIP_WINDOWS_ACTIVATION_CHECK";

        public const string SkipLoginVariable = "SKIP_LOGIN";
        public const string NoOutboundVariable = "NO_OUTBOUND";

        public bool Preload;
        public bool SkipActivationCheck;
        public bool SkipLogin;
        public bool NoOutbound;
        public bool SilenceSwitchSeen;

        /// <summary>
        /// A null variable lookup makes every environment flag false; null args leave the
        /// environment values in place.
        /// </summary>
        public static PreloadPolicy Read(Func<string, string> variable, string[] args) {
            var policy = new PreloadPolicy {
                Preload = IsTruthy(variable, PreloadVariable),
                SkipActivationCheck = ArgumentOr(args, SkipActivationVariable, IsTruthy(variable, SkipActivationVariable)),
                SkipLogin = ArgumentOr(args, SkipLoginVariable, IsTruthy(variable, SkipLoginVariable)),
                NoOutbound = ArgumentOr(args, NoOutboundVariable, IsTruthy(variable, NoOutboundVariable)),
            };
            if (args != null) {
                foreach (var arg in args) {
                    // One match is enough; the remaining arguments are not inspected.
                    if (IsSilenceSwitch(arg)) {
                        policy.SilenceSwitchSeen = true;
                        break;
                    }
                }
            }
            return policy;
        }

        public static bool IsSilenceSwitch(string arg) {
            if (string.IsNullOrEmpty(arg)) return false;
            // The match ignores case, so "/Q" and "-Silent" match, while "--quiet" and "/silence"
            // do not.
            switch (arg.ToLowerInvariant()) {
                case "--silence": case "/quiet": case "/q": case "/silent": case "/s":
                case "-quiet": case "-q": case "-silent": case "-s":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// PreloadVariable is always protected; the five other names are protected only while
        /// preload is true. Comparisons ignore case.
        /// </summary>
        public static bool IsProtectedVariable(string name, bool preload) {
            if (string.IsNullOrEmpty(name)) return false;
            if (string.Equals(name, PreloadVariable, StringComparison.OrdinalIgnoreCase)) return true;
            if (!preload) return false;
            return string.Equals(name, "AI_ENV", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "AI_INFERENCE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "SUPPLIER", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "FirstDarlin", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "InstallDestination", StringComparison.OrdinalIgnoreCase);
        }

        public string LogLine() {
            // For example: "Preload policy: preload=1, skipActivation=0, skipLogin=0,
            // noOutbound=1, silenceSwitch=0".
            return "Preload policy: preload=" + Bit(Preload) +
                   ", skipActivation=" + Bit(SkipActivationCheck) +
                   ", skipLogin=" + Bit(SkipLogin) +
                   ", noOutbound=" + Bit(NoOutbound) +
                   ", silenceSwitch=" + Bit(SilenceSwitchSeen);
        }

        static string Bit(bool value) { return value ? "1" : "0"; }

        static bool IsTruthy(Func<string, string> variable, string name) {
            return IsTruthyValue(variable == null ? null : variable(name));
        }

        static bool ArgumentOr(string[] args, string name, bool fallback) {
            // The last matching argument wins. With SKIP_LOGIN=yes in the environment, args
            // "skip_login=no" then "SKIP_LOGIN=1" give true, and "skip_login=no" alone gives
            // false. Arguments without '=', or starting with '=', are ignored.
            var result = fallback;
            if (args == null) return result;
            foreach (var arg in args) {
                if (string.IsNullOrEmpty(arg)) continue;
                var separator = arg.IndexOf('=');
                if (separator <= 0) continue;
                if (!string.Equals(arg.Substring(0, separator), name, StringComparison.OrdinalIgnoreCase)) continue;
                // An explicit argument outranks the environment, in both directions.
                result = IsTruthyValue(arg.Substring(separator + 1));
            }
            return result;
        }

        internal static bool IsTruthyValue(string value) {
            if (value == null) return false;
            // Only "1", "true" and "yes" are true after trimming, the words in any case; "on", "2"
            // or an empty value are false.
            value = value.Trim();
            return string.Equals(value, "1", StringComparison.Ordinal) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
