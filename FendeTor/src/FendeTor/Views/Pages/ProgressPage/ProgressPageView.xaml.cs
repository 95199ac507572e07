/*
 * Code-behind for the progress page. It binds a ProgressPageViewModel built from the wizard view
 * model and, outside Chinese UI cultures, restyles the installing and uninstalling text blocks.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FendeTor.Views.Pages.ProgressPage
{
    /// <summary>
    /// ProgressPageView.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressPageView : UserControl
    {
        public ProgressPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new ProgressPageViewModel(wizardViewModel);
            InitializeComponent();
            // Must follow InitializeComponent, which creates the named text blocks that setStyle
            // writes to.
            setStyle();
        }
        public void setStyle()
        {

            // Culture names starting with zh keep the XAML styling. Every other culture gets light
            // 12-unit text with a 16-unit line height.
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
            {

            }
            else
            {
                InstallingText.FontWeight = FontWeights.Light;
                InstallingText.FontSize = 12;
                InstallingText.LineHeight = 16;
                InstallingTextLine1.FontWeight = FontWeights.Light;
                InstallingTextLine1.FontSize = 12;
                InstallingTextLine1.LineHeight = 16;

                UnInstallingText.FontWeight = FontWeights.Light;
                UnInstallingText.FontSize = 12;
                UnInstallingText.LineHeight = 16;
                UnInstallingTextLine1.FontWeight = FontWeights.Light;
                UnInstallingTextLine1.FontSize = 12;
                UnInstallingTextLine1.LineHeight = 16;
            }

        }
    }
}
