/*
 * Installer-wide enums for the installation role and the identifiers of installer pages.
 */
namespace FendeTor
{
    public enum InstallationType
    {
        MasterServer,
        SlaveServer,
        Client
    }

    public enum PageType
    {
        WelcomePage,
        PrivacePolicyPage,
        TermsOfServicePage,
        SelectAIEnv,
        InstallLocationPage,
        LoginPage,
        LayoutConfigurationPage,
        PlanPage,
        ProgressPage,
        FinishPage,
        FinishErrorPage,
        /// <summary>
        /// None sits at 11 rather than 0, so a default PageType is WelcomePage.
        /// </summary>
        None,
        BootstrapperUpdateCheckPage,
        BootstrapperUpdateAvailablePage,
        ReportPage
    }
}
