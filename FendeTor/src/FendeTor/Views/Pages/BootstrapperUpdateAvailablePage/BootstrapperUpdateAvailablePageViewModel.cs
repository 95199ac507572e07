/*
 * View model for the page shown when a bootstrapper update is available. From here the user can
 * start the update, open the update location, or carry on with an install. Back and next are
 * switched off, so cancel is the only navigation left. Each command's can-run check always returns
 * true.
 */
using System.Diagnostics;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Views.Pages.BootstrapperUpdateAvailablePage
{
    public class BootstrapperUpdateAvailablePageViewModel : PageViewModel
    {
        public BootstrapperUpdateAvailablePageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            this.CanCancel = true;
            this.CanGoToPreviousPage = false;
            this.CanGoToNextPage = false;

            this.UpdateCommand = new SimpleCommand(
                delegate (object param) { WizardViewModel.InitiateBootstrapperUpdate(); },
                delegate (object param) { return true; }
            );

            this.LaunchInstallCommand = new SimpleCommand(
                delegate (object param) {
                    // The launch action is set before BeginNextPhase so that the phase that
                    // follows runs as an install.
                    wizardViewModel.LaunchAction = LaunchAction.Install;
                    this.BeginNextPhase();
                },
                delegate (object param) { return true; }
            );

            this.DownloadUpdateCommand = new SimpleCommand(
                delegate (object param) {
                    Process.Start(WizardViewModel.BootstrapperUpdateLocation);
                },
                delegate (object param) { return true; }
            );
        }

        public SimpleCommand LaunchInstallCommand { get; }
        public SimpleCommand UpdateCommand { get; }
        public SimpleCommand DownloadUpdateCommand { get; }
    }
}
