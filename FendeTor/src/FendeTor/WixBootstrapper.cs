/*
 * Hosts the installer's custom Burn bootstrapper application. Run reads the preload policy and
 * command-line variables, then chooses between the new uninstall flow, a recovery flow and an
 * install; for an install it runs hardware and system pre-checks before starting the WPF wizard on
 * its own dispatcher loop. A blocked pre-check logs a gate line, starts one background upload of
 * the run log, shows a dialog when the UI allows it, and quits through
 * QuitAfterBlockedRunLogUpload so the upload gets a bounded wait. Payload downloads over http(s)
 * are handled in OnResolveSource. Uninstall work goes to an elevated helper executable plus
 * per-user cleanup steps, and their progress passes through a lock that only lets it rise.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using SellaNo.Installer;
using SellaNo.Shared;
using FendeTor.Common;
using FendeTor.Utilities;
using FendeTor.Views;
using FendeTor.Views.Dialogs;
using FendeTor.Views.Pages.InstallLocationPage;
using MessageBox = System.Windows.MessageBox;

namespace FendeTor
{
    public class WixBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Run sets this to true when -skipcheck is on the command line, and nothing here resets
        /// it. It is public and static, so code outside this class can read it.
        /// </summary>
        public static bool SkipAllCheck = false;

        /// <summary>
        /// Run turns this on when "-debug" or "/debug" appears anywhere in the command line (a
        /// case-insensitive substring test). It makes the driver-version probe show its output in
        /// message boxes.
        /// </summary>
        private bool bDebug = false;

        public static Dispatcher BootstrapperDispatcher { get; private set; }

        /// <summary>
        /// Named mutex created in Run, with one name for install runs and another for uninstall
        /// runs. Holding it in a field keeps the handle open while this instance runs, so a second
        /// instance of the same kind sees createdNew false and exits.
        /// </summary>
        Mutex mutex;

        /// <summary>
        /// Set only after a verified recovery continuation (-recoveredinstall); Run copies it into
        /// the RECOVERY_INSTALL numeric variable.
        /// </summary>
        bool isRecoveryInstall = false;
        /// <summary>
        /// Reason text logged for each gate that the preload path does not evaluate.
        /// </summary>
        const string PreloadSkip = "PRELOAD_INSTALL=1";
        /// <summary>
        /// The single log-upload task started by a blocked pre-check. It is null until the first
        /// block and is cleared only by ResetBlockedRunLogUpload, once the task has finished.
        /// </summary>
        private Task _blockedRunLogUpload;

        /// <summary>
        /// Static with a public setter. Run assigns it only after the pre-checks, so it is still
        /// null when the language-pack dialog passes it as owner; that dialog then falls back to
        /// centering on the screen.
        /// </summary>
        public static WizardWindow RootView { get; set; }
        

        public string BundleName => Engine.StringVariables["WixBundleName"];

        public string UICultureName { get; private set; }

        /// <summary>
        /// Preload options read from bundle variables and the command line at the start of Run. Its
        /// NoOutbound, Preload and SkipActivationCheck flags steer uploads and gating.
        /// </summary>
        internal PreloadPolicy Preload { get; private set; }

        /// <summary>
        /// True for a preload launch that is neither the new uninstall nor an explicit uninstall.
        /// It suppresses dialogs and the wizard window, sends the pre-checks through
        /// RunPreloadGates, and makes OnShutdown stop the dispatcher.
        /// </summary>
        internal bool PreloadSilent { get; private set; }

        /// <summary>
        /// Returns the Name of the first Win32_Processor row. It returns an empty string when there
        /// is no row or the value is null; callers use it only for logging.
        /// </summary>
        private static string GetCpuName()
        {
            using var searcher = new ManagementObjectSearcher("select Name from Win32_Processor");

            foreach (var obj in searcher.Get())
            {
                return obj["Name"]?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Decodes the low 32 bits of the WMI ProcessorId, the CPUID signature, into family and
        /// model. Example: "178BFBFF00A20F10" gives eax 0x00A20F10, so step 0, baseModel 1,
        /// baseFamily 0xF, extModel 2 and extFamily 0x0A. Family is then 15+10 = 25 and model is
        /// (2&lt;&lt;4)+1 = 33, so supportedNew is true.
        /// </summary>
        private bool IsSupportedCPU()
        {
            try
            {
                // 獲取 ProcessorId
                string processorId = GetWmi("Win32_Processor", "ProcessorId");

                if (string.IsNullOrWhiteSpace(processorId))
                {
                    Console.WriteLine("無法取得 ProcessorId");
                    // A missing ProcessorId ends the whole process with exit code 0 instead of
                    // reporting an unsupported CPU. An unparsable one below does the same.
                    Environment.Exit(0);
                    return false;
                }

                // 解析為 ulong（ProcessorId 是 16 位的 16 進位字串）
                if (!ulong.TryParse(processorId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var processorIdValue))
                {
                    Console.WriteLine("ProcessorId 格式無法解析");
                    Environment.Exit(0);
                    return false;
                }

                // 計算 EAX
                uint eax = (uint)(processorIdValue & 0xFFFFFFFF);

                uint step = eax & 0xF;
                uint baseModel = (eax >> 4) & 0xF;
                uint baseFamily = (eax >> 8) & 0xF;
                uint extModel = (eax >> 16) & 0xF;
                uint extFamily = (eax >> 20) & 0xFF;

                // The extended family is added only when the base family is 0xF; any other base
                // family stands alone.
                uint family = baseFamily != 0xF ? baseFamily : baseFamily + extFamily;

                uint model;
                // The extended model bits are folded in only for base family 6 or 0xF. Example:
                // base family 6, extModel 0xA and baseModel 0xA give model 0xAA, the lowest model
                // accepted for family 6.
                if (baseFamily == 0x6 || baseFamily == 0xF)
                    model = (extModel << 4) + baseModel;
                else
                    model = baseModel;

                // 判斷是否支援
                bool supportedOld = family == 6 && model >= 0xAA;
                bool supportedNew = family >= 25;
                bool isValidCPU = supportedOld || supportedNew;

                // 輸出結果
                Engine.Log(LogLevel.Standard, "CPU Name=" + GetCpuName());
                Engine.Log(LogLevel.Standard, $"Family={family}, Model={model}");

                Console.WriteLine($"Family={family}, Model={model}");

                return isValidCPU;
            }
            catch (Exception ex)
            {
                // Any WMI or parsing exception counts as an unsupported CPU.
                Console.WriteLine("檢查失敗: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a WQL query from the two arguments and returns the property of the first row as a
        /// string. It returns null when there are no rows or the value is null; query exceptions
        /// reach the caller.
        /// </summary>
        private static string GetWmi(string wmiClass, string property)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            using (var results = searcher.Get())
                foreach (var result in results) return result[property]?.ToString();
            return null;
        }

        /// <summary>
        /// Returns the ProgramData\SellaNo cache path for this bundle version, for example
        /// "...\SellaNo\SellaNoInstaller-1.2.3.exe". It uses "unknown" when the version variable is
        /// absent, and returns an empty string when the folder cannot be created.
        /// </summary>
        public string GetLocalCacheFile()
        {            
            string version=Engine.StringVariables.Contains("WixBundleVersion") ? Engine.StringVariables["WixBundleVersion"] : "unknown";

            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string sellaNoPath = Path.Combine(programData, "SellaNo");

            if (!Directory.Exists(sellaNoPath))
            {
                try
                {
                    Directory.CreateDirectory(sellaNoPath);
                }
                catch
                {
                    return "";
                }
            }

            return sellaNoPath + "\\SellaNoInstaller-" + version + ".exe";
        }

        /// <summary>
        /// Scans both the 32-bit and 64-bit views of the machine Uninstall key. An entry counts
        /// only when its DisplayName contains the database product name and its UninstallString,
        /// with surrounding quotes trimmed, names an existing file. An UninstallString with
        /// arguments after the path does not name a file, so that entry does not count.
        /// </summary>
        private static bool IsPostgreSqlInstalled()
        {
            // 這裡只檢查一般軟體的卸載註冊表

            var views = new[]
            {
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            };

            foreach (var view in views)
            {
                using (RegistryKey uninstallKey =
                    view.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstallKey == null)
                        continue;

                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey appKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            string displayName = appKey?.GetValue("DisplayName") as string;
                            string displayVersion = appKey?.GetValue("DisplayVersion") as string;
                            string publisher = appKey?.GetValue("Publisher") as string;
                            string uninstallString = appKey?.GetValue("UninstallString") as string;

                            if (string.IsNullOrEmpty(displayName))
                                continue;

                            // 比對名稱
                            if (displayName.Contains("PostgreSQL"))
                            {
                                if (!string.IsNullOrEmpty(uninstallString))
                                {

                                    string exePath = uninstallString.Trim('"');

                                    if (File.Exists(exePath))
                                        return true;

                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes one gate line to the Burn log through PreCheckLog: the gate name, the result word
        /// and key=value details.
        /// </summary>
        private void LogPreCheck(string gate, string result, params string[] details)
        {
            Engine.Log(LogLevel.Standard, PreCheckLog.Gate(gate, result, details));
        }

        /// <summary>
        /// Logs the block, including whether a dialog is shown and the display mode, and then
        /// starts the background run-log upload. Callers follow this with
        /// QuitAfterBlockedRunLogUpload, so the upload gets its bounded wait.
        /// </summary>
        private void LogPreCheckBlocked(string gate, string dialog, bool shown = true)
        {
            Engine.Log(LogLevel.Standard, PreCheckLog.Blocked(gate, dialog, shown, Command.Display.ToString()));
            StartBlockedRunLogUpload();
        }

        /// <summary>
        /// Picks which switch to cite as the skip reason: the first of the given flags found on the
        /// command line, or else the last flag. Example: with only "-skipcheckvm" present and flags
        /// ("-skipcheck", "-skipcheckvm", "-skipcheckvirtualization"), it returns "-skipcheckvm";
        /// with none of them present, it returns "-skipcheckvirtualization". The flags array must
        /// hold at least one entry.
        /// </summary>
        private static string FirstSkipFlag(IEnumerable<string> cmds, params string[] flags)
        {
            foreach (var flag in flags)
                if (cmds.Any(f => f.Equals(flag, StringComparison.OrdinalIgnoreCase))) return flag;
            return flags[flags.Length - 1];
        }

        /// <summary>
        /// Treats the machine as virtual when the Win32_ComputerSystem manufacturer or model
        /// contains one of the listed hypervisor substrings, ignoring case. The vendor "microsoft"
        /// counts only together with "virtual" in the model. If WMI returns several rows, the last
        /// one wins.
        /// </summary>
        private bool IsPhysicalMachine(out string[] details)
        {
            string manufacturer = "";
            string model = "";
            details = new string[0];

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                        model = obj["Model"]?.ToString() ?? "";
                    }
                }

                Engine.Log(LogLevel.Verbose, "Manufacturer: " + manufacturer);
                Engine.Log(LogLevel.Verbose, "Model: " + model);
                details = new[] { PreCheckLog.Kv("manufacturer", manufacturer), PreCheckLog.Kv("model", model) };

                if (manufacturer.ToLower().Contains("vmware") || 
                    manufacturer.ToLower().Contains("virtualbox") ||
                    (manufacturer.ToLower().Contains("microsoft") && model.ToLower().Contains("virtual")) ||
                    model.ToLower().Contains("kvm") ||
                    model.ToLower().Contains("qemu"))
                {
                    Engine.Log(LogLevel.Verbose, "This system appears to be a virtual machine.");
                    return false;
                }
                else
                {
                    Engine.Log(LogLevel.Verbose, "This system appears to be a physical machine.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A WMI failure returns false, which Run treats the same as a virtual machine and
                // blocks. The details then carry the exception type and message instead of
                // manufacturer and model.
                Engine.Log(LogLevel.Error, "Error: " + ex.Message);
                details = new[] { PreCheckLog.Kv("wmi-error", ex.GetType().Name + ": " + ex.Message) };
                return false;
            }
        }

        /// <summary>
        /// Hands detection to VirtualizationCheck and returns its IsAvailable verdict. The other
        /// fields are only recorded as log details.
        /// </summary>
        private bool CheckHardwareVirtualizationEnabled(out string[] details)
        {
            VirtualizationStatus s = VirtualizationCheck.Detect(msg => Engine.Log(LogLevel.Verbose, msg));
            details = new[]
            {
                PreCheckLog.Kv("available", s.IsAvailable),
                PreCheckLog.Kv("hypervisorPresent", s.HypervisorPresent),
                PreCheckLog.Kv("firmwareBit", s.FirmwareBitEnabled),
                PreCheckLog.Kv("cpu", s.CpuName),
                PreCheckLog.Kv("diagnostic", s.DiagnosticMessage)
            };
            return s.IsAvailable;
        }

        /// <summary>
        /// Walks every video controller. The first one whose name or video processor contains the
        /// vendor string decides the result from the first whole number in its name, or in
        /// VideoProcessor when the name has none. That number must have exactly four digits and is
        /// split into a two-digit series and a two-digit tier.
        /// </summary>
        private bool checkGPU()
        {
            using (var searcher = new ManagementObjectSearcher("select * from Win32_VideoController"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"]?.ToString() ?? "";
                    string videoProcessor = obj["VideoProcessor"]?.ToString() ?? "";

                    Engine.Log(LogLevel.Verbose, "Name: " + name);
                    Engine.Log(LogLevel.Verbose, "VideoProcessor: " + videoProcessor);

                    if (name.ToLower().Contains("nvidia") || videoProcessor.ToLower().Contains("nvidia"))
                    {
                        Engine.Log(LogLevel.Verbose, "NVIDIA GPU detected.");
                        // 用正则表达式提取第一个连续数字，并要求为4位（例如：3070、4060、5090）
                        Regex regex = new Regex(@"\b\d+\b");
                        // \b\d+\b takes the first standalone run of digits, so "RTX 4060 Ti"
                        // yields "4060". A name like "A4000" has no word boundary before its
                        // digits and gives no match.
                        Match match = regex.Match(name);

                        if(match.Value == "")
                            match = regex.Match(videoProcessor);

                        // A number of the wrong length returns false at once, without looking at
                        // further adapters. Example: "GTX 970" gives "970", length 3.
                        if(match.Length != 4)
                            return false;

                        string prefix = match.Value.Substring(0, 2);  // 前两位
                        string number = match.Value.Substring(2, 2); // 后两位
                        int prefixvalue = 0;
                        int numbervalue = 0;

                        if (int.TryParse(prefix, out prefixvalue) && int.TryParse(number, out numbervalue))
                        {
                            // Worked cases: 3080 gives series 30 and tier 80 and passes, while
                            // 3070 fails; 4060 and 5060 pass, while 4050 fails; any series above
                            // 50 passes. A series such as 10 (from 1080) or 45 matches no branch,
                            // so the loop moves on to the next adapter and ends at false if none
                            // passes.
                            if (prefixvalue == 30)
                            {
                                if (numbervalue < 80)
                                    return false;
                                return true;
                            }
                            else if (prefixvalue == 40)
                            {
                                if(numbervalue < 60)
                                    return false;
                                return true;
                            }
                            else if (prefixvalue == 50)
                            {
                                if (numbervalue < 60)
                                    return false;
                                return true;
                            }
                            else if(prefixvalue > 50)
                            {
                                return true;
                            }                            
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads each memory module's Capacity through WMI and lets PreCheckLog.EvaluateMemory
        /// decide, passing 16 as its threshold argument. A query exception is not thrown; it is
        /// passed along as text, together with whatever capacities were read before it.
        /// </summary>
        private PreCheckLog.MemoryResult checkMemoryEnough()
        {
            var capacities = new List<ulong>();
            string queryError = null;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                    foreach (ManagementBaseObject o in searcher.Get()) capacities.Add(Convert.ToUInt64(o["Capacity"]));
            }
            catch (Exception ex) { queryError = ex.GetType().Name + ": " + ex.Message; }
            return PreCheckLog.EvaluateMemory(capacities, 16, queryError);
        }

        /// <summary>
        /// Runs the driver's command-line tool from the native System32 folder through the
        /// Sysnative alias and reads all of its standard output. It then compares the first number
        /// after the banner text, as a Version, against 572.61. Version compares component by
        /// component, so "572.70" passes while "572.8" (minor 8 &lt; 61) and "566.36" fail.
        /// </summary>
        private bool isValidGPUDriverVersion()
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = @"C:\\Windows\\Sysnative\\nvidia-smi.exe",
                    Arguments = "",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                process.Start();
                // The output is read in full before WaitForExit, so a full pipe buffer cannot
                // stall the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // 在 C# 控制台直接打印 Output
                Console.WriteLine("nvidia-smi Output:");
                Console.WriteLine(output);

                if (bDebug == true)
                    MessageBox.Show(output);

                // 匹配 CUDA 版本
                Match match = Regex.Match(output, @"NVIDIA-SMI\s+(\d+\.\d+)");

                if (match.Success)
                {
                    string cudaVersion = match.Groups[1].Value;
                    string result = "Extracted CUDA Version: " + cudaVersion;

                    Console.WriteLine(result);

                    if (bDebug == true)
                        MessageBox.Show(result);

                    Version requiredVersion = new Version("572.61");
                    Version extractedVersion = new Version(cudaVersion);

                    return extractedVersion >= requiredVersion;
                }
                else
                {
                    string notFound = "CUDA Version not found.";

                    Console.WriteLine(notFound);

                    if (bDebug == true)
                        MessageBox.Show(notFound);
                }
            }
            catch (Exception ex)
            {
                string error = "Error running nvidia-smi: " + ex.Message;

                Console.WriteLine(error);

                if (bDebug == true)
                    MessageBox.Show(error);
            }        

            // No match, a failed launch or any exception all end here and return false.
            return false;
        }

        /// <summary>
        /// Cancelled by the wizard's cancel, which stops a payload download in progress.
        /// </summary>
        internal CancellationTokenSource DownloadCancellation { get; } = new CancellationTokenSource();

        /// <summary>
        /// A payload with an http(s) download source is downloaded here, with telemetry beside the
        /// main log, and handed to the engine as its local source; a failed download is removed
        /// and the engine fails the payload.
        /// </summary>
        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            base.OnResolveSource(args);
            // Sources that are not http(s) keep whatever result the base call left.
            if (!Http2DownloadBridge.IsHttpUrl(args.DownloadSource)) return;
            string destination = Http2DownloadBridge.DestinationFor(args.DownloadSource);
            string mainLog = Engine.StringVariables.Contains("WixBundleLog") ? Engine.StringVariables["WixBundleLog"] : null;
            var telemetry = new DownloadTelemetrySession(DownloadTelemetrySession.SpeedFilePathFor(mainLog),
                mainLog == null ? null : Path.GetFileName(mainLog),
                Engine.StringVariables.Contains("WixBundleVersion") ? Engine.StringVariables["WixBundleVersion"] : null,
                args.PayloadId, args.PackageOrContainerId, args.DownloadSource,
                message => Engine.Log(LogLevel.Standard, message));
            // The download blocks this callback until it finishes. Each progress report feeds both
            // the telemetry and the bridge, and the wizard's cancel token can stop the download.
            DownloadResult result = InstallerDownloader.Download(args.DownloadSource, destination, telemetry.Connected,
                (bytes, total) =>
                {
                    telemetry.Progress(bytes, total);
                    Http2DownloadBridge.Report(args.PackageOrContainerId, args.PayloadId, bytes, total);
                },
                DownloadCancellation.Token);
            telemetry.Finished(result);
            Engine.Log(result.Outcome == DownloadOutcome.Completed ? LogLevel.Standard : LogLevel.Error,
                "Download " + args.PayloadId + ": " + result.Outcome + " status=" + result.StatusCode + " bytes=" + result.BytesTransferred +
                " attempts=" + result.Attempts + (string.IsNullOrEmpty(result.Error) ? "" : " error=" + result.Error));
            if (result.Outcome == DownloadOutcome.Completed)
            {
                // Points the engine at the downloaded file and asks it to retry resolving the
                // payload, this time from that local path.
                Engine.SetLocalSource(args.PackageOrContainerId, args.PayloadId, destination);
                args.Result = Result.Retry;
                return;
            }
            // Partial files are removed before the failure is reported. A cancel is passed to the
            // engine as Cancel, and any other failure as None.
            Http2DownloadBridge.DeleteArtifacts(destination);
            args.Result = result.Outcome == DownloadOutcome.Canceled ? Result.Cancel : Result.None;
        }

        /// <summary>
        /// Deletes the versioned cache copy made in Run, provided GetLocalCacheFile could produce a
        /// path. A failed delete is logged and not rethrown.
        /// </summary>
        public void RemoveCache()
        {
            Engine.Log(LogLevel.Standard, "RemoveCache start");

            string cacheFile = GetLocalCacheFile();

            if (cacheFile != "")
            {
                try
                {
                    if (File.Exists(cacheFile))
                    {
                        File.Delete(cacheFile);
                        Engine.Log(LogLevel.Standard, $"RemoveCache Removed installer cache: {cacheFile}");
                    }
                }
                catch (Exception ex)
                {
                    Engine.Log(LogLevel.Error, $"Failed to remove installer cache \"{cacheFile}\": {ex}");
                }
            }
        }

        private static bool HasLangPack()
        {
            return true;
        }

        /// <summary>
        /// Extracts the embedded script to TEMP and runs it in a hidden, elevated PowerShell,
        /// counting exit code 0 as success. Any failure, including a declined elevation prompt,
        /// returns false.
        /// </summary>
        private static bool InstallLangPack()
        {

            if (HasLangPack())
                return true;

            try
            {
                string tempFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "LangPack.ps1");

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FendeTor.LangPack.ps1"))
                using (FileStream fs = File.Create(tempFile))
                {
                    stream.CopyTo(fs);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = $"-ExecutionPolicy Bypass \"{tempFile}\"",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                
                string[] args = Environment.GetCommandLineArgs();
                // This local bDebug shadows the field because the method is static. Only an exact
                // "-debug" argument turns it on here.
                bool bDebug = args.Any(f => f.Equals("-debug", StringComparison.OrdinalIgnoreCase));

                if (bDebug)
                    MessageBox.Show("Installing language packs. You might be prompted by UAC for permission.");

                try
                {
                    Process process = Process.Start(startInfo);
                    process.WaitForExit();

                    return process.ExitCode == 0;
                }
                catch (Exception ex)
                {
                    if (bDebug)
                        MessageBox.Show(ex.ToString());
                }
            }
            catch
            {

            }
            

            return false;

        }

        /// <summary>
        /// True when any process argument equals any of the given names, ignoring case. Unlike
        /// RecoverySwitch, it does not look at Burn's own command-line arguments.
        /// </summary>
        private static bool HasCommandLineSwitch(params string[] names)
        {
            string[] args = Environment.GetCommandLineArgs();
            return args.Any(arg => names.Any(name => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Runs before Run sets the thread culture, so the dialog text is looked up with the
        /// UICULTURE variable or the current UI culture directly. Actions for which RequiresCheck
        /// is false pass, and so do supported CPUs. A blocked run quits with 1603 for an unknown
        /// CPU and 1633 for a known unsupported one, and shows the dialog only with full UI outside
        /// silent preload.
        /// </summary>
        internal bool CanInstallOnCurrentArchitecture(LaunchAction action)
        {
            if (!InstallationArchitecture.RequiresCheck(action))
                return true;

            InstallationCpu cpu = InstallationArchitecture.Detect(message => Engine.Log(LogLevel.Standard, message));
            if (InstallationArchitecture.IsSupported(cpu))
                return true;

            Engine.Log(LogLevel.Error, $"Installation blocked before Plan/Apply: native CPU={cpu}; action={action}.");
            Engine.CloseSplashScreen();
            string dialogKey = cpu == InstallationCpu.Unknown ? "Wizard_CpuArchitecture_Unknown" : "Wizard_CpuRequiresX64";
            LogPreCheckBlocked("cpu-architecture", dialogKey, Command.Display == Display.Full && !PreloadSilent);
            if (Command.Display == Display.Full && !PreloadSilent)
            {
                var culture = CultureInfo.GetCultureInfo(Engine.StringVariables.Contains("UICULTURE") ? Engine.StringVariables["UICULTURE"] : CultureInfo.CurrentUICulture.Name);
                CustomDialog.ShowBlocked(i18n.ResourceManager.GetString(dialogKey, culture), BundleName, DialogButtonType.OK, DialogIconType.Error);
            }
            QuitAfterBlockedRunLogUpload(cpu == InstallationCpu.Unknown ? 1603 : 1633);
            return false;
        }

        protected override void OnShutdown(ShutdownEventArgs args)
        {
            base.OnShutdown(args);
            if (!PreloadSilent) return;
            // Blocked (hidden) preload runs its gates inside Run() and then lets
            // base.Run() return, which reaches OnShutdown. Stop the dispatcher
            // loop base.Run() started to avoid leaving a hidden bootstrapper
            // instance alive after quit. Runs on the dispatcher thread, so
            // Dispatcher.Invoke would block and BeginInvokeShutdown is the
            // non-blocking equivalent.
            try { BootstrapperDispatcher?.BeginInvokeShutdown(DispatcherPriority.Send); }
            catch (Exception ex) { Engine.Log(LogLevel.Standard, "Preload: dispatcher shutdown request failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        protected override void Run()
        {
            // The preload policy is read first because its NoOutbound flag must disable the
            // uploader before StartInstallerLogHistoryUpload below can send anything.
            Preload = PreloadPolicy.Read(
                name => Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : null,
                Environment.GetCommandLineArgs());
            Engine.Log(LogLevel.Standard, Preload.LogLine());
            if (Preload.NoOutbound) InstallerLogUploader.Disabled = true;
            // NewUninstallMode is decided before PreloadSilent because silent preload requires it
            // to be false.
            NewUninstallMode = SelectNewUninstall();
            if (Preload.Preload && NewUninstallMode && !IsExplicitUninstallRequest())
            {
                // Preload is an install entry point. Lifecycle conflicts found
                // at runtime are an entry contract violation, not a request to
                // uninstall what a preload-aware script just installed.
                Engine.Log(LogLevel.Error, "Preload install: another Darlin installation is already on this system; not uninstalling it.");
                // Quits with the dedicated exit code. Run then ends, because every other step sits
                // in the else branch.
                Engine.Quit(PreloadGate.ExitOtherVersionInstalled);
            }
            else
            {
            // Preload silent = preload that is not an uninstall: install
            // silently, but keep the uninstall and recovery flows interactive.
            PreloadSilent = Preload.Preload && !NewUninstallMode && !IsExplicitUninstallRequest();

            // Applies NAME=VALUE arguments as Burn string variables. Only arguments with exactly
            // one '=' qualify: "FOO=a=b" splits into three parts and is ignored, while "FOO=" sets
            // FOO to an empty string. Protected names, whose set depends on whether this is a
            // preload, are skipped.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string[] parts = arg.Split('=');
                if (parts.Length == 2)
                {
                    string name = parts[0];
                    string value = parts[1];
                    if (PreloadPolicy.IsProtectedVariable(name, Preload.Preload))
                    {
                        // Protected variables cannot be overridden from the
                        // command line: reject those overrides and say so in
                        // the log.
                        Engine.Log(LogLevel.Standard, "Command-line variable " + name + " ignored: the package fixes this value.");
                        continue;
                    }
                    Engine.StringVariables[name] = value;
                    // Engine's own bootstrapper switches (-burn.*: -quiet,
                    // -norestart, -layout, -log, -bundleaddonpath, ...) are
                    // not install-content variables and are not logged.
                    if (!name.StartsWith("-burn.", StringComparison.OrdinalIgnoreCase))
                        Engine.Log(LogLevel.Standard, "Command-line variable " + name + " applied: " + value);
                }
            }
            // Runs after the variables are applied, so an unprotected command-line WixBundleLog or
            // INSTALLER_LOG_PRESIGN_URL is the value the history upload reads.
            StartInstallerLogHistoryUpload();

            // The architecture gate applies only to installs; the new uninstall mode and any
            // uninstall or resume-uninstall switch bypass it. A failed check has already quit the
            // engine, so Run just returns.
            if (!NewUninstallMode && !RecoverySwitch("-uninstall", "/uninstall", "-resumeuninstall", "/resumeuninstall") && !CanInstallOnCurrentArchitecture(Command.Action)) return;
            // Recovery must run before language-pack installation and checks.
            // The original bundle may be an arbitrarily old release.
            if (HandleRecoveryStartup()) return;

            bDebug = Environment.CommandLine.ToLower().Contains("-debug") || Environment.CommandLine.ToLower().Contains("/debug") ;
            var resumeInstall = HasCommandLineSwitch("-resumeinstall", "/resumeinstall");
            // A run counts as an uninstall in the new uninstall mode or when any uninstall or
            // resume-uninstall switch is present. The install and uninstall branches each take
            // their own named mutex.
            bool bUninstall = NewUninstallMode || HasCommandLineSwitch("-uninstall", "/uninstall", "-resumeuninstall", "/resumeuninstall");
            // Uninstall must never be blocked by the installation pre-checks.
            if (!bUninstall)
            {
                bool createdNew = false;
                // A second install instance exits. Under silent preload it logs and exits with
                // PreloadGate.ExitAlreadyRunning; otherwise it exits with 0 and no message.
                mutex = new Mutex(false, "WonderInstaller", out createdNew);

                if (!createdNew)
                {
                    if (PreloadSilent) { Engine.Log(LogLevel.Standard, "Preload install: another installer instance is running; exit code " + PreloadGate.ExitAlreadyRunning + "."); Environment.Exit(PreloadGate.ExitAlreadyRunning); }
                    Environment.Exit(0);
                }

                string[] args = Environment.GetCommandLineArgs();
                // Each per-gate skip switch must match an argument exactly, ignoring case, and
                // -skipcheck turns all of them on. -skipcheckvm also skips the virtualization
                // gate.
                bool skipAll = args.Any(f => f.Equals("-skipcheck", StringComparison.OrdinalIgnoreCase));

                bool skipOSCheck = skipAll || args.Any(f => f.Equals("-skipcheckos", StringComparison.OrdinalIgnoreCase));
                bool skipCPUCheck = skipAll || args.Any(f => f.Equals("-skipcheckcpu", StringComparison.OrdinalIgnoreCase));
                bool skipVMCheck = skipAll || args.Any(f => f.Equals("-skipcheckvm", StringComparison.OrdinalIgnoreCase));
                bool skipVirtualizationCheck = skipVMCheck || args.Any(f => f.Equals("-skipcheckvirtualization", StringComparison.OrdinalIgnoreCase));
                bool skipMEMCheck = skipAll || args.Any(f => f.Equals("-skipcheckmem", StringComparison.OrdinalIgnoreCase));
                bool skipGPUCheck = skipAll || args.Any(f => f.Equals("-skipcheckgpu", StringComparison.OrdinalIgnoreCase));
                bool skipPSQLCheck = skipAll || args.Any(f => f.Equals("-skipcheckpsql", StringComparison.OrdinalIgnoreCase));
                bool skipWLCheck = skipAll || args.Any(f => f.Equals("-skipcheckwl", StringComparison.OrdinalIgnoreCase));
                bool skipCUDAVERCheck = skipAll || args.Any(f => f.Equals("-skipcheckcudaver", StringComparison.OrdinalIgnoreCase));
                bool skipDiskSpaceCheck = skipAll || args.Any(f => f.Equals("-skipcheckspace", StringComparison.OrdinalIgnoreCase));

                if (skipAll)
                    SkipAllCheck = true;

                if (PreloadSilent)
                {
                    // Preload installs silently: the preload gates run
                    // without dialogs or uploads, and any failure quits with
                    // a blocked exit code instead of showing an installer UI.
                    if (!RunPreloadGates())
                        return;
                }
                else
                {

                // -skipcheck skips every pre-check; -skipcheckos keeps its
                // historical OS-only behavior. SKIP_WINDOWS_BUILD_CHECK can
                // also be set as a bundle variable.
                bool envSkipOsCheck = Engine.StringVariables.Contains("SKIP_WINDOWS_BUILD_CHECK") &&
                                      WindowsBuildSupport.IsTruthy(Engine.StringVariables["SKIP_WINDOWS_BUILD_CHECK"]);
                // A -skipcheck or -skipcheckos switch also sets the SKIP_WINDOWS_BUILD_CHECK
                // variable, so later code that reads the variable sees the same decision.
                if (skipOSCheck && !envSkipOsCheck)
                    Engine.StringVariables["SKIP_WINDOWS_BUILD_CHECK"] = "1";
                WindowsBuildVerdict build = WindowsBuildSupport.Check(
                    skipOSCheck || envSkipOsCheck, msg => Engine.Log(LogLevel.Standard, msg));
                // The result word is "blocked" when the build is not allowed, "skipped" (citing
                // the switch or the variable) when a skip was requested, and "passed" otherwise.
                // When both a switch and the variable are present, the switch is cited.
                LogPreCheck("windows-build", !build.Allowed ? "blocked" : build.SkipRequested ? PreCheckLog.Skipped(skipOSCheck ? FirstSkipFlag(args, "-skipcheck", "-skipcheckos") : "SKIP_WINDOWS_BUILD_CHECK=1") : "passed", PreCheckLog.Kv("build", build.Build));
                if (!build.Allowed)
                {
                    LogPreCheckBlocked("windows-build", "Wizard_OSVersion_NotSupport");
                    CustomDialog.ShowBlocked(i18n.Wizard_OSVersion_NotSupport, BundleName, DialogButtonType.OK, DialogIconType.None);
                    QuitAfterBlockedRunLogUpload(3010);
                    return;
                }

                string[] vmDetails = null;
                // A skipped check leaves vmDetails null, which is logged with no details.
                bool vmOk = skipVMCheck || IsPhysicalMachine(out vmDetails);
                LogPreCheck("vm", skipVMCheck ? PreCheckLog.Skipped(FirstSkipFlag(args, "-skipcheck", "-skipcheckvm")) : PreCheckLog.Result(vmOk), vmDetails);
                if (!vmOk)
                {
                    // Block the interactive installer and log the VM probe result.
                    LogPreCheckBlocked("vm", "Wizard_VM_NotSupport");
                    CustomDialog.ShowBlocked(i18n.Wizard_VM_NotSupport, BundleName, DialogButtonType.OK, DialogIconType.None);
                    QuitAfterBlockedRunLogUpload(3010);
                    return;
                }

                string[] virtDetails = null;
                bool virtOk = skipVirtualizationCheck || CheckHardwareVirtualizationEnabled(out virtDetails);
                LogPreCheck("virtualization", skipVirtualizationCheck ? PreCheckLog.Skipped(FirstSkipFlag(args, "-skipcheck", "-skipcheckvm", "-skipcheckvirtualization")) : PreCheckLog.Result(virtOk), virtDetails);
                if (!virtOk)
                {
                    // Block the interactive installer and log the virtualization probe result.
                    LogPreCheckBlocked("virtualization", "Wizard_Virtualization_Disabled");
                    CustomDialog.ShowBlocked(i18n.Wizard_Virtualization_Disabled, BundleName, DialogButtonType.OK, DialogIconType.None);
                    QuitAfterBlockedRunLogUpload(3010);
                    return;
                }

                // When the memory check is skipped, mem stays null. The conditionals below read
                // mem.Allowed only in the non-skipped branch, so the skipped case never
                // dereferences it.
                PreCheckLog.MemoryResult mem = skipMEMCheck ? null : checkMemoryEnough();
                LogPreCheck("memory", skipMEMCheck ? PreCheckLog.Skipped(FirstSkipFlag(args, "-skipcheck", "-skipcheckmem")) : PreCheckLog.Result(mem.Allowed), mem == null ? null : mem.Detail);
                if (mem != null && !mem.Allowed)
                {
                    // Block the interactive installer and log the memory probe result.
                    LogPreCheckBlocked("memory", "Wizard_RAM_Not_Enough");
                    CustomDialog.ShowBlocked(i18n.Wizard_RAM_Not_Enough, BundleName, DialogButtonType.OK, DialogIconType.None);
                    QuitAfterBlockedRunLogUpload(3010);
                    return;
                }

                // Activation can be skipped by switch or by the preload policy's flag. The cited
                // reason is the switch when one is present, and otherwise the variable name.
                bool skipActivation = skipWLCheck || Preload.SkipActivationCheck;
                if (skipActivation) LogPreCheck("activation", PreCheckLog.Skipped(skipWLCheck ? FirstSkipFlag(args, "-skipcheck", "-skipcheckwl") : "SKIP_WINDOWS_ACTIVATION_CHECK=1"));
                if (!skipActivation)
                {
                    ActivationResult activation = WindowsActivationCheck.Check(msg => Engine.Log(LogLevel.Standard, msg));
                    LogPreCheck("activation", PreCheckLog.Result(activation.Allowed), PreCheckLog.Kv("verdict", activation.Verdict));
                    if (!activation.Allowed)
                    {
                        LogPreCheckBlocked("activation", "Wizard_Windows_Not_Activated");
                        CustomDialog.ShowBlocked(i18n.Wizard_Windows_Not_Activated, BundleName, DialogButtonType.OK, DialogIconType.None);
                        QuitAfterBlockedRunLogUpload(3010);
                        return;
                    }
                }

                // Bundle variables that are missing read as empty strings for the threshold
                // parsing.
                Func<string, string> v = name => Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : "";

                // GPU presence is probed once, before the loop. A detection exception leaves both
                // flags false, which the log calls the base tier.
                bool hasDiskNvidiaGpu = false;
                bool hasDiskAmdGpu = false;
                try
                {
                    DeviceDetecter diskDevices = DeviceDetecter.Instance;
                    hasDiskNvidiaGpu = diskDevices.CheckGPU_NVIDIA(out string _);
                    hasDiskAmdGpu = diskDevices.CheckGPU_AMD(out string _);
                }
                catch (Exception ex)
                {
                    Engine.Log(LogLevel.Standard, "Disk space check: hardware detection failed (" + ex.GetType().Name + ": " + ex.Message + "); using the base tier");
                }

                int diskAttempt = 1;
                // The disk gate loops until it passes or the player closes the dialog. Each
                // recheck recomputes the thresholds, probes the drives again, and clears a
                // finished upload task so the next block starts a fresh upload. With a skip switch
                // the check still runs and is logged as skipped, but it never blocks.
                while (true)
                {
                    DiskThresholds diskThresholds = DiskSpaceCheck.ResolveGateThresholds(
                        v("DiskSizeCache"), v("DiskSizeInstallDestination"),
                        v("DiskSizeInstallDestinationCuda"), v("DiskSizeInstallDestinationRocm"),
                        hasDiskNvidiaGpu, hasDiskAmdGpu, WizardViewModel.ReadPreloadedAiType());
                    DiskSpaceResult disk = DiskSpaceCheck.Check(
                        diskThresholds,
                        InstallLocationPageViewModel.ProbeSsd,
                        InstallLocationPageViewModel.ProbeBusType,
                        msg => Engine.Log(LogLevel.Standard, msg));
                    LogPreCheck("disk", skipDiskSpaceCheck ? PreCheckLog.Skipped(FirstSkipFlag(args, "-skipcheck", "-skipcheckspace")) : PreCheckLog.Result(disk.Allowed),
                        PreCheckLog.Kv("verdict", disk.Verdict), PreCheckLog.Kv("systemDrive", disk.SystemDrive),
                        PreCheckLog.Kv("eligible", string.Join(",", disk.EligibleDrives)), PreCheckLog.Kv("shortSsd", disk.ShortSsdSummary));
                    if (!skipDiskSpaceCheck && !disk.Allowed)
                    {
                        LogPreCheckBlocked("disk", DiskSpaceCheck.DialogKey(disk));
                        // DiskSpaceCheck picks the dialog text from the seven localized messages
                        // according to the verdict. Only a Yes (Recheck) result loops; any other
                        // button quits.
                        MessageBoxResult diskResult = CustomDialog.ShowBlocked(DiskSpaceCheck.DialogText(disk,
                            i18n.Wizard_Space_NotEnough, i18n.Wizard_Ssd_NotFound,
                            i18n.Wizard_Ssd_SpaceShort, i18n.Wizard_Ssd_SpaceShort_Drive,
                            i18n.Wizard_SystemDrive_SpaceShort, i18n.Wizard_SystemDrive_SpaceShort_OtherDrive,
                            i18n.Wizard_SystemDrive_SpaceShort_NoOtherDrive),
                            string.Empty, DialogButtonType.RecheckClose, DialogIconType.None);
                        if (diskResult != MessageBoxResult.Yes)
                        {
                            QuitAfterBlockedRunLogUpload(3010);
                            return;
                        }
                        Engine.Log(LogLevel.Standard, "Pre-check disk: recheck requested by the player; attempt " + (++diskAttempt));
                        ResetBlockedRunLogUpload();
                        continue;
                    }
                    break;
                }

                // Silent runs (-s or /s) install the pack inline and block with no dialog when
                // that fails. Interactive runs show a cancelable dialog while a pool thread
                // installs the pack, and the worker closes the dialog on success.
                if (!HasLangPack())
                {
                    bool silent = args.Any(f => f.Equals("-s", StringComparison.OrdinalIgnoreCase));
                    silent = silent || args.Any(f => f.Equals("/s", StringComparison.OrdinalIgnoreCase));

                    if (silent)
                    {
                        if (!InstallLangPack())
                        {
                            LogPreCheckBlocked("language-pack", "(none, silent)", false);
                            QuitAfterBlockedRunLogUpload(3010);
                            return;
                        }
                    }
                    else
                    {
                        CustomDialog dialog = null;
                        // The worker is queued before the dialog is assigned, so the ?. covers the
                        // case where the worker finishes first. Dispatcher.Invoke moves the close
                        // onto the dialog's own thread.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            bool result = InstallLangPack();

                            if (result == true)
                            {
                                dialog?.Dispatcher.Invoke(() => dialog.Close());
                            }
                        });

                        dialog = new CustomDialog(BundleName, i18n.ProgressPage_Language_Pack_Installation_Too_Long, DialogButtonType.Cancel, DialogIconType.None, RootView, "www.support.example/faq", true);

                        if (dialog.Owner != null)
                        {
                            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        }
                        else
                        {
                            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        }

                        // ShowDialog blocks Run until the dialog closes, either through the worker
                        // or through the player's Cancel; neither path quits the installer here.
                        dialog.ShowDialog();
                    }
                }

                }
            }
            else
            {
                bool createdNew = false;
                // Uninstall runs skip every pre-check. They only guard against a second
                // uninstaller instance, which exits with 0.
                mutex = new Mutex(false, "WonderUnInstaller", out createdNew);
                if (!createdNew)
                    Environment.Exit(0);
            }

            // A resume-install run that is not a recovery continuation leaves RECOVERY_INSTALL at
            // its existing value; every other run sets it to 1 or 0.
            if (isRecoveryInstall)
                Engine.NumericVariables["RECOVERY_INSTALL"] = 1;
            else if (!resumeInstall)
                Engine.NumericVariables["RECOVERY_INSTALL"] = 0;

            string bundleVersion = Engine.StringVariables.Contains("WixBundleVersion") ? Engine.StringVariables["WixBundleVersion"] : "unknown";

            Engine.Log(LogLevel.Standard, "Installer Version (WixBundleVersion): " + bundleVersion);   

            Engine.Log(LogLevel.Standard, "Mode: " + (bUninstall ? "Uninstall" : "Install"));            

            // On install, the original bundle file is copied over the versioned cache path, and
            // any copy failure is ignored. On uninstall nothing is copied.
            string strLocalCache = GetLocalCacheFile();

            if (strLocalCache != "")
            {
                try
                {
                    if (bUninstall)
                    {
                    }
                    else
                    {
                        File.Copy(Engine.StringVariables["WixBundleOriginalSource"], strLocalCache, true);
                    }

                }
                catch
                {

                }
            }

            // The culture is applied to the thread, the resource class and the WPF default
            // Language before the window is created, so its resources and bindings use it.
            // OverrideMetadata for the same type and property may be called only once per
            // AppDomain.
            UICultureName = Engine.StringVariables.Contains("UICULTURE") ? Engine.StringVariables["UICULTURE"] : CultureInfo.CurrentUICulture.Name;
            CultureInfo ci = CultureInfo.GetCultureInfo(UICultureName);
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            i18n.Culture = ci;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ci.IetfLanguageTag)));

            try
            {
                Engine.CloseSplashScreen();
                string rebootPending = Engine.StringVariables["RebootPending"];

                // A pending reboot blocks only interactive installs: silent preload already
                // checked it in RunPreloadGates, and the new uninstall is exempt. The exit code
                // comes from ResumeGate.
                if (!PreloadSilent && !NewUninstallMode && !string.IsNullOrEmpty(rebootPending) && rebootPending != "0")
                {
                    LogPreCheckBlocked("reboot-pending", "WixBootstrapper_RestartPendingDialogBody", Command.Display == Display.Full);
                    if (Command.Display == Display.Full)
                    {
                        CustomDialog.ShowBlocked(string.Format(i18n.WixBootstrapper_RestartPendingDialogBody, BundleName), string.Format(i18n.WixBootstrapper_RestartPendingDialogTitle, BundleName), DialogButtonType.OK, DialogIconType.Error);
                    }
                    QuitAfterBlockedRunLogUpload(ResumeGate.ExitCodeRestartRequired);
                    return;
                }

                Engine.Log(LogLevel.Verbose, "Launching Burn frontend");

                // This thread's dispatcher becomes the UI dispatcher. The window's Closed handler
                // shuts it down, and that is what returns control from Dispatcher.Run below.
                BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

                // Both handlers only log the exception; neither marks it handled.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    Engine.Log(LogLevel.Error, String.Format("Critical bootstrapper exception: {0}", args.ExceptionObject));
                };

                //Run on the UI thread
                BootstrapperDispatcher.UnhandledException += (sender, args) =>
                {
                    //Make sure any errors are logged.
                    Engine.Log(LogLevel.Error, String.Format("Critical bootstrapper exception: {0}", args.Exception));
                };


                RootView = new WizardWindow(this);
                RootView.Closed += (sender, args) => BootstrapperDispatcher.InvokeShutdown();

                // Burn detection is skipped in the new uninstall mode, which does its work through
                // the helper process.
                if (!NewUninstallMode)
                    Engine.Detect();

                // The message loop runs for the new uninstall, for passive or full UI, and for
                // silent preload. The window is shown only with passive or full UI outside silent
                // preload; other display modes go straight on to Engine.Quit with the view model's
                // status.
                if (NewUninstallMode || Command.Display == Display.Passive || Command.Display == Display.Full || PreloadSilent)
                {
                    if (Command.Display == Display.Passive || Command.Display == Display.Full)
                    {
                        if (!PreloadSilent)
                        {
                            RootView.Show();
                        }
                    }

                    RootView.UpdateButtons(false, false);

                    if (NewUninstallMode)
                    {
                        // InitializeNewUninstall is queued, so it runs once the loop below starts.
                        BootstrapperDispatcher.BeginInvoke(new Action(() => RootView.ViewModel.InitializeNewUninstall()));
                    }

                    Dispatcher.Run();
                }


                // Silent preload leaves Run without calling Engine.Quit here.
                if (PreloadSilent)
                    return;

                Engine.Log(LogLevel.Standard, "skip Removed installer cache from bootstrapper application; CalmeNia handles Bolt cache cleanup.");

                Engine.Quit(RootView.ViewModel.Status);
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, String.Format("Critical bootstrapper exception: {0}", ex));
                // Exceptions are logged and then rethrown to the base class.
                throw ex;
            }
            }
        }

        /// <summary>
        /// Matches the names against both the process arguments and Burn's own command-line
        /// arguments, ignoring case, so a switch is found whichever list carries it.
        /// </summary>
        private bool RecoverySwitch(params string[] names) =>
            Environment.GetCommandLineArgs().Concat(Command.GetCommandLineArgs()).Any(arg => names.Any(name => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Returns true when it has already quit the engine (declined, helper launched, or any
        /// failure). It returns false when startup should continue: no recovery switch was given,
        /// or a -recoveredinstall continuation was verified. The recovery mutex is checked first,
        /// so while another recovery runs, every launch that reaches this method fails.
        /// </summary>
        private bool HandleRecoveryStartup()
        {
            bool recover = RecoverySwitch("-recoverinstall", "/recoverinstall");
            bool recovered = RecoverySwitch("-recoveredinstall", "/recoveredinstall");
            try
            {
                if (Mutex.TryOpenExisting(RecoveryState.MutexName, out Mutex active))
                {
                    active.Dispose();
                    throw new InvalidOperationException("Another Darlin recovery is running. Wait for it to finish.");
                }
                if (!recover && !recovered) return false;
                // Recovery must be the only mode. Both recovery switches together, a non-install
                // action, or a resume switch all throw.
                if (recover && recovered || (Command.Action == LaunchAction.Uninstall || Command.Action == LaunchAction.Modify || Command.Action == LaunchAction.Repair || Command.Action == LaunchAction.Layout) || RecoverySwitch("-resumeinstall", "/resumeinstall", "-resumeuninstall", "/resumeuninstall"))
                    throw new InvalidOperationException("Use -recoverinstall by itself; it cannot be combined with uninstall, repair, layout, or resume.");
                if (Command.Display != Display.Full || PreloadSilent)
                    throw new InvalidOperationException("Recovery requires interactive mode. Run the NEW installer with -recoverinstall (without /quiet or /passive).");

                // The continuation launch made at the end of this method arrives here. It checks
                // that the old registration is gone and marks the run as a recovery install.
                if (recovered)
                {
                    RecoveryState.RequireRecovered();
                    isRecoveryInstall = true;
                    Engine.Log(LogLevel.Standard, "Recovery continuation verified; old MSI/bundle registration is absent.");
                    return false;
                }
                // A fresh recovery calls RequireNoPerUserBundle before asking for confirmation; an
                // exception from it ends in the catch below.
                RecoveryState.RequireNoPerUserBundle();

                Engine.CloseSplashScreen();
                // The default button is No, and any answer other than Yes quits with the
                // elevation-cancelled code.
                if (MessageBox.Show(
                        "This will stop Darlin and remove its old installer registration so it can be reinstalled. The original installation directory (including local data/models) will be deleted where possible; locked files may remain. Back up important data and close other installers before continuing.\n\nContinue?",
                        "Darlin installation recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    Engine.Quit(UninstallOutcome.ElevationCancelledError);
                    return true;
                }

                string source = Engine.StringVariables["WixBundleOriginalSource"];
                string bundleVersion = Engine.StringVariables["WixBundleVersion"];
                // The bundle version must parse as a Version and the source file must exist,
                // because the version goes to the helper and the source is launched again
                // afterwards.
                if (!Version.TryParse(bundleVersion, out Version requestedVersion) || !File.Exists(source))
                    throw new InvalidOperationException("The new installer source/version is unavailable. Run a complete installer from a local directory.");
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sellaNoKey = machineKey.OpenSubKey(CalmeNia.Recovery.PersistedSettings.KeyPath))
                {
                    string oldLocation = sellaNoKey == null ? null : sellaNoKey.GetValue("InstallDestination") as string;
                    // Rejects a source inside the old install directory. The trailing separator
                    // avoids false prefix matches: with an old location of "C:\Game\" or
                    // "C:\Game", "C:\Game\new.exe" is rejected while "C:\GameNew\new.exe" is not.
                    if (!string.IsNullOrWhiteSpace(oldLocation) && Path.GetFullPath(source).StartsWith(Path.GetFullPath(oldLocation).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Move the new installer outside the old installation directory before recovery; that directory will be deleted where possible.");
                }
                string helper = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Recovery", "CalmeNia.exe");
                if (!File.Exists(helper)) throw new FileNotFoundException("The new installer's recovery payload is missing.", helper);
                Engine.Log(LogLevel.Standard, "Starting NEW recovery payload: " + helper);
                // The helper runs elevated through the shell with "recoverinstall <version>". A
                // declined UAC prompt raises a Win32Exception, which the catch maps to the
                // elevation-cancelled exit code.
                ProcessStartInfo psi = new ProcessStartInfo(helper, "recoverinstall " + requestedVersion)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(helper)
                };
                int helperCode;
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    helperCode = process.ExitCode;
                }
                Engine.Log(LogLevel.Standard, "Recovery helper exit code=" + helperCode);
                // Only when the helper succeeds: verify that the old registration is gone, then
                // start the same bundle again with -install -recoveredinstall. Either way, the
                // helper's exit code becomes this run's exit code.
                if (helperCode == 0)
                {
                    RecoveryState.RequireRecovered();
                    Process.Start(new ProcessStartInfo(source, "-install -recoveredinstall") { UseShellExecute = true });
                }
                Engine.Quit(helperCode);
                return true;
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, "Recovery startup failed: " + ex);
                Engine.CloseSplashScreen();
                if (Command.Display == Display.Full && !PreloadSilent) MessageBox.Show(ex.Message, "Darlin installation recovery", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any other failure is logged, shown as a message with full UI outside silent
                // preload, and quits with 1603.
                Engine.Quit(ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == UninstallOutcome.ElevationCancelledError ? UninstallOutcome.ElevationCancelledError : 1603);
                return true;
            }
        }

        /// <summary>
        /// Preload (`install.exe /preload /quiet`) gate evaluation. Normal machines pass every
        /// gate silently and the install continues in silent mode; any blocking gate logs,
        /// quits with a blocked exit code and shows no dialog or network request. The three
        /// existing skip switches (-skipcheck, -skipcheckos, -skipcheckspace) and the
        /// SKIP_WINDOWS_BUILD_CHECK variable remain honored, as in the interactive flow.
        /// </summary>
        private bool RunPreloadGates()
        {
            string[] args = Environment.GetCommandLineArgs();
            bool skipAll = args.Any(f => f.Equals("-skipcheck", StringComparison.OrdinalIgnoreCase));
            bool skipOSCheck = skipAll || args.Any(f => f.Equals("-skipcheckos", StringComparison.OrdinalIgnoreCase));
            bool skipDiskSpaceCheck = skipAll || args.Any(f => f.Equals("-skipcheckspace", StringComparison.OrdinalIgnoreCase));

            bool envSkipOsCheck = Engine.StringVariables.Contains("SKIP_WINDOWS_BUILD_CHECK") &&
                                  WindowsBuildSupport.IsTruthy(Engine.StringVariables["SKIP_WINDOWS_BUILD_CHECK"]);
            if (skipOSCheck && !envSkipOsCheck)
                Engine.StringVariables["SKIP_WINDOWS_BUILD_CHECK"] = "1";
            WindowsBuildVerdict build = WindowsBuildSupport.Check(
                skipOSCheck || envSkipOsCheck, msg => Engine.Log(LogLevel.Standard, msg));
            LogPreCheck("windows-build", !build.Allowed ? "blocked" : build.SkipRequested
                ? PreCheckLog.Skipped(skipOSCheck ? FirstSkipFlag(args, "-skipcheck", "-skipcheckos") : "SKIP_WINDOWS_BUILD_CHECK=1")
                : "passed", PreCheckLog.Kv("build", build.Build));

            // VM / virtualization / memory / activation are not checked on the preload path.
            LogPreCheck("vm", PreCheckLog.Skipped(PreloadSkip));
            LogPreCheck("virtualization", PreCheckLog.Skipped(PreloadSkip));
            LogPreCheck("memory", PreCheckLog.Skipped(PreloadSkip));
            LogPreCheck("activation", PreCheckLog.Skipped(PreloadSkip));

            // The preload path uses the base disk tier without any GPU detection.
            Func<string, string> v = name => Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : "";
            // The thresholds use DiskTier.Base with the label "preload", so no GPU probing happens
            // on this path.
            DiskThresholds diskThresholds = DiskSpaceCheck.ResolveThresholds(
                v("DiskSizeCache"), v("DiskSizeInstallDestination"),
                v("DiskSizeInstallDestinationCuda"), v("DiskSizeInstallDestinationRocm"),
                DiskTier.Base, "preload");
            DiskSpaceResult disk = DiskSpaceCheck.Check(
                diskThresholds,
                InstallLocationPageViewModel.ProbeSsd,
                InstallLocationPageViewModel.ProbeBusType,
                msg => Engine.Log(LogLevel.Standard, msg));
            // A skip switch makes the disk verdict Ok for the decision, while the real verdict is
            // still logged. PreloadGate.DiskPasses decides the logged result word.
            DiskVerdict diskUsed = skipDiskSpaceCheck ? DiskVerdict.Ok : disk.Verdict;
            LogPreCheck("disk", skipDiskSpaceCheck ? PreCheckLog.Skipped(FirstSkipFlag(args, "-skipcheck", "-skipcheckspace")) : PreCheckLog.Result(PreloadGate.DiskPasses(disk.Verdict)),
                PreCheckLog.Kv("verdict", disk.Verdict), PreCheckLog.Kv("systemDrive", disk.SystemDrive), PreCheckLog.Kv("eligible", string.Join(",", disk.EligibleDrives)));

            // The language pack step belongs to the interactive path only.
            LogPreCheck("language-pack", PreCheckLog.Skipped(PreloadSkip));

            // An empty RebootPending or "0" means no reboot is pending; any other value blocks.
            string rebootPending = Engine.StringVariables["RebootPending"];
            bool isRebootPending = !string.IsNullOrEmpty(rebootPending) && rebootPending != "0";
            LogPreCheck("reboot-pending", PreCheckLog.Result(!isRebootPending),
                PreCheckLog.Kv("RebootPending", rebootPending));

            // PreloadGate.Decide folds the three inputs into one exit code, where 0 means
            // continue. The gate name for the log is derived from that code, and any nonzero code
            // other than the build and disk codes is labeled reboot-pending.
            int exitCode = PreloadGate.Decide(build.Allowed, diskUsed, isRebootPending);
            if (exitCode == 0) return true;

            string gate = exitCode == PreloadGate.ExitWindowsBuildUnsupported ? "windows-build"
                        : exitCode == PreloadGate.ExitDiskSpaceShort ? "disk"
                        : "reboot-pending";
            Engine.Log(LogLevel.Standard, "Preload gate blocked: gate=" + gate + ", exit code " + exitCode + " (no dialog, no upload).");
            Engine.Quit(exitCode);
            return false;
        }

        /// <summary>
        /// Set once in Run by SelectNewUninstall.
        /// </summary>
        public bool NewUninstallMode { get; private set; }

        /// <summary>
        /// True only when detection found MSI registration alone. It stays false on the
        /// explicit-uninstall path, which returns before detection.
        /// </summary>
        public bool NewUninstallLeftoverOnly { get; private set; }

        /// <summary>
        /// Highest progress reported so far, from 0 to 100.
        /// </summary>
        public int NewUninstallProgress { get; private set; }

        /// <summary>
        /// Raised under uninstallProgressLock on whichever thread reports progress; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event Action<int> NewUninstallProgressChanged;

        private readonly object uninstallProgressLock = new object();

        /// <summary>
        /// Progress only moves forward: values are clamped to 0..100, and anything not above the
        /// current value is dropped. Example: after 50, a report of 40 is ignored and a report of
        /// 120 becomes 100. Exceptions from handlers are swallowed, so they cannot stop the
        /// uninstall.
        /// </summary>
        internal void ReportNewUninstallProgress(int progress)
        {
            lock (uninstallProgressLock)
            {
                progress = Math.Max(0, Math.Min(100, progress));
                if (progress <= NewUninstallProgress) return;
                NewUninstallProgress = progress;
                Action<int> handler = NewUninstallProgressChanged;
                try { handler?.Invoke(progress); } catch { }
            }
        }

        /// <summary>
        /// An uninstall is explicit when Burn's action is Uninstall or when an uninstall or
        /// resume-uninstall switch is present.
        /// </summary>
        private bool IsExplicitUninstallRequest() =>
            Command.Action == LaunchAction.Uninstall || RecoverySwitch("-uninstall", "/uninstall", "-resumeuninstall", "/resumeuninstall");

        /// <summary>
        /// Recovery, resume-install, layout and cache launches never use the new uninstall, and an
        /// explicit uninstall always does. Otherwise it is chosen when any installed target is
        /// detected, so launching on a machine that already has an installation enters the
        /// uninstall flow.
        /// </summary>
        private bool SelectNewUninstall()
        {
            if (RecoverySwitch("-recoverinstall", "/recoverinstall", "-recoveredinstall", "/recoveredinstall", "-resumeinstall", "/resumeinstall") ||
                Command.Action == LaunchAction.Layout || Command.Action == LaunchAction.Cache) return false;
            if (IsExplicitUninstallRequest()) return true;
            InstalledTargets targets = RecoveryState.FindInstalledTargets(message => Engine.Log(LogLevel.Standard, message));
            NewUninstallLeftoverOnly = targets == InstalledTargets.MsiOnly;
            return targets != InstalledTargets.None;
        }

        /// <summary>
        /// Machine cleanup runs first in the elevated helper, reporting progress up to 85.
        /// User-scope cleanup then runs in this process, only when UninstallOutcome.CleanUserScope
        /// allows it for the helper result, moving progress to 85, 90 and 98. The outcome is
        /// classified from helper completion, a declined elevation and whether any registration
        /// remains.
        /// </summary>
        internal async Task<UninstallOutcomeKind> RunNewUninstallAsync()
        {
            string helper = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Recovery", "CalmeNia.exe");
            string version = Engine.StringVariables["WixBundleVersion"];
            string sid = WindowsIdentity.GetCurrent().User.Value;
            Engine.Log(LogLevel.Standard, "New uninstall machine logs: elevated account TEMP\\CalmeNia-NewUninstall.log; ProgramData\\SellaNo-Recovery-*\\Recovery.log");
            bool helperCompleted = false;
            bool elevationDeclined = false;
            await RunUninstallPhaseAsync("Machine cleanup", () =>
            {
                helperCompleted = RunUninstallHelper(helper, "newuninstall " + version + " " + sid, out elevationDeclined);
            });
            // MSIX and profile cleanup run in this user's own process, outside the elevated helper.
            if (UninstallOutcome.CleanUserScope(helperCompleted))
            {
                ReportNewUninstallProgress(85);
                await RunUninstallPhaseAsync("User MSIX", () => RunUserCleanup(false));
                ReportNewUninstallProgress(90);
                await RunUninstallPhaseAsync("User data and shortcuts", () => RunUserCleanup(true));
                ReportNewUninstallProgress(98);
            }
            else Engine.Log(LogLevel.Standard, "NEW uninstall phase skipped: User MSIX, user data and shortcuts: machine cleanup did not complete.");
            bool remains = RecoveryState.HasInstalledTargets(message => Engine.Log(LogLevel.Error, message));
            Engine.Log(LogLevel.Standard, "New uninstall remaining Bundle/MSI registration=" + remains);
            UninstallOutcomeKind outcome = UninstallOutcome.Classify(
                helperCompleted, elevationDeclined, remains);
            Engine.Log(LogLevel.Standard, "New uninstall outcome=" + outcome);
            return outcome;
        }

        /// <summary>
        /// Runs the action on the thread pool. An exception only logs and skips that phase, so
        /// later phases and the outcome classification still run.
        /// </summary>
        private async Task RunUninstallPhaseAsync(string name, Action action)
        {
            try { await Task.Run(action); }
            catch (Exception error) { Engine.Log(LogLevel.Error, "NEW uninstall phase skipped: " + name + ": " + error); }
        }

        /// <summary>
        /// With false, it removes the invoking user's MSIX package. With true, it removes
        /// preferences, the two per-user data folders, the Start Menu and Desktop shortcuts, and
        /// the first-run mark, each through UninstallSteps.Run with its own label.
        /// </summary>
        private void RunUserCleanup(bool finish)
        {
            CalmeNia.Recovery.UninstallSteps steps = new CalmeNia.Recovery.UninstallSteps(message => Engine.Log(LogLevel.Standard, message));
            if (!finish)
            {
                steps.Run("Remove invoking-user sendtodarlin MSIX", () => CalmeNia.Recovery.NewUninstallProcess.RemoveMsix(
                    false, steps.Write));
                return;
            }
            steps.Run("Remove invoking-user Darlin preferences", () =>
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\sellano\darlin", false));
            // The first path climbs from the Roaming AppData folder to the sibling LocalLow
            // folder, and GetFullPath normalizes the "..".
            string[] userPaths = new string[] {
                Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "..", "LocalLow", "Sellano", "Darlin")),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellano")
            };
            foreach (string path in userPaths)
                steps.Run("Remove user data " + path, () => CalmeNia.Recovery.NewUninstallProcess.DeleteTree(path, steps.Write));
            steps.Run("Remove Start Menu shortcut", () => File.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sellano", "Darlin.lnk")));
            steps.Run("Remove Desktop shortcut", () => File.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Darlin.lnk")));
            steps.Run("Remove first-run completion mark", () => Registry.CurrentUser.DeleteSubKeyTree(@"Software\SellaNo\FirstRun", false));
        }

        /// <summary>
        /// The helper's 0..100 progress arrives over a pipe and is scaled into 0..85 with integer
        /// math: 50 becomes 4250/100 = 42. If Listen returns null, no pipe name is appended and
        /// progress stays where it is. The method returns true only for exit code 0, and a declined
        /// UAC prompt sets elevationDeclined.
        /// </summary>
        private bool RunUninstallHelper(string helper, string arguments, out bool elevationDeclined)
        {
            elevationDeclined = false;
            using (CalmeNia.Recovery.UninstallProgressPipe progress = CalmeNia.Recovery.UninstallProgressPipe.Listen(
                value => ReportNewUninstallProgress(value * 85 / 100),
                message => Engine.Log(LogLevel.Standard, message)))
            {
                try
                {
                    if (progress != null)
                        arguments += " " + progress.Name;
                    // The missing-file check sits inside the try, so it is logged and reported as
                    // a failure like any launch error.
                    if (!File.Exists(helper)) throw new FileNotFoundException("New uninstall payload is missing", helper);
                    Engine.Log(LogLevel.Standard, "NEW uninstall payload: " + helper + " " + arguments);
                    ProcessStartInfo psi = new ProcessStartInfo(helper, arguments)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(helper)
                    };
                    using (Process process = Process.Start(psi))
                    {
                        process.WaitForExit();
                        Engine.Log(process.ExitCode == 0 ? LogLevel.Standard : LogLevel.Error,
                            "NEW uninstall helper completed; exit=" + process.ExitCode + "; arguments=" + arguments);
                        return process.ExitCode == 0;
                    }
                }
                catch (Exception error)
                {
                    elevationDeclined = error is System.ComponentModel.Win32Exception native && native.NativeErrorCode == UninstallOutcome.ElevationCancelledError;
                    Engine.Log(LogLevel.Error, "NEW uninstall helper skipped after failure: " + error);
                    if (elevationDeclined)
                        Engine.Log(LogLevel.Standard, "NEW uninstall elevation was declined; nothing was changed.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts at most one upload at a time: later blocks reuse the existing task until
        /// ResetBlockedRunLogUpload clears a finished one. If either variable lookup throws,
        /// nothing starts and _blockedRunLogUpload stays null.
        /// </summary>
        internal void StartBlockedRunLogUpload()
        {
            if (_blockedRunLogUpload != null) return;
            string mainLog;
            string endpoint;
            try
            {
                mainLog = Engine.StringVariables["WixBundleLog"];
                endpoint = Engine.StringVariables["INSTALLER_LOG_PRESIGN_URL"];
            }
            catch (Exception error)
            {
                Engine.Log(LogLevel.Standard, "Blocked run log upload skipped; variables unavailable: " + error.GetType().Name);
                return;
            }
            _blockedRunLogUpload = Task.Run(async () =>
            {
                try
                {
                    InstallerLogUploadResult result = await InstallerLogUploader
                        .UploadAsync(mainLog, endpoint)
                        .ConfigureAwait(false);
                    // A disabled uploader is logged at standard level rather than as an error.
                    Engine.Log(result.Succeeded || result.Code == InstallerLogUploadResult.OutboundDisabledCode ? LogLevel.Standard : LogLevel.Error,
                        "Blocked run log upload result: " + result.Code + " - " + result.Message);
                }
                catch (Exception error)
                {
                    Engine.Log(LogLevel.Error, "Blocked run log upload failed: " + error);
                }
            });
        }

        /// <summary>
        /// Waits at most InstallerErrorFeedback.BlockedUploadWaitMilliseconds for the upload, then
        /// quits with exitCode whether or not it finished.
        /// </summary>
        internal void QuitAfterBlockedRunLogUpload(int exitCode)
        {
            bool finished = InstallerErrorFeedback.WaitBounded(_blockedRunLogUpload, InstallerErrorFeedback.BlockedUploadWaitMilliseconds);
            if (!finished)
                Engine.Log(LogLevel.Standard, "Blocked run log upload not finished; leaving it to the next launch.");
            Engine.Quit(exitCode);
        }

        // An explicitly requested check must start a new, separate upload.
        // A task that has already finished is cleared; an unfinished
        // (possibly slow) upload keeps running as its own task.
        internal void ResetBlockedRunLogUpload()
        {
            if (_blockedRunLogUpload != null && _blockedRunLogUpload.IsCompleted)
                _blockedRunLogUpload = null;
        }

        /// <summary>
        /// Uploads earlier pending installer logs from the current main log's folder and, for
        /// administrators, also from the Windows Temp folder. The task is started and neither
        /// stored nor awaited. Quotes and spaces around WixBundleLog are trimmed before the folder
        /// is taken, and a missing variable or bad path skips the upload.
        /// </summary>
        private void StartInstallerLogHistoryUpload()
        {
            string tempDirectory;
            string mainLog;
            string endpoint;
            try
            {
                mainLog = Engine.StringVariables["WixBundleLog"];
                endpoint = Engine.StringVariables["INSTALLER_LOG_PRESIGN_URL"];
                tempDirectory = Path.GetDirectoryName(Path.GetFullPath(mainLog.Trim().Trim('"')));
            }
            catch (Exception error)
            {
                Engine.Log(LogLevel.Standard, "Installer log history upload skipped; variables unavailable: " + error.GetType().Name);
                return;
            }
            string windowsTemp = null;
            try
            {
                // An exception in the administrator check leaves windowsTemp null, so only the log
                // folder is scanned.
                if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                    windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            }
            catch (Exception) { }
            Task.Run(async () =>
            {
                try
                {
                    var result = await InstallerLogUploader.UploadPendingAsync(
                        tempDirectory, windowsTemp, mainLog, endpoint, CancellationToken.None)
                        .ConfigureAwait(false);
                    // "NOTHING_PENDING" and the outbound-disabled code are logged at standard
                    // level, as normal outcomes.
                    Engine.Log(result.Succeeded || result.Code == "NOTHING_PENDING" || result.Code == InstallerLogUploadResult.OutboundDisabledCode
                        ? LogLevel.Standard : LogLevel.Error,
                        "Installer log history upload result: " + result.Code + " - " + result.Message);
                }
                catch (Exception error)
                {
                    Engine.Log(LogLevel.Error, "Installer log history upload failed: " + error);
                }
            });
        }
    }
}
