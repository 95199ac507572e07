/*
 * Code-behind for the finish page: it sets a FinishPageViewModel as DataContext, loads the XAML,
 * and picks which body text to show from the executed action, the cancel flag and the UI culture,
 * then applies culture-specific styling. After an install or uninstall that was not canceled, the
 * generic installFinished text is collapsed and at most one language-specific or outcome text is
 * made visible. A canceled run or any other action keeps the XAML defaults.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using SellaNo.Installer;

namespace FendeTor.Views.Pages.FinishPage
{
    /// <summary>
    /// Interaction logic for FinishPageView.xaml
    /// </summary>
    public partial class FinishPageView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FinishPageView"/> class.
        /// </summary>
        public FinishPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new FinishPageViewModel(wizardViewModel);

            InitializeComponent();

            // Only en, zh and ja have dedicated texts; for any other culture installFinished is
            // still collapsed and no replacement becomes visible.
            if (wizardViewModel.ExecutedAction == LaunchAction.Install && wizardViewModel.IsInstallCanceled == false)
            {
                installFinished.Visibility = Visibility.Collapsed;
                if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                {
                    enInstallText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
                {
                    zhInstallText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
                {
                    jaInstallText.Visibility = Visibility.Visible;
                }
            }
            else if (wizardViewModel.ExecutedAction == LaunchAction.Uninstall && wizardViewModel.IsInstallCanceled == false)
            {
                installFinished.Visibility = Visibility.Collapsed;

                // An outcome-specific resource key is used only when the new uninstall flow
                // started; FinishBodyKey can still return null, which falls back to the culture
                // texts below.
                var messageKey = wizardViewModel.NewUninstallStarted
                    ? UninstallOutcome.FinishBodyKey(
                        wizardViewModel.NewUninstallOutcome,
                        wizardViewModel.Bootstrapper.NewUninstallLeftoverOnly)
                    : null;
                if (messageKey != null)
                {
                    // The resource named by messageKey must exist and is a format string whose {0}
                    // receives the bundle name.
                    uninstallOutcomeText.Inlines.Add(new Run(string.Format(i18n.ResourceManager.GetString(messageKey, i18n.Culture), wizardViewModel.Bootstrapper.BundleName)));
                    // For an incomplete outcome a line break and a clickable site link are
                    // appended, handled by Hyperlink_RequestNavigate.
                    if (wizardViewModel.NewUninstallOutcome == UninstallOutcomeKind.Incomplete)
                    {
                        var link = new Hyperlink(new Run("https://www.product-site.example")) { NavigateUri = new Uri("https://www.product-site.example") };
                        link.RequestNavigate += Hyperlink_RequestNavigate;
                        uninstallOutcomeText.Inlines.Add(new LineBreak());
                        uninstallOutcomeText.Inlines.Add(link);
                    }
                    uninstallOutcomeText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                {
                    enUninstallText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
                {
                    zhUninstallText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
                {
                    jaUninstallText.Visibility = Visibility.Visible;
                }
            }
            // Styling runs last so it also covers the outcome text block filled in above.
            setStyle();
        }

        /// <summary>
        /// English gets light weight, size 12 and line height 16 on every block, including
        /// uninstallOutcomeText; Japanese only tightens line height to 12; Chinese and other
        /// cultures keep the XAML values.
        /// </summary>
        public void setStyle()
        {
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
            {
                restartRequired.FontWeight = FontWeights.Light;
                restartRequired.FontSize = 12;
                restartRequired.LineHeight = 16;

                installFinished.FontWeight = FontWeights.Light;
                installFinished.FontSize = 12;
                installFinished.LineHeight = 16;

                enInstallText.FontWeight = FontWeights.Light;
                enInstallText.FontSize = 12;
                enInstallText.LineHeight = 16;

                enUninstallText.FontWeight = FontWeights.Light;
                enUninstallText.FontSize = 12;
                enUninstallText.LineHeight = 16;

                uninstallOutcomeText.FontWeight = FontWeights.Light;
                uninstallOutcomeText.FontSize = 12;
                uninstallOutcomeText.LineHeight = 16;
            }
            else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
            {
                restartRequired.LineHeight = 12;
                installFinished.LineHeight = 12;
                jaInstallText.LineHeight = 12;
                jaUninstallText.LineHeight = 12;
                uninstallOutcomeText.LineHeight = 12;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the URL through the shell in the default browser, and marking
            // the event handled stops the hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
