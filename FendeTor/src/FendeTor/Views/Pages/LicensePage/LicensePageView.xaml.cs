using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace FendeTor.Views.Pages.LicensePage
{
    /// <summary>
    /// Interaction logic for LicensePageView.xaml.
    /// </summary>
    public partial class LicensePageView : UserControl
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="LicensePageView"/> class.
        /// </summary>
        /// <param name="wizardViewModel">The view model for the UI.</param>
        public LicensePageView(WizardViewModel wizardViewModel, bool bPrivacyPolicy)
        {
            this.DataContext = new LicensePageViewModel(wizardViewModel, bPrivacyPolicy);
            InitializeComponent();
            // Must run after InitializeComponent, which creates agree_text.
            setStyle();
            if (bPrivacyPolicy)
                agree_text.Text = i18n.LicensePage_AcceptPrivacePolicyCheckboxText;
            else
                agree_text.Text = i18n.LicensePage_AcceptTermsOfServiceCheckboxText;
        }
        public void setStyle()
        {
            // Only cultures whose name starts with "en", such as "en-US", get lighter 12-point
            // text; others keep the XAML styling.
            if (Thread.CurrentThread.CurrentUICulture.Name.StartsWith("en"))
            {
                agree_text.FontWeight = System.Windows.FontWeights.Light;
                agree_text.FontSize = 12;
            }
        }

        private void StackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate null stays null when negated.
            if (LicenseCheckBox != null)
                LicenseCheckBox.IsChecked = !LicenseCheckBox.IsChecked;
            // Marks the click as handled so it does not bubble further up the tree.
            e.Handled = true;
        }
    }

    /// <summary>
    /// View model for the <see cref="LicensePageView"/> view.
    /// </summary>
    public class LicensePageViewModel : PageViewModel
    {
        private bool _isLicenseAccepted;
        private FlowDocument _licenseDocument;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensePageViewModel"/> class.
        /// </summary>
        /// <param name="wizardViewModel">The view model for the UI.</param>
        public LicensePageViewModel(WizardViewModel wizardViewModel, bool bPrivacyPolicy)
            : base(wizardViewModel)
        {
            // The UI culture is tried first, then "en" as fallback; if neither resource loads,
            // LicenseDocument stays null.
            List<string> cultureNames = new List<string>() { Bootstrapper.UICultureName, "en" };
            foreach (var cultureName in cultureNames)
            {
                // Any failure while loading a resource is swallowed and the next culture is tried.
                try
                {
                    // For example, culture "de" with terms of service gives
                    // "FendeTor.TermsOfService_de.rtf".
                    string resourceName = bPrivacyPolicy ? "FendeTor.PrivacyPolicy_" + cultureName + ".rtf"
                        : "FendeTor.TermsOfService_" + cultureName + ".rtf";
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        var document = new FlowDocument();
                        var range = new TextRange(document.ContentStart, document.ContentEnd);
                        range.Load(stream, DataFormats.Rtf);

                        // Assigned only after a full load, so a partly read document is never
                        // shown.
                        LicenseDocument = document;
                        break;
                    }
                }
                catch { }
            }
            CanCancel = true;
            CanGoToPreviousPage = true;
            CanGoToNextPage = false;
        }

        /// <summary>
        /// Gets the license document.
        /// </summary>
        public FlowDocument LicenseDocument
        {
            get
            {
                return _licenseDocument;
            }
            set
            {
                if (_licenseDocument == value)
                {
                    return;
                }

                _licenseDocument = value;
                OnPropertyChanged("LicenseDocument");
            }
        }

        /// <summary>
        /// Gets or sets an <see cref="bool"/> which determines whether a license is accepted.
        /// </summary>
        public bool IsLicenseAccepted
        {
            get
            {
                return _isLicenseAccepted;
            }

            set
            {
                if (_isLicenseAccepted == value)
                {
                    return;
                }

                _isLicenseAccepted = value;
                OnPropertyChanged("IsLicenseAccepted");
                // Next is enabled exactly while the license is accepted; unchecking disables it
                // again.
                CanGoToNextPage = value;
            }
        }
    }
}
