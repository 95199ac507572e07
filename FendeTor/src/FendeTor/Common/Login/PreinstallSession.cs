using System;
using System.Collections.Generic;
using SellaNo.Installer;

namespace FendeTor.Common.Login
{
    /// <summary>
    /// The wizard's registration state for this run: lane and cloud origin from the bundle
    /// variables, the install run id, and the cloud session of the last successful login.
    /// </summary>
    internal sealed class PreinstallSession
    {
        internal const string DebugUpdaterUrlVariable = "DebugUpdaterURL";
        /// <summary>Replaces the lane's cloud origin, e.g. to name a stand-in.</summary>
        internal const string CloudBaseUrlVariable = "CLOUD_BASE_URL";

        internal readonly string Lane;
        internal readonly string CloudBaseUrl;
        internal readonly string InstallRunId = Uuid7.New();
        /// <summary>No PC key is known before install; the handoff accepts it empty.</summary>
        internal string PcKey = "";

        internal PreinstallSession(Func<string, string> variable)
        {
            Lane = InstallLane.FromDebugUpdaterUrl(variable(DebugUpdaterUrlVariable));
            CloudBaseUrl = InstallLane.ResolveCloudBaseUrl(variable(CloudBaseUrlVariable), Lane);
        }

        internal bool Registered { get; private set; }
        /// <summary>"google" or "discord" once registered.</summary>
        internal string LoginType { get; private set; }
        internal string UserId { get; private set; }
        internal string SessionToken { get; private set; }

        internal IList<KeyValuePair<string, object>> DeviceInfo()
        {
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("install_run_id", InstallRunId),
                new KeyValuePair<string, object>("pc_key", PcKey),
                new KeyValuePair<string, object>("os", Environment.OSVersion.VersionString)
            };
        }

        /// <summary>
        /// Takes over a successful login; a failed one changes nothing, so an earlier
        /// registration survives a failed retry.
        /// </summary>
        internal void ApplyLogin(LoginResult result)
        {
            if (!result.Succeeded) { return; }
            Registered = true;
            LoginType = result.Provider == LoginProvider.Discord ? "discord" : "google";
            UserId = result.UserId;
            SessionToken = result.SessionToken;
        }
    }
}
