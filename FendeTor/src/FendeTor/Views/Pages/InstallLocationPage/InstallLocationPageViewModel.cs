/*
 * Backs the wizard page where the user picks the drive to install on. On construction a disk
 * check, fed by Bundle variables and by the static DeviceIoControl probes here (seek penalty and
 * bus type), decides which drives qualify. Only eligible drives become options, listed after a
 * placeholder option that has no root. Choosing a drive derives the install folder, writes it to
 * the InstallDestination variable through the helper, logs it, then refreshes the preview and
 * whether Next is enabled. Page texts follow the UI culture, and the warning and ineligible-drive
 * texts come from the check result.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using SellaNo.Shared;
using FendeTor.Views;
using FendeTor.Views.Pages.ConfigurationPage;

namespace FendeTor.Views.Pages.InstallLocationPage
{
    // 安裝位置選擇頁面
    public class InstallLocationPageViewModel : PageViewModel
    {
        /// <summary>
        /// Reads and writes the Bundle variable InstallDestination; every computed path goes
        /// through it, and the preview reads it back.
        /// </summary>
        private readonly WixVariableHelper installFolderHelper;
        /// <summary>
        /// Relative part of the 64-bit Program Files path plus the app folder, used only when C:\
        /// is chosen; every other drive uses the fixed relative path in the next field.
        /// </summary>
        private readonly string installPathSuffix_for_c;
        private readonly string installPathSuffix_for_not_c;

        /// <summary>
        /// Null only until the constructor assigns it; afterwards it is either the placeholder
        /// (Root null) or a real drive.
        /// </summary>
        private DriveOption selectedDrive;
        private string validationMessage;
        private bool hasValidationMessage;

        /// <summary>
        /// Win32 values passed to CreateFile and DeviceIoControl below; the share flags let the
        /// device be opened while others already hold it open.
        /// </summary>
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int OPEN_EXISTING = 3;

        /// <summary>
        /// Only the two property ids used here: the device descriptor for the bus-type probe and
        /// the seek-penalty descriptor for the SSD probes.
        /// </summary>
        private enum STORAGE_PROPERTY_ID
        {
            StorageDeviceProperty = 0,
            StorageDeviceSeekPenaltyProperty = 7
        }

        private enum STORAGE_QUERY_TYPE
        {
            PropertyStandardQuery = 0
        }

        /// <summary>
        /// Input block for the property query; AdditionalParameters is a one-byte inline array, so
        /// the marshalled size includes that trailing byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY
        {
            public STORAGE_PROPERTY_ID PropertyId;
            public STORAGE_QUERY_TYPE QueryType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] AdditionalParameters;
        }

        /// <summary>
        /// Output of the seek-penalty query; IncursSeekPenalty is marshalled as a single byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_SEEK_PENALTY_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            [MarshalAs(UnmanagedType.U1)]
            public bool IncursSeekPenalty;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            out DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped
        );

        /// <summary>
        /// Second binding of the same entry point that takes a raw byte buffer, so ProbeBusType can
        /// read the variable-length device descriptor by offset.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControlBytes(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            byte[] lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped
        );

        // STORAGE_BUS_TYPE index -> 名稱。超出範圍時顯示通用 "Bus<N>"。
        private static readonly string[] BusTypeNames = new[] {
            "Unknown", "Scsi", "Atapi", "Ata", "1394", "Ssa", "Fibre", "Usb", "RAID", "iScsi",
            "Sas", "Sata", "Sd", "Mmc", "Virtual", "FileBackedVirtual", "Spaces", "Nvme", "SCM", "Ufs"
        };

        // STORAGE_DEVICE_DESCRIPTOR：Version(4)@+0 Size(4)@+4 DeviceType(1)@+8
        // RemovableMedia@+10 BusType(DWORD)@+28。
        // 回 (BusType 顯示名, RemovableMedia)；查詢失敗回 null。
        public static Tuple<string, bool> ProbeBusType(string driveLetter)
        {
            // A root such as C:\ becomes \\.\C:, the volume's device path; without trimming, the
            // path would name the root directory rather than the volume.
            string devicePath = @"\\.\" + driveLetter.TrimEnd('\\');
            // Desired access 0 asks for no read or write rights, only a handle the property query
            // can use; any open failure yields null.
            using (SafeFileHandle handle = CreateFile(devicePath, 0, (uint)(FILE_SHARE_READ | FILE_SHARE_WRITE), IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }
                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty,
                    QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
                    AdditionalParameters = new byte[1]
                };
                // 1024 bytes leaves room for the descriptor's variable-length tail; only fixed
                // header offsets are read.
                byte[] outBuffer = new byte[1024];
                bool result = DeviceIoControlBytes(
                    handle,
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    ref query,
                    Marshal.SizeOf(query),
                    outBuffer,
                    outBuffer.Length,
                    out int bytesReturned,
                    IntPtr.Zero
                );
                // BusType occupies bytes 28 to 31, so a reply shorter than 32 bytes cannot hold
                // it.
                if (!result || bytesReturned < 32)
                {
                    return null;
                }
                int busType = BitConverter.ToInt32(outBuffer, 28);
                // Example: 17 maps to Nvme; 25 lies past the table and becomes Bus25; a negative
                // value also takes the Bus form.
                string busName = (busType >= 0 && busType < BusTypeNames.Length) ? BusTypeNames[busType] : ("Bus" + busType);
                bool removable = outBuffer[10] != 0;
                return Tuple.Create(busName, removable);
            }
        }

        /// <summary>
        /// Two-state form of ProbeSsd: an open or query failure reads as not SSD, so a caller
        /// cannot tell a failure from a disk with seek penalty.
        /// </summary>
        public static bool IsDriveSSD(string driveLetter)
        {
            string devicePath = @"\\.\" + driveLetter.TrimEnd('\\');

            using (SafeFileHandle handle = CreateFile(devicePath, 0, (uint)(FILE_SHARE_READ | FILE_SHARE_WRITE), IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return false;
                }

                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty,
                    QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
                    AdditionalParameters = new byte[1]
                };

                DEVICE_SEEK_PENALTY_DESCRIPTOR desc;
                bool result = DeviceIoControl(
                    handle,
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    ref query,
                    Marshal.SizeOf(query),
                    out desc,
                    Marshal.SizeOf<DEVICE_SEEK_PENALTY_DESCRIPTOR>(),
                    out int bytesReturned,
                    IntPtr.Zero
                );

                if (!result)
                {
                    return false;
                }

                return !desc.IncursSeekPenalty; // 不存在尋道延遲，為 SSD
            }
        }

        // 與 IsDriveSSD 同一次 IOCTL 的三態判定；查詢失敗是 null。
        public static bool? ProbeSsd(string driveLetter)
        {
            string devicePath = @"\\.\" + driveLetter.TrimEnd('\\');

            using (SafeFileHandle handle = CreateFile(devicePath, 0, (uint)(FILE_SHARE_READ | FILE_SHARE_WRITE), IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }

                var query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty,
                    QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
                    AdditionalParameters = new byte[1]
                };

                bool result = DeviceIoControl(
                    handle,
                    IOCTL_STORAGE_QUERY_PROPERTY,
                    ref query,
                    Marshal.SizeOf(query),
                    out DEVICE_SEEK_PENALTY_DESCRIPTOR desc,
                    Marshal.SizeOf(typeof(DEVICE_SEEK_PENALTY_DESCRIPTOR)),
                    out int bytesReturned,
                    IntPtr.Zero
                );

                if (!result)
                {
                    return null;
                }

                // True means no seek penalty was reported; the null returns above keep an unknown
                // answer apart from false.
                return !desc.IncursSeekPenalty;
            }
        }

        // 取得 Program Files (x64) 路徑（即使從 32-bit 也能取得 64-bit 路徑）
        public static string GetProgramFilesX64Path()
        {
            // 如果是 64-bit 作業系統，使用 ProgramW6432 環境變數取得 64-bit Program Files
            if (Environment.Is64BitOperatingSystem)
            {
                // Also falls through to the folder lookup when this variable is missing or empty
                // on a 64-bit OS.
                string programFilesX64 = Environment.GetEnvironmentVariable("ProgramW6432");
                if (!string.IsNullOrEmpty(programFilesX64))
                {
                    return programFilesX64;
                }
            }

            // 32-bit 作業系統直接使用 ProgramFiles
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public InstallLocationPageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = true;

            // Must exist before SelectedDrive is assigned below, because the setter writes the
            // path through it.
            installFolderHelper = new WixVariableHelper(
                this.WizardViewModel.Bootstrapper,
                "InstallDestination",
                PathWrapper);

            // The Bundle name only feeds the page texts; the install paths use fixed folder names.
            var productName = this.WizardViewModel.Bootstrapper.BundleName ?? "darlin";
            // Example: if ProgramW6432 is C:\Program Files, the suffix is Program Files\ plus the
            // app folder, later re-rooted on C:\.
            installPathSuffix_for_c = ExtractSuffix(Path.Combine(GetProgramFilesX64Path(), "Corvane.ai"));
            installPathSuffix_for_not_c = Path.Combine("CorvaneApp", "Corvane.ai");

            var localizedContent = GetLocalizedContent(productName);
            PageDescription = localizedContent.Description;
            DriveLabel = localizedContent.DriveLabel;
            NoteLine1 = localizedContent.NoteLine1;
            NoteLine2 = localizedContent.NoteLine2;

            // Also fills the warning and ineligible-drive texts as a side effect.
            var drives = ReadDrives();
            AvailableDrives = new ObservableCollection<DriveOption>(drives);
            // The placeholder with no root goes first, so index 0 is never a real drive.
            AvailableDrives.Insert(0, new DriveOption(i18n.InstallLocationPage_Drive));

            // A single eligible drive is preselected; with zero or several, the placeholder shows
            // and Next stays disabled until the user picks. Assigning through the setter runs
            // UpdateInstallDestination.
            SelectedDrive = drives.Count == 1 ? drives[0] : AvailableDrives.First();
            // Sets CanGoToNextPage for the initial selection.
            UpdateSelectionState();
        }

        public ObservableCollection<DriveOption> AvailableDrives { get; }

        public DriveOption SelectedDrive
        {
            get => selectedDrive;
            set
            {
                // Reference comparison: reassigning the same option does nothing, which also ends
                // the recursion when UpdateInstallDestination falls back to the placeholder.
                if (!ReferenceEquals(selectedDrive, value))
                {
                    selectedDrive = value;
                    OnPropertyChanged(nameof(SelectedDrive));
                    UpdateInstallDestination();
                }
            }
        }

        public string PageDescription { get; }

        public string DriveLabel { get; }

        public string NoteLine1 { get; }

        public string NoteLine2 { get; }

        /// <summary>
        /// Reads the variable back on every get instead of caching, so it shows whatever was last
        /// written there.
        /// </summary>
        public string InstallDestinationPreview => this.installFolderHelper.Get();

        public string WarningMessage { get; private set; }

        public bool HasWarningMessage { get; private set; }

        public string IneligibleDrivesText { get; private set; }

        public bool HasIneligibleDrives { get; private set; }

        public string ValidationMessage
        {
            get => validationMessage;
            private set
            {
                if (validationMessage != value)
                {
                    validationMessage = value;
                    // Updated before the ValidationMessage notification; null, empty or whitespace
                    // all count as no message.
                    HasValidationMessage = !string.IsNullOrWhiteSpace(value);
                    OnPropertyChanged(nameof(ValidationMessage));
                }
            }
        }

        public bool HasValidationMessage
        {
            get => hasValidationMessage;
            private set
            {
                if (hasValidationMessage != value)
                {
                    hasValidationMessage = value;
                    OnPropertyChanged(nameof(HasValidationMessage));
                }
            }
        }


        /// <summary>
        /// Drops the root and any leading separators. Example: C:\Program Files\X gives Program
        /// Files\X; null, whitespace or a path with no root gives an empty string.
        /// </summary>
        private static string ExtractSuffix(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return string.Empty;
            }

            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
            {
                return string.Empty;
            }
            var rest = fullPath.Substring(root.Length);
            return rest.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // 列出可安裝的磁碟。
        // 過濾門檻由 DiskSpaceCheck 依 Bundle 變數 DiskSizeCache / DiskSizeInstallDestination / DiskSizeInstallDestinationCuda / DiskSizeInstallDestinationRocm 與 AI_ENV 決定。
        private List<DriveOption> ReadDrives()
        {
            var drives = new List<DriveOption>();
            var engine = WizardViewModel.Instance.Bootstrapper.Engine;
            // A missing Bundle variable reads as an empty string.
            Func<string, string> variable = name => engine.StringVariables.Contains(name) ? engine.StringVariables[name] : "";

            var thresholds = DiskSpaceCheck.ResolveThresholds(
                variable("DiskSizeCache"), variable("DiskSizeInstallDestination"), variable("DiskSizeInstallDestinationCuda"), variable("DiskSizeInstallDestinationRocm"),
                DiskSpaceCheck.TierForAiEnv(engine.StringVariables["AI_ENV"]),
                "AI_ENV " + engine.StringVariables["AI_ENV"]);
            // Strips the check's own "Disk space check: " prefix so each line carries only the
            // page prefix; e.g. "Disk space check: D:\ ok" is logged as "Install location page:
            // D:\ ok".
            Action<string> log = line => engine.Log(LogLevel.Standard, "Install location page: " + (line != null && line.StartsWith("Disk space check: ", StringComparison.Ordinal) ? line.Substring("Disk space check: ".Length) : line));
            // The two probes are passed in as callbacks; the check sets each drive's Reason from
            // them and the thresholds.
            var result = DiskSpaceCheck.Check(thresholds, ProbeSsd, ProbeBusType, log);

            foreach (var drive in result.Drives)
            {
                // Only eligible drives become options; the rest appear only in the
                // ineligible-drives text.
                if (drive.Reason == DiskDriveReason.Eligible)
                {
                    drives.Add(new DriveOption(drive.Name, DiskSpaceCheck.OptionLabel(i18n.InstallLocationPage_DriveOption, drive)));
                }
            }

            var texts = DiskSpaceCheck.BuildPageTexts(
                result,
                i18n.InstallLocationPage_Warning_Message,
                i18n.InstallLocationPage_Ineligible_Title,
                i18n.InstallLocationPage_NoEligible,
                i18n.InstallLocationPage_Ineligible_NotSsd,
                i18n.InstallLocationPage_Ineligible_SpaceShort,
                i18n.InstallLocationPage_Ineligible_ProbeFailed,
                i18n.InstallLocationPage_Ineligible_Removable);
            IneligibleDrivesText = texts.List;
            HasIneligibleDrives = texts.HasList;
            WarningMessage = texts.Note;
            HasWarningMessage = texts.HasNote;

            // Example: options=C:\,D:\ notSelectable=1, or options=(none) when nothing qualified.
            log("options=" + (drives.Count == 0 ? "(none)" : string.Join(",", drives.Select(o => o.Root))) + " notSelectable=" + result.Drives.Count(d => d.Reason != DiskDriveReason.Eligible));
            return drives;
        }

        // 重新計算安裝路徑
        private void UpdateInstallDestination()
        {
            // With the placeholder or null selected, falls back to the first option, which is the
            // placeholder; the setter then sees the same reference and stops, so
            // InstallDestination is not rewritten and keeps its last value.
            if (this.selectedDrive?.Root == null)
            {
                this.SelectedDrive = this.AvailableDrives.FirstOrDefault();
            }
            else
            {
                string resultStr = "";
                // Exact, case-sensitive match: only C:\ gets the Program Files location. Example:
                // D:\ yields D:\ plus the fixed relative folder.
                if (selectedDrive.Root == @"C:\") {
                    resultStr = CombineDriveWithSuffix(this.selectedDrive.Root, installPathSuffix_for_c);
                } else
                {
                    resultStr = CombineDriveWithSuffix(this.selectedDrive.Root, installPathSuffix_for_not_c);
                }
                installFolderHelper.Set(resultStr);
                FendeTor.Views.WizardViewModel.Instance.Bootstrapper.Engine.Log(LogLevel.Standard, "Install location page: selected " + this.selectedDrive.Root + " -> " + resultStr);
            }
            // Raised in both branches so the preview rereads the variable.
            OnPropertyChanged(nameof(InstallDestinationPreview));
            UpdateSelectionState();
        }


        /// <summary>
        /// Next is enabled only when a real drive (non-null Root) is selected.
        /// </summary>
        private void UpdateSelectionState()
        {
            if (this.selectedDrive?.Root == null)
            {
                CanGoToNextPage = false;
                return;
            }

            CanGoToNextPage = true;
        }

        private string PathWrapper(string s)
        {
            // No transformation needed - the variable stores the full path
            return s;
        }

        /// <summary>
        /// If either part is blank, the other is returned unchanged. The suffix has no leading
        /// separator after ExtractSuffix, so Path.Combine appends it instead of replacing the root:
        /// C:\ and Program Files\X give C:\Program Files\X.
        /// </summary>
        private static string CombineDriveWithSuffix(string root, string suffix)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return suffix;
            }

            if (string.IsNullOrWhiteSpace(suffix))
            {
                return root;
            }

            return Path.Combine(root, suffix);
        }

        private static LocalizedText GetLocalizedContent(string productName)
        {
            string currentCulture = CultureInfo.CurrentUICulture.Name;

            // zh-TW must be tested before the broader zh prefix, or it would get the other Chinese
            // text; every other zh culture uses the next block.
            if (currentCulture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase))
            {
                return new LocalizedText(
                    $"請選擇磁碟以儲存 {productName} 的完整應用程式：",
                    "磁碟位置",
                    $"* 選擇後，{productName} 的安裝、數據與更新都將於此磁碟位置進行，請確保磁碟空間與安全。",
                    $"* 若選單中無法找到欲安裝的磁碟位置，表示該磁碟位置不適合安裝 {productName}。",
                    "請先選擇磁碟位置。");
            }

            if (currentCulture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return new LocalizedText(
                    $"请选择磁盘以存储 {productName} 的完整应用程序：",
                    "磁盘位置",
                    $"* 选择后，{productName} 的安装、数据与更新都会在此磁盘位置进行，请确认磁盘空间与安全性。",
                    $"* 如果列表中找不到想安装的磁盘位置，表示该磁盘位置不适合安装 {productName}。",
                    "请先选择磁盘位置。");
            }

            if (currentCulture.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
            {
                return new LocalizedText(
                    $"{productName} を保存するドライブを選択してください。",
                    "ドライブ",
                    $"* ドライブを選択すると、{productName} のインストール、データ、更新はすべてこのドライブで実行されます。十分な空き容量と安全性をご確認ください。",
                    $"* リストに希望のドライブが表示されない場合、そのドライブは {productName} のインストールに適していない可能性があります。",
                    "ドライブを選択してください。");
            }

            // Any culture not matched above falls back to English.
            return new LocalizedText(
                $"Select the drive that will store {productName}:",
                "Drive",
                $"* After selecting a drive, all installation files, data, and updates for {productName} will be stored there. Please ensure the drive has enough free space and is secure.",
                $"* If the desired drive is not listed, it may not be suitable for installing {productName}.",
                "Please select a drive before continuing.");
        }

        /// <summary>
        /// A null Root marks the placeholder; code here tests Root, not the instance, to tell it
        /// apart from a real drive.
        /// </summary>
        public sealed class DriveOption
        {
            public DriveOption(string root, string displayName)
            {
                this.Root = root;
                this.DisplayName = displayName;
            }

            public DriveOption(string displayName)
            {
                this.Root = null;
                this.DisplayName = displayName;
            }

            public string Root { get; }

            public string DisplayName { get; }

            /// <summary>
            /// Gives the text shown when a control renders the option directly.
            /// </summary>
            public override string ToString() => this.DisplayName;
        }

        private readonly struct LocalizedText
        {
            public LocalizedText(
                string description,
                string driveLabel,
                string noteLine1,
                string noteLine2,
                string validationMessage)
            {
                Description = description;
                DriveLabel = driveLabel;
                NoteLine1 = noteLine1;
                NoteLine2 = noteLine2;
                ValidationMessage = validationMessage;
            }

            public string Description { get; }

            public string DriveLabel { get; }

            public string NoteLine1 { get; }

            public string NoteLine2 { get; }

            public string ValidationMessage { get; }
        }
    }
}
