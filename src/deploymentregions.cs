using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Class describing information about possible deployment regions.
    /// </summary>
    public static class DeploymentRegions
    {
        /// <summary>
        /// Region representing unknown.
        /// </summary>
        public const string GlobalRegion = "global";
        /// <summary>
        /// Region specifically for FedRAMP deployments.
        /// </summary>
        public const string FedrampRegion = "fedramp";
        /// <summary>
        /// A prefix to use on <see cref="FedrampRegion"/>
        /// for additional regions
        /// </summary>
        public const string FedrampRegionPrefix = "fedramp-";


        /// <summary>
        /// Hook for the current region.
        /// </summary>
        public static string CurrentRegion
        {
            get {
                lock (s_lock)
                {
                    return s_currentRegion;
                }
            }

            set
            {
                lock (s_lock)
                {
                    s_currentRegion = value;
                }
            }
        }


        /// <summary>
        /// Runs before any member is used, so s_lock exists before either property or method locks
        /// on it.
        /// </summary>
        static DeploymentRegions()
        {
            s_lock = new object();
            s_currentRegion = null;
            s_regionalDetails = new Dictionary<string, DeploymentRegionDetails>();
        }


        public static bool IsFedrampRegion(string region)
        {
            // A null region gives false. Matching is case-sensitive: "fedramp" and any name
            // starting with "fedramp-" count.
            return (region == FedrampRegion) ||
                   (region?.StartsWith(FedrampRegionPrefix) ?? false);
        }


        /// <summary>
        /// Definition of a deployment region.
        /// </summary>
        public static bool DefineRegion(DeploymentRegionDetails details)
        {
            lock (s_lock)
            {
                // The first definition of a name wins. A duplicate returns false and leaves the
                // stored details unchanged. A null regionName makes the dictionary throw
                // ArgumentNullException.
                if (s_regionalDetails.ContainsKey(details.regionName))
                {
                    return false;
                }

                s_regionalDetails[details.regionName] = details;
                return true;
            }
        }


        /// <summary>
        /// Whether a deployment region has been defined.
        /// </summary>
        public static bool RegionIsKnown(string regionName)
        {
            lock (s_lock)
            {
                // A null regionName makes ContainsKey throw ArgumentNullException rather than
                // return false.
                return s_regionalDetails.ContainsKey(regionName);
            }
        }


        /// <summary>
        /// Returns details about the current region.
        /// If the current region is not set or is not known (i.e., it's unset 
        /// because the service has not yet received that information) then 
        /// this returns null.
        /// Users are expected to manage this object sensitively with only shared
        /// references, and not edits.
        /// </summary>
        public static DeploymentRegionDetails CurrentRegionDetails
        {
            get
            {
                lock (s_lock)
                {
                    // The getter takes s_lock again, which works because Monitor locks are
                    // reentrant. Holding the lock across both reads keeps the setter from changing
                    // the region between the check and the lookup.
                    if (CurrentRegion == null || !s_regionalDetails.ContainsKey(CurrentRegion))
                    {
                        return null;
                    }
                    // Returns the stored instance itself, so every caller shares the same object.
                    return s_regionalDetails[CurrentRegion];
                }
            }
        }


        private static readonly object s_lock;
        private static string s_currentRegion;
        private static Dictionary<string, DeploymentRegionDetails> s_regionalDetails;
    }

    /// <summary>
    /// This type is what is used to specify what of pre-made customized
    /// RoamingComputerService service type classes we want to create.
    /// The values are a bit arbitrary, but chosen to ensure they don't
    /// have any particular other meaning in their usage within this codebase.
    /// NOTE: This enum must be consistent with its c# and c++ definitions.
    /// </summary>
    public enum CustomDetailsType
    {
        /// <summary>
        /// Zero, the default of an unset field, maps to Undef.
        /// </summary>
        Undef = 0,
        Fedramp = 1,
    }
};
