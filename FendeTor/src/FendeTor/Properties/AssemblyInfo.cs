using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host loads this assembly (BootstrapperCore.config names it) and creates this class.
[assembly: BootstrapperApplication(typeof(FendeTor.WixBootstrapper))]
