/*
 * Code-behind for the update-available page. It builds the page's view model from the shared
 * wizard view model and sets it as the DataContext before InitializeComponent, so the XAML
 * bindings find it when they load.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeTor.Views.Pages.BootstrapperUpdateAvailablePage
{
    /// <summary>
    /// Interaction logic for BootstrapperUpdateAvailablePageView.xaml
    /// </summary>
    public partial class BootstrapperUpdateAvailablePageView : UserControl
    {
        public BootstrapperUpdateAvailablePageView(WizardViewModel wizardViewModel)
        {
            DataContext = new BootstrapperUpdateAvailablePageViewModel(wizardViewModel);
            InitializeComponent();
        }
    }
}
