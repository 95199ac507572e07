/*
 * Backs the progress page. At construction it turns Back and Next off, allows Cancel unless the
 * new uninstall has begun, and picks the install or the uninstall heading from the launch action.
 * Progress relays the wizard's value, and Rows is the wizard's list of visible progress entries.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using FendeTor.Common;

namespace FendeTor.Views.Pages.ProgressPage
{
    /// <summary>
    /// The wizard's progress rows and overall progress, with the install or the uninstall texts.
    /// </summary>
    public class ProgressPageViewModel : PageViewModel
    {
        public ProgressPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            // The new uninstall cannot be stopped once started.
            CanCancel = !wizardViewModel.NewUninstallStarted;
            CanGoToPreviousPage = false;
            CanGoToNextPage = false;
            bool uninstall = wizardViewModel.LaunchAction == LaunchAction.Uninstall;
            InstallingVisibility = uninstall ? Visibility.Collapsed : Visibility.Visible;
            UninstallingVisibility = uninstall ? Visibility.Visible : Visibility.Collapsed;
            // Only Progress is re-raised, so a binding to this page's Progress refreshes whenever
            // the wizard's value changes.
            wizardViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(WizardViewModel.Progress)) OnPropertyChanged(nameof(Progress));
            };
            // The bootstrapper's own payload downloads report on the engine's thread.
            Http2DownloadBridge.Progress += (sender, e) =>
            {
                // The row percent is bytes over total; for example, 512 of 2048 bytes gives 25. A
                // zero or unknown total gives 0 instead of dividing by zero.
                int percent = e.Total > 0 ? (int)(e.Bytes * 100 / e.Total) : 0;
                // The row update is posted without waiting, so the download thread is not held up
                // by the dispatcher.
                WixBootstrapper.BootstrapperDispatcher.BeginInvoke(new System.Action(() => wizardViewModel.ProgressEntries.ReportCache(e.PackageOrContainerId, percent)));
            };
        }

        public ObservableCollection<ProgressEntry> Rows => WizardViewModel.ProgressEntries.Visible;

        public int Progress => WizardViewModel.Progress;

        public Visibility InstallingVisibility { get; }

        public Visibility UninstallingVisibility { get; }
    }
}
