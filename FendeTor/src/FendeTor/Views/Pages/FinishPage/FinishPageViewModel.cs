/*
 * Configures the finish page's buttons and does post-install work as soon as the view model is
 * constructed. The restart flags are read once from the wizard and captured by the commands, so
 * later changes to them have no effect here. After an install it creates Start menu and desktop
 * shortcuts and, when no restart is pending, calls LaunchRegistrar with the executable path. After
 * an uninstall outside the new flow it deletes those shortcuts, and in some cases it sends a
 * success POST without waiting for it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using SellaNo.Shared;

namespace FendeTor.Views.Pages.FinishPage
{
    /// <summary>
    /// ViewModel for the finish page.
    /// </summary>
    public class FinishPageViewModel : PageViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FinishPageViewModel"/> class.
        /// </summary>
        public FinishPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            var restartRequired = wizardViewModel.RestartRequired;
            var applyRestartRequired = wizardViewModel.ApplyRestartRequired;

            BackButtonText = i18n.FinishPage_ExitButtonText;
            NextButtonText = restartRequired ? i18n.FinishPage_RebootButtonText : i18n.FinishPage_ExitButtonText;
            NextPageCommand = new SimpleCommand(
                _ =>
                {
                    // When restarting, RestartConfirmed is set before Quit so the flag is already
                    // in place when the engine quits; both branches pass the wizard status as the
                    // exit code.
                    if (restartRequired)
                    {
                        wizardViewModel.RestartConfirmed = true;
                        wizardViewModel.Bootstrapper.Engine.Quit(wizardViewModel.Status);
                    }
                    else
                        Bootstrapper.Engine.Quit(wizardViewModel.Status);
                },
                _ => true);
            // Back can never execute, matching CanGoToPreviousPage being false.
            PreviousPageCommand = new SimpleCommand(
                _ =>
                {
                    Bootstrapper.Engine.Quit(wizardViewModel.Status);
                },
                _ => false);
            CanCancel = false;
            CanGoToPreviousPage = false;
            CanGoToNextPage = true;

            if (wizardViewModel.ExecutedAction == LaunchAction.Install)
            {
                // The executable path is InstallDestination plus darlinhome\darlin.exe; shortcuts
                // are created even when a restart is pending, but LaunchRegistrar runs only
                // without one.
                var darlinPath = Bootstrapper.Engine.StringVariables["InstallDestination"];
                darlinPath = Path.Combine(darlinPath, "darlinhome", "darlin.exe");

                // Create shortcuts for Darlin
                ShortcutManager.CreateStartMenuShortcut(darlinPath, "Darlin", "Example Labs", "");
                ShortcutManager.CreateDesktopShortcut(darlinPath, "Darlin", "");

                if (!restartRequired)
                    wizardViewModel.LaunchRegistrar(darlinPath);
            }
            else if (wizardViewModel.ExecutedAction == LaunchAction.Uninstall && !wizardViewModel.NewUninstallStarted)
            {
                // Delete shortcuts created by the installer.
                ShortcutManager.DeleteStartMenuShortcut("Darlin", "Example Labs");
                ShortcutManager.DeleteDesktopShortcut("Darlin");
            }

            if (restartRequired)
            {
                // Installation is done and restart will take place.
            }
            else if (applyRestartRequired && !Bootstrapper.Preload.NoOutbound)
            {
                // The success call is made only when ApplyRestartRequired is set and
                // outbound traffic is allowed.
                SuccessCall(Bootstrapper.Engine.StringVariables["SUCCESS_CALL_URL"]);
            }
        }

        /// <summary>
        /// Callback for successful installation.
        /// </summary>
        private static void SuccessCall(string successUrl)
        {
            // Notify host using SuccessCallUrl.
            Task.Run(async () =>
            {
                // Runs on a thread-pool task that nothing awaits, so the constructor returns at
                // once. Any failure, including a null or malformed URL passed to
                // WebRequest.Create, is caught and only written to the console.
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(successUrl);
                    request.Method = "POST";
                    request.ContentType = "application/json";

                    // The body is an empty JSON object, and the response is disposed without being
                    // read.
                    byte[] bodyBytes = Encoding.UTF8.GetBytes("{}");
                    using (var stream = await request.GetRequestStreamAsync())
                    {
                        await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                    }

                    using (await request.GetResponseAsync()) { }
                }
                catch (Exception ex)
                {
                    // Log errors to the console
                    Console.WriteLine("POST failed: " + ex.Message);
                }
            });

        }

        public override ICommand NextPageCommand { get; }

        public override ICommand PreviousPageCommand { get; }
    }
}
