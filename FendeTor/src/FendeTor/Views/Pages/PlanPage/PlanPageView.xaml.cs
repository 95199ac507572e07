using System.Windows.Controls;

namespace FendeTor.Views.Pages.PlanPage
{
    /// <summary>
    /// Interaction logic for PlanPageView.xaml.
    /// </summary>
    public partial class PlanPageView : UserControl
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="PlanPageView"/> class.
        /// </summary>
        /// <param name="wizardViewModel">The view model for the UI.</param>
        public PlanPageView(WizardViewModel wizardViewModel)
        {
            // The view model is set before InitializeComponent so bindings in the XAML resolve
            // against it from the first load.
            this.DataContext = new PlanPageViewModel(wizardViewModel);
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model for the <see cref="PlanPageView"/> view.
    /// </summary>
    public class PlanPageViewModel : PageViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlanPageViewModel"/> class.
        /// </summary>
        /// <param name="wizardViewModel">The view model for the UI.</param>
        public PlanPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            // This page only displays the plan: the user may cancel but cannot move back or
            // forward from here.
            CanCancel = true;
            CanGoToPreviousPage = false;
            CanGoToNextPage = false;
        }
    }
}
