using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// Class to get/process the client update manifest file
    /// </summary>
    public class ManifestHandler
    {
        public const string ManifestFilename = "manifest.json";

        [DataContract]
        public class Manifest
        {
            [DataMember(Name="nextVersion")]
            public string NextVersion { get; set; }

            [DataMember(Name="downloadFilename")]
            public string DownloadFilename { get; set; }

            [DataMember(Name="downloadSHA1")]
            public string DownloadSHA1 { get; set; }
        }

        public string rawText;
        private readonly Manifest _manifest;

        public ManifestHandler(Manifest manifest)
        {
            this._manifest = manifest;
        }

        /// <summary>
        /// Returns true only when the manifest names both a version and a file and that version
        /// differs from currentVersion. All out values are set to null first, so every false return
        /// leaves them null.
        /// </summary>
        public bool GetUpdateForVersion(string currentVersion, out string nextVersion, out string fileToDownload, out string checksum)
        {
            nextVersion = null;
            fileToDownload = null;
            checksum = null;

            if (_manifest == null)
            {
                return false;
            }

            // A manifest without a version or a download file cannot describe a usable update. A
            // missing checksum does not block it, so checksum may come back null on a true result.
            if (String.IsNullOrEmpty(_manifest.NextVersion) || String.IsNullOrEmpty(_manifest.DownloadFilename))
            {
                return false;
            }

            // This is an exact ordinal string match, not a version comparison. "1.2" against
            // "1.2.0" counts as different, and an older manifest version still reports an update.
            if (currentVersion == _manifest.NextVersion)
            {
                return false;
            }
            
            nextVersion = _manifest.NextVersion;
            fileToDownload = _manifest.DownloadFilename;
            checksum = _manifest.DownloadSHA1;

            return true;
        }

        /// <summary>
        /// Compares two version numbers (assumes that the version numbers are the same length, and the ennth section is 
        /// the same type of versioning information; this only compares two version numbers and assumes standard semantics
        /// ex: if (VersionNumberIsGreater(new uint[] { 2, 0, 1 }, new uint[] { 3, 0, 3 })) { ... }
        /// </summary>
        /// <param name="lesser">The current version number; assumes the numbers are sorted most-significant -> least-significant</param>
        /// <param name="greater">Array containing new version number</param>
        /// <returns>True identifies that there is a new version, False means that there is not</returns>
        public static bool VersionNumberIsGreater(UInt32[] lesser, UInt32[] greater)
        {
            // Arrays of different lengths throw instead of being padded. Equal arrays fall through
            // the loop and return false.
            if (lesser.Length != greater.Length)
            {
                throw new ArgumentException("incompatible version numbers; formats differ");
            }

            // The first differing section decides the result, so {2,0,1} against {3,0,3} returns
            // true at index 0.
            for (int i = 0; i < lesser.Length; i++)
            {
                if (lesser[i] < greater[i])
                {
                    return true;
                }

                if (lesser[i] > greater[i])
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a newer version is available. For now we rely on this code as-is, but if more flexibility
        /// is needed, please take a look at the related doc for version sync checking (wiki > Technical Documentation > Engineering > SmartSync Client Upgrade Process)
        /// </summary>
        /// <param name="currentVersion">The stringified version of the currently-installed smartsync client</param>
        /// <returns>True if there IS a new version as our remote has a defined NextVersion, False if the nextversion is null or equal to currentVersion</returns>
        public bool IsNewerVersionAvailable(string currentVersion)
        {
            uint[] latestVersion, currVersion;

            // then compare what the manifest says our NextVersion is vs what OUR version (AssemblyVersion) is
            try
            {
                // current versions are in the x.x.x format; newer versions should be in an identical format
                var nextVersionParts = _manifest.NextVersion.Split('.');
                
                if (nextVersionParts.Length != 3)
                {
                    return false;
                }

                // UInt32.Parse throws on empty, negative, non-numeric or overflowing parts, and
                // that sends control to the string-inequality fallback in the catch.
                latestVersion = new UInt32[] { UInt32.Parse(nextVersionParts[0]), UInt32.Parse(nextVersionParts[1]), UInt32.Parse(nextVersionParts[2]) };

                var currVersionParts = currentVersion.Split('.');
                
                if(currVersionParts.Length < 3)
                {
                    return false;
                }
                
                currVersion = new UInt32[] { UInt32.Parse(currVersionParts[0]), UInt32.Parse(currVersionParts[1]), UInt32.Parse(currVersionParts[2]) };
            }
            catch (Exception)
            {
                // basic comparison instead, just to prevent algorithmic errors
                return _manifest.NextVersion != null && currentVersion != _manifest.NextVersion;
            }

            // we need to do a basic version number comparison
            return VersionNumberIsGreater(currVersion, latestVersion);
        }
    }
}
