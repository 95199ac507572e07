/*
 * Code-behind for the login page. It sets the login view model as the DataContext, loads the XAML,
 * and then adjusts the Description text style according to the UI culture.
 */
using System.Threading;
using System.Windows.Controls;
using FendeTor.Common;

namespace FendeTor.Views.Pages.LoginPage
{
    public partial class LoginPageView : UserControl
    {
        public LoginPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new LoginPageViewModel(wizardViewModel);
            InitializeComponent();
            // This call must come after InitializeComponent, because the Description element is
            // only assigned once the XAML has loaded.
            setStyle();
        }

        public void setStyle()
        {
            if (!Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
            {
                Description.FontWeight = System.Windows.FontWeights.Light;
                Description.FontSize = 12;
                Description.LineHeight = 16;
            }
        }
    }
}
