/*
 * Finds the first NVIDIA or AMD video controller through WMI and decides whether the machine is a
 * desktop or a laptop; Intel adapters other than Arc are skipped. DetectGPU fills a GPUInfo by
 * checking the adapter name for mobile or desktop patterns first. Only when the name gives no
 * answer is the system enclosure's chassis type queried. WMI failures are printed to the console
 * and leave the default "Unknown" values, and PrintGPUInfo writes the result to the console.
 */
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace FendeTor.Utilities
{
    public static class LaptopDetector
    {
        public enum GPUVendor
        {
            Unknown,
            NVIDIA,
            AMD,
            Intel
        }

        public enum DeviceType
        {
            Unknown,
            Desktop,  // 桌上型
            Laptop    // 手提電腦
        }

        public class GPUInfo
        {
            public string Name { get; set; }
            public GPUVendor Vendor { get; set; }
            public DeviceType Type { get; set; }
            public string DetectionMethod { get; set; }
            public string DriverVersion { get; set; }
            /// <summary>
            /// Bytes as reported by WMI. PrintGPUInfo divides this by 1048576 to show MB.
            /// </summary>
            public uint AdapterRAM { get; set; }
        }

        public static GPUInfo DetectGPU()
        {
            // These defaults are returned unchanged when no adapter qualifies or WMI throws.
            // DriverVersion then stays null and AdapterRAM stays 0.
            var gpuInfo = new GPUInfo
            {
                Name = "Unknown",
                Vendor = GPUVendor.Unknown,
                Type = DeviceType.Unknown,
                DetectionMethod = "None"
            };

            try
            {
                // 查詢 Win32_VideoController 獲取 GPU 名稱
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_VideoController");
                using ManagementObjectCollection gpus = searcher.Get();

                foreach (ManagementObject gpu in gpus)
                {
                    // Disposes each ManagementObject at the end of its iteration, including the
                    // one that ends the loop through break.
                    using var disposeGpu = gpu;
                    string gpuName = gpu["Name"]?.ToString() ?? "";

                    // 過濾掉 Intel（Arc 除外）
                    if (gpuName.ToLower().Contains("intel") && !gpuName.ToLower().Contains("arc"))
                        continue;

                    // 識別廠商
                    GPUVendor vendor = DetectVendor(gpuName);
                    // An Intel Arc adapter passes the filter but DetectVendor reports it as Intel,
                    // so it is ignored here, as are unknown vendors. Only the first NVIDIA or AMD
                    // adapter in WMI order is used.
                    if (vendor == GPUVendor.NVIDIA || vendor == GPUVendor.AMD)
                    {
                        gpuInfo.Name = gpuName;
                        gpuInfo.Vendor = vendor;
                        gpuInfo.DriverVersion = gpu["DriverVersion"]?.ToString() ?? "";

                        if (gpu["AdapterRAM"] != null)
                        {
                            gpuInfo.AdapterRAM = Convert.ToUInt32(gpu["AdapterRAM"]);
                        }

                        // 先嘗試 GPU 名稱判斷（最優先）
                        DeviceType typeByName = DetectTypeFromName(gpuName, vendor);
                        if (typeByName != DeviceType.Unknown)
                        {
                            gpuInfo.Type = typeByName;
                            gpuInfo.DetectionMethod = "GPU Name Pattern";
                        }
                        else
                        {
                            // Fallback 到系統檢測
                            gpuInfo.Type = DetectTypeFromSystem();
                            gpuInfo.DetectionMethod = "System Chassis Type";
                        }

                        // Stops at the first NVIDIA or AMD adapter even when its type stayed
                        // Unknown.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"錯誤: {ex.Message}");
            }

            return gpuInfo;
        }

        private static GPUVendor DetectVendor(string gpuName)
        {
            // Checks run in order, so NVIDIA keywords win over AMD ones. "rtx" and "gtx" count as
            // NVIDIA even without the vendor word.
            string nameLower = gpuName.ToLower();

            // NVIDIA: GeForce, Quadro, RTX, GTX
            if (nameLower.Contains("nvidia") ||
                nameLower.Contains("geforce") ||
                nameLower.Contains("quadro") ||
                nameLower.Contains("rtx") ||
                (nameLower.Contains("gtx")))
                return GPUVendor.NVIDIA;

            // AMD: Radeon, FirePro
            if (nameLower.Contains("amd") ||
                nameLower.Contains("radeon") ||
                (nameLower.Contains("firepro")))
                return GPUVendor.AMD;

            // Intel Arc
            if (nameLower.Contains("intel") && nameLower.Contains("arc"))
                return GPUVendor.Intel;

            return GPUVendor.Unknown;
        }

        private static DeviceType DetectTypeFromName(string gpuName, GPUVendor vendor)
        {
            // Laptop keywords and the M suffix are tested before the desktop patterns. The pattern
            // \d+m\b catches "rtx 3060m" and "rx 7600m", and also integrated names such as "amd
            // radeon 780m graphics". "rtx 4060 laptop gpu" is caught earlier by the "laptop"
            // keyword.
            string nameLower = gpuName.ToLower();

            // NVIDIA 系列判斷
            if (vendor == GPUVendor.NVIDIA)
            {
                // 手提電腦關鍵字
                string[] laptopKeywords = { "mobile", "laptop", "max-q", "notebook" };
                foreach (var keyword in laptopKeywords)
                {
                    if (nameLower.Contains(keyword))
                        return DeviceType.Laptop;
                }

                // M 結尾 = 手提電腦型號 (如 RTX 3060M)
                if (System.Text.RegularExpressions.Regex.IsMatch(nameLower, @"\d+m\b"))
                    return DeviceType.Laptop;

                // 桌上型專屬
                if (nameLower.Contains("titan") ||
                    (System.Text.RegularExpressions.Regex.IsMatch(nameLower, @"(gtx|rtx)\s*\d{3,4}\b") &&
                     !nameLower.Contains("laptop") &&
                     !nameLower.Contains("mobile")))
                    return DeviceType.Desktop;
            }
            // AMD 系列判斷
            else if (vendor == GPUVendor.AMD)
            {
                // 手提電腦關鍵字
                string[] laptopKeywords = { "mobile", "laptop", "notebook", "mobility" };
                foreach (var keyword in laptopKeywords)
                {
                    if (nameLower.Contains(keyword))
                        return DeviceType.Laptop;
                }

                // M 結尾 = 手提電腦型號 (如 RX 7600M)
                if (System.Text.RegularExpressions.Regex.IsMatch(nameLower, @"\d+m\b"))
                    return DeviceType.Laptop;

                // 桌上型專屬
                if (System.Text.RegularExpressions.Regex.IsMatch(nameLower, @"rx\s*\d{3,4}\b") &&
                    !nameLower.Contains("mobile"))
                    return DeviceType.Desktop;
            }

            // Reached for Intel, and for names matching none of the patterns, such as "amd
            // radeon(tm) graphics". This sends DetectGPU to the chassis check.
            return DeviceType.Unknown;
        }

        private static DeviceType DetectTypeFromSystem()
        {
            try
            {
                // 使用 Win32_SystemEnclosure 判斷機殼類型
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_SystemEnclosure");
                using ManagementObjectCollection enclosures = searcher.Get();

                // Returns on the first chassis code found in either list, scanning enclosures and
                // their codes in order; codes in neither list are passed over. Returns Unknown if
                // nothing matches.
                foreach (ManagementObject obj in enclosures)
                {
                    using var disposeObj = obj;
                    // ChassisTypes 值含義:
                    // 3-7: Desktop (桌上型)
                    // 8, 9, 10, 14, 30, 31, 32: Laptop (手提電腦)
                    object chassisTypes = obj["ChassisTypes"];
                    if (chassisTypes != null)
                    {
                        // ChassisTypes is cast to a ushort array. Any other runtime type throws
                        // InvalidCastException, which the catch below turns into Unknown.
                        ushort[] types = (ushort[])chassisTypes;

                        foreach (var type in types)
                        {
                            // 手提電腦類型
                            if (type == 8 || type == 9 || type == 10 || type == 14 ||
                                type == 30 || type == 31 || type == 32)
                            {
                                return DeviceType.Laptop;
                            }
                            // 桌上型類型
                            else if (type == 3 || type == 4 || type == 5 || type == 6 || type == 7)
                            {
                                return DeviceType.Desktop;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"系統檢測失敗: {ex.Message}");
            }

            return DeviceType.Unknown;
        }

        public static void PrintGPUInfo(GPUInfo info)
        {
            Console.WriteLine($"==================");
            Console.WriteLine($"GPU 資訊");
            Console.WriteLine($"==================");
            Console.WriteLine($"名稱: {info.Name}");
            Console.WriteLine($"廠商: {info.Vendor}");
            Console.WriteLine($"類型: {info.Type}");
            Console.WriteLine($"判斷方式: {info.DetectionMethod}");
            Console.WriteLine($"驅動版本: {info.DriverVersion}");
            // Integer division of bytes by 1048576: for example, 2147483648 shows as 2048 MB, and
            // 0 shows when WMI gave no value.
            Console.WriteLine($"VRAM: {info.AdapterRAM / (1024 * 1024)} MB");
            Console.WriteLine($"==================");
        }
    }
}
