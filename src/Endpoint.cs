using System;

namespace Core
{
    /// <summary>
    /// The service's URLs. ApiRoot is the application setting ApiRoot (an absolute URL ending in
    /// "/"), read once. The sync goes to the device's path under ApiRoot, or under the host the
    /// last policy named as its syncHost.
    /// </summary>
    public class Endpoint
    {
        public static readonly string ApiRoot = Properties.Settings.Default.ApiRoot;

        public Endpoint(string orgId, string deviceId, string apiSyncHost)
        {
            if (string.IsNullOrEmpty(apiSyncHost))
            {
                SyncRoot = ApiRoot;
            }
            else
            {
                Uri root = new Uri(ApiRoot);
                SyncRoot = root.Scheme + "://" + apiSyncHost + root.AbsolutePath;
            }

            Sync = SyncRoot + "organizations/" + orgId + "/roamingdevices/" + deviceId + "/sync";
        }

        public string SyncRoot { get; private set; }

        public string Sync { get; private set; }
    }
}
