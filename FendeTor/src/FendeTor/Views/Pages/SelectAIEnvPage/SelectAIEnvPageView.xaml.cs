/*
 * Lets the user pick an AI environment for the install based on detected hardware, and writes the
 * choice into WiX bundle variables. The view model detects laptop versus desktop, checks the CPU
 * and, unless all checks are skipped, asks AiCapacityRules for the GPU flags and the value each
 * option carries. The AI_ENV command passes the selected value to SetAIEnv, which stores AI_ENV
 * and, for values defined in DeviceDetecter.AI_ENV, AI_INFERENCE. Choosing the NVIDIA value also
 * runs a driver-version check through nvidia-smi that can keep the next button disabled.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FendeTor.Utilities;
using FendeTor.Views.Dialogs;
using FendeTor.Views.Pages.ConfigurationPage;

namespace FendeTor.Views.Pages.SelectAIEnvPage
{
    /// <summary>
    /// SelectAIEnvPageView.xaml 的交互逻辑
    /// </summary>

    public partial class SelectAIEnvPageView : UserControl
    {
        public SelectAIEnvPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new SelectAIEnvPageViewModel(wizardViewModel);
            InitializeComponent();
            setStyle();
        }

        public void setStyle()
        {

            // Non-zh cultures get light 12-unit text with a 16-unit line height on the description
            // and warning blocks.
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
            {

            }
            else
            {
                Description.FontWeight = FontWeights.Light;
                Description.FontSize = 12;
                Description.LineHeight = 16;
                Warning.FontWeight = FontWeights.Light;
                Warning.FontSize = 12;
                Warning.LineHeight = 16;
            }

        }

        private void RadioButton1_Checked(object sender, RoutedEventArgs e)
        {

        }


    }

    public class SelectAIEnvPageViewModel : PageViewModel
    {
        /// <summary>
        /// Fixed strings, unlike the NVIDIA, ROCm and iGPU values, which the constructor can
        /// overwrite.
        /// </summary>
        public string AI_ENV_CPU { get { return "3"; } }

        public string AI_ENV_NO_AI { get { return "4"; } }

        private WixVariableHelper AI_ENV_Helper;
        private WixVariableHelper AI_INFERENCE_Helper;
        private WixVariableHelper NPU_Helper;
        private WixVariableHelper WixBundleName_Helper;

        public string DeviceTypeName
        {
            get
            {
                return _isLaptop ? i18n.SelectAIEnvPage_Laptop :  i18n.SelectAIEnvPage_Desktop;

            }
        }

        public System.Windows.Input.ICommand AI_ENV { get; }
        public string Log { get; set; } = "test";

        public string AI_ENV_NVIDIA { get; private set; } = "9";
        public string AI_ENV_ROCm { get; private set; } = "10";

        public string AI_ENV_iGPU { get; set; } = "0";

        /// <summary>
        /// Last value passed to SetAIEnv, compared as a string with AI_ENV_NVIDIA.
        /// </summary>
        private string _AI_ENV = string.Empty;

        // 是否是NVIDIA显卡
        public bool IsNVIDIA { get; set; } = false;
        // 是否是AMD显卡
        public bool IsAMD { get; set; } = false;
        public bool IsCPU { get; set; } = false;
        public bool IsiGPU { get; set; } = false;

        bool _isLaptop = false;

        /// <summary>
        /// Null until the NVIDIA option is first chosen. The nvidia-smi result is then cached for
        /// the life of the view model.
        /// </summary>
        bool? _checkNVIDIADriverVersion = null;

        public SelectAIEnvPageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = true;

            // Starts disabled, so next stays off until SetAIEnv runs.
            CanGoToNextPage = false;
            var gpuInfo = LaptopDetector.DetectGPU();
            if (gpuInfo.Type == LaptopDetector.DeviceType.Laptop) _isLaptop = true;

            WizardViewModel.Instance.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "_isLaptop = " + _isLaptop.ToString());
            // 检查CPU
            IsCPU = CheckCPU();

            // 跳过所有环境检查
            string npuVendor = "None";
            // With all checks skipped, both NVIDIA and AMD are flagged and iGPU is not. The option
            // values depend only on laptop versus desktop (11/12 versus 9/10), and the NPU vendor
            // stays None.
            if (WixBootstrapper.SkipAllCheck)
            {
                IsNVIDIA = true;
                IsAMD = true;
                IsiGPU = false;
                AI_ENV_NVIDIA = _isLaptop ? "11" : "9";
                AI_ENV_ROCm = _isLaptop ? "12" : "10";
            }
            else
            {
                // Otherwise every flag and option value, plus the NPU vendor, comes from the rules
                // evaluation, and its log text is written at Verbose level.
                var outcome = AiCapacityRules.Evaluate(DeviceDetecter.Instance, _isLaptop);
                wizardViewModel.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, outcome.Log);
                IsNVIDIA = outcome.HasNvidia;
                AI_ENV_NVIDIA = outcome.NvidiaValue;
                IsAMD = outcome.HasAmd;
                AI_ENV_ROCm = outcome.AmdValue;
                IsiGPU = outcome.HasIgpu;
                AI_ENV_iGPU = outcome.IgpuValue;
                npuVendor = outcome.NpuVendor;
            }

            Log = DeviceDetecter.Instance.ToString();
            wizardViewModel.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, Log);
            // Log is an auto-property, so the change is announced by hand for bindings.
            OnPropertyChanged("Log");

            AI_ENV_Helper = new Views.Pages.ConfigurationPage.WixVariableHelper(wizardViewModel.Bootstrapper, "AI_ENV", s => s);
            AI_INFERENCE_Helper = new Views.Pages.ConfigurationPage.WixVariableHelper(wizardViewModel.Bootstrapper, "AI_INFERENCE", s => s);
            NPU_Helper = new Views.Pages.ConfigurationPage.WixVariableHelper(wizardViewModel.Bootstrapper, "NPU", s => s);
            WixBundleName_Helper = new Views.Pages.ConfigurationPage.WixVariableHelper(wizardViewModel.Bootstrapper, "WixBundleName", s => s);
            // The command parameter is cast with as, so a non-string parameter reaches SetAIEnv as
            // null.
            AI_ENV = new SimpleCommand(o => SetAIEnv(o as string), _ => true);

            // Written once at construction: None when checks are skipped, otherwise the detected
            // vendor.
            NPU_Helper.Set(npuVendor);
        }

        public void SetAIEnv(string value)
        {
            _AI_ENV = value;
            AI_ENV_Helper.Set(value);
            // Values that are not integers, or not defined in DeviceDetecter.AI_ENV, still set
            // AI_ENV but leave AI_INFERENCE unchanged.
            if (int.TryParse(value, out int ai) && Enum.IsDefined(typeof(DeviceDetecter.AI_ENV), ai))// 确保 value 是在 AI_ENV 中定义的枚举值
            {
                string inference = AiCapacityRules.InferenceFor(DeviceDetecter.Instance, (DeviceDetecter.AI_ENV)ai, out string logWhy);
                AI_INFERENCE_Helper.Set(inference);
                WizardViewModel.Instance.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, logWhy);
            }
            WizardViewModel.Instance.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "SetAIEnv " + value);

            if (_AI_ENV == AI_ENV_NVIDIA)
            {
                if (_checkNVIDIADriverVersion == null)
                _checkNVIDIADriverVersion = checkNVIDIADriverVersion();
                // A too-old or unreadable driver keeps next disabled and shows a dialog titled
                // with the bundle name. Because the result is cached, choosing NVIDIA again shows
                // the dialog again without rerunning nvidia-smi.
                CanGoToNextPage = (bool)_checkNVIDIADriverVersion;
                if (!(bool)_checkNVIDIADriverVersion)
                    CustomDialog.Show(WixBootstrapper.RootView, string.Format(i18n.Wizard_GPUDriver_TooOld), WixBundleName_Helper.Get(), DialogButtonType.OK, DialogIconType.None);
            }
            else
            {
                // Any other choice enables next, including after an earlier failed NVIDIA choice.
                CanGoToNextPage = true;
            }
 
        }
        /// <summary>
        /// CheckAMD and CheckNVIDIA return true without detection when checks are skipped.
        /// Otherwise they log the detector's info text at Verbose level.
        /// </summary>
        public static bool CheckAMD()
        {
            if (WixBootstrapper.SkipAllCheck) return true;

            bool result = DeviceDetecter.Instance.CheckGPU_AMD(out string info);
            WizardViewModel.Instance.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, info);

            return result;
        }
        public static bool CheckNVIDIA()
        {
            if (WixBootstrapper.SkipAllCheck) return true;

            bool result = DeviceDetecter.Instance.CheckGPU_NVIDIA(out string info);
            WizardViewModel.Instance.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, info);

            return result;
        }
        private static bool checkNVIDIADriverVersion()
        {
            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = @"C:\\Windows\\Sysnative\\nvidia-smi.exe",
                Arguments = "",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                // 启动进程
                process.Start();

                // 读取输出结果
                string output = process.StandardOutput.ReadToEnd();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                process.WaitForExit();

                // 打印输出结果
                Console.WriteLine("nvidia-smi Output:");
                Console.WriteLine(output);

                // 提取 CUDA Version
                var match = System.Text.RegularExpressions.Regex.Match(output, @"NVIDIA-SMI\s+(\d+\.\d+)");
                if (match.Success)
                {
                    string cudaVersion = match.Groups[1].Value;
                    Console.WriteLine("Extracted CUDA Version: " + cudaVersion); // 输出提取的版本号

                    // NVIDIA 安装包要求的最低版 NVIDIA 驱动程序为 572.61
                    var leastDriverVersion = new Version("572.61");
                    var currentDriverVersion = new Version(cudaVersion);
                    // Components compare as integers, so 576.02 passes while 572.16 fails because
                    // 16 is below 61.
                    return currentDriverVersion >= leastDriverVersion;
                }
                else
                {
                    Console.WriteLine("CUDA Version not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error running nvidia-smi: " + ex.Message);               
            }
            // A launch error, any other exception or no match all count as too old.
            return false;
        }
        static bool CheckCPU()
        {
            if (WixBootstrapper.SkipAllCheck) return true;

            return DeviceDetecter.Instance.CheckCPU();
        }
        static string GetWmi(string wmiClass, string property)
        {
            // Builds a WQL query from the arguments and returns the first object's property as
            // text, or null when there are no results or the property is null.
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
            {
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                        return mo[property]?.ToString();
                }
            }
            return null;
        }
        static string GetCpuName()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Name from Win32_Processor"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Name of the first processor WMI reports, or an empty string when there is
                    // none or the name is null.
                    return obj["Name"]?.ToString() ?? "";
                }
            }
            return "";
        }

        static List<string> _AMD_GPU_List = new List<string> {
            "AI PRO R9700",
            "RX 9070 XT",
            "RX 9070",
            "RX 9060 XT",
            "RX 7900 XTX",
            "PRO W7900"
        };
    }
}
