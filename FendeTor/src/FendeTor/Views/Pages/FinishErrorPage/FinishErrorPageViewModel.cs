/*
 * Drives the installer's failure page. The constructor wires a reboot command on Back, an FAQ
 * command on Next and two copy-to-clipboard commands, and builds a fix command for just one status
 * value. Bound properties derive the title, details, error code and visibilities from
 * WizardViewModel.Status, ErrorPackageId and ShowPodmanRecoveryGuidance each time they are read.
 * ErrorMessageForStatus picks a localized message by status, appends package details, and for some
 * statuses also shows a modal dialog. A private helper posts a filtered log file as multipart form
 * data unless outbound traffic is disabled.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Input;
using FendeTor.Views.Dialogs;
using SellaNo.Installer;
using SellaNo.Shared;

namespace FendeTor.Views.Pages.FinishErrorPage
{
    /// <summary>
    /// ViewModel for the finish error page.
    /// </summary>
    public class FinishErrorPageViewModel : PageViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FinishErrorPageViewModel"/> class.
        /// </summary>
        public FinishErrorPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            // Back is relabelled as reboot: PreviousPageCommand runs shutdown with /r /t 0,
            // restarting at once without a window, and the started process is not checked.
            BackButtonText = i18n.FinishPage_RebootButtonText;
            PreviousPageCommand = new SimpleCommand(
                _ =>
                {
                    // Reboot the computer.
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = "shutdown",
                        Arguments = "/r /t 0",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    };

                    // Start the process.
                    Process.Start(startInfo);
                },
                _ => true);
            // Cancel is off and Back stays enabled, so the reboot button remains usable on this
            // page.
            CanCancel = false;
            CanGoToPreviousPage = true;

            // CanGoToNextPage is false, while NextPageCommand's can-execute always returns true
            // and only opens the FAQ.
            CanGoToNextPage = false;
            NextButtonText = i18n.Wizard_FaqCenterButtonText;
            NextPageCommand = new SimpleCommand(
                _ => OpenFaq(),
                _ => true);

            // -2147023838 is the signed form of 0x80070422 (2147943458 − 4294967296), the same
            // status ErrorMessageForStatus maps to the service-disabled text; in every other case
            // FixCommand stays empty and FixCommandVisibility collapses the fix section.
            if (!WizardViewModel.ShowPodmanRecoveryGuidance && WizardViewModel.Status == -2147023838)
            {
                FixCommand = ServiceDisabledCheck.FixCommand(
                    ServiceDisabledCheck.FindDisabled(ServiceDisabledCheck.ReadService),
                    i18n.FinishErrorPage_FixCommandDone,
                    i18n.FinishErrorPage_FixCommandCancelled);
            }

            // Both copy commands can always execute; their captions start at the texts set here
            // and are replaced with a success or failure text after each click.
            CopyFixCommand = new SimpleCommand(
                _ => CopyFixCommandToClipboard(),
                _ => true);

            CopyButtonText = i18n.FinishErrorPage_CopyCommand;

            CopyErrorCode = new SimpleCommand(
                _ => CopyErrorCodeToClipboard(),
                _ => true);

            CopyErrorCodeText = i18n.FinishErrorPage_CopyErrorCode;
        }

        /// <summary>
        /// Sends the file at filePath to uploadUrl as a single multipart/form-data part named
        /// "file". It returns at once when the wizard instance has Preload.NoOutbound set, and any
        /// exception from reading or from the network is swallowed.
        /// </summary>
        private static void Upload(string filePath, string uploadUrl)
        {
            var installer = WizardViewModel.Instance;
            if (installer != null && installer.Bootstrapper.Preload.NoOutbound)
            {
                return;
            }

            try
            {
                // The boundary embeds the current tick count in hex. boundaryBytes begins with
                // CRLF, so the opening delimiter is preceded by an empty line.
                string boundary = "---------------------------" + System.DateTime.Now.Ticks.ToString("x");
                byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uploadUrl);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.KeepAlive = true;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                    string headerTemplate = "Content-Disposition: form-data; name=\"file\"; filename=\"" +
                        Path.GetFileName(filePath) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                    byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(headerTemplate);
                    requestStream.Write(headerBytes, 0, headerBytes.Length);
                    // FileShare.ReadWrite lets the log be read while another writer still holds it
                    // open. Lines containing any of the four update-feed failure texts are
                    // dropped, and each kept line is re-terminated with CRLF, so original line
                    // endings are normalized.
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fileStream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (!line.Contains("Failed to parse update atom feed") &&
                                !line.Contains("Failed to detect atom feed update") &&
                                !line.Contains("Failed to detect update") &&
                                !line.Contains("BootstrapperUpdateState changed: Failed"))
                            {
                                line += "\r\n";
                                byte[] logLineBytes = System.Text.Encoding.UTF8.GetBytes(line);
                                requestStream.Write(logLineBytes, 0, logLineBytes.Length);
                            }
                        }
                    }

                    // The closing delimiter ends with "--" and has to be written before the
                    // request stream is disposed, since GetResponse then sends the finished body.
                    requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }

                // Getting the response completes the request; its text is only written to the
                // console.
                using (var response = request.GetResponse())
                using (var responseReader = new StreamReader(response.GetResponseStream()))
                {
                    string responseText = responseReader.ReadToEnd();
                    System.Console.WriteLine("Response: " + responseText);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the FAQ page in the default browser.
        /// </summary>
        private void OpenFaq()
        {
            // A launch failure is written to the engine log rather than thrown, so the FAQ click
            // never raises out of the command.
            try
            {
                Process.Start(new ProcessStartInfo("https://www.product-site.example/faq") { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard,
                    "FAQ button: could not open the browser: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public override ICommand NextPageCommand { get; }
        public override ICommand PreviousPageCommand { get; }

        /// <summary>
        /// Empty unless the constructor's status check produced a command; FixCommandVisibility and
        /// the view's line-height cap both test it for emptiness.
        /// </summary>
        public string FixCommand { get; } = string.Empty;

        public System.Windows.Visibility FixCommandVisibility =>
            string.IsNullOrEmpty(FixCommand) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        public ICommand CopyFixCommand { get; }

        private string _copyButtonText;
        /// <summary>
        /// The setter raises PropertyChanged only when the text actually changes, so repeating a
        /// copy with the same result sends no new notification.
        /// </summary>
        public string CopyButtonText
        {
            get => _copyButtonText;
            private set
            {
                if (_copyButtonText != value)
                {
                    _copyButtonText = value;
                    OnPropertyChanged(nameof(CopyButtonText));
                }
            }
        }

        private void CopyFixCommandToClipboard()
        {
            // The failure caption is used whenever ClipboardText.TrySet returns false.
            CopyButtonText = CopyToClipboard(FixCommand) ? i18n.FinishErrorPage_CommandCopied : i18n.FinishErrorPage_CommandCopyFailed;
        }

        private static bool CopyToClipboard(string text)
        {
            // Passes the handle of the root window from WixBootstrapper.RootView to
            // ClipboardText.TrySet.
            return SellaNo.Shared.ClipboardText.TrySet(text, new System.Windows.Interop.WindowInteropHelper(WixBootstrapper.RootView).Handle);
        }

        /// <summary>
        /// ErrorCode and ErrorCodeVisibility are recomputed from Status on each read and raise no
        /// change notification, so bindings see Status as it was when they read it.
        /// </summary>
        public string ErrorCode => SellaNo.Shared.InstallerErrorFeedback.CodeText(WizardViewModel.Status);
        public string ErrorCodeLabel => i18n.FinishErrorPage_ErrorCodeLabel;
        public string ErrorCodeHint => i18n.FinishErrorPage_ErrorCodeHint;

        public System.Windows.Visibility ErrorCodeVisibility =>
            SellaNo.Shared.InstallerErrorFeedback.ShowFaqButton(WizardViewModel.Status) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public ICommand CopyErrorCode { get; }

        private string _copyErrorCodeText;
        public string CopyErrorCodeText
        {
            get => _copyErrorCodeText;
            private set
            {
                if (_copyErrorCodeText != value)
                {
                    _copyErrorCodeText = value;
                    OnPropertyChanged(nameof(CopyErrorCodeText));
                }
            }
        }

        private void CopyErrorCodeToClipboard()
        {
            // Uses its own failure text, ErrorCodeCopyFailed, but shares CommandCopied with the
            // fix command on success.
            CopyErrorCodeText = CopyToClipboard(ErrorCode) ? i18n.FinishErrorPage_CommandCopied : i18n.FinishErrorPage_ErrorCodeCopyFailed;
        }

        /// <summary>
        /// Details are blank while recovery guidance is shown, since the title then holds the
        /// BoltMachineGuidance text instead of a status message.
        /// </summary>
        public string ErrorDetails => WizardViewModel.ShowPodmanRecoveryGuidance ? string.Empty : WizardViewModel.ErrorMessage;

        public string ErrorTitle => ErrorMessageForStatus();

        /// <summary>
        /// Runs on every read of ErrorTitle: recovery guidance wins first, otherwise the status
        /// switch decides, and msiId is appended to every switch result.
        /// </summary>
        private string ErrorMessageForStatus()
        {
            // Only the low 16 bits reach BoltMachineGuidance: a status of 0x80070019 becomes 0x19
            // = 25, the image-failed text.
            if (WizardViewModel.ShowPodmanRecoveryGuidance)
                return BoltMachineGuidance((uint)(WizardViewModel.Status & 0xFFFF));

            var msiId = string.Empty;

            // The package suffix is added only when a failing package is recorded. When the high
            // 16 bits are 0x80070000 the low 16 bits are appended as a decimal Code, so 0x80070643
            // gives "Code: 1603"; other statuses get only Id and Action.
            if (WizardViewModel.ErrorPackageId != null)
            {
                var realMsiExecutedError = (uint)WizardViewModel.Status;
                var msiErrors = realMsiExecutedError & 0xFFFF0000;
                if (msiErrors == 0x80070000)
                {
                    var realMsiExecutionStatus = realMsiExecutedError & 0x0000FFFF;
                    msiId = string.Format(" (Id: 0x{0}, Action: {1}, Code: {2})", WizardViewModel.GetErrorId().ToString("X"), WizardViewModel.ErrorActionType, realMsiExecutionStatus);
                }
                else
                    msiId = string.Format(" (Id: 0x{0}, Action: {1})", WizardViewModel.GetErrorId().ToString("X"), WizardViewModel.ErrorActionType);
            }

            // Status is cast to uint so negative values match the hex case labels; casting
            // -2147023838 gives 0x80070422.
            switch ((uint)WizardViewModel.Status)
            {
                case 0x800704C7:
                case 0x80070642:
                case 0xC000013A:
                    return i18n.FinishErrorPage_FinishErrorCanceled + msiId;
                case 0x80072EE7:
                    return i18n.FinishErrorPage_FinishErrorConnectionError + msiId;
                case 0x80072EFD:
                    return i18n.FinishErrorPage_FinishErrorCouldntDownloadInstallPackages + msiId;
                case 0x80070002:
                    return i18n.FinishErrorPage_FinishErrorCouldntRetrieveInstallPackages + msiId;
                case 0x8007CCCC:
                    return i18n.FinishErrorPage_CudaInstallError + msiId;
                case 0x80070422:
                    // Fills the localized template with guidance chosen by whether
                    // ServiceDisabledCheck finds a disabled service, reading service state again
                    // on every title read.
                    return string.Format(
                        i18n.FinishErrorPage_FinishErrorServiceDisabled,
                        ServiceDisabledCheck.Guidance(
                            ServiceDisabledCheck.FindDisabled(ServiceDisabledCheck.ReadService),
                            i18n.FinishErrorPage_ServiceDisabledByCommand,
                            i18n.FinishErrorPage_ServiceDisabledUnknown)) + msiId;
                case 0x80073712:
                    return i18n.FinishErrorPage_ComponentStoreCorrupt + msiId;
                // This case, and the default case for low codes 16, 17 and 18, show a modal OK
                // dialog while building the title, so each read of ErrorTitle can show it again;
                // both still return the unknown-error text.
                case 0xFFFF0000:
                    CustomDialog.Show(
                        WixBootstrapper.RootView,
                        i18n.Generic_File_AntivirusError_issue,
                        Bootstrapper.BundleName,
                        DialogButtonType.OK,
                        DialogIconType.None);
                    return i18n.FinishErrorPage_FinishErrorUnknown + msiId;
                default:
                    // Same split as above: 0x80070010 has high bits 0x80070000 and low bits 16, so
                    // it shows the dialog.
                    var realMsiExecutedError = (uint)WizardViewModel.Status;
                    var msiErrors = realMsiExecutedError & 0xFFFF0000;
                    if (msiErrors == 0x80070000)
                    {
                        var realMsiExecutionStatus = realMsiExecutedError & 0x0000FFFF;

                        if (realMsiExecutionStatus == 16 ||
                            realMsiExecutionStatus == 17 ||
                            realMsiExecutionStatus == 18)
                        {
                            CustomDialog.Show(
                                WixBootstrapper.RootView,
                                i18n.Generic_File_AntivirusError_issue,
                                Bootstrapper.BundleName,
                                DialogButtonType.OK,
                                DialogIconType.None);
                        }
                    }
                    return i18n.FinishErrorPage_FinishErrorUnknown + msiId;
            }
        }

        /// <summary>
        /// Maps a low-16-bit exit code to a localized guidance text; 20 and 21 share one text, and
        /// any code not listed falls back to the generic recovery-failed text.
        /// </summary>
        internal static string BoltMachineGuidance(uint exitCode)
        {
            switch (exitCode)
            {
                case 20:
                case 21:
                    return i18n.FinishErrorPage_BoltWslNotReady;
                case 23:
                    return i18n.FinishErrorPage_BoltPodmanMissing;
                case 24:
                    return i18n.FinishErrorPage_BoltHypervisorOff;
                case 125:
                    return i18n.FinishErrorPage_BoltMachineInitFailed;
                case 25:
                    return i18n.FinishErrorPage_BoltMachineImageFailed;
                case 27:
                    // For 27, a report read from KnownHostsCheck.ReportPath supplies the file and
                    // line to name; with no report the text points to
                    // KnownHostsCheck.DefaultKnownHostsPath instead.
                    var corrupt = KnownHostsCheck.ReadReport(KnownHostsCheck.ReportPath());
                    return corrupt != null
                        ? string.Format(i18n.FinishErrorPage_BoltKnownHostsCorrupt, corrupt.Path, corrupt.Line)
                        : string.Format(i18n.FinishErrorPage_BoltKnownHostsCorruptNoLine, KnownHostsCheck.DefaultKnownHostsPath());
                default:
                    return i18n.FinishErrorPage_PodmanRecoveryFailed;
            }
        }
    }
}
