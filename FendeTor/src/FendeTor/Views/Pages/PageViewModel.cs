using System.ComponentModel;
using System.Windows.Input;

namespace FendeTor.Views.Pages
{
    /// <summary>
    /// Base of every page's view model. The wizard window's Back, Next and Cancel follow these
    /// flags; the default Back and Next move to the previous and the next page.
    /// </summary>
    public abstract class PageViewModel : INotifyPropertyChanged
    {
        private bool _canCancel;
        private bool _canGoToPreviousPage;
        private bool _canGoToNextPage;
        private string _nextButtonText = i18n.Wizard_NextButtonText;
        private string _backButtonText = i18n.Wizard_BackButtonText;

        protected PageViewModel(WizardViewModel wizardViewModel)
        {
            WizardViewModel = wizardViewModel;
            NextPageCommand = new SimpleCommand(_ => WizardViewModel.GoToNextPage(), _ => CanGoToNextPage);
            PreviousPageCommand = new SimpleCommand(_ => WizardViewModel.GoToPreviousPage(), _ => CanGoToPreviousPage);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public WizardViewModel WizardViewModel { get; }

        public WixBootstrapper Bootstrapper => WizardViewModel.Bootstrapper;

        public bool CanCancel
        {
            get => _canCancel;
            set { _canCancel = value; OnPropertyChanged(nameof(CanCancel)); }
        }

        public bool CanGoToPreviousPage
        {
            get => _canGoToPreviousPage;
            set { _canGoToPreviousPage = value; OnPropertyChanged(nameof(CanGoToPreviousPage)); }
        }

        public virtual bool CanGoToNextPage
        {
            get => _canGoToNextPage;
            set { _canGoToNextPage = value; OnPropertyChanged(nameof(CanGoToNextPage)); }
        }

        public virtual string NextButtonText
        {
            get => _nextButtonText;
            set { _nextButtonText = value; OnPropertyChanged(nameof(NextButtonText)); }
        }

        public string BackButtonText
        {
            get => _backButtonText;
            set { _backButtonText = value; OnPropertyChanged(nameof(BackButtonText)); }
        }

        public virtual ICommand NextPageCommand { get; }

        public virtual ICommand PreviousPageCommand { get; }

        /// <summary>
        /// Leaves the update pages for the phase the launch action asks for.
        /// </summary>
        public void BeginNextPhase()
        {
            WizardViewModel.BeginNextPhase();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // The window's buttons take their enabled state from the commands' CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
