using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FendeTor.Views.Pages.InstallLocationPage
{
    /// <summary>
    /// Interaction logic for InstallLocationPageView.xaml.
    /// </summary>
    public partial class InstallLocationPageView : UserControl
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="InstallLocationPageView"/> class.
        /// </summary>
        /// <param name="wizardViewModel">The view model for the UI.</param>
        public InstallLocationPageView(WizardViewModel wizardViewModel)
        {
            this.DataContext = new InstallLocationPageViewModel(wizardViewModel);
            InitializeComponent();
            // Must follow InitializeComponent, which creates Description and Warning.
            setStyle();
        }

        public void setStyle()
        {
            // Every culture except those starting with "zh" gets light 12-point text with a
            // 16-unit line height; Chinese cultures keep the XAML styling.
            if (!Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
            {
                Description.FontWeight = System.Windows.FontWeights.Light;
                Description.FontSize = 12;
                Description.LineHeight = 16;

                Warning.FontWeight = System.Windows.FontWeights.Light;
                Warning.FontSize = 12;
                Warning.LineHeight = 16;
            }
        }
    }
}
