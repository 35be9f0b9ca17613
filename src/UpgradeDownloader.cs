/*
 * Keeps a local installer for the newest client version. A one-shot timer, delayed by a per-device
 * jitter, creates a repeating timer. Each pass of that timer fetches the upgrade manifest, saves
 * it as manifest.json and raises ManifestReceivedEvent. Once upgrades are no longer held back, the
 * pass downloads the installer the manifest names, checks its SHA-1 and moves it into the Upgrades
 * directory. Policies from AssetSync update the stored sync data, the pass interval and the
 * hold-back time, and start a pass at once if no manifest has been read yet. Passes delete and add
 * installers while holding the same lock that LockUpgrades takes.
 */
using System;
using System.Timers;

using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.IO;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using log4net;
using log4net.Layout;
using System.ServiceProcess;
using System.Resources;
using System.Linq;
using System.Management;

namespace Core
{
    public class UpgradeDownloader
    {
        /// <summary>
        /// Ten-second pass interval, used until a policy or ChangeInterval sets another.
        /// </summary>
        public static TimeSpan      defaultDownloadTimerInterval = new TimeSpan(0,0,10);

        public delegate void UpgradeManifestReceived(ManifestHandler.Manifest manifest);

        private const int               JitterBase = 300000;        // base interval (5 minutes)
        private const int               JitterMax = 900000;         // max interval (15 minutes) 

        /// <summary>
        /// Prefix of installer names; the constructor appends the running version and .msi, and
        /// GetVersionNumberFromFilename reads the version back from the part after the last
        /// underscore.
        /// </summary>
        public const string             InstallerBaseName       = "RoamingClient_WIN_";

        /// <summary>
        /// Set while a pass runs, so timer ticks and policy-started threads that arrive meanwhile
        /// skip instead of overlapping.
        /// </summary>
        bool                              _downloadBlocked;
        /// <summary>
        /// Held around the deletion and download of installers in HandleDownloadState and by
        /// LockUpgrades/UnlockUpgrades, so the two exclude each other.
        /// </summary>
        private readonly object           _upgradeLock            = new object();
        /// <summary>
        /// Installer downloads wait until this time. Starting at MaxValue, it holds them back until
        /// a policy pulls it to now plus the interval, or Start sets it to now when sync data is
        /// already present.
        /// </summary>
        private DateTime                  _upgradeBlockedUntil    = DateTime.MaxValue;
        /// <summary>
        /// Guards _manifest, which a pass writes and ApplyPolicyAndProfile reads from another
        /// thread.
        /// </summary>
        private readonly object           _manifestLock           = new object();
        /// <summary>
        /// One-shot timer that waits out the device jitter before the repeating timer exists.
        /// </summary>
        private System.Timers.Timer       _downloadInitiatorTimer;
        private TimeSpan                  _downloadInterval;
        /// <summary>
        /// Repeating pass timer; null until the initiator first fires with sync data. Once it
        /// exists, any later initiator tick does nothing.
        /// </summary>
        private System.Timers.Timer       _downloadTimer;
        /// <summary>
        /// Latest policy from AssetSync; passes and UpgradeWhenReady read it, and nothing is
        /// fetched while it is null.
        /// </summary>
        public SyncResponseData           _lastSyncData;
        public ILogging                   _logger;
        private readonly string           _manifestPath;
        private readonly string           _upgradeDir;
        private readonly string           _workingDirectory;
        private readonly ITransport       _transport;
        private readonly AssetSync        _assetSync;
        /// <summary>
        /// Last manifest parsed; null means none yet, which makes a new policy start a pass
        /// immediately.
        /// </summary>
        private ManifestHandler.Manifest  _manifest;


        // events that can subscribed to
        public event UpgradeManifestReceived ManifestReceivedEvent;


        /// <summary>
        /// Handles a policy from AssetSync. It stores the policy and converts its DownloadInterval
        /// from minutes to ms (60 becomes 3,600,000), unless a flag override replaces it. It then
        /// pulls the hold-back time earlier to now plus that interval; here it only ever moves
        /// earlier, so repeated policies cannot keep pushing it out. If the interval differs from
        /// the current one, the timer is changed. When no manifest has been read yet, a pass runs
        /// on a new thread instead of waiting for the next tick.
        /// </summary>
        private void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            #region Update Policy
            // bail if no work to do
            if (policy == null)
                return;

