/*
 * Sets up the wizard's welcome page. It attaches a WelcomePageViewModel built from the wizard and
 * swaps the body text for a leftover-only message when one applies. When the product is not
 * installed, it shows a culture-specific warning, and it tunes fonts for English and Japanese.
 * Once loaded, it moves keyboard focus to the first visible, enabled button in the visual tree,
 * passing over the button named UninstallButton.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SellaNo.Installer;

namespace FendeTor.Views.Pages.WelcomePage
{
    public partial class WelcomePageView : UserControl
    {
        public WelcomePageView(WizardViewModel wizardViewModel)
        {
            // Assigned before InitializeComponent, so the XAML bindings find the view model as
            // soon as they are created.
            DataContext = new WelcomePageViewModel(wizardViewModel);

            InitializeComponent();

            // Leftover-only mode: the welcome body is replaced by its own text,
            // filled in with the bundle name.
            string welcomeKey = UninstallOutcome.WelcomeBodyKey(wizardViewModel.Bootstrapper.NewUninstallLeftoverOnly);
            // A null key means no replacement, and the XAML text stays. Otherwise the looked-up
            // resource string gets the bundle name in its format placeholder.
            if (welcomeKey != null)
            {
                WelcomePage_Text.Text = string.Format(
                    i18n.ResourceManager.GetString(welcomeKey, i18n.Culture),
                    wizardViewModel.Bootstrapper.BundleName);
                // NaN means Auto, which lets the block grow to fit the replacement text.
                WelcomePage_Text.Height = double.NaN;
            }

            if (wizardViewModel.IsInstalled == false)
            {
                // Matching is by culture name prefix, so en-US and en-GB both pick the English
                // block; other languages show no warning.
                if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
                {
                    enWarningText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("zh"))
                {
                    zhWarningText.Visibility = Visibility.Visible;
                }
                else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
                {
                    jaWarningText.Visibility = Visibility.Visible;
                }
            }

            setStyle();
        }

        public void setStyle()
        {
            // Chinese keeps the XAML styling, and only English restyles the body text as well as
            // its warning.
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
            {
                WelcomePage_Text.FontWeight = FontWeights.Light;
                WelcomePage_Text.FontSize = 12;
                WelcomePage_Text.LineHeight = 16;
                enWarningText.FontWeight = FontWeights.Light;
                enWarningText.FontSize = 10;
                enWarningText.LineHeight = 14;
            }
            else if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("ja"))
            {
                jaWarningText.FontWeight = FontWeights.Light;
                jaWarningText.FontSize = 10;
                jaWarningText.LineHeight = 14;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var firstButton = FindFirstVisibleButton(this);
            if (firstButton != null)
            {
                firstButton.Focus();
            }
        }

        private Button FindFirstVisibleButton(DependencyObject parent)
        {
            // The search is depth-first: each child is tested before its own children, and a child
            // that fails the test still has its descendants searched. Only the button's own
            // Visibility and IsEnabled are checked, not those of its ancestors.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is Button button && button.Visibility == Visibility.Visible && button.IsEnabled && button.Name != "UninstallButton")
                {
                    return button;
                }

                var result = FindFirstVisibleButton(child);
                if (result != null) return result;
            }
            return null;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link with the system's default handler and marks the event handled so the
            // hyperlink does not navigate by itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
