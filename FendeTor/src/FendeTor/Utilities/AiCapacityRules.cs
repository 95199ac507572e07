using System.Text;
using System.Text.RegularExpressions;

namespace FendeTor.Utilities
{
    /// <summary>
    /// This is for determining the best AI model for the environment.
    /// When Lamps can NOT detect the VRAM size, 8k is chosen for safety.
    /// When VRAM size <= 8GB (except RTX 3080, which always gets 8k), 8k is chosen.
    /// When VRAM size > 8GB, power is chosen.
    /// Integrated GPU: system RAM > 16GB -> 4k, otherwise 2k.
    /// </summary>
    public static class AiCapacityRules
    {
        /// <summary>
        /// VRAM thresholds in GB. VRAM <= 8GB means power insufficient. 
        /// VRAM > 8GB means power is sufficient.
        /// RTX 3080 is special as it may have either 8GB or 10GB of VRAM.
        /// Always treated as 8k to be safe.
        /// </summary>
        public const int DiscreteVramPowerThresholdGb = 8;

        /// <summary>
        /// RAM thresholds in GB. RAM > 16GB means transisent ram for ai data only. 
        /// RAM <= 16GB means no transisent ram for ai data. 
        /// </summary>
        public const int SystemRamK4ThresholdGb = 16;

        /// <summary>
        /// Normalized tokens for AI_INFERENCE. "4k" is reused for the CPU lane.
        /// </summary>
        public const string InferencePower = "power";
        public const string Inference8k = "8k";
        public const string Inference4k = "4k";
        public const string Inference2k = "2k";
        /// <summary>
        /// Shares the value "4k" with Inference4k, so the CPU lane and the 4k tier produce the same
        /// token.
        /// </summary>
        public const string InferenceCpu = "4k";
        public const string InferenceNoAi = "no-ai";

        public static string TierName(Tier t)
        {
            switch (t)
            {
                case Tier.Power: return InferencePower;
                case Tier.K8: return Inference8k;
                case Tier.K4: return Inference4k;
                default: return Inference2k;
            }
        }