            _lastSyncData = policy;       // will be used in processing below

            // obtain upgrade download interval duplicate of logic from Connect.cs / HandlePostUpAndVerifyResponse
            double downloadIntervalMillis = _lastSyncData.DownloadInterval * 60 * 1000;
            double currentIntervalMillis = _downloadInterval.TotalMilliseconds;
            if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)               // flag override otherwise 
            {
                downloadIntervalMillis = (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride) * 60 * 1000;
            }

            #region logic to ensure good behavior in the wake of server downtime
            var now = DateTime.Now;
            var newTimer = now.AddMilliseconds(downloadIntervalMillis);
            var difference = _upgradeBlockedUntil.Subtract(newTimer);
            if (difference.TotalMilliseconds > 0)
                _upgradeBlockedUntil = newTimer;
            #endregion

            // update interval if need be
            if (downloadIntervalMillis != currentIntervalMillis)
            {
                _logger.LogDebug("Changing DownloadInterval to: {0} ms", downloadIntervalMillis);
                ChangeInterval(downloadIntervalMillis);
            }

            // Read under the same lock the pass uses when storing the manifest.
            lock (_manifestLock)
            {
                if (_manifest == null)
                {
                    // The pass runs off this event's thread; if one is already running,
                    // ProcessDownloadTimerElapsed only logs and skips.
                    new Thread(() =>
                    {
                        ProcessDownloadTimerElapsed();
                    }).Start();
                }
            }

