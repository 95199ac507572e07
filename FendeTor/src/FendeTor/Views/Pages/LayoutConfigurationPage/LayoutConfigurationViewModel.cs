/*
 * Backs the layout folder page by reading and writing the engine's WixBundleLayoutDirectory string
 * variable through a WixVariableHelper that trims the value on write. Cancel and Next are allowed;
 * Back is off, as this page opens the layout sequence.
 */
using FendeTor.Views.Pages.ConfigurationPage;

namespace FendeTor.Views.Pages.LayoutConfigurationPage
{
    /// <summary>
    /// The folder the Layout action writes the setup and its payloads to.
    /// </summary>
    public class LayoutConfigurationViewModel : PageViewModel
    {
        private readonly WixVariableHelper layoutDirectory;

        public LayoutConfigurationViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = false;
            CanGoToNextPage = true;
            // Surrounding whitespace is dropped, so "  D:\out  " is stored as "D:\out".
            layoutDirectory = new WixVariableHelper(wizardViewModel.Bootstrapper, "WixBundleLayoutDirectory", s => s.Trim());
        }

        public string LayoutDirectory
        {
            // Each read goes to the engine, so the property always shows the variable's current
            // value.
            get => layoutDirectory.Get();
            set
            {
                layoutDirectory.Set(value);
                OnPropertyChanged(nameof(LayoutDirectory));
            }
        }
    }
}
