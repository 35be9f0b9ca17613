/*
 * Declares two contracts with no implementation here. One returns and clears collected
 * IPLELocalBlockEvent records. The other is a set of callbacks carrying DNS and IP protection
 * states, user, upgrade, policy, profile and SWG changes, mostly given per address family.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Core
{
    public interface ILocalIpBlockEventsProvider
    {
        IPLELocalBlockEvent[] GetEvents();
        void ClearEvents();
    }

    public interface IAnyConnectAPICallback
    {
        Int32 ChangeDnsRedirection(AddressFamily af, Boolean redirect, String[] whitelist, UInt32[] pids, String[] resolvers);
        void DnsProtectionStateChanged(AddressFamily af, AnyConnectDnsProtectionState state);
        void IpProtectionStateChanged(AddressFamily af, AnyConnectIpProtectionState state);
        void EffectiveUserChanged(String user);
        void IpProtectionConnectionFailed(AddressFamily af, Boolean failed);
        void UpgradeDetailsChanged(String manifestUrl, String downloadUrl, bool upgradeWindowIsOpen, uint upgradeCheckIntervalMinutes);
        void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, Boolean newlyProvisionnedProfile);
        void SwgStatsChanged(Boolean isLicensed, Boolean isEnabled);
        /// <summary>
        /// Besides the returned ErcError, results come back through the four ref parameters, which
        /// callers must initialize before the call, as C# requires for ref arguments.
        /// </summary>
        AnyConnectAPI.ErcError SwgConfigChanged(String assetSyncOrgId, String assetSyncDeviceId,
            String adUserGuid, String adUserUPN, String adUserSAM,
            String swgCommonConfigJson, String swgOrgConfigJson, String swgConfigJson,
            Boolean anyConnectTrustedNetwork, Boolean dns4Backoff, DnsBackoffReason dns4Reason, Boolean dns6Backoff,
            DnsBackoffReason dns6Reason, ref SwgRunState o_rs, ref SwgRunStateTransition o_rst, ref SwgRunStateError o_rse,
            ref Int32 o_sendMessageResult);
    }
}
