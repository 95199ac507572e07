/*
 * Creates the error page's view model from the wizard and sets it as DataContext, then loads the
 * XAML and adjusts text styling based on UI culture and on whether a fix command exists.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FendeTor.Views;
using FendeTor.Views.Pages;
using SellaNo.Installer;

namespace FendeTor.Views.Pages.FinishErrorPage
{
    /// <summary>
    /// Interaction logic for FinishErrorPageView.xaml
    /// </summary>
    public partial class FinishErrorPageView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FinishErrorPageView"/> class.
        /// </summary>
        public FinishErrorPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new FinishErrorPageViewModel(wizardViewModel);

            InitializeComponent();
            setStyle();
        }

        /// <summary>
        /// Must run after InitializeComponent, because errorTitle and errorMessage exist only once
        /// the XAML is loaded. It must also run after DataContext is assigned, because it casts
        /// DataContext to read FixCommand.
        /// </summary>
        public void setStyle()
        {
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
            {
                errorTitle.FontWeight = FontWeights.Light;
                errorTitle.FontSize = 12;
                errorTitle.LineHeight = 16;

                errorMessage.FontWeight = FontWeights.Light;
                errorMessage.FontSize = 12;
                errorMessage.LineHeight = 16;
            }

            // For English the height was just set to 16, so this cap only changes other cultures
            // whose XAML height is above 18; an unset (NaN) LineHeight compares false and is left
            // alone.
            if (errorTitle.LineHeight > 18 && !string.IsNullOrEmpty(((FinishErrorPageViewModel)DataContext).FixCommand))
            {
                errorTitle.LineHeight = 18;
                errorMessage.LineHeight = 18;
            }
        }
    }
}
