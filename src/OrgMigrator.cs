/*
 * Moves this client to another organization when a policy or a flag names a different org. After
 * ApplyRegistrationDetails subscribes ApplyPolicyAndProfile to the asset sync's policy event, each
 * accepted policy first sets aside earlier migration files. It then takes the destination from the
 * policy's org info or, with precedence, the OrgMigrationOverride flag. If that org differs from
 * the current one, it saves OrgInfo.json as OrgInfo.json.from, writes a new OrgInfo.json with the
 * destination ids and triggers a service restart. GetFromOrgInfo exposes the .from file so device
 * verification can still find the device in the source org.
 */
using System;
using System.IO;
using Core;

namespace Core
{
    public class OrgMigrator
    {
        AssetSync _sync;
        readonly ILogging _logger;
        readonly string _workingDirectory;
        readonly string _orgInfoPath;
        readonly IServiceRestarter _restarter;

        OrgInfoData _orgInfo;
        ConfigData _config;
        bool _migrationInProgress;

        /// <summary>
        /// Paths of OrgInfo.json.from, the source org's info kept after a migration, and
        /// OrgInfo.json.old, where it is moved once a later policy is accepted.
        /// </summary>
        string _fromOrgInfoFile;
        string _oldOrgInfoFile;

        public OrgMigrator(ILogging logger, string workingDirectory, IServiceRestarter restarter)
        {
            _logger = new LogWrapper(logger, "Org Migrator: ");
            _workingDirectory = workingDirectory;
            _orgInfoPath = Path.Combine(_workingDirectory, "OrgInfo.json");
            _restarter = restarter;
            _migrationInProgress = false;

            _fromOrgInfoFile = _orgInfoPath + ".from";
            _oldOrgInfoFile = _orgInfoPath + ".old";

            _orgInfo = null;
            _config = null;
            _sync = null;
        }

        /// <summary>
        /// Any null argument leaves the previous org, config and subscription unchanged;
        /// re-applying moves the handler from the old sync to the new one so policies are not
        /// handled twice.
        /// </summary>
        public void ApplyRegistrationDetails(AssetSync assetSync, OrgInfoData orgInfo, ConfigData config)
        {
            if (assetSync == null || orgInfo == null || config == null)
            {
                _logger.LogError("null asset sync, orgInfo or config; org migration is not supported");
                return;
            }

            _orgInfo = orgInfo;
            _config = config;
            if (_sync != null)
            {
                _sync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
            }

            _sync = assetSync;
            _sync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
        }

