/*
 * Creates the page's view model from the shared wizard view model and sets it as DataContext
 * before the XAML loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeTor.Views.Pages.LayoutConfigurationPage
{
    public partial class LayoutConfigurationPageView : UserControl
    {
        public LayoutConfigurationPageView(WizardViewModel wizardViewModel)
        {
            this.DataContext = new LayoutConfigurationViewModel(wizardViewModel);
            InitializeComponent();
        }
    }
}
