/*
 * Drives the installer wizard for the Burn engine. The constructor hooks detect, plan, apply and
 * shutdown events, and those handlers pick pages, plan, apply and finish. Detect passes through
 * the update-feed check and a reboot-pending resume gate, then reaches either the update page or
 * the next phase. GoToNextPage walks a fixed page list per launch action and starts planning on
 * reaching the plan page; plan completion starts apply, and apply completion records the status
 * and shows a finish page or quits. Phase and page changes rewrite the identity sidecar, and page
 * work is marshalled to the bootstrapper dispatcher through OnUi.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using FendeTor.Common;
using FendeTor.Common.Login;
using FendeTor.Views.Dialogs;
using FendeTor.Views.Pages;
using FendeTor.Views.Pages.BootstrapperUpdateAvailablePage;
using FendeTor.Views.Pages.BootstrapperUpdateCheckPage;
using FendeTor.Views.Pages.FinishErrorPage;
using FendeTor.Views.Pages.FinishPage;
using FendeTor.Views.Pages.InstallLocationPage;
using FendeTor.Views.Pages.LayoutConfigurationPage;
using FendeTor.Views.Pages.LicensePage;
using FendeTor.Views.Pages.LoginPage;
using FendeTor.Views.Pages.PlanPage;
using FendeTor.Views.Pages.ProgressPage;
using FendeTor.Views.Pages.ReportPage;
using FendeTor.Views.Pages.SelectAIEnvPage;
using FendeTor.Views.Pages.WelcomePage;
using SellaNo.Installer;
using SellaNo.Shared;

namespace FendeTor.Views
{
    /// <summary>
    /// The wizard: the engine's detect, plan and apply events, the page sequence, the new
    /// uninstall, the registration and the identity sidecar. Engine events arrive on the engine's
    /// thread; everything that touches a page runs on the bootstrapper dispatcher.
    /// </summary>
    public class WizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A per-user RunOnce entry, written and checked by PassResumeGate, so that the
        /// resume-install command runs at the user's next logon.
        /// </summary>
        private const string RunOnceKeyPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunOnceValueName = "SellaNoResumeInstall";

        /// <summary>
        /// Install order. GoToNextPage skips LoginPage when the preload says so, and planning
        /// starts once PlanPage is reached.
        /// </summary>
        private static readonly PageType[] InstallPages =
        {
            PageType.WelcomePage, PageType.PrivacePolicyPage, PageType.TermsOfServicePage, PageType.SelectAIEnv,
            PageType.InstallLocationPage, PageType.LoginPage, PageType.PlanPage
        };
        /// <summary>
        /// Layout has no Welcome page: it starts at the folder choice and goes straight to
        /// planning.
        /// </summary>
        private static readonly PageType[] LayoutPages = { PageType.LayoutConfigurationPage, PageType.PlanPage };
        /// <summary>
        /// In the engine uninstall, Welcome's Uninstall leads straight to the plan page.
        /// </summary>
        private static readonly PageType[] UninstallPages = { PageType.WelcomePage, PageType.PlanPage };
        /// <summary>
        /// Once an error page is shown, Back and Next move only between these two pages, whatever
        /// the launch action.
        /// </summary>
        private static readonly PageType[] ErrorPages = { PageType.FinishErrorPage, PageType.ReportPage };

        /// <summary>
        /// Chooses request states per package and per MSI feature during plan, and maps package ids
        /// to display names for the progress rows.
        /// </summary>
        private readonly PackageInstallationStrategy packageStrategy;
        /// <summary>
        /// The sidecar record; SetPhase and Navigate change its fields, and WriteIdentity writes it
        /// out.
        /// </summary>
        private readonly InstallIdentity identity;
        private readonly string identityPath;
        /// <summary>
        /// The last cache or execute action seen per package id, which RecordFailure uses to
        /// classify the failing step. Cache and execute events arrive on different engine threads,
        /// so every access takes the lock.
        /// </summary>
        private readonly Dictionary<string, ActionType> packageActions = new Dictionary<string, ActionType>();
        private PageType currentPageType = PageType.None;
        private UserControl currentPageView;
        private string title;
        /// <summary>
        /// The overall bar is the mean of the cache and execute overall percentages; for example,
        /// cache 80 and execute 20 show 50.
        /// </summary>
        private int progress;
        private int cacheProgress;
        private int executeProgress;
        /// <summary>
        /// The code of the last recorded failure. GetErrorId prefers it to Status, and 0 means
        /// none.
        /// </summary>
        private int errorCode;
        /// <summary>
        /// True from ApplyBegin until ApplyComplete; during that time AllowClose hands a cancel to
        /// the engine instead of closing.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Once set, the cache-begin, cache-progress, execute-begin, execute-progress and error
        /// handlers answer Cancel to the engine.
        /// </summary>
        private bool cancelRequested;
        /// <summary>
        /// Set by CloseWindow. It makes AllowClose return true and keeps OnShutdown from closing
        /// the window again.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// Set when a failed feed check starts a second detect. The next DetectComplete is then
        /// taken as the failed first detect's and dropped.
        /// </summary>
        private bool detectAgain;

        /// <summary>
        /// Bootstrapper is assigned before Variable is used, because Variable reads through its
        /// engine.
        /// </summary>
        public WizardViewModel(WixBootstrapper bootstrapper)
        {
            Instance = this;
            Bootstrapper = bootstrapper;
            // Starts as the command-line action. The Welcome page's Install or Uninstall, an
            // update, or a silent preload replaces it later.
            LaunchAction = bootstrapper.Command.Action;
            packageStrategy = new PackageInstallationStrategy(new PackageCombinationConfiguration(bootstrapper));
            // Registration comes first, because the identity and the download telemetry copy its
            // run id, PC key and lane.
            Registration = new PreinstallSession(Variable);
            DownloadTelemetryEvents.InstallRunId = Registration.InstallRunId;
            identity = new InstallIdentity
            {
                InstallRunId = Registration.InstallRunId,
                PcKey = Registration.PcKey,
                Lane = Registration.Lane,
                BundleVersion = Variable("WixBundleVersion")
            };
            // Derived from the main log path. When this is null, WriteIdentity only logs and
            // writes no file.
            identityPath = IdentityLogName.PathForMainLog(Variable("WixBundleLog"));
            title = bootstrapper.NewUninstallMode ? i18n.Wizard_WindowTitle_Uninstall : i18n.Wizard_WindowTitle;
            // Cancel goes through AllowClose. During apply that only requests the cancel, and the
            // window stays open until apply completes.
            CancelCommand = new SimpleCommand(_ => { if (AllowClose()) CloseWindow(); }, _ => CurrentPage != null && CurrentPage.CanCancel);
            // The report page can only be reached from the error page.
            ReportCommand = new SimpleCommand(_ => Navigate(PageType.ReportPage), _ => currentPageType == PageType.FinishErrorPage);

            // These handlers run on the engine's thread. Any page work inside them goes through
            // OnUi, Navigate or the dispatcher.
            bootstrapper.DetectBegin += OnDetectBegin;
            bootstrapper.DetectRelatedBundle += (s, e) => Log(LogLevel.Standard, "Related bundle " + e.ProductCode + " " + e.Version + " relation=" + e.RelationType + " operation=" + e.Operation);
            bootstrapper.DetectUpdateBegin += OnDetectUpdateBegin;
            bootstrapper.DetectUpdate += OnDetectUpdate;
            bootstrapper.DetectUpdateComplete += OnDetectUpdateComplete;
            bootstrapper.DetectComplete += OnDetectComplete;
            bootstrapper.PlanPackageBegin += OnPlanPackageBegin;
            bootstrapper.PlanMsiFeature += OnPlanMsiFeature;
            bootstrapper.PlanRelatedBundle += (s, e) => Log(LogLevel.Standard, "Plan related bundle " + e.BundleId + " state=" + e.State);
            bootstrapper.PlanComplete += OnPlanComplete;
            // From here a confirmed cancel is passed to the engine rather than closing the window.
            bootstrapper.ApplyBegin += (s, e) => { applying = true; SetPhase("apply"); };
            bootstrapper.CacheAcquireBegin += OnCacheAcquireBegin;
            bootstrapper.CacheAcquireProgress += OnCacheAcquireProgress;
            bootstrapper.CacheAcquireComplete += (s, e) => OnUi(() => ProgressEntries.CompleteCache(e.PackageOrContainerId));
            bootstrapper.ExecutePackageBegin += OnExecutePackageBegin;
            bootstrapper.ExecuteProgress += OnExecuteProgress;
            bootstrapper.ExecutePackageComplete += OnExecutePackageComplete;
            bootstrapper.Error += OnError;
            bootstrapper.ApplyComplete += OnApplyComplete;
            bootstrapper.Shutdown += OnShutdown;
            // Posted without waiting: the report comes inside the bootstrapper's progress lock.
            bootstrapper.NewUninstallProgressChanged += value => WixBootstrapper.BootstrapperDispatcher.BeginInvoke(new Action(() => Progress = value));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by the constructor; page view models read it while they are built.
        /// </summary>
        public static WizardViewModel Instance { get; private set; }

        public WixBootstrapper Bootstrapper { get; }

        public LaunchAction LaunchAction { get; set; }

        /// <summary>
        /// Set only when a package starts executing or the new uninstall begins, so it keeps its
        /// default if nothing executes.
        /// </summary>
        public LaunchAction ExecutedAction { get; private set; }

        public bool IsInstalled { get; private set; }

        /// <summary>
        /// What the engine quits with: the apply status, or the new uninstall's exit code.
        /// </summary>
        public int Status { get; private set; }

        public string ErrorMessage { get; private set; }

        public string ErrorPackageId { get; private set; }

        public ActionType ErrorActionType { get; private set; }

        public bool IsInstallCanceled { get; private set; }

        public bool RestartRequired { get; private set; }

        /// <summary>
        /// ApplyRestartRequired is the engine's verdict. RestartRequired also needs the command
        /// line not to forbid restarts.
        /// </summary>
        public bool ApplyRestartRequired { get; private set; }

        /// <summary>
        /// The Shutdown event asks Burn to restart when this is set.
        /// </summary>
        public bool RestartConfirmed { get; set; }

        /// <summary>
        /// The failing package is the Bolt (Podman machine) step whose exit codes the error page
        /// decodes; its package id names Bolt or Podman.
        /// </summary>
        public bool ShowPodmanRecoveryGuidance =>
            ErrorPackageId != null &&
            (ErrorPackageId.IndexOf("Bolt", StringComparison.OrdinalIgnoreCase) >= 0 ||
             ErrorPackageId.IndexOf("Podman", StringComparison.OrdinalIgnoreCase) >= 0);

        public bool IsSent { get; set; }

        public string BootstrapperUpdateLocation { get; private set; }

        public UpdateState BootstrapperUpdateState { get; private set; }

        internal bool NewUninstallStarted { get; private set; }

        internal UninstallOutcomeKind NewUninstallOutcome { get; private set; }

        internal PreinstallSession Registration { get; }

        public ProgressEntries ProgressEntries { get; } = new ProgressEntries();

        /// <summary>
        /// Set by the cache and execute progress handlers on the dispatcher, and by the new
        /// uninstall's report.
        /// </summary>
        public int Progress
        {
            get => progress;
            private set { progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        public string Title
        {
            get => title;
            private set { title = value; OnPropertyChanged(nameof(Title)); }
        }

        /// <summary>
        /// Also raises CurrentPage and ReportVisibility, which derive from the view and from
        /// currentPageType. Navigate therefore sets the type before the view.
        /// </summary>
        public UserControl CurrentPageView
        {
            get => currentPageView;
            private set
            {
                currentPageView = value;
                OnPropertyChanged(nameof(CurrentPageView));
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(ReportVisibility));
            }
        }

        /// <summary>
        /// Null when there is no view, or when its DataContext is not a PageViewModel.
        /// CancelCommand is then disabled.
        /// </summary>
        public PageViewModel CurrentPage => currentPageView?.DataContext as PageViewModel;

        public ICommand CancelCommand { get; }

        public ICommand ReportCommand { get; }

        public Visibility ReportVisibility => currentPageType == PageType.FinishErrorPage ? Visibility.Visible : Visibility.Collapsed;

        public void Log(LogLevel level, string message)
        {
            Bootstrapper.Engine.Log(level, message);
        }

        /// <summary>
        /// A recorded package failure wins over Status: errorCode 5 with Status -1 gives 5. With no
        /// failure recorded, Status is returned.
        /// </summary>
        public int GetErrorId()
        {
            return errorCode != 0 ? errorCode : Status;
        }

        /// <summary>
        /// The AI environment a preload run recorded in its manifest under the recorded install
        /// root; null when there is none. Never throws.
        /// </summary>
        public static string ReadPreloadedAiType()
        {
            try
            {
                string root;
                // The 64-bit view is named explicitly, so a 32-bit process still reads the
                // machine's 64-bit key.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var settings = machine.OpenSubKey(@"SOFTWARE\SellaNo"))
                    root = PreloadLayout.NormalizeRoot(settings?.GetValue("InstallDestination") as string);
                // With no recorded root there is no preload to read.
                if (root == null) return null;
                // The manifest sits in the first-run folder under the install root.
                string manifest = Path.Combine(root, PreloadLayout.FirstRunFolder, PreloadLayout.ManifestName);
                string bundle, podman, supplier, aiEnv, oneApi, presign;
                // Of the manifest's fields, only the AI environment is used. A missing file or a
                // failed parse gives null.
                return File.Exists(manifest) && PreloadLayout.TryReadManifest(File.ReadAllText(manifest),
                    out bundle, out podman, out supplier, out aiEnv, out oneApi, out presign) ? aiEnv : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The action switches before planning, so the plan handlers and Sequence see
        /// UpdateReplace. The plan page shows while the engine plans.
        /// </summary>
        public void InitiateBootstrapperUpdate()
        {
            LaunchAction = LaunchAction.UpdateReplace;
            Navigate(PageType.PlanPage);
            Bootstrapper.Engine.Plan(LaunchAction.UpdateReplace);
        }

        /// <summary>
        /// The mode Run selects when a registration exists: the Welcome page in its uninstall form,
        /// or the uninstall itself when nothing is shown.
        /// </summary>
        public void InitializeNewUninstall()
        {
            LaunchAction = LaunchAction.Uninstall;
            IsInstalled = true;
            // Any display other than Full skips the Welcome page and starts the uninstall at once.
            if (Bootstrapper.Command.Display != Display.Full)
            {
                StartNewUninstall();
                return;
            }
            // The title key depends on whether only leftovers remain to be removed.
            Title = Text(UninstallOutcome.WelcomeTitleKey(Bootstrapper.NewUninstallLeftoverOnly));
            Navigate(PageType.WelcomePage);
        }

        /// <summary>
        /// Every attempt is logged and passed to Registration. Only a success copies the user into
        /// the identity and the telemetry and rewrites the sidecar.
        /// </summary>
        internal void OnLoginAttempt(LoginResult result)
        {
            Log(result.Succeeded ? LogLevel.Standard : LogLevel.Error, result.LogLine());
            Registration.ApplyLogin(result);
            if (!result.Succeeded) return;
            identity.UserId = Registration.UserId;
            identity.LoginType = Registration.LoginType;
            DownloadTelemetryEvents.UserId = Registration.UserId;
            WriteIdentity();
        }

        /// <summary>
        /// Hands the registration to the installed program, then starts it as the desktop user.
        /// </summary>
        internal void LaunchRegistrar(string path)
        {
            HandoffWriteResult handoff = HandoffWriter.Write(HandoffWriter.DefaultPath, new HandoffRecord
            {
                Lane = Registration.Lane,
                UserId = Registration.UserId,
                LoginType = Registration.LoginType,
                SessionToken = Registration.SessionToken,
                InstallRunId = Registration.InstallRunId,
                PcKey = Registration.PcKey,
                CreatedAtUtc = DateTime.UtcNow
            });
            // The program is started even when the handoff was not written; the log records the
            // reason.
            Log(LogLevel.Standard, handoff.Written ? "[Finish] handoff written bytes=" + handoff.Bytes : "[Finish] handoff not written reason=" + handoff.Reason);
            // Started with no arguments, in the program's own folder.
            LaunchResult result = UnelevatedLauncher.Launch(path, "", Path.GetDirectoryName(path));
            Log(LogLevel.Standard, UnelevatedLauncher.LogLine("app", path, result));
        }

        internal void StartInstall()
        {
            // The action must change before GoToNextPage, because Sequence picks the page list
            // from it.
            LaunchAction = LaunchAction.Install;
            GoToNextPage();
        }

        internal void StartUninstall()
        {
            LaunchAction = LaunchAction.Uninstall;
            // Outside new-uninstall mode, Next leads from Welcome to PlanPage, which also starts
            // planning the uninstall.
            if (Bootstrapper.NewUninstallMode) StartNewUninstall();
            else GoToNextPage();
        }

        /// <summary>
        /// Leaves the update check: the Layout action configures the layout folder, every other
        /// action starts at the Welcome page; without a full UI the engine plans at once.
        /// </summary>
        internal void BeginNextPhase()
        {
            if (Bootstrapper.Command.Display != Display.Full)
            {
                // Plans whatever action the command line gave, without showing any page.
                Bootstrapper.Engine.Plan(LaunchAction);
                return;
            }
            Navigate(LaunchAction == LaunchAction.Layout ? PageType.LayoutConfigurationPage : PageType.WelcomePage);
        }

        internal void GoToNextPage()
        {
            // The page list depends on the current page and the launch action, so both must be set
            // before this call.
            PageType[] pages = Sequence();
            int index = Array.IndexOf(pages, currentPageType);
            // A page outside the list, or the last one, gives None and nothing happens. For
            // example, InstallLocationPage (index 4) leads to LoginPage (index 5).
            PageType next = index >= 0 && index + 1 < pages.Length ? pages[index + 1] : PageType.None;
            // When the preload skips login, InstallLocationPage goes straight to PlanPage.
            if (next == PageType.LoginPage && Bootstrapper.Preload.SkipLogin) next = PageType.PlanPage;
            if (next == PageType.None) return;
            Navigate(next);
            // Planning starts after Navigate has returned, so the plan page is already shown while
            // the engine plans.
            if (next == PageType.PlanPage) Bootstrapper.Engine.Plan(LaunchAction);
        }

        internal void GoToPreviousPage()
        {
            PageType[] pages = Sequence();
            int index = Array.IndexOf(pages, currentPageType);
            // The first page, or a page outside the list (index -1), has no previous page.
            if (index <= 0) return;
            PageType previous = pages[index - 1];
            // LoginPage sits only at index 5 of the install list, so index is 6 here. Back from
            // PlanPage then lands on InstallLocationPage at index 4.
            if (previous == PageType.LoginPage && Bootstrapper.Preload.SkipLogin) previous = pages[index - 2];
            Navigate(previous);
        }

        private PageType[] Sequence()
        {
            // The error pair wins over the launch action. Any action other than Layout or
            // Uninstall, UpdateReplace included, uses the install list.
            if (ErrorPages.Contains(currentPageType)) return ErrorPages;
            return LaunchAction == LaunchAction.Layout ? LayoutPages
                 : LaunchAction == LaunchAction.Uninstall ? UninstallPages
                 : InstallPages;
        }

        private void Navigate(PageType page)
        {
            OnUi(() =>
            {
                // The type is set before the view, so the notifications from CurrentPageView read
                // the new page.
                currentPageType = page;
                CurrentPageView = CreatePage(page);
                // The update check, update available, Welcome, plan and progress pages pass false
                // for both flags; every other page passes true.
                bool navigation = page != PageType.BootstrapperUpdateCheckPage && page != PageType.BootstrapperUpdateAvailablePage &&
                                  page != PageType.WelcomePage && page != PageType.PlanPage && page != PageType.ProgressPage;
                WixBootstrapper.RootView?.UpdateButtons(navigation, navigation);
                // Each navigation rewrites the sidecar with the page's name.
                identity.LastPage = page.ToString();
                WriteIdentity();
            });
        }

        /// <summary>
        /// None, or any page not listed, gives null, which leaves no current page and disables
        /// Cancel.
        /// </summary>
        private UserControl CreatePage(PageType page)
        {
            switch (page)
            {
                case PageType.BootstrapperUpdateCheckPage: return new BootstrapperUpdateCheckPageView(this);
                case PageType.BootstrapperUpdateAvailablePage: return new BootstrapperUpdateAvailablePageView(this);
                case PageType.WelcomePage: return new WelcomePageView(this);
                // One license view serves both pages; true selects the privacy policy and false
                // the terms of service.
                case PageType.PrivacePolicyPage: return new LicensePageView(this, true);
                case PageType.TermsOfServicePage: return new LicensePageView(this, false);
                case PageType.SelectAIEnv: return new SelectAIEnvPageView(this);
                case PageType.InstallLocationPage: return new InstallLocationPageView(this);
                case PageType.LoginPage: return new LoginPageView(this);
                case PageType.LayoutConfigurationPage: return new LayoutConfigurationPageView(this);
                case PageType.PlanPage: return new PlanPageView(this);
                case PageType.ProgressPage: return new ProgressPageView(this);
                case PageType.FinishPage: return new FinishPageView(this);
                case PageType.FinishErrorPage: return new FinishErrorPageView(this);
                case PageType.ReportPage: return new ReportPageView(this);
                default: return null;
            }
        }

        private async void StartNewUninstall()
        {
            // The flag is set before Navigate, so the progress page built there disables Cancel.
            NewUninstallStarted = true;
            ExecutedAction = LaunchAction.Uninstall;
            SetPhase("uninstall");
            Navigate(PageType.ProgressPage);
            // While this runs, progress arrives through NewUninstallProgressChanged.
            NewUninstallOutcome = await Bootstrapper.RunNewUninstallAsync();
            // The outcome becomes the code the engine quits with.
            Status = UninstallOutcome.ExitCode(NewUninstallOutcome);
            identity.Apply = NewUninstallOutcome.ToString();
            Title = Text(UninstallOutcome.FinishTitleKey(NewUninstallOutcome, Bootstrapper.NewUninstallLeftoverOnly));
            Finish(PageType.FinishPage);
        }

        /// <summary>
        /// The finish page with a full UI; otherwise the window closes and Run quits with Status.
        /// </summary>
        private void Finish(PageType page)
        {
            SetPhase("finish");
            if (Bootstrapper.Command.Display == Display.Full) Navigate(page);
            else CloseWindow();
        }

        /// <summary>
        /// True when the window may close now. During apply a confirmed cancel is passed to the
        /// engine and the window stays until apply completes; the new uninstall cannot be stopped.
        /// </summary>
        internal bool AllowClose()
        {
            // On a finish, error or report page, or once quitting, the window closes without
            // asking.
            if (quitting || currentPageType == PageType.FinishPage || currentPageType == PageType.FinishErrorPage || currentPageType == PageType.ReportPage)
                return true;
            if (NewUninstallStarted)
            {
                CustomDialog.Show(WixBootstrapper.RootView, i18n.CancelUnavailableMessageBoxBody, i18n.CancelUnavailableMessageBoxTitle, DialogButtonType.OK, DialogIconType.Warning);
                return false;
            }
            if (cancelRequested)
            {
                CustomDialog.Show(WixBootstrapper.RootView, i18n.CancelAlreadyInProgressMessageBoxBody, i18n.CancelAlreadyInProgressMessageBoxTitle, DialogButtonType.OK, DialogIconType.Information);
                return false;
            }
            if (CustomDialog.Show(WixBootstrapper.RootView, i18n.CancelDialogBody, i18n.CancelDialogTitle, DialogButtonType.YesNo, DialogIconType.Question) != MessageBoxResult.Yes)
                return false;
            Log(LogLevel.Standard, i18n.user_cancel_installation);
            IsInstallCanceled = true;
            // During apply the window stays open. Downloads stop through DownloadCancellation, the
            // engine gets Cancel from the next progress or error callback, and ApplyComplete then
            // finishes.
            if (applying)
            {
                cancelRequested = true;
                Bootstrapper.DownloadCancellation.Cancel();
                return false;
            }
            // Outside apply, the window closes at once with this status.
            Status = 1602;
            return true;
        }

        private void CloseWindow()
        {
            // Set before closing, so a later AllowClose passes and OnShutdown does not close
            // again.
            quitting = true;
            OnUi(() => WixBootstrapper.RootView?.Close());
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            // The engine's installed flag; together with NewUninstallMode it enables the Welcome
            // page's Uninstall.
            IsInstalled = e.Installed;
            SetPhase("detect");
            Log(LogLevel.Standard, "Detect: installed=" + e.Installed + " packages=" + e.PackageCount);
            if (Bootstrapper.Command.Display == Display.Full && !Bootstrapper.PreloadSilent)
                Navigate(PageType.BootstrapperUpdateCheckPage);
        }

        private void OnDetectUpdateBegin(object sender, DetectUpdateBeginEventArgs e)
        {
            // The detect that replaces a failed feed check does not read the feed again.
            if (BootstrapperUpdateState == UpdateState.Failed) return;
            BootstrapperUpdateLocation = e.UpdateLocation;
            SetUpdateState(UpdateState.Checking);
            // Ok asks the engine to read the update feed.
            if (!Bootstrapper.PreloadSilent && !Bootstrapper.Preload.NoOutbound) e.Result = Result.Ok;
        }

        private void OnDetectUpdate(object sender, DetectUpdateEventArgs e)
        {
            Version current;
            // An unparsable bundle version, or an entry no newer than it, is ignored and the feed
            // continues. For example, 2.1.0 against 2.0.5 is taken.
            if (!Version.TryParse(Variable("WixBundleVersion"), out current) || e.Version <= current) return;
            // Updates come newest first, so the first newer one is taken and the feed stops.
            Bootstrapper.Engine.SetUpdate(null, e.UpdateLocation, e.Size, UpdateHashType.None, null);
            BootstrapperUpdateLocation = e.UpdateLocation;
            SetUpdateState(UpdateState.Available);
            e.Result = Result.Ok;
        }

        private void OnDetectUpdateComplete(object sender, DetectUpdateCompleteEventArgs e)
        {
            // Only a check begun in this detect is settled. A Failed state stays, and the second
            // detect's DetectUpdateBegin returns early, so the repeat detect happens once.
            if (BootstrapperUpdateState != UpdateState.Checking) return;
            // A negative status marks the feed read as failed; zero or above means no newer bundle
            // was found.
            SetUpdateState(e.Status < 0 ? UpdateState.Failed : UpdateState.Current);
            // Burn fails the whole detect when the feed can't be read; a second detect replaces it.
            if (e.Status < 0)
            {
                detectAgain = true;
                Bootstrapper.Engine.Detect();
            }
        }

        private void SetUpdateState(UpdateState state)
        {
            BootstrapperUpdateState = state;
            Log(LogLevel.Standard, "BootstrapperUpdateState changed: " + state);
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // This is the failed first detect's completion; the second detect's completion
            // continues below.
            if (detectAgain)
            {
                detectAgain = false;
                return;
            }
            if (e.Status < 0)
            {
                Status = e.Status;
                if (Bootstrapper.PreloadSilent) Bootstrapper.Engine.Quit(Status);
                else Finish(PageType.FinishErrorPage);
                return;
            }
            // A blocked launch has already quit or closed the window inside PassResumeGate.
            if (!PassResumeGate()) return;
            // A silent preload always installs, whatever the command-line action. Otherwise a
            // found update shows its page under a full UI, and every other case goes to
            // BeginNextPhase on the dispatcher.
            if (Bootstrapper.PreloadSilent)
            {
                LaunchAction = LaunchAction.Install;
                Bootstrapper.Engine.Plan(LaunchAction.Install);
            }
            else if (BootstrapperUpdateState == UpdateState.Available && Bootstrapper.Command.Display == Display.Full)
                Navigate(PageType.BootstrapperUpdateAvailablePage);
            else
                OnUi(BeginNextPhase);
        }

        /// <summary>
        /// A launch while Burn still waits for a reboot quits with 3010: a resume-install launch,
        /// whose RunOnce entry Windows has consumed, registers it again so the install continues
        /// after the restart.
        /// </summary>
        private bool PassResumeGate()
        {
            // The switch counts with a dash or a slash, in any case, from either the process
            // arguments or the engine's command line.
            bool resumeInstall = Environment.GetCommandLineArgs().Concat(Bootstrapper.Command.GetCommandLineArgs())
                .Any(arg => arg.Equals("-resumeinstall", StringComparison.OrdinalIgnoreCase) || arg.Equals("/resumeinstall", StringComparison.OrdinalIgnoreCase));
            ResumeGateDecision decision = ResumeGate.Decide(resumeInstall, (int)Bootstrapper.Command.Resume,
                ResumeGate.IsUninstallLaunch(Bootstrapper.NewUninstallMode, LaunchAction == LaunchAction.Uninstall));
            if (decision == ResumeGateDecision.Continue) return true;

            // Whether the entry exists after any re-registration. It stays false if the registry
            // access fails.
            bool runOnce = false;
            LastApplyRecord record = null;
            try
            {
                // The last apply record feeds the log and the dialog. It is null when the key is
                // absent.
                using (var lastApply = Registry.CurrentUser.OpenSubKey(ResumeGate.LastApplyKeyPath))
                    record = lastApply == null ? null : ResumeGate.FromRegistryValues(name => lastApply.GetValue(name) as string);
                using (var key = Registry.CurrentUser.CreateSubKey(RunOnceKeyPath))
                {
                    // Only the absent-entry decision writes the entry; its command relaunches from
                    // the bundle's original source.
                    if (decision == ResumeGateDecision.BlockedButRunOnceAbsent)
                        key.SetValue(RunOnceValueName, ResumeGate.RunOnceCommand(Variable("WixBundleOriginalSource")));
                    runOnce = key.GetValue(RunOnceValueName) != null;
                }
                if (decision == ResumeGateDecision.BlockedButRunOnceAbsent) Log(LogLevel.Standard, ResumeGate.RunOnceReregisteredLogLine);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, ResumeGate.RunOnceReregisterFailedLogLine + ": " + ex.Message);
            }
            Log(LogLevel.Standard, ResumeGate.LaunchBlockedLog(runOnce));
            Log(LogLevel.Standard, ResumeGate.LastApplyLogLine(record));
            // The dialog appears only under a full UI outside a silent preload. Its Yes sets
            // RestartConfirmed, which OnShutdown turns into a restart request.
            if (Bootstrapper.Command.Display == Display.Full && !Bootstrapper.PreloadSilent)
            {
                string body = ResumeGate.LaunchBlockedBody(runOnce, i18n.Wizard_RestartNotDone_Body, i18n.Wizard_RebootPendingLaunch_Body);
                string last = ResumeGate.PlayerLastApplyText(record, i18n.Wizard_RebootPendingLaunch_LastFailed, i18n.Wizard_RebootPendingLaunch_LastSucceeded);
                OnUi(() =>
                {
                    // The last-apply text follows the body after a blank line, or is left out when
                    // it is empty.
                    RestartConfirmed = CustomDialog.Show(WixBootstrapper.RootView, last.Length == 0 ? body : body + Environment.NewLine + Environment.NewLine + last,
                        Bootstrapper.BundleName, DialogButtonType.RestartNowLater, DialogIconType.Warning) == MessageBoxResult.Yes;
                });
            }
            Status = ResumeGate.ExitCodeRestartRequired;
            // Run quits with Status once the window closes; a silent preload run quits here.
            if (Bootstrapper.PreloadSilent) Bootstrapper.Engine.Quit(Status);
            else CloseWindow();
            // False stops OnDetectComplete, so nothing is planned in this launch.
            return false;
        }

        private void OnPlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // A null answer leaves the engine's own request state for the package.
            RequestState? state = packageStrategy.PlanPackage(LaunchAction, e.PackageId);
            if (state.HasValue) e.State = state.Value;
        }

        private void OnPlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            // A null answer leaves the engine's own state for the feature.
            FeatureState? state = packageStrategy.PlanMsiFeature(LaunchAction, e.PackageId, e.FeatureId);
            if (state.HasValue) e.State = state.Value;
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            SetPhase("plan");
            if (e.Status < 0)
            {
                Status = e.Status;
                if (Bootstrapper.PreloadSilent) Bootstrapper.Engine.Quit(Status);
                else Finish(PageType.FinishErrorPage);
                return;
            }
            OnUi(() =>
            {
                // Display None shows no progress page but still applies.
                if (!Bootstrapper.PreloadSilent && Bootstrapper.Command.Display != Display.None) Navigate(PageType.ProgressPage);
                // Read on the dispatcher, which owns the root view. Without a root view the engine
                // gets a zero handle.
                IntPtr window = WixBootstrapper.RootView == null ? IntPtr.Zero : new WindowInteropHelper(WixBootstrapper.RootView).Handle;
                Bootstrapper.Engine.Apply(window);
            });
        }

        private void OnCacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            ActionType action = ActionTypeUtils.ToActionType(e.Operation);
            // A null id is stored under the empty string.
            lock (packageActions) packageActions[e.PackageOrContainerId ?? ""] = action;
            string entry = action == ActionType.Download ? i18n.ProgressPage_ProgressDownloadEntryText
                         : action == ActionType.Extract ? i18n.ProgressPage_ProgressExtractEntryText
                         : i18n.ProgressPage_ProgressCopyEntryText;
            OnUi(() => ProgressEntries.BeginCache(e.PackageOrContainerId, action, entry + " " + packageStrategy.GetPackageNameFromId(e.PackageOrContainerId)));
            // The cancel is answered as soon as a new package begins caching.
            if (cancelRequested) e.Result = Result.Cancel;
        }

        private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            // The row percent is progress over total, so 300 of 1200 gives 25, and a zero total
            // gives 0. The overall bar uses the engine's own overall percentage.
            int percent = e.Total > 0 ? (int)(e.Progress * 100 / e.Total) : 0;
            cacheProgress = e.OverallPercentage;
            OnUi(() =>
            {
                ProgressEntries.ReportCache(e.PackageOrContainerId, percent);
                Progress = (cacheProgress + executeProgress) / 2;
            });
            if (cancelRequested) e.Result = Result.Cancel;
        }

        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            // The action is recorded only once a package actually executes.
            ExecutedAction = LaunchAction;
            lock (packageActions) packageActions[e.PackageId] = ActionType.Execute;
            string entry = LaunchAction == LaunchAction.Uninstall ? i18n.ProgressPage_ProgressExecuteUninstallEntryText : i18n.ProgressPage_ProgressExecuteEntryText;
            OnUi(() => ProgressEntries.BeginExecute(e.PackageId, entry + " " + packageStrategy.GetPackageNameFromId(e.PackageId)));
            if (cancelRequested) e.Result = Result.Cancel;
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            executeProgress = e.OverallPercentage;
            OnUi(() =>
            {
                ProgressEntries.ReportExecute(e.PackageId, e.ProgressPercentage);
                Progress = (cacheProgress + executeProgress) / 2;
            });
            if (cancelRequested) e.Result = Result.Cancel;
        }

        private void OnExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            OnUi(() => ProgressEntries.CompleteExecute(e.PackageId));
            // Only the first failure is recorded here; a later package failing keeps the earlier
            // id.
            if (e.Status < 0 && ErrorPackageId == null) RecordFailure(e.PackageId, e.Status, null);
        }

        private void OnError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // An error event always records, replacing any earlier package and code.
            RecordFailure(e.PackageId, e.ErrorCode, e.ErrorMessage);
            Log(LogLevel.Error, "Error: package=" + e.PackageId + " type=" + e.ErrorType + " code=" + e.ErrorCode + " message=" + e.ErrorMessage);
            if (cancelRequested) e.Result = Result.Cancel;
        }

        private void RecordFailure(string packageId, int code, string message)
        {
            ErrorPackageId = packageId;
            ActionType action;
            // Caching and executing run on different engine threads.
            lock (packageActions) ErrorActionType = packageId != null && packageActions.TryGetValue(packageId, out action) ? action : ActionType.None;
            errorCode = code;
            // A null message keeps the earlier one, so an execute failure recorded after an error
            // does not erase its text.
            if (message != null) ErrorMessage = message;
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            applying = false;
            Status = e.Status;
            ApplyRestartRequired = e.Restart == ApplyRestart.RestartRequired;
            RestartRequired = ApplyRestartRequired && Bootstrapper.Command.Restart != Restart.Never;
            // A cancel requested through AllowClose counts, whatever status the engine reports.
            IsInstallCanceled = IsInstallCanceled || cancelRequested;
            identity.Apply = ResumeGate.Hex(e.Status);
            Log(LogLevel.Standard, "Apply complete: status=" + ResumeGate.Hex(e.Status) + " restart=" + e.Restart + " canceled=" + IsInstallCanceled);
            // Only statuses ResumeGate accepts are stored for the next launch's resume gate.
            if (ResumeGate.ShouldRecordApply(e.Status)) RecordLastApply(e);
            if (Bootstrapper.PreloadSilent)
            {
                Bootstrapper.Engine.Quit(Status);
                return;
            }
            // A negative status shows the error page, and zero or above shows the finish page.
            Finish(Status < 0 ? PageType.FinishErrorPage : PageType.FinishPage);
        }

        private void RecordLastApply(ApplyCompleteEventArgs e)
        {
            // Registry failures are only logged, and the finish goes ahead.
            try
            {
                Dictionary<string, string> values = ResumeGate.ToRegistryValues(new LastApplyRecord
                {
                    Status = e.Status,
                    ErrorCode = errorCode,
                    PackageId = ErrorPackageId ?? "",
                    Restart = e.Restart.ToString(),
                    Action = LaunchAction.ToString(),
                    BundleVersion = Variable("WixBundleVersion"),
                    TimeUtc = DateTime.UtcNow
                });
                using (var key = Registry.CurrentUser.CreateSubKey(ResumeGate.LastApplyKeyPath))
                    foreach (var value in values) key.SetValue(value.Key, value.Value);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "LastApply record not written: " + ex.Message);
            }
        }

        private void OnShutdown(object sender, ShutdownEventArgs e)
        {
            // Result.Restart asks Burn to restart after quitting. RestartConfirmed comes from the
            // resume dialog or from the public setter.
            if (RestartConfirmed) e.Result = Result.Restart;
            // A page that quits the engine itself still has to end Run's dispatcher loop.
            if (!quitting && !Bootstrapper.PreloadSilent) CloseWindow();
        }

        private void SetPhase(string phase)
        {
            // Every phase change rewrites the sidecar.
            identity.Phase = phase;
            WriteIdentity();
        }

        private void WriteIdentity()
        {
            // The identity line is logged even when there is no file path.
            Log(LogLevel.Standard, identity.LogLine());
            // A returned failure text is logged instead of stopping the wizard.
            if (identityPath == null) return;
            string failure = identity.WriteTo(identityPath, DateTime.UtcNow);
            if (failure != null) Log(LogLevel.Standard, "[Identity] not written: " + failure);
        }

        private string Variable(string name)
        {
            // An absent variable reads as empty, which the version parse in OnDetectUpdate
            // rejects.
            return Bootstrapper.Engine.StringVariables.Contains(name) ? Bootstrapper.Engine.StringVariables[name] : "";
        }

        private static string Text(string key)
        {
            // The key is looked up in the i18n culture; UninstallOutcome supplies the keys.
            return i18n.ResourceManager.GetString(key, i18n.Culture);
        }

        private static void OnUi(Action action)
        {
            // Runs inline when already on the dispatcher, or when no dispatcher exists. Otherwise
            // Invoke blocks the calling engine thread until the dispatcher has run the action.
            if (WixBootstrapper.BootstrapperDispatcher == null || WixBootstrapper.BootstrapperDispatcher.CheckAccess()) action();
            else WixBootstrapper.BootstrapperDispatcher.Invoke(action);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
