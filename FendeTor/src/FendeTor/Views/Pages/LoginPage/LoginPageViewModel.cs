/*
 * Runs the login page. The Google and Discord commands each start one OAuth login flow. The flow's
 * state changes are shown as status text, and the cancel command stops the running flow through a
 * shared token source. Every attempt is reported to the wizard view model, including one that
 * fails the configuration check before any flow starts. The wizard's registration session then
 * decides the success text and whether the next page can be reached. Failures become localized
 * messages, and a failed browser launch also shows the authorize URL for manual use.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using FendeTor.Common;
using FendeTor.Common.Login;

namespace FendeTor.Views.Pages.LoginPage
{
    public class LoginPageViewModel : PageViewModel
    {
        /// <summary>默认 5 分钟超时（google/discord 5min）。</summary>
        internal static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Holds a value only while a flow runs. Start creates it before setting IsBusy, then
        /// disposes and nulls it in its finally block, so the cancel command's null check skips a
        /// finished flow.
        /// </summary>
        private CancellationTokenSource _cancel;
        private bool _isBusy;
        private string _statusText = "";
        private string _errorText = "";
        private string _manualUrl = "";

        public LoginPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            this.CanCancel = true;
            this.CanGoToPreviousPage = true;
            this.GoogleCommand = new SimpleCommand(
                delegate (object param) { Start(LoginProvider.Google); },
                delegate (object param) { return !IsBusy; });
            this.DiscordCommand = new SimpleCommand(
                delegate (object param) { Start(LoginProvider.Discord); },
                delegate (object param) { return !IsBusy; });
            this.CancelLoginCommand = new SimpleCommand(
                delegate (object param) { if (_cancel != null) _cancel.Cancel(); },
                delegate (object param) { return IsBusy; });

            RefreshFromSession();
        }

        public ICommand GoogleCommand { get; }
        public ICommand DiscordCommand { get; }
        public ICommand CancelLoginCommand { get; }

        // ---- 进度面板的可绑定状态 ----

        public override bool CanGoToNextPage
        {
            // This value is computed, so the setter ignores writes. Next is open only when no
            // login is running and the wizard's session is registered.
            get { return !IsBusy && WizardViewModel.Registration.Registered; }
            set { }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
                OnPropertyChanged("CanGoToNextPage");
                // Asks WPF to requery command enablement, because the three login commands decide
                // whether they can run from IsBusy.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { _statusText = value; OnPropertyChanged("StatusText"); }
        }

        public string ErrorText
        {
            get { return _errorText; }
            private set { _errorText = value; OnPropertyChanged("ErrorText"); }
        }

        public string ManualUrl
        {
            get { return _manualUrl; }
            private set { _manualUrl = value; OnPropertyChanged("ManualUrl"); }
        }

        private void RefreshFromSession()
        {
            PreinstallSession s = WizardViewModel.Registration;
            // Shows the success message only for a registered session; otherwise it clears any
            // stale status.
            StatusText = s.Registered
                ? string.Format(FendeTor.i18n.LoginPage_Succeeded, ProviderName(s.LoginType))
                : "";
        }

        private static string ProviderName(string loginType)
        {
            // Any value other than "discord", including null or "google", is shown as "Google".
            return loginType == "discord"
                ? "Discord"
                : "Google";
        }

        // ---- 登录入口 ----

        private async void Start(LoginProvider provider)
        {
            this.ErrorText = "";
            this.ManualUrl = "";

            // A build without OAuth client settings fails straight away. The attempt is still
            // reported to the wizard, but no flow starts and IsBusy is never set.
            if (!OAuthClients.IsConfigured(provider))
            {
                LoginResult missing = LoginResult.Fail(
                    provider, LoginFailure.NotConfigured, "", "OAuth client settings missing from this build", 0, 0);
                WizardViewModel.OnLoginAttempt(missing);
                this.ErrorText = FendeTor.i18n.LoginPage_Fail_NotConfigured;
                return;
            }

            PreinstallSession session = WizardViewModel.Registration;
            var cloud = new DarlinCloudClient(session.CloudBaseUrl, session.DeviceInfo());
            var endpoints = new LoginEndpoints();
            var flow = new LoginFlow(
                OAuthClients.Config,
                endpoints,
                url => OpenBrowser(url),
                cloud.LoginAsync,
                BrowserTimeout,
                successHtml: CallbackHtml());

            // Each state change is passed to the bootstrapper dispatcher with BeginInvoke, so
            // StatusText is set on that dispatcher's thread rather than on whichever thread raised
            // the event.
            flow.StateChanged += state => WixBootstrapper.BootstrapperDispatcher.BeginInvoke(new Action(() => ShowState(state)));

            WizardViewModel.Log(LogLevel.Standard,
                "[Login] start provider=" + (provider == LoginProvider.Google ? "google" : "discord")
                + " lane=" + session.Lane);

            this._cancel = new CancellationTokenSource();
            this.IsBusy = true;
            LoginResult outcome;
            try
            {
                outcome = await flow.RunAsync(provider, this._cancel.Token);
            }
            catch (Exception e)
            {
                // Any exception from the flow becomes a NetworkError result that carries only the
                // exception's type name, so the wizard still receives exactly one outcome for each
                // started attempt.
                outcome = LoginResult.Fail(provider, LoginFailure.NetworkError, "", e.GetType().Name, 0, 0);
            }
            finally
            {
                this._cancel.Dispose();
                this._cancel = null;
            }

            // The outcome is reported before IsBusy is cleared, so the CanGoToNextPage change
            // raised by the IsBusy setter reads the session after the wizard has handled this
            // attempt.
            WizardViewModel.OnLoginAttempt(outcome);
            this.IsBusy = false;

            if (outcome.Succeeded)
            {
                RefreshFromSession();
            }
            else
            {
                // If the session is still registered after a failure, the earlier success text
                // stays. For example, a registered Discord session whose new Google attempt times
                // out still shows the Discord success message next to the timeout error.
                StatusText = WizardViewModel.Registration.Registered
                    ? string.Format(FendeTor.i18n.LoginPage_Succeeded,
                        ProviderName(WizardViewModel.Registration.LoginType))
                    : "";
                ErrorText = FailureText(outcome);
                // The authorize URL is offered only when the browser could not be opened, and a
                // null URL becomes an empty string.
                if (outcome.Failure == LoginFailure.BrowserLaunchFailed) ManualUrl = outcome.AuthorizeUrl ?? "";
            }
        }

        private void ShowState(LoginState state)
        {
            // Any other state leaves StatusText unchanged.
            switch (state)
            {
                case LoginState.WaitingBrowser:
                    StatusText = FendeTor.i18n.LoginPage_Waiting;
                    break;
                case LoginState.ExchangingCode:
                case LoginState.Registering:
                    StatusText = FendeTor.i18n.LoginPage_Registering;
                    break;
            }
        }

        // ---- 结果 → 用户可读文案（既有对白不变）----

        internal static string FailureText(LoginResult r)
        {
            switch (r.Failure)
            {
                case LoginFailure.UserCancelled: return FendeTor.i18n.LoginPage_Fail_UserCancelled;
                case LoginFailure.Timeout: return FendeTor.i18n.LoginPage_Fail_Timeout;
                case LoginFailure.BrowserLaunchFailed: return FendeTor.i18n.LoginPage_Fail_BrowserLaunchFailed;
                case LoginFailure.PortUnavailable: return FendeTor.i18n.LoginPage_Fail_PortUnavailable;
                case LoginFailure.TokenExchangeFailed:
                    // Uses Detail and falls back to Code when Detail is null or empty. For
                    // example, Detail "" with Code "invalid_grant" puts "invalid_grant" into the
                    // message.
                    return string.Format(FendeTor.i18n.LoginPage_Fail_TokenExchangeFailed,
                        string.IsNullOrEmpty(r.Detail) ? r.Code : r.Detail);
                case LoginFailure.NetworkError: return FendeTor.i18n.LoginPage_Fail_NetworkError;
                case LoginFailure.CloudError: return string.Format(FendeTor.i18n.LoginPage_Fail_CloudError, r.Code, r.Detail);
                case LoginFailure.InvalidResponse: return string.Format(FendeTor.i18n.LoginPage_Fail_InvalidResponse, r.Code);
                case LoginFailure.NotConfigured: return FendeTor.i18n.LoginPage_Fail_NotConfigured;
                // Failure kinds not listed here show the raw enum name.
                default: return r.Failure.ToString();
            }
        }

        /// <summary>浏览器侧成功页。</summary>
        private static string CallbackHtml()
        {
            // The localized title is HTML-encoded because it is inserted straight into the page
            // markup.
            string title = WebUtility.HtmlEncode(FendeTor.i18n.LoginPage_CallbackPage);
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>darlin</title></head>"
                 + "<body style=\"font-family:sans-serif;background:#F2F4F6;color:#0043AA;text-align:center;padding-top:15%\">"
                 + "<p style=\"font-size:20px\">" + title + "</p></body></html>";
        }

        private static bool OpenBrowser(string url)
        {
            // Given to LoginFlow as its browser opener, and returns the launcher's result
            // unchanged.
            return FendeTor.Common.UnelevatedLauncher.OpenUrl(url);
        }
    }
}
