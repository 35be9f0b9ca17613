namespace Core
{
    using System;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using Interop.Microsoft;
    using Microsoft.Win32;

    static class NetworkLocation
    {
        /// <summary>
        /// Set only when this process created the key itself. RestoreNetworkLocationUI therefore
        /// deletes only a key made here, and a key that already existed is left in place. The flag
        /// lives in memory only.
        /// </summary>
        private static bool s_networkLocationSettingIsStored;

        // Unfortunately, this is the only safe way to avoid having the network location UI be shown to all users when a new network
        // is found.  The official method, using WlanRegisterNotification() with WLAN_NOTIFICATION_ADHOC_NETWORK_STATE_CHANGE, is non-functional on
        // windows xp.  Event posting from the service itself to the notification framework is unsafe because the service is not a full user
        // instance and therefore cannot receive notifications.  We could consider posting a private event from GUI to service, but
        // it's not clear if that would work because if there is no user logged in, the GUI is not running.
        //
        // This solution is a bit on the extreme side, but if this was not suppressed somehow nas of various types would get
        // inadvertently clobbered.  If there is a better way to achieve this state, we should definitely go that route.
        public static void SuppressShowNetworkLocationUI(ILogging logger)
        {
            // See comments above about how this is.  The gist of it though is, we don't know what all registry keys we need 
            // to persist, and our service is wired to restore the setting if needed, it's better to play it safe.
            if (s_networkLocationSettingIsStored)
            {
                return;
            }

            try
            {
                // Disable this setting if it's not already disabled.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Network\NewNetworkWindowOff");

                // A key that already exists is left as found and the flag stays false, so restore
                // will not remove it.
                if (rk != null)
                {
                    rk.Close();
                }
                else
                {
                    // Creating a key under HKLM needs administrative rights. A failure is caught
                    // and logged below, and the flag stays false.
                    rk = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Network\NewNetworkWindowOff");

                    if (rk != null)
                    {
                        rk.Close();

                        s_networkLocationSettingIsStored = true;

                        logger.LogDebug("Suppressing network location UI for all users");
                    }
                }
            }
            catch(Exception ex)
            {
                logger.LogError("Exception while attempting to suppress network location UI: {0}", ex);
            }
        }

        public static void RestoreNetworkLocationUI(ILogging logger)
        {
            if(!s_networkLocationSettingIsStored)
            {
                return;
            }

            try
            {
                logger.LogDebug("Allowing display of network location UI for all users");

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Network\NewNetworkWindowOff");

                if (rk != null)
                {
                    rk.Close();
                    // DeleteSubKeyTree also removes any subkeys under the key. The handle opened
                    // above is closed first, so none stays open from this method.
                    Registry.LocalMachine.DeleteSubKeyTree(@"System\CurrentControlSet\Control\Network\NewNetworkWindowOff");
                }
            }
            catch (Exception ex)
            {
                logger.LogInfo("Exception while attempting to allow display of network location UI: {0}", ex);
            }
        }

        /// <summary>
        /// Returns true once a network whose name matches exactly, case-sensitively, is found,
        /// whether or not its category had to change. Returns false when no network matches or
        /// anything throws. Only the first match is touched.
        /// </summary>
        public static bool SetLocation(ILogging logger, string networkName, NLM_NETWORK_CATEGORY category)
        {
            try
            {
                // This is the Network List Manager class. A null type means it is not registered,
                // and the method returns false.
                Type NetworkListManagerType =
                    Type.GetTypeFromCLSID(new Guid("{DCB00C01-570F-4A9B-8D69-199FDBA5723B}"));

                if (null == NetworkListManagerType)
                {
                    return false;
                }

                using (ComObject<INetworkListManager>networkListManager = new ComObject<INetworkListManager>(
                    (INetworkListManager)Activator.CreateInstance(NetworkListManagerType)))
                {
                    if (networkListManager.IsNull)
                    {
                        return false;
                    }

                    using (ComObject<IEnumNetworkConnections>connections = new ComObject<IEnumNetworkConnections>(networkListManager.obj.GetNetworkConnections()))
                    {
                        if (connections.IsNull)
                        {
                            return false;
                        }

                        foreach (INetworkConnection iConn in connections.obj)
                        {
                            using (ComObject<INetworkConnection> connection = new ComObject<INetworkConnection>(iConn))
                            {
                                if (connection.IsNull)
                                {
                                    continue;
                                }

                                using (ComObject<INetwork> network = new ComObject<INetwork>(connection.obj.GetNetwork()))
                                {
                                    if (network.IsNull)
                                    {
                                        continue;
                                    }

                                    string name = network.obj.GetName();

                                    logger.LogTrace("network location: found network {0}", name);
                                    if (networkName == name)
                                    {
                                        // SetCategory is called only when the category actually
                                        // differs.
                                        if (category != network.obj.GetCategory())
                                        {
                                            logger.LogDebug("Setting network location of {0} to {1}", name, category);
                                            network.obj.SetCategory((NLM_NETWORK_CATEGORY)category);
                                        }

                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Exception while attempting to set network location to {0} for {1}: {2}", category, networkName, ex);
            }

            return false;
        }
    }
}
