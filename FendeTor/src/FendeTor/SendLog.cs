using System.Threading.Tasks;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using FendeTor.Utilities;
using FendeTor.Views;

namespace FendeTor
{
    /// <summary>
    /// The report page's send: the report's fields go to the engine log, then the current run's
    /// logs are uploaded with the log uploader.
    /// </summary>
    internal static class SendLog
    {
        /// <summary>
        /// Returns the uploader's result code: "OK" when the upload succeeded.
        /// </summary>
        internal static async Task<string> GatherLogAndSend(string email, string errorId, string packageId, string actionType)
        {
            Engine engine = WizardViewModel.Instance.Bootstrapper.Engine;
            engine.Log(LogLevel.Standard, "Report: email=" + email + " errorId=" + errorId + " package=" + packageId + " action=" + actionType);
            string log = engine.StringVariables.Contains("WixBundleLog") ? engine.StringVariables["WixBundleLog"] : "";
            string endpoint = engine.StringVariables.Contains("INSTALLER_LOG_PRESIGN_URL") ? engine.StringVariables["INSTALLER_LOG_PRESIGN_URL"] : "";
            InstallerLogUploadResult result = await InstallerLogUploader.UploadAsync(log, endpoint).ConfigureAwait(false);
            engine.Log(LogLevel.Standard, "Report upload result: " + result.Code + " - " + result.Message);
            return result.Code;
        }
    }
}
