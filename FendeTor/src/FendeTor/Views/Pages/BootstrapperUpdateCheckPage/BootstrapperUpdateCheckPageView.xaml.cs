/*
 * Code-behind for the update-check page. It attaches a newly built view model as the DataContext
 * before InitializeComponent, so the XAML bindings find it on load.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeTor.Views.Pages.BootstrapperUpdateCheckPage
{
    /// <summary>
    /// Interaction logic for BootstrapperUpdateCheckPageView.xaml
    /// </summary>
    public partial class BootstrapperUpdateCheckPageView : UserControl
    {
        public BootstrapperUpdateCheckPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new BootstrapperUpdateCheckPageViewModel(wizardViewModel);
            InitializeComponent();
        }
    }
}
