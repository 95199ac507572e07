using System.Windows.Input;

namespace FendeTor.Views.Pages.WelcomePage
{
    /// <summary>
    /// Install starts the install pages; Uninstall starts the uninstall, and is the only choice in
    /// the new-uninstall mode.
    /// </summary>
    public class WelcomePageViewModel : PageViewModel
    {
        public WelcomePageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = false;
            CanGoToNextPage = false;
            InstallCommand = new SimpleCommand(
                _ => wizardViewModel.StartInstall(),
                _ => !wizardViewModel.Bootstrapper.NewUninstallMode);
            UninstallCommand = new SimpleCommand(
                _ => wizardViewModel.StartUninstall(),
                _ => wizardViewModel.Bootstrapper.NewUninstallMode || wizardViewModel.IsInstalled);
        }

        public ICommand InstallCommand { get; }

        public ICommand UninstallCommand { get; }
    }
}
