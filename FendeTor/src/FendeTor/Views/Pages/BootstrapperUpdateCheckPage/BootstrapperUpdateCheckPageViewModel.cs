/*
 * View model for the update-check page. It turns off cancel, back and next, so the page gives the
 * user no navigation of its own.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Views.Pages.BootstrapperUpdateCheckPage
{
    public class BootstrapperUpdateCheckPageViewModel : PageViewModel
    {
        public BootstrapperUpdateCheckPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            this.CanCancel = false;
            this.CanGoToPreviousPage = false;
            this.CanGoToNextPage = false;
        }
    }
}
