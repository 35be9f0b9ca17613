using System.Collections.Generic;

namespace Core
{
    public abstract class RegionSpecificDetails {}

    public class FedrampDetails : RegionSpecificDetails {}

    public class RegionDetails
    {
        public readonly string apiKey = "";
        public readonly string region; 
        public readonly string[] ipv4;
        public readonly string[] ipv6;
        public readonly string certificateKey;

        public readonly bool canChangeRegions; //this is for blocking region changes when offnet

        // The hostname for registering keys.  Empty if not supported based on the region configuration.
        public readonly string registrationHost;

        public readonly RegionSpecificDetails regionalSpecificStuff;

        /// <summary>
        /// syncHost is accepted but never stored.
        /// </summary>
        public RegionDetails(string region, string[] v4Resolvers, string[] v6Resolvers, string certkey, bool canChangeRegions, string registrationHost, string syncHost, RegionSpecificDetails specifics)
        {
            this.region = region;
            ipv4 = v4Resolvers;
            ipv6 = v6Resolvers;
            certificateKey = certkey;
            this.canChangeRegions = canChangeRegions;
            this.registrationHost = registrationHost;
            this.regionalSpecificStuff = specifics;
        }
    }

    public class ServiceRegions
    {
        // I'd prefer to place these at the bottom of the file, but that's
        // turning out to be fairly unconscionable.  Because it relies on
        // the constructor to certain classes below, the static constructor 
        // will complain about referring to them before they're ready.
        public const string GlobalRegion = "global";
        public const string FedrampRegion = "fedramp";

        private static readonly object s_lock = new object();
        static private string s_currentRegion = GlobalRegion;

        static public string CurrentRegion
        {
            // The lock only makes each read or write atomic; a read followed by a set is not
            // atomic as a pair.
            get { lock(s_lock) { return s_currentRegion; } }
            set {lock(s_lock) { s_currentRegion = value; } }
        }

        /// <summary>
        /// Indexes RegionalDetails with whatever string CurrentRegion holds; the setter accepts any
        /// value, so a region name without an entry makes this getter throw KeyNotFoundException.
        /// </summary>
        static public RegionDetails CurrentRegionDetails { get { return RegionalDetails[CurrentRegion]; } }

        /// <summary>
        /// Static field initializers run in textual order, so globalDetails and fedrampDetails must
        /// stay above RegionalDetails; moved below it, the dictionary would be built from null
        /// fields and throw.
        /// </summary>
        static public readonly RegionDetails globalDetails = new RegionDetails(GlobalRegion, new string[] { "208.67.222.222", "208.67.220.220" }, new string[] { "2620:119:35::35", "2620:119:53::53" }, "", true, Endpoint.ApiRoot, "", null);
        /// <summary>
        /// An empty IPv6 array means this region supplies no IPv6 resolvers, and canChangeRegions
        /// is false so region changes are blocked.
        /// </summary>
        static public readonly RegionDetails fedrampDetails = new RegionDetails(FedrampRegion, new string[] { "18.252.251.72", "18.254.118.193" }, new string[] { }, "", false, "", "", null);

        // NOTE: When new regions are defined here, they should also be added to setup.nsi
        static public readonly Dictionary<string, RegionDetails> RegionalDetails = new Dictionary<string, RegionDetails>()
        {
            { globalDetails.region, globalDetails },
            { fedrampDetails.region, fedrampDetails }
        };

        /// <summary>
        /// Runs after all field initializers, so the current region always starts as GlobalRegion.
        /// </summary>
        static ServiceRegions() { s_currentRegion = GlobalRegion; }
    }  
}