        /// <summary>RTX 3080 is special as it may have either 8GB or 10GB of VRAM. Always treated as 8k to be safe.</summary>
        public static bool IsRtx3080Special(string gpuName)
        {
            // Matches "RTX 3080" and "RTX3080" but not the Ti or Laptop variants, which go through
            // the normal VRAM rule. A null name never matches.
            return Regex.IsMatch(gpuName ?? string.Empty,
                @"\bRTX\s*3080\b(?!\s*(Ti|Laptop))",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The RTX 3080 check comes before the VRAM check, so that card gets 8k even when its VRAM
        /// is known to be 10 GB. A negative vramGb means unknown.
        /// </summary>
        public static Tier ForDiscrete(int vramGb, string gpuName, out string reason)
        {
            if (IsRtx3080Special(gpuName))
            {
                reason = "RTX 3080 special-case -> 8k";
                return Tier.K8;
            }
            if (vramGb < 0)
            {
                reason = "VRAM unknown -> 8k (conservative)";
                return Tier.K8;
            }
            // The comparison is strict: exactly 8 GB gives 8k, and 9 GB or more gives power.
            if (vramGb > DiscreteVramPowerThresholdGb)
            {
                reason = $"VRAM {vramGb} GB > {DiscreteVramPowerThresholdGb} -> power";
                return Tier.Power;
            }
            reason = $"VRAM {vramGb} GB <= {DiscreteVramPowerThresholdGb} -> 8k";
            return Tier.K8;
        }

        public static Tier ForIntegrated(int ramGb, out string reason)
        {
            // The comparison is strict: exactly 16 GB gives 2k, and 17 GB gives 4k.
            if (ramGb > SystemRamK4ThresholdGb)
            {
                reason = $"no dGPU, RAM {ramGb} GB > {SystemRamK4ThresholdGb} -> 4k";
                return Tier.K4;
            }
            reason = $"no dGPU, RAM {ramGb} GB <= {SystemRamK4ThresholdGb} -> 2k";
            return Tier.K2;
        }

        /// <summary>
        /// Resolve one AI_ENV lane to a normalized AI_INFERENCE string and a log line.
        /// </summary>
        public static string InferenceFor(DeviceDetecter det, DeviceDetecter.AI_ENV aiEnv, out string log)
        {
            switch (aiEnv)
            {
                case DeviceDetecter.AI_ENV.NVIDIA:
                case DeviceDetecter.AI_ENV.NVIDIA_Desktop:
                case DeviceDetecter.AI_ENV.NVIDIA_Laptop:
                    {
                        DeviceDetecter.GPURawData raw;
                        // Detection runs again here to get the adapter data. Its own log text is
                        // discarded because Evaluate has already logged it.
                        det.CheckGPU_NVIDIA(out _, out raw);
                        return Discrete(raw, "NVIDIA", out log);
                    }
                case DeviceDetecter.AI_ENV.AMD:
                case DeviceDetecter.AI_ENV.AMD_Desktop:
                case DeviceDetecter.AI_ENV.AMD_Laptop:
                    {
                        DeviceDetecter.GPURawData raw;
                        det.CheckGPU_AMD(out _, out raw);
                        return Discrete(raw, "AMD ROCm", out log);
                    }
                // The 8k, 4k and 2k suffixes on the AMD iGPU values do not fix the result. The
                // tier comes from system RAM alone, so it is 4k or 2k.
                case DeviceDetecter.AI_ENV.iGPU_AMD_8k:
                case DeviceDetecter.AI_ENV.iGPU_AMD_4k:
                case DeviceDetecter.AI_ENV.iGPU_AMD_2k:
                    return Integrated(det, "AMD iGPU", out log);
                case DeviceDetecter.AI_ENV.iGPU_Intel_8k:
                case DeviceDetecter.AI_ENV.iGPU_Intel_4k:
                    return Integrated(det, "Intel iGPU", out log);
                case DeviceDetecter.AI_ENV.iGPU_Intel_2k:
                    log = "AI_INFERENCE Intel iGPU: fixed -> 2k";
                    return Inference2k;
                case DeviceDetecter.AI_ENV.CPU:
                    log = "AI_INFERENCE CPU lane -> 4k (AI_ENV List)";
                    return InferenceCpu;
                default:
                    log = $"AI_INFERENCE {aiEnv} -> {InferenceNoAi}";
                    return InferenceNoAi;
            }
        }

        private static string Discrete(DeviceDetecter.GPURawData gpu, string lane, out string log)
        {
            // A missing adapter becomes VRAM -1, which ForDiscrete turns into the conservative 8k.
            Tier tier = ForDiscrete(gpu?.VramGb ?? -1, gpu?.Name, out string reason);
            log = $"AI_INFERENCE {lane}: {gpu?.Name ?? "(no adapter matched)"}; {reason} => {TierName(tier)}";
            return TierName(tier);
        }

        private static string Integrated(DeviceDetecter det, string lane, out string log)
        {
            Tier tier = ForIntegrated(det.TotalRamGb, out string reason);
            log = $"AI_INFERENCE {lane}: {reason} => {TierName(tier)}";
            return TierName(tier);
        }

        /// <summary>
        /// Evaluate all three Lamps (NVIDIA, AMD, iGPU) independently. More than one Lamp
        /// can be on at the same time.
        /// </summary>
        public static Outcome Evaluate(DeviceDetecter det, bool isLaptop)
        {
            Outcome result = new Outcome();
            StringBuilder log = new StringBuilder();
            log.AppendLine($"Lamps: system RAM {det.TotalRamGb} GB, laptop={isLaptop}");

            result.HasNvidia = det.CheckGPU_NVIDIA(out string nvidiaLog, out _);
            log.Append(nvidiaLog);
            DeviceDetecter.AI_ENV nvidiaEnv = isLaptop
                ? DeviceDetecter.AI_ENV.NVIDIA_Laptop : DeviceDetecter.AI_ENV.NVIDIA_Desktop;
            // The value is set even when the lamp is off, so the caller always gets a desktop or
            // laptop value that matches the form factor.
            result.NvidiaValue = ((int)nvidiaEnv).ToString();
            if (result.HasNvidia)
            {
                InferenceFor(det, nvidiaEnv, out string nvidiaInferenceLog);
                log.AppendLine($"Lamp NVIDIA on -> AI_ENV {result.NvidiaValue}; {nvidiaInferenceLog}");
            }

            result.HasAmd = det.CheckGPU_AMD(out string amdLog, out _);
            log.Append(amdLog);
            DeviceDetecter.AI_ENV amdEnv = isLaptop
                ? DeviceDetecter.AI_ENV.AMD_Laptop : DeviceDetecter.AI_ENV.AMD_Desktop;
            result.AmdValue = ((int)amdEnv).ToString();
            if (result.HasAmd)
            {
                InferenceFor(det, amdEnv, out string amdInferenceLog);
                log.AppendLine($"Lamp AMD on -> AI_ENV {result.AmdValue}; {amdInferenceLog}");
            }

            DeviceDetecter.IgpuResult igpu = det.CheckiGPUDetail(out string igpuLog);
            log.Append(igpuLog);
            result.NpuVendor = igpu.NpuVendor;
            // The iGPU lamp is on whenever detection returns any value other than None.
            result.HasIgpu = igpu.HardwareTier != DeviceDetecter.AI_ENV.None;
            result.IgpuValue = ((int)igpu.HardwareTier).ToString();
            if (result.HasIgpu)
            {
                InferenceFor(det, igpu.HardwareTier, out string igpuInferenceLog);
                log.AppendLine($"Lamp iGPU on -> AI_ENV {result.IgpuValue}; {igpuInferenceLog}");
            }

            result.Log = log.ToString();
            return result;
        }

        public enum Tier
        {
            Power,
            K8,
            K4,
            K2,
        }

        public class Outcome
        {
            /// <summary>NVIDIA Lamp state and its AI_ENV token.</summary>
            public bool HasNvidia;
            public string NvidiaValue = ((int)DeviceDetecter.AI_ENV.NVIDIA_Desktop).ToString();

            /// <summary>AMD Lamp state and its AI_ENV token.</summary>
            public bool HasAmd;
            public string AmdValue = ((int)DeviceDetecter.AI_ENV.AMD_Desktop).ToString();

            /// <summary>iGPU Lamp state and its AI_ENV token.</summary>
            public bool HasIgpu;
            public string IgpuValue = ((int)DeviceDetecter.AI_ENV.None).ToString();

            public string NpuVendor = "None";

            public string Log = string.Empty;
        }
    }
}
