/*
 * Drives the report page that follows an error, where the user enters an email address and sends
 * logs. The view model validates the address on every change. The next button sends first and,
 * once a send succeeds, restarts the computer. Sending disables the back button, animates dots
 * after the send label with a DispatcherTimer and awaits SendLog.GatherLogAndSend, then restores
 * the page state in a finally block whatever the result. IsSent flips the title, hides the input
 * fields and changes the button text through the notifications its setter raises.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;

namespace FendeTor.Views.Pages.ReportPage
{
    /// <summary>
    /// ReportPageView.xaml 的交互逻辑
    /// </summary>
    public partial class ReportPageView : UserControl
    {
        public ReportPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new ReportPageViewModel(wizardViewModel);
            InitializeComponent();
            setStyle();
        }

        public void setStyle()
        {

            // Only culture names starting with en get the lighter, smaller error title. Every
            // other culture keeps the XAML values.
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
            {
                errorTitle.FontWeight = FontWeights.Light;
                errorTitle.FontSize = 12;
                errorTitle.LineHeight = 16;
            }
        }
    }

    public class ReportPageViewModel : PageViewModel
    {
        /// <summary>
        /// Ticks once a second while a send is in progress to cycle Ellipsis.
        /// </summary>
        private readonly DispatcherTimer _ellipsisTimer;

        private string _emailAddress = string.Empty;
        private bool _isEmailValid = false;
        private bool _showEmailError = false;
        private bool _isSent = false;
        private bool _isSending = false;

        /// <summary>
        /// Dot count for the animation, cycling through 0, 1 and 2.
        /// </summary>
        private int _ellipsisStep = 0;
        private string _ellipsis = "";

        public string Ellipsis
        {
            get => _ellipsis;
            set
            {
                if (_ellipsis != value)
                {
                    _ellipsis = value;
                    OnPropertyChanged(nameof(Ellipsis));
                    // NextButtonText appends Ellipsis, so each tick must also refresh the button.
                    OnPropertyChanged(nameof(NextButtonText));
                }
            }
        }

        public string EmailAddress
        {
            get => _emailAddress;
            set
            {
                if (_emailAddress != value)
                {
                    _emailAddress = value;
                    OnPropertyChanged(nameof(EmailAddress));
                    // Validation runs on every edit, which updates IsEmailValid and, through it,
                    // the command's CanGoToNextPage.
                    ValidateEmail();
                }
            }
        }

        public bool IsEmailValid
        {
            get => _isEmailValid;
            private set
            {
                if (_isEmailValid != value)
                {
                    _isEmailValid = value;
                    OnPropertyChanged(nameof(IsEmailValid));
                    OnPropertyChanged(nameof(CanGoToNextPage));
                }
            }
        }

        public bool ShowEmailError
        {
            get => _showEmailError;
            private set
            {
                if (_showEmailError != value)
                {
                    _showEmailError = value;
                    OnPropertyChanged(nameof(ShowEmailError));
                }
            }
        }

        public bool IsSent
        {
            get => _isSent;
            private set
            {
                if (_isSent != value)
                {
                    _isSent = value;
                    OnPropertyChanged(nameof(IsSent));
                    OnPropertyChanged(nameof(TitleText));
                    OnPropertyChanged(nameof(ShowInputFields));
                    OnPropertyChanged(nameof(NextButtonText));
                    // TitleText, ShowInputFields, NextButtonText and CanGoToNextPage all read
                    // IsSent, so each is re-raised here.
                    OnPropertyChanged(nameof(CanGoToNextPage));
                }
            }
        }

        public bool IsSending
        {
            get => _isSending;
            private set
            {
                if (_isSending != value)
                {
                    _isSending = value;
                    OnPropertyChanged(nameof(IsSending));
                }
            }
        }

        /// <summary>
        /// Once sent, the button stays enabled for the restart click whatever the email validity.
        /// </summary>
        public override bool CanGoToNextPage => IsSent || IsEmailValid;

        public string TitleText
        {
            get
            {
                if (IsSent)
                {
                    return WizardViewModel.LaunchAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall
                        ? i18n.FinishErrorPage_UninstallReceivedMessage
                        : i18n.FinishErrorPage_InstallReceivedMessage;
                }
                else
                {
                    return WizardViewModel.LaunchAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall
                        ? i18n.ReportPage_UninstallMessage
                        : i18n.ReportPage_InstallMessage;
                }
            }
        }

        public bool ShowInputFields => !IsSent;

        /// <summary>
        /// Before sending, this shows the send label plus 0 to 2 dots. After sending, it shows the
        /// reboot label.
        /// </summary>
        public override string NextButtonText => IsSent ? i18n.FinishPage_RebootButtonText : i18n.ReportPage_Send + Ellipsis;

        public override System.Windows.Input.ICommand NextPageCommand { get; }

        public ReportPageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel)
        {
            // The first successful click sends, and once IsSent is true the next click restarts.
            // Clicks while a send is awaiting are ignored, so only one send runs at a time.
            NextPageCommand = new SimpleCommand(_ =>
            {
                if (IsSent)
                {
                    RestartComputer();
                    return; // 第二次点击则重启
                }

                if (IsSending)
                    return;

                GatherLogsAndSend();
            }, _ => CanGoToNextPage);

            CanCancel = false;
            CanGoToPreviousPage = true;

            _ellipsisTimer = new DispatcherTimer();
            _ellipsisTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _ellipsisTimer.Tick += (s, e) =>
            {
                // The step goes 1, 2, 0, 1 and so on, giving one dot, two dots, then none. English
                // cultures use ● and the others use •.
                _ellipsisStep = (_ellipsisStep + 1) % 3;
                if (!Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                {
                    Ellipsis = new string('•', _ellipsisStep);
                }
                else
                {
                    Ellipsis = new string('●', _ellipsisStep);
                }
            };
        }
        private void doSend()
        {
            CanGoToPreviousPage = false;
            IsSending = true;
            // Called only after the NO_OUTBOUND check passes, so a suppressed send leaves the
            // button and back navigation as they were.
            _ellipsisTimer.Start();
        }
        private void ValidateEmail()
        {
            // Blank input counts as invalid but shows no error, so an empty field disables sending
            // without an error message.
            if (string.IsNullOrWhiteSpace(EmailAddress))
            {
                IsEmailValid = false;
                ShowEmailError = false;
                return;
            }

            string pattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
            bool isValid = System.Text.RegularExpressions.Regex.IsMatch(EmailAddress, pattern);

            IsEmailValid = isValid;
            ShowEmailError = !isValid && !string.IsNullOrWhiteSpace(EmailAddress);
        }

        private async void GatherLogsAndSend()
        {
            if (Bootstrapper.Preload.NoOutbound)
            {
                // Do not submit anything (no email, no log archive) when outbound
                // reporting is disabled via NO_OUTBOUND=1.
                Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard,
                    "Report page: logs not sent (NO_OUTBOUND=1).");
                return;
            }

            doSend(); // 开始发送

            Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard, "Entering GatherLogsAndSend");
            try
            {
                // The error id is sent as uppercase hex with a 0x prefix, so 255 becomes 0xFF.
                string id = "0x" + WizardViewModel.GetErrorId().ToString("X");
                string result = await SendLog.GatherLogAndSend(EmailAddress, id, WizardViewModel.ErrorPackageId, WizardViewModel.ErrorActionType.ToString());
                Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard, "GatherLogAndSend result - " + result);

                // Only the exact string OK counts as success. Any other result leaves IsSent
                // false, so the user can send again.
                if (result == "OK")
                {
                    IsSent = true;
                    WizardViewModel.IsSent = true;
                }

            }
            finally
            {
                // Runs on success, failure or exception. It re-enables back navigation, stops the
                // animation and clears the dots.
                CanGoToPreviousPage = true;
                IsSending = false;
                _ellipsisTimer.Stop();
                Ellipsis = "";
            }
        }
        private void RestartComputer()
        {
            try
            {
                Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard, "Restarting computer...");
                // "shutdown /r /t 0" requests an immediate restart. A failure to start the process
                // is logged at Error level and not rethrown, so the page stays open.
                Process.Start("shutdown", "/r /t 0");
            }
            catch (Exception ex)
            {
                Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Failed to restart computer: " + ex.Message);
            }
        }
    }
}
