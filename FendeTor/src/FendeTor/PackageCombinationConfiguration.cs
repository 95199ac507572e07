/*
 * Keeps the bootstrapper application and supplies an installation type to the installation
 * strategy, which uses this object as its installation type provider. It can raise PropertyChanged
 * so bound views can refresh.
 */
using System.ComponentModel;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using FendeTor.Common;

namespace FendeTor
{
	public class PackageCombinationConfiguration : INotifyPropertyChanged, IInstallationTypeProvider<InstallationType>
	{
		private readonly BootstrapperApplication _bootstrapper;

		public event PropertyChangedEventHandler PropertyChanged;
		public InstallationType InstallationType { get; }

		/// <summary>
		/// The WiX bootstrapper is stored as its BootstrapperApplication base type, and the update
		/// call runs after that assignment so it can rely on the stored field.
		/// </summary>
		public PackageCombinationConfiguration(WixBootstrapper bootstrapper)
		{
			_bootstrapper = bootstrapper;
			UpdateSqlServerInstallationType();
		}

		private void UpdateSqlServerInstallationType()
		{

		}

		private void OnPropertyChanged(string propertyName)
		{
			// The null-conditional call skips raising the event when no handler is subscribed.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