        // return non-null if we are migrated from an org
        public OrgInfoData GetFromOrgInfo()
        {
            // Returns null when the file is missing or cannot be deserialized; its content is not
            // validated here.
            if (File.Exists(_fromOrgInfoFile))
            {
                try
                {
                    return JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_fromOrgInfoFile));
                }
                catch (Exception exception)
                {
                    _logger.LogWarn("Exception while attempting to deserialize {0}: {1}", _fromOrgInfoFile, exception);
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes .old, or renames it to .old.delete_error if deletion fails, then moves .from to
        /// .old. File.Move does not overwrite, so if .old could not be cleared the move throws and
        /// false is returned; with no .from file it returns true.
        /// </summary>
        bool UnmarkMigrationOrgInfo()
        {
            if (File.Exists(_oldOrgInfoFile))
            {
                try
                {
                    File.Delete(_oldOrgInfoFile);
                }
                catch(Exception)
                {
                    try
                    {
                        File.Move(_oldOrgInfoFile, _oldOrgInfoFile + ".delete_error");
                    }
                    catch(Exception)
                    {
                    }
                }
            }

            if (File.Exists(_fromOrgInfoFile))
            {
                try
                {
                    File.Move(_fromOrgInfoFile, _oldOrgInfoFile);
                }
                catch (Exception exception)
                {
                    _logger.LogWarn("Exception while moving migrated-from orginfo {0} to {1}: {2}", _fromOrgInfoFile, _oldOrgInfoFile, exception);
                    return false;
                }
            }

            return true;
        }

        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            if (policy == null)
            {
                return;
            }

            if (_migrationInProgress)
            {
                // already migrating; nothing to do
                return;
            }

            // This runs on every accepted policy, so the .from file left by a finished migration
            // is set aside the first time a policy is accepted.
            if (!UnmarkMigrationOrgInfo())
            {
                _logger.LogError("Failed to move old migration orgInfo out of the way; if there is a pending migration, it will be aborted.");
                return;
            }

            string userId = null;
            string fingerprint = null;
            string destOrgId = null;
            bool toNewOrg = false;

            // check asset policy instruction
            if (policy.OrgInfo != null)
            {
                toNewOrg = true;
                userId = policy.OrgInfo.UserId;
                fingerprint = policy.OrgInfo.Fingerprint;
                destOrgId = policy.OrgInfo.OrganizationId;
            }

            // check flag
            OrgInfoData flagInstruction = Flags.GetFlags(_logger).OrgMigrationOverride;
            if (flagInstruction != null)
            {
                toNewOrg = true;
                destOrgId = flagInstruction.OrganizationId;
                userId = flagInstruction.UserId;
                fingerprint = flagInstruction.Fingerprint;
            }

            // An empty or "0" value in any of the three ids cancels migration; the warning is
            // logged only when a policy or flag asked for a move, so an ordinary policy returns
            // silently.
            if (string.IsNullOrEmpty(destOrgId) || "0" == destOrgId || string.IsNullOrEmpty(userId) || "0" == userId || string.IsNullOrEmpty(fingerprint) || "0" == fingerprint)
            {
                if (toNewOrg)
                {
                    _logger.LogWarn("Destination orgId, userId or Fingerprint is missing; migration aborted");
                }
                return;
            }

            try
            {
                // This is set before any early return and stays set only once a migration has
                // triggered the restart. A matching org or a failed attempt clears it, so a later
                // policy is still evaluated.
                _migrationInProgress = true;

                // _orgInfo comes from ApplyRegistrationDetails, so this compares against the org
                // this client registered with.
                if (_orgInfo.OrganizationId == destOrgId)
                {
                    _logger.LogDebug("Destination org id matches current org id ({0}); no need for migration", _orgInfo.OrganizationId);
                    _migrationInProgress = false;
                    return;
                }

                // Starts from the file on disk so every other OrgInfo field is kept; only org id,
                // user id and fingerprint change.
                OrgInfoData currentOrgInfo = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_orgInfoPath));
                currentOrgInfo.OrganizationId = destOrgId;
                currentOrgInfo.UserId = userId;
                currentOrgInfo.Fingerprint = fingerprint;

                // stage new file
                string migratingOrgInfo = JSONHandler.Serialize<OrgInfoData>(currentOrgInfo);

                // get rid of the older backup if it exists already
                if (File.Exists(_fromOrgInfoFile))
                {
                    _logger.LogInfo("deleting old orginfo backup...");
                    // File.Move below would throw if .from already existed.
                    File.Delete(_fromOrgInfoFile);
                }

                _logger.LogInfo("backing up orginfo.json...");
                // Between this move and the write below, OrgInfo.json does not exist. If the write
                // fails, the .from copy is moved back.
                File.Move(_orgInfoPath, _fromOrgInfoFile);

                _logger.LogInfo("writing new orginfo.json...");
                try
                {
                    File.WriteAllText(_orgInfoPath, migratingOrgInfo);
                }
                catch (Exception)
                {
                    // Removes any partial file so the .from copy can be moved back, then rethrows
                    // so the outer catch clears _migrationInProgress.
                    File.Delete(_orgInfoPath);
                    File.Move(_fromOrgInfoFile, _orgInfoPath);
                    throw;
                }

                // just in case...
                _logger.LogInfo("new org info: {0}", migratingOrgInfo);

                _logger.LogInfo("**********************************************************************************");
                _logger.LogInfo("** This client will migrate from org {0} to org {1} after restart", _orgInfo.OrganizationId, currentOrgInfo.OrganizationId);
                _logger.LogInfo("**********************************************************************************");

                _logger.LogInfo("triggering restart...");

                // Detached before the restart so no further policy reaches this instance.
                _sync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
                _sync = null;
                _restarter.TriggerRestart();
            }
            catch (Exception exception)
            {
                _migrationInProgress = false;
                _logger.LogError("Exception occurred while attempting to migrate this device ({0}) to org {1}: {2}", _config.DeviceId, destOrgId, exception);
            }
        }
    }
}
