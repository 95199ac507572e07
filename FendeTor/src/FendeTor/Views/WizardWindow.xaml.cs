using System.ComponentModel;
using System.Windows;

namespace FendeTor.Views
{
    /// <summary>
    /// The wizard's window: the current page, and Back, Next and Cancel, which follow the page's
    /// commands.
    /// </summary>
    public partial class WizardWindow : Window
    {
        public WizardWindow(WixBootstrapper bootstrapper)
        {
            ViewModel = new WizardViewModel(bootstrapper);
            DataContext = ViewModel;
            InitializeComponent();
        }

        public WizardViewModel ViewModel { get; }

        public void UpdateButtons(bool showBack, bool showNext)
        {
            BackButton.Visibility = showBack ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Visibility = showNext ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !ViewModel.AllowClose();
        }
    }
}
