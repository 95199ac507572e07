/*
 * Reads the machine's video controllers, processors and installed memory through WMI once, stores
 * them in a shared instance, and then decides which AI acceleration tier the hardware qualifies
 * for. The first read of Instance runs Initial, which classifies each GPU by its PCI vendor ID or
 * name, looks up its real VRAM in the registry, and decodes each CPU's family and model from
 * ProcessorId. The Check methods only read these cached lists. CheckGPU_NVIDIA and CheckGPU_AMD
 * pick the first qualifying discrete card. CheckiGPUDetail ranks supported APUs, counting one only
 * when a matching integrated GPU exists. CheckCPU tests CPUID family and model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FendeTor.Utilities
{
    public class DeviceDetecter
    {
        /// <summary>
        /// Tiers reported to callers. Within this file only the iGPU 2k/4k/8k members are ranked by
        /// TierRank. CheckiGPUDetail only ever produces None, iGPU_Intel_2k, iGPU_AMD_2k or
        /// iGPU_AMD_4k.
        /// </summary>
        public enum AI_ENV
        {
            None = 0,
            NVIDIA = 1,
            AMD = 2,
            CPU = 3,
            NoAI = 4,
            iGPU_AMD_8k = 5,
            iGPU_AMD_4k = 6,
            iGPU_Intel_8k = 7,
            iGPU_Intel_4k = 8,
            NVIDIA_Desktop = 9,
            AMD_Desktop = 10,
            NVIDIA_Laptop = 11,
            AMD_Laptop = 12,
            iGPU_AMD_2k = 13,
            iGPU_Intel_2k = 14
        }

        // GPU 分類：
        //   NvidiaDiscrete — NVIDIA 顯卡（VEN_10DE）
        //   AmdDiscrete    — AMD 獨顯（RX / PRO W / AI PRO）
        //   AmdIntegrated  — 其他 AMD 顯卡（Vega / Radeon iGPU）
        //   IntelDiscrete  — Arc 獨顯
        //   IntelIntegrated— 其他 Intel 顯卡（Iris Xe / UHD / HD）
        //   Virtual        — Microsoft Basic Display / Hyper-V 等虛擬驅動
        //   Unknown        — 沒匹配到任何規則
        public enum GpuClass
        {
            Unknown = 0,
            Virtual = 1,
            NvidiaDiscrete = 2,
            AmdDiscrete = 3,
            AmdIntegrated = 4,
            IntelDiscrete = 5,
            IntelIntegrated = 6
        }

        // 虛擬顯卡關鍵字：名稱含下列字串一律判 Virtual。
        private static readonly string[] _VirtualAdapterKeywords = new[]
        {
            "Microsoft Basic Display",
            "Microsoft Remote Display",
            "Microsoft Hyper-V Video",
            "VMware SVGA",
            "VirtualBox Graphics",
            "Citrix",
            "Virtual Display"
        };

        /// <summary>
        /// Every access calls Initial, so the first read of Instance runs all the WMI and registry
        /// queries. Later reads return the same cached object, and the hardware is not read again.
        /// </summary>
        public static DeviceDetecter Instance{
            get
            {
                Initial();
                return _instance;
            }
        }
        /// <summary>
        /// Filled only by Initial, in the order WMI enumerates the devices. The Check methods walk
        /// these lists in that order, so "first match" means the first adapter WMI reported.
        /// </summary>
        public List<GPURawData>GPU = new List<GPURawData>();
        public List<CPURawData>CPU = new List<CPURawData>();
        /// <summary>
        /// Sum of all memory module capacities, rounded to whole GiB. It stays 0 if the memory
        /// query throws. CheckiGPUDetail compares it with AiCapacityRules.SystemRamK4ThresholdGb to
        /// choose the AMD tier.
        /// </summary>
        public int TotalRamGb = 0;

        private static void Initial()
        {
            if (_instance != null)
                return;
            _instance = new DeviceDetecter();
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, AdapterRAM, VideoProcessor, PNPDeviceID, DriverVersion FROM Win32_VideoController"))
            {
                foreach (var obj in searcher.Get())
                {
                    // Missing WMI properties become empty strings, so Contains and the
                    // name-matching helpers never see a null Name or VideoProcessor.
                    var gpu = new GPURawData
                    {
                        Name = obj["Name"]?.ToString() ?? string.Empty,
                        VideoProcessor = obj["VideoProcessor"]?.ToString() ?? string.Empty,
                        AdapterRAM = obj["AdapterRAM"]?.ToString() ?? string.Empty,
                        PNPDeviceID = obj["PNPDeviceID"]?.ToString() ?? string.Empty,
                        DriverVersion = obj["DriverVersion"]?.ToString() ?? string.Empty
                    };
                    gpu.Class = Classify(gpu);
                    // 真實 VRAM 必須讀 registry 的 HardwareInformation.qwMemorySize。
                    // Win32_VideoController.AdapterRAM 是 uint32，>4GB 會溢位。
                    gpu.QwMemorySize = ReadQwMemorySize(gpu.PNPDeviceID);
                    _instance.GPU.Add(gpu);
                }
            }
            using (var searcher = new ManagementObjectSearcher("SELECT Name, ProcessorId FROM Win32_Processor"))
            {
                foreach (var item in searcher.Get())
                {
                    var cpu = new CPURawData
                    {
                        Name = item["Name"]?.ToString() ?? string.Empty,
                        ProcessorId = item["ProcessorId"]?.ToString() ?? string.Empty
                    };

                    // ProcessorId is parsed as hex. A processor whose ID is missing or not valid
                    // hex is skipped and never added to CPU, so CheckCPU and CheckiGPUDetail never
                    // see it.
                    if (!ulong.TryParse(cpu.ProcessorId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                        continue;

                    // The low 32 bits hold the CPUID signature: stepping in bits 0-3, model in
                    // bits 4-7, family in bits 8-11, extended model in bits 16-19 and extended
                    // family in bits 20-27.
                    uint idLow = (uint)(value & 0xFFFFFFFF);
                    uint stepping = idLow & 0xF;
                    uint model = (idLow >> 4) & 0xF;
                    uint family = (idLow >> 8) & 0xF;
                    uint extModel = (idLow >> 16) & 0xF;
                    uint extFamily = (idLow >> 20) & 0xFF;

                    // Worked examples. A low word of 0x000A0671 gives family 6, model 7 and
                    // extended model 10, so Family = 6 and Model = (10<<4)+7 = 167. A low word of
                    // 0x00A00F11 gives family 15, extended family 10 and model 1, so Family = 25
                    // and Model = 1.
                    cpu.Family = family == 15 ? (family + extFamily) : family;
                    cpu.Model = family == 6 || family == 15 ? ((extModel << 4) + model) : model;

                    _instance.CPU.Add(cpu);
                }
            }
            // The memory total is best effort. Any WMI or conversion failure is swallowed, and
            // TotalRamGb keeps its default of 0 because it is assigned only after the loop
            // completes.
            try
            {
                ulong totalBytes = 0;
                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                {
                    foreach (var module in searcher.Get())
                        totalBytes += Convert.ToUInt64(module["Capacity"]);
                }
                // Bytes are divided by 2^30 and rounded. For example, two 8589934592-byte modules
                // give 17179869184 / 1073741824 = 16.
                _instance.TotalRamGb = (int)Math.Round(totalBytes / 1073741824.0);
            }
            catch { }
        }

        /// <summary>
        /// Thin wrapper over CheckiGPUDetail. It drops the Vendor field and returns only the tier
        /// and the NPU vendor.
        /// </summary>
        public AI_ENV CheckiGPU(out string npuVendor, out string log)
        {
            var result = CheckiGPUDetail(out log);
            npuVendor = result.NpuVendor;
            return result.HardwareTier;
        }

        /// <summary>
        /// iGPU / AMD APU 判定依據獨立條文表，不再用 CPUID family/model 區間推斷。
        /// AMD 依據 AMD HIP SDK 7.2.0 Windows supported GPU table — Processor Graphics section：
        ///   - Ryzen AI 300 Series PRO 300 系列
        ///   - Ryzen AI 9 400 Series PRO 400 系列
        ///   - Ryzen AI Max+ 495 / 492 系列
        ///   - Ryzen AI Max PRO 400 / 300 系列的 490 型號
        /// 其餘 AMD APU（如 8745H、7840U、Vega 系）一律判為不支援，走 CPU fallback。
        /// Intel 依據 Intel Arc and Iris Xe Graphics Driver Release Notes for Windows 31.0.103.6912：
        ///   新硬體基準為 Intel Panther Lake（Core Ultra X7/X9、Core Ultra 3/5/7/9、Arc Pro/Pro B、Arc B370/G3）；
        ///   driver release notes 未明確保證的一般 Core Ultra 1/2 系列一律判為不支援。
        ///   判斷以 CPUID model 204 與官方處理器編號 / 產品名稱為準。
        /// </summary>
        public IgpuResult CheckiGPUDetail(out string log)
        {
            log = string.Empty;
            var result = new IgpuResult();
            string npu_vendor = "None";
            AI_ENV best_env = AI_ENV.None;
            string best_vendor = "None";
            // These flags are computed from all adapters, not tied to a particular CPU. A
            // supported CPU counts only if at least one adapter of the matching integrated class
            // exists anywhere in GPU.
            bool amdIGpuPresent = GPU.Any(g => g.Class == GpuClass.AmdIntegrated);
            bool intelIGpuPresent = GPU.Any(g => g.Class == GpuClass.IntelIntegrated);

            foreach (var c in CPU)
            {
                log += $"CheckiGPU check cpu:{c.Name} family:{c.Family} model:{c.Model}\n";

                // Intel is tested first, so a name containing both "Intel" and "AMD" takes only
                // the Intel branch.
                if (c.Contains("Intel"))
                {
                    bool intelSupported = IsIntelPantherLakeOrLater(c, out var intelReason);
                    // npu_vendor is set for any Core Ultra name even when the generation is
                    // unsupported and the loop continues. So NpuVendor can be "Intel" while
                    // HardwareTier stays None.
                    if ((c.Contains("Core") && c.Contains("Ultra")) || intelSupported)
                        npu_vendor = "Intel";

                    if (!intelSupported)
                    {
                        log += $"CheckiGPU Intel unsupported generation ({intelReason})\n";
                        continue;
                    }
                    if (!intelIGpuPresent)
                    {
                        log += $"CheckiGPU Intel supported CPU but no Intel iGPU device, skip\n";
                        continue;
                    }

                    // A supported Intel processor always gets the lowest ranked tier (rank 1),
                    // whatever TotalRamGb is.
                    AI_ENV env = AI_ENV.iGPU_Intel_2k;
                    log += $"CheckiGPU Intel supported ({intelReason}) -> {env}\n";
                    // Only a strictly higher rank replaces the best, so among CPUs of equal rank
                    // the first one's vendor is kept. npu_vendor, by contrast, is overwritten by
                    // whichever matching CPU comes last.
                    if (TierRank(env) > TierRank(best_env))
                    {
                        best_env = env;
                        best_vendor = "Intel";
                    }
                }
                else if (c.Contains("AMD"))
                {
                    // Any AMD name containing "AI" (case-insensitive substring) sets the NPU
                    // vendor to AMD, whether or not the APU passes the table check below.
                    if (c.Contains("AI"))
                        npu_vendor = "AMD";
                    // 只有明確是 AI processor 才是 NPU

                    if (!IsAmdSupportedApu(c, out var amdReason))
                    {
                        log += $"CheckiGPU AMD unsupported APU ({amdReason})\n";
                        continue;
                    }
                    if (!amdIGpuPresent)
                    {
                        log += $"CheckiGPU AMD supported APU but no AMD iGPU device, skip\n";
                        continue;
                    }

                    // RAM decides the AMD tier. At or below AiCapacityRules.SystemRamK4ThresholdGb
                    // the result is iGPU_AMD_2k (rank 1); above it, iGPU_AMD_4k (rank 2), which
                    // outranks any Intel result.
                    AI_ENV env = TotalRamGb <= AiCapacityRules.SystemRamK4ThresholdGb ? AI_ENV.iGPU_AMD_2k : AI_ENV.iGPU_AMD_4k;
                    log += $"CheckiGPU AMD supported ({amdReason}) -> {env}\n";
                    if (TierRank(env) > TierRank(best_env))
                    {
                        best_env = env;
                        best_vendor = "AMD";
                    }
                }
            }
            result.HardwareTier = best_env;
            result.Vendor = best_vendor;
            result.NpuVendor = npu_vendor;
            log += $"CheckiGPU result:{best_env} vendor:{best_vendor} npu:{npu_vendor}\n";
            return result;
        }

        /// <summary>
        /// 依據 AMD HIP SDK 7.2.0 Windows supported GPU table（Processor Graphics section）
        /// 判斷 CPU 是否屬於支援的 AMD APU。
        /// 此表明確條列者之外的 AMD APU 一律判不支援。
        /// </summary>
        private static bool IsAmdSupportedApu(CPURawData cpu, out string reason)
        {
            // The patterns are tried in order, and the first match sets reason. All are
            // case-insensitive and only need the words in sequence. For example, "AMD Ryzen AI 9
            // HX 370 w/ Radeon 890M" passes the first test because "370" follows "Ryzen AI".
            var name = cpu?.Name ?? string.Empty;

            // AMD Ryzen AI 300 Series PRO 300 Series
            if (Regex.IsMatch(name, @"\bRyzen\s+AI\b.*\b3\d{2}\b", RegexOptions.IgnoreCase))
            {
                reason = "Ryzen AI 300 Series";
                return true;
            }

            // AMD Ryzen AI 9 400 Series / PRO 400 Series
            if (Regex.IsMatch(name, @"\bRyzen\s+AI\s+9\b.*\b4\d{2}\b", RegexOptions.IgnoreCase))
            {
                // This branch is reached only when no standalone three-digit number starting with
                // 3 follows "Ryzen AI", since the 300-series test runs first.
                reason = "Ryzen AI 9 400 Series";
                return true;
            }

            // AMD Ryzen AI Max+ 495 / 492
            if (Regex.IsMatch(name, @"\bRyzen\s+AI\s+Max\+\s+(495|492)\b", RegexOptions.IgnoreCase))
            {
                // Needs the literal "Max+" followed by whitespace and 495 or 492. "Ryzen AI Max
                // 495" without the plus does not match.
                reason = "Ryzen AI Max+ 495/492";
                return true;
            }

            // AMD Ryzen AI Max / Max PRO 400 & 300 Series，只有 490 型號被列入支援。
            if (Regex.IsMatch(name, @"\bRyzen\s+AI\s+Max\s+PRO\s+490\b", RegexOptions.IgnoreCase))
            {
                reason = "Ryzen AI Max PRO 490";
                return true;
            }

            // Any name matching none of the four patterns, including an empty or null name, ends
            // here as unsupported.
            reason = "not in AMD HIP SDK 7.2.0 APU table";
            return false;
        }

        private static bool IsIntelPantherLakeOrLater(CPURawData cpu, out string reason)
        {
            // The CPUID model is tested before the name, so a processor reporting model 204 passes
            // whatever its name is. Family is not checked.
            if (cpu != null && cpu.Model == 204)
            {
                reason = "Panther Lake CPUID model 204";
                return true;
            }

            var name = cpu?.Name ?? string.Empty;
            // Group 1 is the three-digit number after the tier digit, and 300 or more passes.
            // "Intel(R) Core(TM) Ultra 7 155H" gives 155 and "Core Ultra 7 258V" gives 258, so
            // both fail. "Core Ultra X9 388H" gives 388 and passes.
            var match = Regex.Match(name, @"\bCore\s*(?:\(TM\)\s*)?Ultra\s+X?\d\s+(?:Processor\s+)?(\d{3})[A-Za-z]*\b", RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var modelNumber) && modelNumber >= 300)
            {
                reason = $"Core Ultra processor number {modelNumber}";
                return true;
            }

            // An "Arc G3" or "Arc G3 Extreme" name followed by "Processor" also passes.
            if (Regex.IsMatch(name, @"\bArc\s*(?:\(TM\)\s*)?G3(?:\s+Extreme)?\s+Processor\b", RegexOptions.IgnoreCase))
            {
                reason = "Panther Lake Arc G3 Processor";
                return true;
            }

            // When cpu is null, the reason reports model 0.
            reason = $"pre-Panther Lake or unknown CPUID model {cpu?.Model ?? 0}";
            return false;
        }

        /// <summary>
        /// Orders only the iGPU tiers, with 8k above 4k above 2k. Every other value, including None
        /// and the discrete tiers, ranks 0, so the first supported CPU in CheckiGPUDetail always
        /// replaces the initial None.
        /// </summary>
        private static int TierRank(AI_ENV v)
        {
            switch (v)
            {
                case AI_ENV.iGPU_AMD_8k:
                case AI_ENV.iGPU_Intel_8k:
                    return 3;
                case AI_ENV.iGPU_AMD_4k:
                case AI_ENV.iGPU_Intel_4k:
                    return 2;
                case AI_ENV.iGPU_AMD_2k:
                case AI_ENV.iGPU_Intel_2k:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Keeps current on a tie, the same rule CheckiGPUDetail applies inline.
        /// </summary>
        private static AI_ENV Better(AI_ENV current, AI_ENV candidate)
            => TierRank(candidate) > TierRank(current) ? candidate : current;

        /// <summary>
        /// One Win32_VideoController row plus the derived Class and the VRAM read from the
        /// registry. Name and VideoProcessor have no default value; Initial always sets them.
        /// </summary>
        public class GPURawData
        {
            public string Name;
            public string VideoProcessor;
            public string PNPDeviceID = string.Empty;
            public string DriverVersion = string.Empty;
            /// <summary>GPU 分類（Virtual / NVIDIA dGPU / AMD dGPU / AMD iGPU / Intel dGPU / Intel iGPU）。
            /// 偵測階段由 Classify() 寫入。</summary>
            public GpuClass Class = GpuClass.Unknown;
            /// <summary>
            /// 0 means no registry value was found or read. VramGb then falls back to AdapterRAM.
            /// </summary>
            public ulong QwMemorySize = 0;

            public string AdapterRAM;

            /// <summary>VRAM 容量 (GB)。優先讀 registry qwMemorySize（修正 AdapterRAM uint32 溢位）；
            /// 退而用 AdapterRAM（> 4GB 回 -1 作「大顯存」標記）。</summary>
            public int VramGb
            {
                get
                {
                    // Example: 17163091968 bytes / 1073741824 = 15.98, which rounds to 16.
                    if (QwMemorySize != 0)
                        return (int)Math.Round(QwMemorySize / 1073741824.0);
                    // An AdapterRAM at or above 0xFFF00000 (4 GiB minus 1 MiB) is treated as
                    // saturated and returns -1. Empty, unparsable and zero values also end at -1,
                    // so -1 covers both "large" and "unknown".
                    if (ulong.TryParse(AdapterRAM, out var bytes) && bytes != 0)
                    {
                        // Win32_VideoController 的 AdapterRAM 在 >4GB 時會溢位回報（見上）。
                        return bytes >= 0xFFF00000UL ? -1 : (int)Math.Round(bytes / 1073741824.0);
                    }
                    return -1;
                }
            }

            /// <summary>
            /// True if either Name or VideoProcessor contains text, compared case-insensitively.
            /// Name is read first and must not be null.
            /// </summary>
            public bool Contains(string text)
            {
                if (Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0 &&
                    VideoProcessor.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                return true;
            }
        }
        public class CPURawData
        {
            public string Name;
            public string ProcessorId;
            public uint Family = 0;
            public uint Model = 0;

            /// <summary>
            /// Checks only Name, case-insensitively. For example, "AMD Ryzen AI 9 HX 370" contains
            /// both "AMD" and "AI".
            /// </summary>
            public bool Contains(string text)
            {
                if (Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                return true;
            }
        }
        public class AIEnvType
        {
            public string Vender;
            public AI_ENV Type = AI_ENV.None;
            public List<string> Keywords;
        }
        /// <summary>
        /// The defaults mean nothing was found: both vendor strings are "None" and the tier is
        /// AI_ENV.None.
        /// </summary>
        public class IgpuResult
        {
            public string Vendor = "None";
            public AI_ENV HardwareTier = AI_ENV.None;
            public string NpuVendor = "None";
        }
        private static DeviceDetecter _instance = null;

        public DeviceDetecter()
        {

        }

        /// <summary>
        /// Compared by exact equality with names passed through NormalizeAmdModel; the list side is
        /// only upper-cased. Entries must therefore read like a normalized name, without AMD,
        /// Radeon, Graphics or trademark marks. "AMD Radeon RX 7900 XTX" becomes "RX 7900 XTX" and
        /// matches, while "RX 7600M" matches no entry.
        /// </summary>
        private static readonly List<string> _AMD_GPU_List = new List<string>
        {
            // AMD Radeon AI PRO
            "AI PRO R9700",
            // AMD Radeon Pro Workstation
            "PRO W7900 Dual Slot",
            "PRO W7900",
            "PRO W7800",
            "PRO W7700",
            // AMD Radeon RX 
            "RX 9070 XT",
            "RX 9070 GRE",
            "RX 9070",
            "RX 9060 XT",
            "RX 9060",
            // AMD Radeon RX RDNA3
            "RX 7900 XTX",
            "RX 7900 XT",
            "RX 7800 XT",
            "RX 7700 XT",
            "RX 7650 GRE",
            "RX 7600 XT",
            "RX 7600"
        };

        /// <summary>
        /// 由名稱與 PNPDeviceID 將顯示卡分類。寫入 GPURawData.Class。
        ///
        /// 優先用 PNPDeviceID 子字串而非只 Name，理由：Win32_VideoController.Name 可能被顯卡
        /// 驅動軟體改寫成簡稱，PNPDeviceID 的 PCI Vendor ID（VEN_10DE / VEN_1002 / VEN_8086）較穩定。
        /// 虛擬顯卡首先用 PNPDeviceID 的 ROOT\ 前綴判定，比 Name keyword 更嚴謹。
        ///
        /// 識別順序：
        ///   1. Virtual — PNPDeviceID 開頭為 "ROOT\"；
        ///                或 Name 含虛擬驅動關鍵字（容錯 fallback）
        ///   2. Nvidia  — PNPDeviceID 含 VEN_10DE，或 Name 含 "NVIDIA"（fallback）
        ///   3. AMD     — PNPDeviceID 含 VEN_1002，或 Name 含 "AMD" / "Radeon"
        ///   4. Intel   — PNPDeviceID 含 VEN_8086，或 Name 含 "Intel"
        ///   5. Unknown — 其他
        /// </summary>
        public static GpuClass Classify(GPURawData gpu)
        {
            // A null PNPDeviceID is treated as empty, but Name is used directly below and must be
            // non-null.
            var pnp = gpu.PNPDeviceID ?? string.Empty;

            // ROOT\ 是虛擬顯卡的 PNP 樹根前綴
            if (pnp.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase))
                return GpuClass.Virtual;

            // Name keyword 仍保留作 fallback
            foreach (var keyword in _VirtualAdapterKeywords)
            {
                if (gpu.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return GpuClass.Virtual;
            }

            // PCI vendor ID：10DE = NVIDIA、1002 = AMD、8086 = Intel
            bool isNvidia = pnp.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isAmd = pnp.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isIntel = pnp.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0;

            // Name keywords are used only when the PNP ID contains none of the three vendor IDs; a
            // vendor ID in the PNP ID is never overridden by the name. If several flags end up
            // set, NVIDIA wins over AMD and AMD wins over Intel.
            if (!isNvidia && !isAmd && !isIntel)
            {
                // PNPDeviceID 拿不到 vendor → fallback Name keyword
                isNvidia = gpu.Contains("NVIDIA");
                // "Radeon" alone also counts as AMD, so a name without the vendor word still
                // classifies as AMD.
                isAmd = gpu.Contains("AMD") || gpu.Contains("Radeon");
                isIntel = gpu.Contains("Intel");
            }

            // NVIDIA：沒有卡型號白名單，新系列直接通過。
            if (isNvidia)
                return GpuClass.NvidiaDiscrete;

            // AMD：名稱含 RX / PRO W / AI PRO 判 discrete，其餘為 iGPU。
            if (isAmd)
                return IsAmdDiscreteName(gpu.Name) || IsAmdDiscreteName(gpu.VideoProcessor)
                    ? GpuClass.AmdDiscrete
                    : GpuClass.AmdIntegrated;

            // Intel：Arc A/B 系列型號判 discrete；
            // Iris Xe / UHD / HD 系列一律 integrated。
            if (isIntel)
            {
                // Only the listed Arc model tokens make an Intel adapter discrete, and only Name
                // is checked, not VideoProcessor. Every other Intel name, including Arc models not
                // listed, becomes IntelIntegrated.
                return Regex.IsMatch(gpu.Name,
                    @"\b(A310|A380|A580|A750|A770|B570|B580|B770)\b",
                    RegexOptions.IgnoreCase)
                        ? GpuClass.IntelDiscrete
                        : GpuClass.IntelIntegrated;
            }

            // Reached only when neither the PNP ID nor the name identifies one of the three
            // vendors.
            return GpuClass.Unknown;
        }

        private static bool IsAmdDiscreteName(string name)
        {
            // Any one of three patterns is enough: a standalone "RX", "PRO W" followed by a digit,
            // or "AI PRO". "AMD Radeon RX 7600M" and "AMD Radeon PRO W7800" are discrete; "AMD
            // Radeon 780M Graphics" is not.
            if (string.IsNullOrEmpty(name)) return false;
            // RX 單獨 token 或 PRO W 系列 一律是 discrete
            return Regex.IsMatch(name, @"\bRX\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(name, @"\bPRO\s+W\d", RegexOptions.IgnoreCase)
                || Regex.IsMatch(name, @"\bAI\s+PRO\b", RegexOptions.IgnoreCase);
        }

        /// <summary>AMD 手機獨顯型號：數字+M/S 結尾（6500M / 6550M / 7700S / 7900M）</summary>
        private static bool IsAmdMobileDiscrete(GPURawData gpu)
        {
            // Matches a standalone four-digit number ending in M or S in the upper-cased
            // normalized name. "AMD Radeon RX 7600M XT" becomes "RX 7600M XT" and matches; "RX
            // 7600" does not. In this file it only changes the log text in CheckGPU_AMD.
            var name = NormalizeAmdModel(gpu.Name);
            return Regex.IsMatch(name, @"\b\d{4}[MS]\b");
        }

        /// <summary>
        /// 正規化 GPU 名稱（移除 (TM)/(R)、AMD、Radeon、Graphics、Series）並轉大寫。
        /// </summary>
        private static string NormalizeAmdModel(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            // Example: "AMD Radeon(TM) RX 7900 XTX Series" has the mark replaced by a space, then
            // AMD, Radeon and Series removed, then spaces collapsed and trimmed, giving "RX 7900
            // XTX".
            var s = Regex.Replace(name, @"\((TM|R)\)", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\b(AMD|Radeon|Graphics|Series)\b", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// AMD Windows SDK 支援型號比對（_AMD_GPU_List）。
        /// </summary>
        private static bool IsAmdHipSupported(GPURawData gpu)
        {
            // Either Name or VideoProcessor may match, but the whole normalized string must equal
            // an entry. So "RX 9070" does not match "RX 9070 XT", and a name with extra words
            // fails.
            var nameNorm = NormalizeAmdModel(gpu.Name);
            var vpNorm = NormalizeAmdModel(gpu.VideoProcessor);
            foreach (var supported in _AMD_GPU_List)
            {
                var supNorm = supported.ToUpperInvariant();
                if (nameNorm == supNorm || vpNorm == supNorm)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 讀真實 VRAM 容量（修復 Win32_VideoController.AdapterRAM uint32 溢位）。
        /// 只掃顯示卡類別 GUID（{4d36e968-...}）避免誤配其他裝置；以 MatchingDeviceId 比對 PNPDeviceID 前綴。
        /// qwMemorySize 可能以 QWORD / BINARY / DWORD 三種編碼寫回——全處理。
        /// 找不到 / 讀失敗回 0（呼叫端退而用 AdapterRAM）。
        /// </summary>
        private static ulong ReadQwMemorySize(string pnpDeviceId)
        {
            if (string.IsNullOrEmpty(pnpDeviceId)) return 0;
            try
            {
                using (var root = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return 0;
                    foreach (var sub in root.GetSubKeyNames())
                    {
                        using (var key = root.OpenSubKey(sub))
                        {
                            var matching = key?.GetValue("MatchingDeviceId") as string;
                            if (string.IsNullOrEmpty(matching)) continue;
                            // The first class subkey whose MatchingDeviceId is a case-insensitive
                            // prefix of the PNPDeviceID is taken as this adapter's. If that subkey
                            // has no usable value, the result is 0 and later subkeys are not
                            // tried.
                            if (!pnpDeviceId.StartsWith(matching, StringComparison.OrdinalIgnoreCase)) continue;
                            var v = key.GetValue("HardwareInformation.qwMemorySize");
                            // A QWORD value comes back as long, REG_BINARY as byte[] (the first 8
                            // bytes read in the machine's byte order), and a DWORD as int, cast
                            // through uint so that 0x80000000 stays positive. A binary shorter
                            // than 8 bytes gives 0.
                            if (v is long l)                         return (ulong)l;
                            if (v is byte[] bin && bin.Length >= 8)  return BitConverter.ToUInt64(bin, 0);
                            if (v is int i)                          return (uint)i;
                            return 0UL;
                        }
                    }
                }
            }
            catch
            {
                // 讀失敗不應致命；退而用 AdapterRAM（小於 4GB 時仍正確）。
            }
            // Also reached when no subkey matches or the display class key does not exist.
            return 0UL;
        }

        /// <summary>
        /// AMD discrete 支援判定：Class 必須為 AmdDiscrete，且型號在 _AMD_GPU_List（對齊 AMD HIP SDK 支援清單）。
        /// </summary>
        public bool CheckGPU_AMD(out string log)
        {
            // Same check, discarding the matched adapter.
            return CheckGPU_AMD(out log, out _);
        }

        /// <summary>從 GPU 列表判定 AMD 支援，並回傳第一筆符合的 GPU 資料。</summary>
        public bool CheckGPU_AMD(out string log, out GPURawData matched)
        {
            log = string.Empty;
            matched = null;
            // Adapters are tested in list order, and the first AmdDiscrete one whose normalized
            // name is in _AMD_GPU_List wins. An unsupported AMD card only adds a log line, so a
            // supported card later in the list is still found.
            foreach (var gpu in GPU)
            {
                log += $"CheckGPU_AMD check gpu:{gpu.Name} class:{gpu.Class} vram:{gpu.VramGb} GB\n";

                if (gpu.Class != GpuClass.AmdDiscrete)
                {
                    log += $"CheckGPU_AMD not AMD discrete\n";
                    continue;
                }

                // 必須在支援列表（型號級）。
                if (IsAmdHipSupported(gpu))
                {
                    matched = gpu;
                    log += $"CheckGPU_AMD ok {gpu.Name}\n";
                    return true;
                }

                if (IsAmdMobileDiscrete(gpu))
                    log += $"CheckGPU_AMD mobile dGPU not in HIP SDK list, unsupported: {gpu.Name}\n";
                else
                    log += $"CheckGPU_AMD unsupported model {gpu.Name}\n";
            }
            return false;
        }

        /// <summary>
        /// CheckGPU_NVIDIA 改為讀 GPU[].Class 而非自己 Contains("NVIDIA")，
        /// 由 Classify() 統一判定（PNPDeviceID + Name keyword 雙重來源）。
        /// </summary>
        public bool CheckGPU_NVIDIA(out string log)
        {
            return CheckGPU_NVIDIA(out log, out _);
        }

        /// <summary>從 GPU 列表判定 NVIDIA 支援，並回傳第一筆符合的 GPU 資料（供 UI 顯示型號）。</summary>
        public bool CheckGPU_NVIDIA(out string log, out GPURawData matched)
        {
            log = string.Empty;
            matched = null;
            foreach (var gpu in GPU)
            {
                log += $"CheckGPU_NVIDIA check gpu:{gpu.Name} class:{gpu.Class} vram:{gpu.VramGb} GB\n";

                if (gpu.Class != GpuClass.NvidiaDiscrete)
                {
                    log += $"CheckGPU_NVIDIA not NVIDIA discrete\n";
                    continue;
                }

                // Takes the first standalone digit run in Name, or in VideoProcessor when Name has
                // none. The last two digits are the tier and the rest the series: "NVIDIA GeForce
                // RTX 4070 Ti" gives 4070, so series 40 and tier 70. "RTX A6000" has no standalone
                // number because A and 6 are both word characters.
                var reg = new Regex(@"\b\d+\b");
                var m = reg.Match(gpu.Name);
                if (m.Value == "")
                    m = reg.Match(gpu.VideoProcessor);

                // Runs shorter than four digits are skipped, for example "GTX 980" (3 digits) or
                // no number at all (length 0).
                if (m.Length < 4)
                {
                    log += $"CheckGPU_NVIDIA m.Length:{m.Length}\n";
                    continue;
                }

                string pre = m.Value.Substring(0, m.Length - 2);
                string post = m.Value.Substring(m.Length - 2, 2);

                int series = 0, tier = 0;
                // With at least four digits both parts are digit strings; parsing fails only when
                // the leading part is too long for an int.
                if (!(int.TryParse(pre, out series)) || !(int.TryParse(post, out tier)))
                {
                    log += $"CheckGPU_NVIDIA pre:{pre} post:{post}\n";
                    continue;
                }

                // Outcomes: 3080 and 3090 pass, 3070 fails; 4060, 5060 and higher pass, 4050 and
                // 5050 fail; any series below 30, such as 2080, fails; any series above 50 passes.
                // A card that fails falls through to the next adapter rather than ending the
                // search.
                log += $"CheckGPU_NVIDIA v1:{series} v2:{tier}\n";

                // 30 系列顯存 10gb 以下不顯示
                if (series == 30 && tier >= 80)
                {
                    matched = gpu;
                    log += $"CheckGPU_NVIDIA ok {gpu.Name}\n";
                    return true;
                }
                // 40 系列顯存 16gb 以下不顯示
                if (series == 40 && tier >= 60)
                {
                    matched = gpu;
                    log += $"CheckGPU_NVIDIA ok {gpu.Name}\n";
                    return true;
                }
                // 50 系列顯存 16gb 以下不顯示
                if (series == 50 && tier >= 60)
                {
                    matched = gpu;
                    log += $"CheckGPU_NVIDIA ok {gpu.Name}\n";
                    return true;
                }
                // 更新的系列一律通過
                if (series > 50)
                {
                    matched = gpu;
                    log += $"CheckGPU_NVIDIA ok {gpu.Name}\n";
                    return true;
                }
            }
            return false;
        }
        public bool CheckCPU()
        {
            foreach (var c in CPU)
            {
                // True as soon as any CPU has family 6 with model 170 or higher, or family 25 or
                // higher. Family already includes the extended family added in Initial, so the
                // earlier decode of 0x00A00F11 (family 25) passes. An empty CPU list returns
                // false.
                bool intelSupported = c.Family == 6 && c.Model >= 170;
                bool amdSupported = c.Family >= 25;
                if (intelSupported || amdSupported)
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            // Diagnostic dump of the cached data. qwMemorySize is also shown in GiB with one
            // decimal, which reads 0.0 when the registry lookup found nothing.
            string buffer = $"Total RAM: {TotalRamGb} GB\n";
            foreach (var c in CPU)
            {
                buffer += "CPU Name:" + c.Name + "\n";
                buffer += $"Family:{c.Family}, Model:{c.Model}\n";
            }
            foreach (var v in GPU)
            {
                buffer += "GPU Name: " + v.Name + "\n";
                buffer += "VideoProcessor: " + v.VideoProcessor + "\n";
                buffer += $"Class: {v.Class}, PNPDeviceID: {v.PNPDeviceID}, DriverVersion: {v.DriverVersion}\n";
                buffer += $"AdapterRAM: {v.AdapterRAM}, qwMemorySize: {v.QwMemorySize} ({v.QwMemorySize / (double)1073741824:F1} GB)\n";
            }
            return buffer;
        }

    }
}
