#pragma warning disable 1591

namespace FendeTor {
    /// <summary>
    ///   強型別資源類別，用於查閱當地語系化字串，等等。
    /// </summary>
    // 這個類別是自動產生的，利用類似 ResGen 或 Visual Studio 的工具。
    // 若要加入或移除成員，請編輯 .ResX 檔，然後重新執行 ResGen
    // (利用 /str 選項)，或重建 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class i18n {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal i18n() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取過 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FendeTor.i18n", typeof(i18n).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   覆寫目前執行緒的 CurrentUICulture 屬性，對所有
        ///   使用這個強型別資源類別的資源查閱執行覆寫。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo is checking your computer for new updates, please wait... 的當地語系化字串。
        /// </summary>
        public static string BootrapperUpdateCheckPage_CheckingForUpdatesMessage {
            get {
                return ResourceManager.GetString("BootrapperUpdateCheckPage_CheckingForUpdatesMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Checking for Updates... 的當地語系化字串。
        /// </summary>
        public static string BootrapperUpdateCheckPage_CheckingForUpdatesMessage1 {
            get {
                return ResourceManager.GetString("BootrapperUpdateCheckPage_CheckingForUpdatesMessage1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 {0} (code: {1}) has encountered an unrecoverable error during installation. For more information, please check the installation log.  Error message: 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_InstallErrorMessage {
            get {
                return ResourceManager.GetString("BootstrapperManager_InstallErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation Error 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_InstallErrorMessageTitle {
            get {
                return ResourceManager.GetString("BootstrapperManager_InstallErrorMessageTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 A newer version of This Program has been detected on your computer.  Installed version: {0}  Installer version: {1}  Please download the latest version of this program and try again.  Do you want to launch the web browser to download the latest version? 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_NewerVersionInstalledMessage {
            get {
                return ResourceManager.GetString("BootstrapperManager_NewerVersionInstalledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Newer Version Installed 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_NewerVersionInstalledTitle {
            get {
                return ResourceManager.GetString("BootstrapperManager_NewerVersionInstalledTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 An even older version of this program has been installed. This version of the installer cannot uninstall it. The older version is:
        ///
        ///{0}
        ///
        ///Please download and run the installer from 
        ///{1} .
        ///
        ///Install anyway? 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_OlderVersionInstalledMessage {
            get {
                return ResourceManager.GetString("BootstrapperManager_OlderVersionInstalledMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This program has encountered a fatal error during uninstall. Error message: 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_UninstallErrorMessage {
            get {
                return ResourceManager.GetString("BootstrapperManager_UninstallErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstall Error 的當地語系化字串。
        /// </summary>
        public static string BootstrapperManager_UninstallErrorMessageTitle {
            get {
                return ResourceManager.GetString("BootstrapperManager_UninstallErrorMessageTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Download New Installer 的當地語系化字串。
        /// </summary>
        public static string BootstrapperUpdateAvailablePage_DownloadNewInstallerButtonText {
            get {
                return ResourceManager.GetString("BootstrapperUpdateAvailablePage_DownloadNewInstallerButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 A new installer for SellaNo is available. Please download this installer to get the latest version. 的當地語系化字串。
        /// </summary>
        public static string BootstrapperUpdateAvailablePage_NewInstallerAvailableMessage {
            get {
                return ResourceManager.GetString("BootstrapperUpdateAvailablePage_NewInstallerAvailableMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please wait till the installation has completed operations before trying to stop the installation. 的當地語系化字串。
        /// </summary>
        public static string CancelAlreadyInProgressMessageBoxBody {
            get {
                return ResourceManager.GetString("CancelAlreadyInProgressMessageBoxBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Stopping Installation Already In Progress 的當地語系化字串。
        /// </summary>
        public static string CancelAlreadyInProgressMessageBoxTitle {
            get {
                return ResourceManager.GetString("CancelAlreadyInProgressMessageBoxTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 During installation, canceling will revert all changes made.
        ///Thank you for your interest in SellaNo, please come back soon.
        ///
        ///Are you sure you want to cancel? 的當地語系化字串。
        /// </summary>
        public static string CancelDialogBody {
            get {
                return ResourceManager.GetString("CancelDialogBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Cancel? 的當地語系化字串。
        /// </summary>
        public static string CancelDialogTitle {
            get {
                return ResourceManager.GetString("CancelDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please wait until the installer has finished to proceed. 的當地語系化字串。
        /// </summary>
        public static string CancelUnavailableMessageBoxBody {
            get {
                return ResourceManager.GetString("CancelUnavailableMessageBoxBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Stopping Is Currently Unavailable 的當地語系化字串。
        /// </summary>
        public static string CancelUnavailableMessageBoxTitle {
            get {
                return ResourceManager.GetString("CancelUnavailableMessageBoxTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Confirm 的當地語系化字串。
        /// </summary>
        public static string ConfirmButtonText {
            get {
                return ResourceManager.GetString("ConfirmButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Encountered an error while installing NVIDIA® CUDA®, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_CudaInstallError {
            get {
                return ResourceManager.GetString("FinishErrorPage_CudaInstallError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation has been stopped as expected, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorCanceled {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorCanceled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Connection Error. Please check your connection and try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorConnectionError {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Encountered an error while downloading the installation file, please check your network connection and try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorCouldntDownloadInstallPackages {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorCouldntDownloadInstallPackages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation file could not be retrieved, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorCouldntRetrieveInstallPackages {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorCouldntRetrieveInstallPackages", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation has been stopped by pressing Ctrl+C, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorCTRLC {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorCTRLC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 A problem occurred during the process, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorUnknown {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Windows features are disabled. Anti-virus, security policy, or another app turned one off. Restore the feature and rerun setup.
        ///
        /// 正在執行的功能
        /// {0} 開機時被防毒、資安原則或其他元件停用了 請直接重新反安裝，並重開機
        ///
        /// 如果仍持續失敗：請聯絡 {1}: {2}
        ///
        ///P.S.EDR/AV 有時會把 Bolt 當成來安裝包。 如果還是失敗，你可以在防毒裡逐步都加信任（重開機）：
        ///
        /// \SellaNo\runtime\podman.exe
        ///\SellaNo\runtime\gvproxy.exe
        ///\SellaNo\runtime\qemu-img.exe
        ///\SellaNo\agent\packages\bolt-installer-*\bolt-installer.exe
        ///\SellaNo\agent\packages\bolt-installer-*\bolt.exe
        ///\SellaNo\agent\packages\bolt-installer-*\SellaNo\rootfs\dependency\*
        ///\SellaNo\agent\packages\bolt-installer-*\SellaNo\rootfs\app\* 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FinishErrorServiceDisabled {
            get {
                return ResourceManager.GetString("FinishErrorPage_FinishErrorServiceDisabled", resourceCulture);
            }
        }
        
        public static string FinishErrorPage_ServiceDisabledByCommand {
            get {
                return ResourceManager.GetString("FinishErrorPage_ServiceDisabledByCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 ⚠ Reminder: Install your display card driver software. If the software is not installed, you will not be able to use the GPU acceleration feature of SellaNo. Download link: 的當地語系化字串。
        /// </summary>
        public static string Wizard_FaqCenterButtonText {
            get {
                return ResourceManager.GetString("Wizard_FaqCenterButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Error code: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_ErrorCodeLabel {
            get {
                return ResourceManager.GetString("FinishErrorPage_ErrorCodeLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Copy code 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_CopyErrorCode {
            get {
                return ResourceManager.GetString("FinishErrorPage_CopyErrorCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Couldn’t copy the code. You can select the code text and copy it manually. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_ErrorCodeCopyFailed {
            get {
                return ResourceManager.GetString("FinishErrorPage_ErrorCodeCopyFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Include this code when asking for help on Discord or X. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_ErrorCodeHint {
            get {
                return ResourceManager.GetString("FinishErrorPage_ErrorCodeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Windows features are damaged. Run the recovery below, restart your computer, then retry. If it still fails, contact the community. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_ComponentStoreCorrupt {
            get {
                return ResourceManager.GetString("FinishErrorPage_ComponentStoreCorrupt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Recovery finished. Restart your computer, then close this window and retry. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FixCommandDone {
            get {
                return ResourceManager.GetString("FinishErrorPage_FixCommandDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Recovery was cancelled. Nothing changed. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_FixCommandCancelled {
            get {
                return ResourceManager.GetString("FinishErrorPage_FixCommandCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Copy the recovery command 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_CopyCommand {
            get {
                return ResourceManager.GetString("FinishErrorPage_CopyCommand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Command copied. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_CommandCopied {
            get {
                return ResourceManager.GetString("FinishErrorPage_CommandCopied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Couldn't copy the command. You can select the command text and copy it manually. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_CommandCopyFailed {
            get {
                return ResourceManager.GetString("FinishErrorPage_CommandCopyFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 expected, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_ServiceDisabledUnknown {
            get {
                return ResourceManager.GetString("FinishErrorPage_ServiceDisabledUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Discord GoogleMap FaceBook YouTube linkedin 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_InstallReceivedMessage {
            get {
                return ResourceManager.GetString("FinishErrorPage_InstallReceivedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Reset failed. Use the Copy button to copy all commands, then paste and run them in Command Prompt or PowerShell: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_PodmanRecoveryFailed {
            get {
                return ResourceManager.GetString("FinishErrorPage_PodmanRecoveryFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Some components were installed, but the SellaNo backend did not start. First make sure Windows has no pending restart, then retry installation. If the same code appears again, copy this code for help: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltWslNotReady {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltWslNotReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Some components were installed, but the SellaNo backend package was not installed. Retry installation; if the same code appears again, copy this code for help: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltPodmanMissing {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltPodmanMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Some components were installed, but virtualization is off. Restart your computer and retry installation; if the same code appears again, copy this code for help: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltHypervisorOff {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltHypervisorOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Some components were installed, but the backend failed to prepare on first start. Turn off extra network security software and retry installation; if the same code appears again, copy this code for help: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltMachineInitFailed {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltMachineInitFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Some components were installed, but startup was interrupted and the environment may be incomplete. Turn off extra network security software and retry. If the same code appears again, copy this code for help: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltMachineImageFailed {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltMachineImageFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The earlier install may have been interrupted, and your machine's records cannot be opened. Run this in Command Prompt or PowerShell, then retry installation in the installer: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltKnownHostsCorrupt {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltKnownHostsCorrupt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The earlier install may have been interrupted, and your machine's records cannot be opened. Run this in Command Prompt or PowerShell, then retry installation in the installer: 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_BoltKnownHostsCorruptNoLine {
            get {
                return ResourceManager.GetString("FinishErrorPage_BoltKnownHostsCorruptNoLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Having trouble? Help us make it better and stronger. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_Report {
            get {
                return ResourceManager.GetString("FinishErrorPage_Report", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstallation has been stopped as expected, please try again. 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_UninstallCanceled {
            get {
                return ResourceManager.GetString("FinishErrorPage_UninstallCanceled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Discord GoogleMap FaceBook YouTube linkedin 的當地語系化字串。
        /// </summary>
        public static string FinishErrorPage_UninstallReceivedMessage {
            get {
                return ResourceManager.GetString("FinishErrorPage_UninstallReceivedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation cancelled. Reinstalling will crash. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_Cancel_Title {
            get {
                return ResourceManager.GetString("FinishPage_Cancel_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Exit 的當地語系化字串。
        /// </summary>
        public static string FinishPage_ExitButtonText {
            get {
                return ResourceManager.GetString("FinishPage_ExitButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation Completed! 的當地語系化字串。
        /// </summary>
        public static string FinishPage_Install_Title {
            get {
                return ResourceManager.GetString("FinishPage_Install_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installation completed successfully. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_InstallationFinishedSuccessfully {
            get {
                return ResourceManager.GetString("FinishPage_InstallationFinishedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Offline layer completed successfully. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_LayoutFinishedSuccessfully {
            get {
                return ResourceManager.GetString("FinishPage_LayoutFinishedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Modification completed successfully. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_ModificationFinishedSuccessfully {
            get {
                return ResourceManager.GetString("FinishPage_ModificationFinishedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Restart 的當地語系化字串。
        /// </summary>
        public static string FinishPage_RebootButtonText {
            get {
                return ResourceManager.GetString("FinishPage_RebootButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Repair completed successfully. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_RepairFinishedSuccessfully {
            get {
                return ResourceManager.GetString("FinishPage_RepairFinishedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 A restart is required. Please click the restart button to reboot your system or click the exit button and manually restart your system at a later time. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_RestartRequired {
            get {
                return ResourceManager.GetString("FinishPage_RestartRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstall Completed! 的當地語系化字串。
        /// </summary>
        public static string FinishPage_Uninstall_Title {
            get {
                return ResourceManager.GetString("FinishPage_Uninstall_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstall completed successfully. 的當地語系化字串。
        /// </summary>
        public static string FinishPage_UninstallFinishedSuccessfully {
            get {
                return ResourceManager.GetString("FinishPage_UninstallFinishedSuccessfully", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This file is suspected to be infected by antivirus software, preventing program execution. Please try to disable the antivirus software temporarily. If you are using Windows Defender, go to: Settings -&gt; Update &amp; Security -&gt; Windows Security -&gt; Virus &amp; Threat Protection -&gt; Virus &amp; Threat Protection Settings -&gt; Real-time Protection, and turn it off. Thank you. 的當地語系化字串。
        /// </summary>
        public static string Generic_File_AntivirusError_issue {
            get {
                return ResourceManager.GetString("Generic_File_AntivirusError_issue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Install 的當地語系化字串。
        /// </summary>
        public static string InstallButtonText {
            get {
                return ResourceManager.GetString("InstallButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo needs a dedicated SSD partition for stable local runtime; the system drive is shared with Windows and cannot be used.  Select the SSD partition that will be dedicated to SellaNo. At least 100 GB free is required.  Make sure the selected SSD partition does not already contain files or use a critical Windows folder; all data in the selected partition will be lost. 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Description {
            get {
                return ResourceManager.GetString("InstallLocationPage_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SSD Partition: 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Drive {
            get {
                return ResourceManager.GetString("InstallLocationPage_Drive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The selected partition is not empty. Please select an empty partition on an SSD. The partition will be dedicated to SellaNo and all data in the partition will be lost during installation. 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Warning_Message {
            get {
                return ResourceManager.GetString("InstallLocationPage_Warning_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 I want the setup and offline layer contents in the same location. 的當地語系化字串。
        /// </summary>
        public static string LayoutConfigurationPage_LayoutPathLabel {
            get {
                return ResourceManager.GetString("LayoutConfigurationPage_LayoutPathLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 I have read and accepted the privacy policy. The privacy policy may be updated form time to time, SellaNo will notify users when any change occurred.  For more details please read the Privacy Policy. 的當地語系化字串。
        /// </summary>
        public static string LicensePage_AcceptPrivacePolicyCheckboxText {
            get {
                return ResourceManager.GetString("LicensePage_AcceptPrivacePolicyCheckboxText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 I have read and accepted the terms and conditions. The terms and conditions may be updated form time to time, SellaNo will notify users when any change occurred. For more details please read the  Terms and Conditions.  If you decline these terms,the software will not function normally. 的當地語系化字串。
        /// </summary>
        public static string LicensePage_AcceptTermsOfServiceCheckboxText {
            get {
                return ResourceManager.GetString("LicensePage_AcceptTermsOfServiceCheckboxText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The current user does not have permission to complete the installation. Log in to the operating system with the default account or a member of the administrator group and run the installer. 的當地語系化字串。
        /// </summary>
        public static string MSI_Install_permission_1310 {
            get {
                return ResourceManager.GetString("MSI_Install_permission_1310", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 No 的當地語系化字串。
        /// </summary>
        public static string NoButtonText {
            get {
                return ResourceManager.GetString("NoButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Backend runtime installation failed. 的當地語系化字串。
        /// </summary>
        public static string PackageConfiguration_PackageList_Backend_msi {
            get {
                return ResourceManager.GetString("PackageConfiguration_PackageList_Backend_msi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Checking system requirements 的當地語系化字串。
        /// </summary>
        public static string PlanPage_PlanningMessage {
            get {
                return ResourceManager.GetString("PlanPage_PlanningMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Caching... 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_CachingTextMain {
            get {
                return ResourceManager.GetString("ProgressPage_CachingTextMain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installing components... 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_InstallingComponentsTextMain {
            get {
                return ResourceManager.GetString("ProgressPage_InstallingComponentsTextMain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This process can take up to 10 minutes. Please don’t turn off your computer during these important steps. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_InstallingTextDontTurnOffComputer {
            get {
                return ResourceManager.GetString("ProgressPage_InstallingTextDontTurnOffComputer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This will bring your SellaNo to life. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_InstallingTextLine1 {
            get {
                return ResourceManager.GetString("ProgressPage_InstallingTextLine1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Language Pack Installation may take quite a long time, please be patient 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_Language_Pack_Installation_Too_Long {
            get {
                return ResourceManager.GetString("ProgressPage_Language_Pack_Installation_Too_Long", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This process may take a while. Please don’t turn off your computer during these important steps. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_LayoutInProgressTextMayTakeSomeTime {
            get {
                return ResourceManager.GetString("ProgressPage_LayoutInProgressTextMayTakeSomeTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Preparing: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressCachingEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressCachingEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Copying: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressCopyEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressCopyEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Downloading: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressDownloadEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressDownloadEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Installing: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressExecuteEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressExecuteEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstalling: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressExecuteUninstallEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressExecuteUninstallEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Extracting: 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_ProgressExtractEntryText {
            get {
                return ResourceManager.GetString("ProgressPage_ProgressExtractEntryText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Total Progress 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_TotalProgressText {
            get {
                return ResourceManager.GetString("ProgressPage_TotalProgressText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This process can take up to 10 minutes. Please don’t turn off your computer during these important steps. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_UnInstallingTextDontTurnOffComputer {
            get {
                return ResourceManager.GetString("ProgressPage_UnInstallingTextDontTurnOffComputer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Your SellaNo is being uninstalled. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_UnInstallingTextLine1 {
            get {
                return ResourceManager.GetString("ProgressPage_UnInstallingTextLine1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This will bring you have the latest version of SellaNo. 的當地語系化字串。
        /// </summary>
        public static string ProgressPage_UpdatingTextLine2 {
            get {
                return ResourceManager.GetString("ProgressPage_UpdatingTextLine2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Email Address 的當地語系化字串。
        /// </summary>
        public static string ReportPage_Email {
            get {
                return ResourceManager.GetString("ReportPage_Email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Email Address 的當地語系化字串。
        /// </summary>
        public static string ReportPage_EmailPlaceholder {
            get {
                return ResourceManager.GetString("ReportPage_EmailPlaceholder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please let us know your email address for us to contact you in case of technical or usage problems. 的當地語系化字串。
        /// </summary>
        public static string ReportPage_InstallMessage {
            get {
                return ResourceManager.GetString("ReportPage_InstallMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Optional: Installation Technical Report 的當地語系化字串。
        /// </summary>
        public static string ReportPage_InstallTitle {
            get {
                return ResourceManager.GetString("ReportPage_InstallTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Required 的當地語系化字串。
        /// </summary>
        public static string ReportPage_RequiredField {
            get {
                return ResourceManager.GetString("ReportPage_RequiredField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Send 的當地語系化字串。
        /// </summary>
        public static string ReportPage_Send {
            get {
                return ResourceManager.GetString("ReportPage_Send", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please let us know why you choose to uninstall SellaNo. We hope to improve your production. 的當地語系化字串。
        /// </summary>
        public static string ReportPage_UninstallMessage {
            get {
                return ResourceManager.GetString("ReportPage_UninstallMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Optional: Uninstallation Technical Report 的當地語系化字串。
        /// </summary>
        public static string ReportPage_UninstallTitle {
            get {
                return ResourceManager.GetString("ReportPage_UninstallTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please choose the default environment you will be using. We will install on the following plugins for your choice. 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Description {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Desktop 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Desktop {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Desktop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Laptop 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Laptop {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Laptop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 S 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Msg {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Msg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Desktop 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Toggle1 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Toggle1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Laptop 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Toggle2 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Toggle2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Vscode 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Toggle3 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Toggle3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Security 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Toggle4 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Toggle4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 AI Guardian 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_Toggle5 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_Toggle5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo Assistant 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_ToggleSub1 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_ToggleSub1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This will install EasyConnect, the passage for your remote work. 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_ToggleSub2 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_ToggleSub2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This will install your Vscode for your coding environment. 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_ToggleSub3 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_ToggleSub3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Protect your computer from external attacks as well as communication and content containing viruses. 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_ToggleSub4 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_ToggleSub4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo Guardian is an AI virus scanner that detects virus. 的當地語系化字串。
        /// </summary>
        public static string SelectAIEnvPage_ToggleSub5 {
            get {
                return ResourceManager.GetString("SelectAIEnvPage_ToggleSub5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Privacy Policy 的當地語系化字串。
        /// </summary>
        public static string Title_PrivacyPolicy {
            get {
                return ResourceManager.GetString("Title_PrivacyPolicy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Terms and Conditions 的當地語系化字串。
        /// </summary>
        public static string Title_TermsandConditions {
            get {
                return ResourceManager.GetString("Title_TermsandConditions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 User Cancel Installation 的當地語系化字串。
        /// </summary>
        public static string user_cancel_installation {
            get {
                return ResourceManager.GetString("user cancel installation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Welcome to SellaNo Setup 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_Install_Title {
            get {
                return ResourceManager.GetString("WelcomePage_Install_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Install 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_InstallButtonText {
            get {
                return ResourceManager.GetString("WelcomePage_InstallButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Create Offline Layer 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_LayoutButtonText {
            get {
                return ResourceManager.GetString("WelcomePage_LayoutButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Repair 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_RepairButtonText {
            get {
                return ResourceManager.GetString("WelcomePage_RepairButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo Setup 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_Uninstall_Title {
            get {
                return ResourceManager.GetString("WelcomePage_Uninstall_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstall 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_UninstallButtonText {
            get {
                return ResourceManager.GetString("WelcomePage_UninstallButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Thank you for your support of SellaNo. Please remember to delete all data in the following folders: 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_UninstallText {
            get {
                return ResourceManager.GetString("WelcomePage_UninstallText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Update 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_UpdateButtonText {
            get {
                return ResourceManager.GetString("WelcomePage_UpdateButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please make sure that you backup the database and file directory of your SellaNo. This version is a major change and the original data cannot be migrated, please use your judgement carefully. 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_Warning_Message {
            get {
                return ResourceManager.GetString("WelcomePage_Warning_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Welcome to the SellaNo Setup wizard. The wizard will install the products and tools that are needed for the SellaNo. Click the Install button to proceed. 的當地語系化字串。
        /// </summary>
        public static string WelcomePage_WelcomeText {
            get {
                return ResourceManager.GetString("WelcomePage_WelcomeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The installer needs to restart the machine to continue. 的當地語系化字串。
        /// </summary>
        public static string WixBootstrapper_RestartPendingDialogBody {
            get {
                return ResourceManager.GetString("WixBootstrapper_RestartPendingDialogBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Restart Required 的當地語系化字串。
        /// </summary>
        public static string WixBootstrapper_RestartPendingDialogTitle {
            get {
                return ResourceManager.GetString("WixBootstrapper_RestartPendingDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 &lt; Back 的當地語系化字串。
        /// </summary>
        public static string Wizard_BackButtonText {
            get {
                return ResourceManager.GetString("Wizard_BackButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Cancel 的當地語系化字串。
        /// </summary>
        public static string Wizard_CancelButtonText {
            get {
                return ResourceManager.GetString("Wizard_CancelButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo requires an Intel Core 7 (12th generation/20th series) or higher, AMD Ryzen 5000 series or higher processor to run. Please check the processor on your computer. Thank you. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Cpu_NotSupport {
            get {
                return ResourceManager.GetString("Wizard_Cpu_NotSupport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 nVidia GTX/RTX GPU Driver version is %d.%d.%d, nVidia GPU Driver must be over 591.7 for this installer. For docker version, nVidia GPU Driver must be over 553.08. Please close the installer and upgrade your GPU Driver. 的當地語系化字串。
        /// </summary>
        public static string Wizard_GPUDriver_TooOld {
            get {
                return ResourceManager.GetString("Wizard_GPUDriver_TooOld", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo requires an NVIDIA® discrete graphics card. If no card is detected, the AI ​​acceleration feature will be unavailable. 的當地語系化字串。
        /// </summary>
        public static string Wizard_has_no_nVidia_GPU {
            get {
                return ResourceManager.GetString("Wizard_has_no_nVidia_GPU", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Creating offline installer... 的當地語系化字串。
        /// </summary>
        public static string Wizard_HeaderCreatingOfflineInstaller {
            get {
                return ResourceManager.GetString("Wizard_HeaderCreatingOfflineInstaller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The SellaNo software is installing.. 的當地語系化字串。
        /// </summary>
        public static string Wizard_HeaderInstalling {
            get {
                return ResourceManager.GetString("Wizard_HeaderInstalling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Uninstalling... 的當地語系化字串。
        /// </summary>
        public static string Wizard_HeaderRemoving {
            get {
                return ResourceManager.GetString("Wizard_HeaderRemoving", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Your computer has Java client (version 8) installation, please do not install Java on your computer. Please uninstall Java through Windows Control Panel. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Java_isExisted {
            get {
                return ResourceManager.GetString("Wizard_Java_isExisted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Next &gt; 的當地語系化字串。
        /// </summary>
        public static string Wizard_NextButtonText {
            get {
                return ResourceManager.GetString("Wizard_NextButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo requires Windows 11 64-bit or higher 64-bit. Please check your computer system and upgrade the Windows to above version. 的當地語系化字串。
        /// </summary>
        public static string Wizard_OSVersion_NotSupport {
            get {
                return ResourceManager.GetString("Wizard_OSVersion_NotSupport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Checking container support has failed. Please reinstall SellaNo. If this continues, please contact customer service for assistance. 的當地語系化字串。
        /// </summary>
        public static string Wizard_PodmanDetectionFailed_Message {
            get {
                return ResourceManager.GetString("Wizard_PodmanDetectionFailed_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 The current version of Podman is incompatible with your computer and cannot be installed. Please uninstall the incompatible Podman version {0} to automatically retrieve the correct version. For specific product information, please contact your distributor. 的當地語系化字串。
        /// </summary>
        public static string Wizard_PodmanVersionConflict_Message {
            get {
                return ResourceManager.GetString("Wizard_PodmanVersionConflict_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Current environment does not match Podman version {0} of this system. 的當地語系化字串。
        /// </summary>
        public static string Wizard_PodmanVersionConflict_Title {
            get {
                return ResourceManager.GetString("Wizard_PodmanVersionConflict_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 PostgreSQL has been installed on PC. Please uninstall and then install again. 的當地語系化字串。
        /// </summary>
        public static string Wizard_PostgreSQL_isExisted {
            get {
                return ResourceManager.GetString("Wizard_PostgreSQL_isExisted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo requires at least %dGB of RAM. Currently, only %dGB (or less) is detected. Please upgrade your computer memory. 的當地語系化字串。
        /// </summary>
        public static string Wizard_RAM_Not_Enough {
            get {
                return ResourceManager.GetString("Wizard_RAM_Not_Enough", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Your available Disk is not enough, please clean up the hardiskv PC. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Space_NotEnough {
            get {
                return ResourceManager.GetString("Wizard_Space_NotEnough", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo requires a connected SSD partition for the runtime environment. We recommend reserving at least 200GB of SSD storage capacity to maintain stable system performance during log accumulation and future SellaNo upgrades. Please install an SSD with at least 200GB of storage capacity and connect it to your computer. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Ssd_NotFound {
            get {
                return ResourceManager.GetString("Wizard_Ssd_NotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SSD partition needs at least 200GB free space for SellaNo runtime data and upgrades. Please free up space or connect a larger SSD. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Ssd_SpaceShort {
            get {
                return ResourceManager.GetString("Wizard_Ssd_SpaceShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SSD partition {0} needs at least 200GB free space for SellaNo runtime data and upgrades. Please free up space or connect a larger SSD. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Ssd_SpaceShort_Drive {
            get {
                return ResourceManager.GetString("Wizard_Ssd_SpaceShort_Drive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 System drive needs at least 50GB free space for Bolt image output. Please free up space on drive {0} or install the SellaNo partition to another drive. 的當地語系化字串。
        /// </summary>
        public static string Wizard_SystemDrive_SpaceShort {
            get {
                return ResourceManager.GetString("Wizard_SystemDrive_SpaceShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SellaNo needs at least 200GB free space on the SSD partition selected for installation. Please free up space or select a larger SSD. 的當地語系化字串。
        /// </summary>
        public static string Wizard_SystemDrive_SpaceShort_OtherDrive {
            get {
                return ResourceManager.GetString("Wizard_SystemDrive_SpaceShort_OtherDrive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 No other NTFS SSD partition was detected on this computer. Please install an SSD, then restart the installer. Drop option: free up about 10GB before installing. 的當地語系化字串。
        /// </summary>
        public static string Wizard_SystemDrive_SpaceShort_NoOtherDrive {
            get {
                return ResourceManager.GetString("Wizard_SystemDrive_SpaceShort_NoOtherDrive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Recheck your computer 的當地語系化字串。
        /// </summary>
        public static string Wizard_Recheck_Button {
            get {
                return ResourceManager.GetString("Wizard_Recheck_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Close the installer 的當地語系化字串。
        /// </summary>
        public static string Wizard_CloseInstaller_Button {
            get {
                return ResourceManager.GetString("Wizard_CloseInstaller_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 {0} [{1}GB free / {2}GB total] 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_DriveOption {
            get {
                return ResourceManager.GetString("InstallLocationPage_DriveOption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 This partition is not eligible: 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Ineligible_Title {
            get {
                return ResourceManager.GetString("InstallLocationPage_Ineligible_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Not an SSD. SellaNo requires an SSD partition. 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Ineligible_NotSsd {
            get {
                return ResourceManager.GetString("InstallLocationPage_Ineligible_NotSsd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Not enough free space (requires 200GB). 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Ineligible_SpaceShort {
            get {
                return ResourceManager.GetString("InstallLocationPage_Ineligible_SpaceShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Disk info unavailable. Run the installer as administrator and retry. 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Ineligible_ProbeFailed {
            get {
                return ResourceManager.GetString("InstallLocationPage_Ineligible_ProbeFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢組 {Locale=zh_TW}已移除易燃和可抽換式磁碟機不適用於 SellaNo 執行環境。 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_Ineligible_Removable {
            get {
                return ResourceManager.GetString("InstallLocationPage_Ineligible_Removable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 No otherSSD partition left after reserving the startup 50GB drive. Please connect a larger SSD. 的當地語系化字串。
        /// </summary>
        public static string InstallLocationPage_NoEligible {
            get {
                return ResourceManager.GetString("InstallLocationPage_NoEligible", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please disable your virtual machine. 的當地語系化字串。
        /// </summary>
        public static string Wizard_VM_NotSupport {
            get {
                return ResourceManager.GetString("Wizard_VM_NotSupport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Intel/AMD CPU virtualization (VT-x/VMX or AMD-V/SVM) is turned off in your system firmware. This must be enabled to use SellaNo. To enable VT-x/VMX or AMD-V/SVM: 1. Restart your computer and press the BIOS key again. 2. In the BIOS settings, look for Virtualization, Intel VT-x/VMX, Intel Virtualization Technology, AMD-V/SVM, SVM Mode, CPU Virtualization, or similar. 3. Set the option to Enabled. 4. Save and exit BIOS, then restart the computer and install SellaNo again.  BIOS access depends on the motherboard: common keys include Delete, F2, F10, or Esc. Restart the computer, press the BIOS key repeatedly during boot, and look for a message that names the BIOS key. If you do not see it, check the motherboard manual or the manufacturer’s website. A quick online search such as [brand] [model] BIOS key may also help. Common BIOS setting names: Intel VT-x/VMX, Intel Virtualization Technology, Vanderpool, AMD-V/SVM, SVM Mode, Virtualization, CPU Virtualization. If these settings are not visible, check whether they are in an Advanced, Tweaker, or CPU menu. If you cannot change the setting, contact your hardware reseller or the computer manufacturer.  You can continue and try SellaNo again after enabling virtualization. Thank you. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Virtualization_Disabled {
            get {
                return ResourceManager.GetString("Wizard_Virtualization_Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Please activate your Windows operating system first. 的當地語系化字串。
        /// </summary>
        public static string Wizard_Windows_Not_Activated {
            get {
                return ResourceManager.GetString("Wizard_Windows_Not_Activated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Wonders Installer 的當地語系化字串。
        /// </summary>
        public static string Wizard_WindowTitle {
            get {
                return ResourceManager.GetString("Wizard_WindowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Wonders Uninstaller 的當地語系化字串。
        /// </summary>
        public static string Wizard_WindowTitle_Uninstall {
            get {
                return ResourceManager.GetString("Wizard_WindowTitle_Uninstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Yes 的當地語系化字串。
        /// </summary>
        public static string YesButtonText {
            get {
                return ResourceManager.GetString("YesButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Your computer did NOT restart. Reboot your computer to finish installation, otherwise SellaNo will crash. 的當地語系化字串。
        /// </summary>
        public static string Wizard_RestartNotDone_Body {
            get {
                return ResourceManager.GetString("Wizard_RestartNotDone_Body", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Restart Windows Now 的當地語系化字串。
        /// </summary>
        public static string Wizard_RestartNow_Button {
            get {
                return ResourceManager.GetString("Wizard_RestartNow_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Restart Later 的當地語系化字串。
        /// </summary>
        public static string Wizard_RestartLater_Button {
            get {
                return ResourceManager.GetString("Wizard_RestartLater_Button", resourceCulture);
            }
        }

        public static string LoginPage_Description {
            get { return ResourceManager.GetString("LoginPage_Description", resourceCulture); }
        }
        public static string LoginPage_GoogleButton {
            get { return ResourceManager.GetString("LoginPage_GoogleButton", resourceCulture); }
        }
        public static string LoginPage_DiscordButton {
            get { return ResourceManager.GetString("LoginPage_DiscordButton", resourceCulture); }
        }
        public static string LoginPage_CancelButton {
            get { return ResourceManager.GetString("LoginPage_CancelButton", resourceCulture); }
        }
        public static string LoginPage_Waiting {
            get { return ResourceManager.GetString("LoginPage_Waiting", resourceCulture); }
        }
        public static string LoginPage_Registering {
            get { return ResourceManager.GetString("LoginPage_Registering", resourceCulture); }
        }
        public static string LoginPage_Succeeded {
            get { return ResourceManager.GetString("LoginPage_Succeeded", resourceCulture); }
        }
        public static string LoginPage_Fail_UserCancelled {
            get { return ResourceManager.GetString("LoginPage_Fail_UserCancelled", resourceCulture); }
        }
        public static string LoginPage_Fail_Timeout {
            get { return ResourceManager.GetString("LoginPage_Fail_Timeout", resourceCulture); }
        }
        public static string LoginPage_Fail_BrowserLaunchFailed {
            get { return ResourceManager.GetString("LoginPage_Fail_BrowserLaunchFailed", resourceCulture); }
        }
        public static string LoginPage_Fail_PortUnavailable {
            get { return ResourceManager.GetString("LoginPage_Fail_PortUnavailable", resourceCulture); }
        }
        public static string LoginPage_Fail_TokenExchangeFailed {
            get { return ResourceManager.GetString("LoginPage_Fail_TokenExchangeFailed", resourceCulture); }
        }
        public static string LoginPage_Fail_NetworkError {
            get { return ResourceManager.GetString("LoginPage_Fail_NetworkError", resourceCulture); }
        }
        public static string LoginPage_Fail_CloudError {
            get { return ResourceManager.GetString("LoginPage_Fail_CloudError", resourceCulture); }
        }
        public static string LoginPage_Fail_InvalidResponse {
            get { return ResourceManager.GetString("LoginPage_Fail_InvalidResponse", resourceCulture); }
        }
        public static string LoginPage_Fail_NotConfigured {
            get { return ResourceManager.GetString("LoginPage_Fail_NotConfigured", resourceCulture); }
        }
        public static string LoginPage_CallbackPage {
            get { return ResourceManager.GetString("LoginPage_CallbackPage", resourceCulture); }
        }

        public static string Wizard_RebootPendingLaunch_Body {
            get { return ResourceManager.GetString("Wizard_RebootPendingLaunch_Body", resourceCulture); }
        }
        public static string Wizard_RebootPendingLaunch_LastFailed {
            get { return ResourceManager.GetString("Wizard_RebootPendingLaunch_LastFailed", resourceCulture); }
        }
        public static string Wizard_RebootPendingLaunch_LastSucceeded {
            get { return ResourceManager.GetString("Wizard_RebootPendingLaunch_LastSucceeded", resourceCulture); }
        }
    }
}