            #endregion
        }

        /// <summary>
        /// Creates the Upgrades directory under the working directory if needed and deletes the
        /// installer named for the running version, e.g. RoamingClient_WIN_2.1.3.msi when
        /// FullVersion is 2.1.3, since it offers nothing newer. No timers exist until Start.
        /// </summary>
        public UpgradeDownloader(
            ILogging    log,
            AssetSync   assetSync,
            ITransport  transport,
            string      workingDirectory)
        {
            _assetSync = assetSync;
            _downloadInterval = defaultDownloadTimerInterval;
            _logger = log;
            _workingDirectory = workingDirectory;
            _transport = transport;

            _manifestPath = Path.Combine(_workingDirectory, "manifest.json");
            _upgradeDir = Path.Combine(_workingDirectory, "Upgrades");
            if (!Directory.Exists(_upgradeDir))
            {
                Directory.CreateDirectory(_upgradeDir);
            }

            var installerFileName = InstallerBaseName + VersionInfo.FullVersion + ".msi";
            var installerPath = Path.Combine(_upgradeDir, installerFileName);
            if (File.Exists(installerPath))
            {
                _logger.LogInfo("Removing existing upgrade file: {0}", installerPath);
                File.Delete(installerPath);
            }
        }

        /// <summary>
        /// Directory where verified installers are placed and where IsUpgradeReady looks.
        /// </summary>
        public string UpgradeDirectory
        {
            get { return _upgradeDir; }
        }

        /// <summary>
        /// Takes _upgradeLock, blocking while a pass is deleting or downloading installers. The
        /// lock stays held until UnlockUpgrades, which must run on the same thread because
        /// Monitor.Exit requires the owning thread.
        /// </summary>
        public void LockUpgrades()
        {
            Monitor.Enter(_upgradeLock);
        }

        public void UnlockUpgrades()
        {
            Monitor.Exit(_upgradeLock);
        }

        /// <summary>
        /// Does nothing when either argument is null. Each call subscribes to policy events. The
        /// first call also arms the one-shot initiator; a later call after Stop re-enables the
        /// existing repeating timer instead.
        /// </summary>
        public void Start(OrgInfoData orgInfo, ConfigData config)
        {
            if (orgInfo == null || config == null)
            {
                return;
            }

            if (_assetSync != null)
            {
                _assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
            }

            // unblock by default if we already have data else spacing in the wake of an install machine restart would be horrible everywhere
            if (_lastSyncData != null)
                _upgradeBlockedUntil = DateTime.Now;

            // The delay comes from DetermineDownloadStartJitter or from a flag's minute override,
            // e.g. 2 minutes gives 120,000 ms.
            if (_downloadInitiatorTimer == null)
            {
                double jitter = DetermineDownloadStartJitter(config.DeviceId);
                if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)                   // flag override otherwise 
                    jitter = Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride * 60 * 1000; 
                // AutoReset false makes it fire once; m_InitiateDownloadTimer restarts it itself
                // while no sync data has arrived.
                _downloadInitiatorTimer = new ManagedTimer()
                {
                    AutoReset = false,
                    Interval = jitter
                };

                _downloadInitiatorTimer.Elapsed += (sender, arguments) =>
                {
                    m_InitiateDownloadTimer(sender, arguments);
                };
                _downloadInitiatorTimer.Start();
            }
            else if (_downloadTimer != null && !_downloadTimer.Enabled)
            {
                _downloadTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Unsubscribes from policies and stops the repeating timer; a pass already running
        /// finishes, and Start can re-enable the timer.
        /// </summary>
        public void Stop()
        {
            if (_assetSync != null)
            {
                _assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
            }

            if (_downloadTimer != null)
            {
                _downloadTimer.Stop();
            }
        }

        /// <summary>
        /// Spreads first downloads across devices. Sixteen bits from the MyMD5 hash of the UTF-8
        /// device id (first byte high, last byte low) are scaled onto 0 to JitterMax and added to
        /// JitterBase, giving 300,000 to 1,200,000 ms. For a hash starting 0x80 and ending 0x00,
        /// the value 32768 scales to 450,006 and the delay is 750,006 ms. An empty id yields 1 ms,
        /// and the SkipDownloadJitter flag yields 10,000 ms.
        /// </summary>
        private static int DetermineDownloadStartJitter(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return 1;
            }

            // take 16-bits of MD5(deviceId) and make them JitterMax
            if (Flags.GetFlags(null).SkipDownloadJitter)
                return 10000;

            var stream = new MemoryStream(Encoding.UTF8.GetBytes(deviceId));
            var md5 = new MyMD5();
            var hash = md5.ComputeHash(stream);

            var jitter = 0;
            if (hash.Length > 4)
            {
                jitter = (ushort)(hash[hash.Length - 1] | hash[0] << 8);
                jitter = (int)((double)jitter / (double)UInt16.MaxValue * (double)JitterMax);
            }

            return jitter + JitterBase;
        }

        /// <summary>
        /// Stores the new interval in milliseconds for a repeating timer created later, and applies
        /// it to the existing one if there is one.
        /// </summary>
        public void ChangeInterval(double intervalMilliseconds)
        {
            _downloadInterval = new TimeSpan((long)(TimeSpan.TicksPerMillisecond * intervalMilliseconds));

            if (_downloadTimer != null)
            {
                _downloadTimer.Interval = intervalMilliseconds;
            }
            else
            {
                _downloadInterval = new TimeSpan((long)(TimeSpan.TicksPerMillisecond * intervalMilliseconds));
            }
        }

        /// <summary>
        /// True when the Upgrades directory holds at least one .msi, whatever its version.
        /// </summary>
        public bool IsUpgradeReady()
        {
            return (Directory.Exists(_upgradeDir)
                && Directory.GetFiles(_upgradeDir, "*.msi").Length > 0);
        }

        /// <summary>
        /// Runs on the initiator's one-shot tick. Without sync data it re-arms itself with the same
        /// delay and tries again. Otherwise it builds the repeating timer with the current interval
        /// (or the flag override) and runs one pass right away on this thread. The timer is started
        /// in finally, so later passes are scheduled whatever the first pass does.
        /// </summary>
        private void m_InitiateDownloadTimer(object sender, ElapsedEventArgs e)
        {
            // early flow control 
            if (_downloadTimer != null)
            {
                // The repeating timer already exists, so this tick has nothing to set up.
                return;
            }

            if (_lastSyncData == null)
            {
                // we are not ready to proceed wait for the next poll based on jitter
                _downloadInitiatorTimer.Start();
                return;
            }

            var currentIntervalMillis = _downloadInterval.TotalMilliseconds;
            if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)               // flag override otherwise 
            {
                currentIntervalMillis = (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride) * 60 * 1000;
            }
            _downloadTimer = new ManagedTimer()
            {
                AutoReset = true,
                Interval = currentIntervalMillis,
            };


            _downloadTimer.Elapsed += (sender2, arguments) =>
            {
                DownloadTimerElapsed(sender2, arguments);
            };

            try
            {
                ProcessDownloadTimerElapsed();
            }
            finally
            {
                _downloadTimer.Start();
            }
        }

        private void DownloadTimerElapsed(object sender, ElapsedEventArgs e)
        {
            ProcessDownloadTimerElapsed();
        }

        /// <summary>
        /// Runs one pass unless another is in progress, in which case it only logs. The flag is
        /// cleared in finally, so a failed pass does not block later ones.
        /// </summary>
        private void ProcessDownloadTimerElapsed()
        {
            if (!_downloadBlocked)
            {
                _downloadBlocked = true;
                try
                {
                    HandleDownloadState();
                }
                catch (Exception exc)
                {
                    // a run started by a policy is on a thread of its own, where this would end the process
                    _logger.LogError("download run failed: {0}", exc);
                }
                finally
                {
                    _downloadBlocked = false;
                }
            }
            else
            {
                _logger.LogInfo("Download timer still blocked, skipping this execution...");
            }
        }

        // this occurs every downloadInterval milliseconds
        private void HandleDownloadState()
        {
            // Nothing is known about where to fetch from until the first policy arrives.
            if (_lastSyncData == null)
            {
                return;
            }

            var lastSyncData = _lastSyncData;       // do not update source, as we will at then trash our upgrade
            var manifestUrl = lastSyncData.ManifestUrl;
            var downloadPath = lastSyncData.DownloadPath;
            var track = Flags.GetFlags(_logger).UpgradeTrackOverride;                        // check if the secret flag is set that has a different track than what the server says 
            if (!string.IsNullOrEmpty(track))
            {
                _logger.LogInfo("downloading using upgrade track override from track '{0}'", track);
                // Group 1 is everything up to and including /upgrade/win/ or
                // /upgrade/win_anyconnect/, group 2 is the next path segment (the track), and
                // group 3 is the rest. Swapping group 2 turns a URL ending
                // /upgrade/win/stable/manifest.json with track beta into one ending
                // /upgrade/win/beta/manifest.json. A URL that does not match is left as it is.
                var r = new Regex(@"(.+/upgrade/win/|.+/upgrade/win_anyconnect/)(.+?)(/.*)");                        // use one Regex for performance and a wicked example of c# magic
                if (!string.IsNullOrEmpty(manifestUrl))
                {
                    var m = r.Match(manifestUrl);
                    if (m != null && m.Success && m.Groups.Count==4)
                    {
                        manifestUrl = Uri.EscapeUriString(m.Groups[1].Value + track + m.Groups[3].Value);                         // same as manifest.json
                    }
                }
                if (!string.IsNullOrEmpty(downloadPath))
                {
                    var m = r.Match(downloadPath);
                    if (m != null && m.Success && m.Groups.Count==4)
                    {
                        downloadPath = Uri.EscapeUriString(m.Groups[1].Value + track + m.Groups[3].Value);                        // same as dir 
                    }
                }
            }
            // DeployNewFilesFromManifest appends the installer name directly to this path, so it
            // must end in a slash.
            if (!downloadPath.EndsWith("/"))
            {
                downloadPath += "/";
            }

            string manifestText;
            // A failed GET ends the pass; the next tick tries again.
            if (!_transport.SendWebGET(manifestUrl, false, out manifestText))
            {
                _logger.LogError("Error downloading manifest from: {0}", manifestUrl);
                return;
            }

            // --------------------------------------------------------------------------------
            // the manifest was download successfully, now serialize it and store it to disk
            // in the event that "_manifest" cannot be created for some reason, the timer will
            // check for the existence of manifest.json so it can retry later
            // --------------------------------------------------------------------------------
            ManifestHandler.Manifest manifest = null;
            try
            {
                // Parsed before writing, so text that does not deserialize is never saved to
                // manifest.json and the previous file stays. The event is raised inside this try,
                // so an exception from a subscriber is also logged here and ends the pass.
                manifest = JSONHandler.Deserialize<ManifestHandler.Manifest>(manifestText);
                File.WriteAllText(_manifestPath, manifestText);
                _logger.LogTrace("Manifest downloaded successfully, saved to {0}", _manifestPath);
                lock (_manifestLock)
                {
                    _manifest = manifest;
                }
                if (ManifestReceivedEvent != null)
                {
                    ManifestReceivedEvent(manifest);
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error deserializing upgrade manifest {0}", e.Message);
                return;
            }

            #region Check if blocked
            // The manifest above is refreshed and announced even while blocked; only the installer
            // check and download wait for _upgradeBlockedUntil.
            var now = DateTime.Now;
            var difference = _upgradeBlockedUntil.Subtract(now);
            if (difference.TotalMilliseconds > 0)
            {
                _logger.LogTrace("download of upgrade archive is currently blocked");
                return;
            }
            else
                _logger.LogTrace("checking for updates...");
            #endregion

            //--------------------------------
            // check if should upgrade
            //--------------------------------
            try
            {
                var manifestHandler = new ManifestHandler(manifest);

                var newInThePath = false;
                // Compared against the running version's major.minor.build string.
                var isNewer        = manifestHandler.IsNewerVersionAvailable(VersionInfo.FullVersion);

                // lock the rest
                lock (_upgradeLock)
                {
                    string version, filename, checksum;
                    if (manifestHandler.GetUpdateForVersion(VersionInfo.FullVersion, out version, out filename, out checksum))
                    {
                        var files   = Directory.GetFiles(_upgradeDir, "*.msi");
                        // Each .msi is kept only if the manifest offers a newer version and its
                        // name matches the manifest's file name, ignoring case; every other one is
                        // deleted. The flag ends with the result for the last file examined, and
                        // DeployNewFilesFromManifest also skips a file already present.
                        foreach (var f in files)
                        {
                            newInThePath = Path.GetFileName(f).Equals(filename, StringComparison.InvariantCultureIgnoreCase);
                            if (isNewer && newInThePath)
                                continue;

                            try
                            {
                                _logger.LogInfo("Removing old installer {0}", f);
                                File.Delete(f);
                                newInThePath = false;
                            }
                            catch(Exception x)
                            {
                                // A file that cannot be deleted, e.g. one still open, is logged
                                // and left.
                                _logger.LogInfo("failed to delete old installer package {0}: {1}", f, x);
                            }
                        }
                    }

                    // Downloads only when a newer version exists and was not found among the
                    // installers, and the SkipUpgrades flag is not set.
                    if (isNewer && !newInThePath)
                    {
                        if (Flags.GetFlags(_logger).SkipUpgradesIsSet)
                        {
                            _logger.LogInfo("Skipping upgrade due to flag");
                        }
                        else
                        {
                            var sNewPath = String.Empty;
                            if (DeployNewFilesFromManifest(manifestHandler, downloadPath, ref sNewPath))
                            {
                                if(!String.IsNullOrEmpty(sNewPath))
                                {
                                   _logger.LogInfo("New version downloaded to: {0}", sNewPath);
                                }
                            }
                        }
                    }
                }   
            }
            catch (Exception e)
            {
                // The text read back is the copy saved earlier in this pass.
                _logger.LogError("Problem reading manifest: {0}", e);
                _logger.LogError("Manifest text: {0}", File.ReadAllText(_manifestPath));
            }
        }

        /// <summary>
        /// Downloads the manifest's installer for the running version into the working directory,
        /// checks it, then empties the Upgrades directory and moves the file in, so Upgrades ends
        /// with this one file. Returns true with an empty sNewPath when no update applies, and true
        /// without downloading when the target already exists. A bad name, failed transfer,
        /// checksum mismatch or exception returns false.
        /// </summary>
        private bool DeployNewFilesFromManifest(ManifestHandler manifest, string downloadPathUrl, ref String sNewPath)
        {
            try
            {
                string version, filename, checksum;
                if (!manifest.GetUpdateForVersion(VersionInfo.FullVersion, out version, out filename, out checksum))
                {
                    // no upgrade available
                    sNewPath = string.Empty;
                    return true;
                }
                
                string archiveName = filename;
                // Rejecting names with directory parts keeps both Path.Combine results inside the
                // working and Upgrades directories.
                if (!IsPlainFileName(archiveName))
                {
                    _logger.LogError("Invalid installer file name in manifest: {0}", filename);
                    sNewPath = string.Empty;
                    return false;
                }
                string localPath = Path.Combine(_workingDirectory, archiveName);
                sNewPath = Path.Combine(_upgradeDir, archiveName);

                if (File.Exists(sNewPath))
                {
                    _logger.LogDebug("Already downloaded {0}, skipping...", archiveName);
                    return true;
                }

                var remotePath = downloadPathUrl + archiveName;
                _logger.LogDebug("Downloading: {0}", remotePath);
                if (!Transport.RetrieveFile(remotePath, localPath))
                {
                    _logger.LogError("Problem downloading file: {0}", filename);
                    return false;
                }

                // An empty checksum in the manifest skips verification.
                if (!string.IsNullOrEmpty(checksum) && !VerifyChecksum(localPath, checksum))
                {
                    _logger.LogError("Checksum not verified!");
                    return false;
                }

                _logger.LogInfo("Download passed checksum, moving to Upgrade directory");

                // Done only after the checksum passes, so a bad download never removes the
                // installer already in place.
                CleanUpgradeDir();
                // move archive to Upgrade directory
                File.Move(localPath, sNewPath);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("Error Downloading new file: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Accepts only a bare name. It rejects empty, . and .., names with characters invalid in
        /// file names, and any name that Path.GetFileName would shorten.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return false;
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            return string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes the file with SHA-1 and renders the bytes as uppercase hex without separators
        /// (bytes 0A FF become 0AFF), then compares the result with the given checksum
        /// case-insensitively.
        /// </summary>
        public static bool VerifyChecksum(string archivePath, string checksum)
        {
            using (var check = new SHA1CryptoServiceProvider())
            {
                string result;
                using (var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read))
                {
                    result = BitConverter.ToString(check.ComputeHash(file)).Replace("-", string.Empty);
                }

                return (checksum.ToUpperInvariant() == result.ToUpperInvariant());
            }
        }

        /// <summary>
        /// Deletes every file in the Upgrades directory, skipping any that cannot be deleted;
        /// subdirectories are not touched.
        /// </summary>
        public void CleanUpgradeDir()
        {
            if (!Directory.Exists(_upgradeDir))
            {
                return;
            }

            var files = Directory.GetFiles(_upgradeDir);
            foreach (var f in files)
            {
                try
                {
                    File.Delete(f);
                }
                catch
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Reads the version after the last underscore of the file name without extension:
        /// RoamingClient_WIN_2.1.3.msi gives {2, 1, 3}. Returns null for a null path, or when any
        /// dot-separated part is not an unsigned integer, e.g. 2.1.beta.
        /// </summary>
        public static uint[] GetVersionNumberFromFilename(string path)
        {
            string fileName = Path.GetFileNameWithoutExtension(path);
            if (fileName == null)
            {
                return null;
            }

            try
            {
                var parts = fileName.Split('_');
                var version = parts[parts.Length - 1].Split('.');

                var list = new List<uint>();
                foreach (var part in version)
                {
                    list.Add(uint.Parse(part));
                }

                return list.ToArray();
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// False until the first policy arrives; afterwards the policy's own setting.
        /// </summary>
        public bool UpgradeWhenReady
        {
            get
            {
                if (_lastSyncData == null)
                    return false;                
                return _lastSyncData.UpgradeWhenReady;
            }
        }
    }
}
