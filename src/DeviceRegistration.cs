/*
 * Registers this device with a cloud API and keeps trying until both an org info file and a device
 * config are valid, then raises deviceRegistrationCompleted. Start launches a work thread and
 * queues workthread_StartRegistration. That method reads OrgInfo.json, checks any saved
 * Config.json against the lookup endpoint, creates or looks up a device when needed, saves the
 * result and requeues itself with a growing delay on failure. A watcher on OrgInfo.json and
 * network adapter events also queue attempts. Reads of the validated org info, and Start, Stop and
 * the network handler, take _registrationLock before touching shared state or the work thread.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Core
{
    public class DeviceRegistration
    {
        const int DefaultTimerInterval = 10 * 1000;
        const string ApiKey = "<API_KEY>";

        /// <summary>
        /// Background thread that runs registration attempts, timed retries and the completion
        /// notification as scheduled tasks.
        /// </summary>
        readonly WorkThread _workthread;

        readonly ILogging _logger;
        readonly ITransport _transport;
        readonly string _orgInfoFilePath;
        readonly string _configFilePath;
        readonly FileSystemWatcher _fileSystemWatcher;
        readonly string _anyConnectVersion;
        /// <summary>
        /// Device key from the provider, read once at construction; sent as deviceKey when creating
        /// a device and when looking one up after a key conflict.
        /// </summary>
        readonly string _deviceName;
        readonly OrgMigrator _orgMigrator;
        /// <summary>
        /// Taken around reads and writes of _validatedOrgInfo and around starting and scheduling
        /// the work thread from other threads; Stop releases it before waiting for the thread.
        /// </summary>
        readonly object _registrationLock = new object();
        readonly string _userAgent;

        /// <summary>
        /// Set once OrgInfo.json has been read and has passed validation; this and _validatedConfig
        /// both being non-null is what Start and each attempt treat as registered.
        /// </summary>
        OrgInfoData _validatedOrgInfo;
        /// <summary>
        /// Set only by a successful attempt, with DeviceId upper-cased.
        /// </summary>
        ConfigData _validatedConfig;

        readonly IDeviceKeyProvider _deviceKeyProvider;

        bool _paused = false;
        /// <summary>
        /// Consecutive failed attempts, capped at 10; it sets the retry delay and goes back to 0 on
        /// success or after a network change.
        /// </summary>
        int _registrationErrorCount;
        readonly INicWatcher _nicWatcher;
        /// <summary>
        /// Volatile because adapterChangeOccured reads it without taking the lock; it is set only
        /// once both validated values exist.
        /// </summary>
        volatile bool _registered;

        public delegate void DeviceRegistrationCompleted(OrgInfoData orgData, ConfigData configData);

        /// <summary>
        /// Raised from the work thread after a successful attempt, with the validated org info and
        /// config as arguments.
        /// </summary>
        public event DeviceRegistrationCompleted deviceRegistrationCompleted;

        public DeviceRegistration(ILogging logger, string workingDir, ITransport transport, OrgMigrator migrator, IDeviceKeyProvider deviceKeyProvider, INicWatcher nicWatcher, string anyConnectVersion)
        {
            _logger = new LogWrapper(logger, "Device Registration: ");
            // Both files live in the working directory: OrgInfo.json must be supplied before
            // registration can begin, and Config.json is where a newly obtained device config is
            // saved.
            _orgInfoFilePath = Path.Combine(workingDir, "OrgInfo.json");
            _configFilePath = Path.Combine(workingDir, "Config.json");
            _validatedConfig = null;
            _validatedOrgInfo = null;
            _anyConnectVersion = anyConnectVersion;
            _deviceKeyProvider = deviceKeyProvider;
            _transport = transport;
            _registrationErrorCount = 0;
            // Read once here and reused for every create call and every lookup by device key.
            _deviceName = _deviceKeyProvider.GetDeviceKey();
            _orgMigrator = migrator;
            _nicWatcher = nicWatcher;
            _registered = false;

            // Watches only OrgInfo.json; events stay off until an attempt finds the file missing
            // or invalid, and the handler turns them off again after queuing one retry.
            _fileSystemWatcher = new FileSystemWatcher(workingDir, "OrgInfo.json");
            _fileSystemWatcher.Created += new FileSystemEventHandler(orgInfoFileEventOccurred);
            _fileSystemWatcher.Changed += new FileSystemEventHandler(orgInfoFileEventOccurred);

            _workthread = new WorkThread(_logger, "device registration thread");

            string frameworkVersion = null;

            string clrVersion = null;
            DotNetVersionCheck.GetDotNetFrameworkVersion(out frameworkVersion, out clrVersion);

            string erclientAssemblyVer = VersionInfo.FullVersion;
            // using the original Win-ERC/x.x.x naming so we dont break down-level server code
            // that does a regex to extract the original version.
            string userAgent = string.Format("Win-ERC/{0} (Windows) .Net/{1}", erclientAssemblyVer, clrVersion);
            _userAgent = userAgent;
        }

        /// <summary>
        /// Stop removes the adapter handler a second time, which does nothing harmful since
        /// removing a handler that is not attached is a no-op; the watcher is disposed only after
        /// the work thread has stopped.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInfo("disposing...");
            if (_nicWatcher != null)
            {
                _nicWatcher.AdapterChangeEvent -= adapterChangeOccured;
            }
            Stop();
            _fileSystemWatcher.Dispose();
        }

        /// <summary>
        /// Raised by the NIC watcher; while registration is still pending, a network change may
        /// make the server reachable, so an attempt is queued right away instead of waiting out the
        /// backoff.
        /// </summary>
        private void adapterChangeOccured()
        {
            if (_registered)
            {
                return;
            }

            lock (_registrationLock)
            {
                // The work thread is alive only between Start and Stop; outside that window the
                // event is ignored.
                if (!_workthread.IsAlive)
                {
                    return;
                }

                _logger.LogDebug("scheduling registration after network change event");

                _registrationErrorCount = 0; // reset count as network change should allow us to attempt right away
                // A retry that is already queued is not cancelled; any run that starts after
                // success returns at its first check.
                _workthread.ScheduleTask(() => workthread_StartRegistration(), "start registration", false);
            }
        }

        /// <summary>
        /// Runs on a watcher thread when OrgInfo.json is created or changed.
        /// </summary>
        void orgInfoFileEventOccurred(object sender, FileSystemEventArgs e)
        {
            _logger.LogInfo("File change detected for {0}", _orgInfoFilePath);

            if (_paused)
            {
                _logger.LogDebug("paused, will continue with registration on resume");
                return;
            }

            // allow file to be released in case a process is writing it; it also
            // gives writers a chance to write a bit more to it in this event.  Note
            // that this is mostly necessary as we are monitoring the file directly
            // instead of monitoring the whole dir and filtering for our file.
            _workthread.ScheduleTask(() => workthread_StartRegistration(), "retry registration after orgInfo update", 1 * 1000);

            // Turned off so a burst of writes queues one retry, not many; the attempt turns it
            // back on if the file is still missing or invalid.
            _fileSystemWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Returns true on every path: when already registered, when the work thread is already
        /// running, and after starting it. The adapter handler is attached before the first attempt
        /// is queued, so a network change during that attempt can queue another.
        /// </summary>
        public bool Start()
        {
            lock (_registrationLock)
            {
                if (_validatedOrgInfo != null && _validatedConfig != null)
                {
                    _logger.LogDebug("already registered...");
                    _registered = true;
                    return true;
                }

                if (_workthread.IsAlive)
                {
                    return true; // we're already running/registering.
                }

                _logger.LogInfo("Device registration starting...");
                if (_nicWatcher != null)
                {
                    _nicWatcher.AdapterChangeEvent += adapterChangeOccured;
                }
                _workthread.Start();
                _workthread.ScheduleTask(() => workthread_StartRegistration(), "start registration", false);
                return true;
            }
        }

        /// <summary>
        /// Detaches the adapter handler and turns off file events under the lock so neither can
        /// queue more work, then stops the thread.
        /// </summary>
        public void Stop()
        {
            lock (_registrationLock)
            {
                if (_nicWatcher != null)
                {
                    _nicWatcher.AdapterChangeEvent -= adapterChangeOccured;
                }
                _fileSystemWatcher.EnableRaisingEvents = false;
            }
            // Stopping waits for the work thread, which takes _registrationLock itself, so the
            // lock is released first.
            if (_workthread.IsAlive)
            {
                _workthread.Stop();
            }
        }

        /// <summary>
        /// Runs on the work thread in two phases: org info is checked under the lock, then config
        /// checks, registration and file writes run without it, so network calls do not block
        /// Start, Stop or getOrgInfo.
        /// </summary>
        private void workthread_StartRegistration()
        {
            OrgInfoData orgData = null;

            lock (_registrationLock)
            {
                // Early exit for queued retries or event-triggered runs that arrive after success.
                if (_validatedConfig != null && _validatedOrgInfo != null)
                {
                    _registered = true;
                    return;
                }

                // check org info
                if (orgData == null)
                {
                    OrgInfoData od = null;

                    bool needsWatch = false;
                    // A missing file, unreadable JSON and failed validation all lead to the same
                    // wait: no timed retry is queued, and only a file event or a network change
                    // starts the next attempt.
                    if (!File.Exists(_orgInfoFilePath))
                    {
                        needsWatch = true;
                    }
                    else
                    {
                        needsWatch = true;
                        try
                        {
                            od = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_orgInfoFilePath));
                            needsWatch = !Validate.OrgInfo(_logger, od);
                        }
                        catch (Exception exception)
                        {
                            _logger.LogWarn("Exception occurred while trying to deserialize {0}; the file may have been corrupted.\n{1}", _orgInfoFilePath, exception);
                        }
                    }

                    if (needsWatch)
                    {
                        _logger.LogInfo("{0} is either missing or invalid; waiting for it to change before registering...", _orgInfoFilePath);
                        _fileSystemWatcher.EnableRaisingEvents = true;
                        return;
                    }

                    // Reassigned on every attempt that reaches here, so an edited OrgInfo.json
                    // replaces the earlier value.
                    _validatedOrgInfo = od;
                }
            }

            // check config
            ConfigData configData = null;
            // A missing, unreadable or invalid Config.json leaves configData null, which leads to
            // registering a device below.
            if (File.Exists(_configFilePath))
            {
                try
                {
                    configData = JSONHandler.Deserialize<ConfigData>(File.ReadAllText(_configFilePath));
                    configData.DeviceId = configData.DeviceId.ToUpperInvariant(); // Legacy config data may not have uppercase DeviceId.
                    if (!Validate.Config(_logger, configData))
                    {
                        configData = null; // invalid, override
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogWarn("Exception occurred while trying to deserialize {0}; the file may have been corrupted.\n{1}", _configFilePath, exception);
                }
            }

            // verify the device
            bool deviceNotFound = false;

            // VerifyDevice reports deviceNotFound only for a 404; other failures, including no
            // response and id mismatches, also discard the saved config here and fall through to
            // creating or looking up a device.
            if (configData != null && !VerifyDevice(configData, out deviceNotFound))
            {
                // device config is invalid; reset
                if (deviceNotFound)
                {
                    _logger.LogInfo("device id {0} not found during verification; it must have been deleted from the dashboard, device will reregister", configData.DeviceId);
                }
                else
                {
                    _logger.LogWarn("error during device verification; will retry");
                }
                configData = null;
            }

            // configData is always null when deviceNotFound is true, so this branch runs for any
            // missing, invalid or unverified config.
            if (configData == null || deviceNotFound)
            {
                // device is not known; need to register
                ConfigData newConfig = RegisterDevice();
                // A failed registration leaves configData null and takes the retry path below.
                if (newConfig == null)
                {
                    _logger.LogWarn("device registration failed");
                }
                else
                {
                    configData = newConfig;
                    string json = JSONHandler.Serialize<ConfigData>(newConfig);
                    try
                    {
                        _logger.LogInfo("Writing config to {0}", _configFilePath);
                        // A failed write is only logged; the new config is still used in memory,
                        // and on a later start the file may be missing or out of date.
                        File.WriteAllText(_configFilePath, json);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogWarn("exception while writing {0}: {1}", _configFilePath, exception);
                    }
                }
            }

            if (configData == null)
            {
                _registrationErrorCount++;
                if (_registrationErrorCount > 10)
                {
                    _registrationErrorCount = 10; // cap error count at 10, it's not needed beyond anyway; this is to prevent weirdness if we screw up during retry backoff math
                }
                // The delay grows linearly: 1 failure waits 15000 * 2 * 1 = 30000 ms (30 s), 3
                // failures wait 90 s, and from the 10th failure on it stays at 300000 ms (5 min).
                double wait = 15000 * (2 * _registrationErrorCount);
                _logger.LogDebug("device registration/verification will retry in {0} sec", wait / 1000);
                _workthread.ScheduleTask(() => workthread_StartRegistration(), "retry validation after timer", wait); // number of milliseconds to wait before retry
                return;
            }

            // valid org info, valid config and a valid device
            _logger.LogInfo("device registration/verification succeeded");
            _validatedConfig = configData;
            // Configs from RegisterDevice skip the upper-casing done when the file is read, so
            // this brings both paths to one form; Config.json was already written with the case
            // the server returned.
            _validatedConfig.DeviceId = _validatedConfig.DeviceId.ToUpperInvariant();
            _registrationErrorCount = 0;

            // Notify listeners on another thread so exceptions in the client don't mess up registration
            _workthread.ScheduleTask(() => workthread_RegistrationSucceeded(), "complete registration", false);
        }

        /// <summary>
        /// Calls each subscriber separately so one that throws is logged and the rest are still
        /// called.
        /// </summary>
        private void workthread_RegistrationSucceeded()
        {
            if (deviceRegistrationCompleted != null)
            {
                foreach (DeviceRegistrationCompleted d in deviceRegistrationCompleted.GetInvocationList())
                {
                    try
                    {
                        d(_validatedOrgInfo, _validatedConfig);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("exception when calling deviceRegistrationCompleted on registered delegate: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a lookup succeeds and the server's device and origin ids match
        /// the config; notFound reflects a 404 from the last org queried.
        /// </summary>
        bool VerifyDevice(ConfigData config, out bool notFound)
        {
            notFound = false;

            OrgInfoData orgInfo = null;
            // The org info is copied under the lock so the network call below runs without holding
            // it.
            lock (_registrationLock)
            {
                if (_validatedOrgInfo == null)
                {
                    _logger.LogWarn("can not verify a device without org data");
                    return false;
                }
                orgInfo = _validatedOrgInfo;
            }

            if (config == null)
            {
                _logger.LogError("can not verify a device without config; can not proceed");
                return false;
            }

            bool commsFailure = false;
            bool valid = CloudApiVerifyDevice(orgInfo, config, out notFound, out commsFailure);
            // A 404 in the current org may mean the device was registered in the org this client
            // migrated from; when the migrator still has that org's info, its answer replaces the
            // first one.
            if (!valid && notFound && _orgMigrator != null)
            {
                // device might have been migrated; check the source org for the same config
                OrgInfoData fromData = _orgMigrator.GetFromOrgInfo();
                if (fromData != null)
                {
                    valid = false;
                    notFound = false;
                    valid = CloudApiVerifyDevice(fromData, config, out notFound, out commsFailure);
                }
            }

            return valid;
        }

        /// <summary>
        /// Creates a device in the validated org; on a 409 conflict the device key is already
        /// registered, so the existing device is looked up by key instead. Returns null if no org
        /// info is validated or neither call yields a config that passes validation.
        /// </summary>
        ConfigData RegisterDevice()
        {
            OrgInfoData orgInfo = null;
            lock (_registrationLock)
            {
                if (_validatedOrgInfo == null)
                {
                    return null;
                }
                orgInfo = _validatedOrgInfo;
            }

            bool keyConflict = false;
            ConfigData config = CloudApiCreateDevice(orgInfo, out keyConflict);
            if (config != null && !Validate.Config(_logger, config))
            {
                _logger.LogInfo("device registration produced invalid config");
                config = null; // alert: invalid registration data responses
            }

            if (config == null)
            {
                if (keyConflict)
                {
                    bool deviceNotFound = false;

                    _logger.LogInfo("device registration failed due to device key conflict; looking up existing registration details...");
                    config = CloudApiGetDevice(orgInfo, out deviceNotFound);
                    if (config != null && !Validate.Config(_logger, config))
                    {
                        _logger.LogError("device lookup produced invalid config");
                        config = null; // alert: invalid registration data responses
                    }

                    if (deviceNotFound)
                    {
                        _logger.LogError("could not find device named {0} in org {1}", _deviceName, _validatedOrgInfo.OrganizationId);
                    }
                }
                else
                {
                    _logger.LogInfo("device registration failed for unknown reason");
                }
            }

            return config;
        }

        /// <summary>
        /// Looks up the device using the DeviceId saved in the config as the deviceKey parameter
        /// and compares the server's answer with that config; commsFailure is set only when no
        /// response body arrives.
        /// </summary>
        bool CloudApiVerifyDevice(OrgInfoData orgData, ConfigData config, out bool deviceNotFound, out bool commsFailure)
        {
            deviceNotFound = false;
            commsFailure = false;

            ITransport transport = _transport;

            string url = Endpoint.ApiRoot + string.Format("organizations/{0}/roamingdevices/lookup?api-key={1}&deviceKey={2}&userId={3}&fingerprint={4}&platform=Windows",
                    Uri.EscapeDataString(orgData.OrganizationId),
                    Uri.EscapeDataString(ApiKey),
                    Uri.EscapeDataString(config.DeviceId),
                    Uri.EscapeDataString(orgData.UserId),
                    Uri.EscapeDataString(orgData.Fingerprint));

            // Only the part before '?' is logged, keeping the api key, user id and fingerprint out
            // of this log line.
            _logger.LogDebug("Sending GET to " + url.Split('?')[0]);

            Dictionary<string, string> unusedReplyHeaders = null;
            string responseJson = null;
            bool sendSuccess = transport.SendWebGET(url, true, _userAgent, out unusedReplyHeaders, out responseJson);

            // An empty body counts as a communications failure whether or not the send reported
            // success.
            if (string.IsNullOrEmpty(responseJson))
            {
                _logger.LogDebug("no or empty response received");
                commsFailure = true;
                return false;
            }

            try
            {
                _logger.LogDebug("received response: {0}", responseJson);
                RoamingDeviceLookupResponseData data = JSONHandler.Deserialize<RoamingDeviceLookupResponseData>(responseJson);
                if (data != null)
                {
                    if (sendSuccess && Validate.DeviceLookupResponse(_logger, data))
                    {
                        ConfigData cd = new ConfigData();
                        cd.DeviceId = data.DeviceId;
                        cd.OriginId = data.OriginId;
                        cd.ProfileHost = data.ProfileHostname;

                        // Ids are compared after upper-casing, so "ab12" and "AB12" match; a
                        // mismatch returns false with deviceNotFound still false.
                        if (config.DeviceId.ToUpperInvariant() != cd.DeviceId.ToUpperInvariant())
                        {
                            return false;
                        }

                        if (config.OriginId.ToUpperInvariant() != cd.OriginId.ToUpperInvariant())
                        {
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        // Only a 404 marks the device as not found; any other code leaves it
                        // false.
                        deviceNotFound = (404 == data.Code);

                        if (!string.IsNullOrEmpty(data.Error))
                        {
                            _logger.LogWarn("failed to lookup device id by device id ({0}).  Api error: {1} {2}: '{3}'", config.DeviceId, data.Code, data.Error ?? string.Empty, data.CodeText ?? string.Empty);
                        }
                        else
                        {
                            _logger.LogWarn("failed to lookup device id by device id {0}", config.DeviceId);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarn("Exception while deserializing verification response for device id ({0}); there was likely a problem with the communication channel.  Verification will be reattempted later.\n{1}", config.DeviceId, exception);
            }

            return false;
        }

        /// <summary>
        /// Builds the JSON body by hand: userId and organizationId are appended without quotes, so
        /// their values go in as raw JSON tokens, while the other fields are wrapped in quotes.
        /// </summary>
        ConfigData CloudApiCreateDevice(OrgInfoData orgData, out bool conflict)
        {
            conflict = false;

            ITransport transport = _transport;
            string displayName = _deviceKeyProvider.GetDisplayName();

            string url = Endpoint.ApiRoot + string.Format("organizations/{0}/roamingdevices?api-key={1}",
                    Uri.EscapeDataString(orgData.OrganizationId),
                    ApiKey);

            StringBuilder bodyBuilder = new StringBuilder("{");
            bodyBuilder.Append("\"userId\":").Append(orgData.UserId);
            bodyBuilder.Append(",\"organizationId\":").Append(orgData.OrganizationId);
            bodyBuilder.Append(",\"fingerprint\":\"").Append(orgData.Fingerprint).Append("\"");
            bodyBuilder.Append(",\"deviceKey\":\"").Append(_deviceName).Append("\"");
            // label is sent only when the provider's display name is non-empty and differs from
            // the device key.
            if (_deviceName != displayName && !string.IsNullOrEmpty(displayName))
            {
                bodyBuilder.Append(",\"label\":\"").Append(displayName).Append("\"");
            }
            bodyBuilder.Append(",\"platform\":\"Windows\"");
            // The AnyConnect version itself is not sent; any non-empty value only adds
            // originTypeName.
            if (!string.IsNullOrEmpty(_anyConnectVersion))
            {
                bodyBuilder.Append(",\"originTypeName\":\"anyconnect\"");
            }

            // If tag serialization throws, the device registers without tags instead of the
            // attempt failing.
            if (orgData.Tags != null && orgData.Tags.Length > 0)
            {
                try
                {
                    string tagJson = JSONHandler.Serialize(orgData.Tags);
                    bodyBuilder.Append(",\"tags\":").Append(tagJson);
                    _logger.LogInfo("This device will register with the following tags: {0}", string.Join(", ", orgData.Tags));
                }
                catch (Exception exception)
                {
                    _logger.LogWarn("Exception while serializing tags to json for registration; this device will not be tagged.");
                    _logger.LogWarn("JSON serialization exception: {0}", exception);
                }
            }

            bodyBuilder.Append("}");

            string body = bodyBuilder.ToString();
            _logger.LogDebug("sending POST to " + url.Split('?')[0]);
            _logger.LogDebug("POST data: " + body);

            string responseJson = null;
            bool sendSuccess = transport.SendWebPOST(url, true, false, body, _userAgent, out responseJson);

            if (string.IsNullOrEmpty(responseJson))
            {
                _logger.LogDebug("no or empty response received");
                return null;
            }

            _logger.LogDebug("received response: {0}", responseJson);

            try
            {
                RoamingDeviceCreateResponseData data = JSONHandler.Deserialize<RoamingDeviceCreateResponseData>(responseJson);
                if (sendSuccess && Validate.RegistrationResponse(_logger, data))
                {
                    return new ConfigData() { DeviceId = data.DeviceId, OriginId = data.OriginId, ProfileHost = data.ProfileHostname };
                }
                else
                {
                    // A 409 tells RegisterDevice that the device key already exists, which leads
                    // it to look the device up by key.
                    conflict = (409 == data.Code); //http://www.restapitutorial.com/httpstatuscodes.html
                    if (!string.IsNullOrEmpty(data.Error))
                    {
                        _logger.LogWarn("failed to create device id.  Api error: {0} {1}: '{2}'", data.Code, data.Error ?? string.Empty, data.CodeText ?? string.Empty);
                    }
                    else
                    {
                        _logger.LogWarn("failed to create device id");
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarn("Exception occurred while deserializing device registration response message; there was likely a problem with the communications channel.  Registration will be reattempted later.\n{0}", exception);
            }

            return null;
        }

        /// <summary>
        /// Unlike CloudApiVerifyDevice, this looks up by the local device key rather than a saved
        /// device id, and returns the server's ids as a new config without comparing them with
        /// anything.
        /// </summary>
        ConfigData CloudApiGetDevice(OrgInfoData orgInfo, out bool notFound)
        {
            notFound = false;

            ITransport transport = _transport;

            string url = Endpoint.ApiRoot + string.Format("organizations/{0}/roamingdevices/lookup?api-key={1}&deviceKey={2}&userId={3}&fingerprint={4}&platform=Windows",
                    Uri.EscapeDataString(orgInfo.OrganizationId),
                    Uri.EscapeDataString(ApiKey),
                    Uri.EscapeDataString(_deviceName),
                    Uri.EscapeDataString(orgInfo.UserId),
                    Uri.EscapeDataString(orgInfo.Fingerprint));
            _logger.LogDebug("Sending GET to " + url.Split('?')[0]);

            Dictionary<string, string> unusedReplyHeaders = null;
            string responseJson = null;
            bool sendSuccess = transport.SendWebGET(url, true, _userAgent, out unusedReplyHeaders, out responseJson);

            if (string.IsNullOrEmpty(responseJson))
            {
                _logger.LogWarn("no or invalid response from device id lookup by device key");
                return null;
            }

            try
            {
                _logger.LogDebug("received response: {0}", responseJson);
                RoamingDeviceLookupResponseData data = JSONHandler.Deserialize<RoamingDeviceLookupResponseData>(responseJson);
                if (sendSuccess && Validate.DeviceLookupResponse(_logger, data))
                {
                    return new ConfigData() { DeviceId = data.DeviceId, OriginId = data.OriginId, ProfileHost = data.ProfileHostname };
                }
                else
                {
                    notFound = (404 == data.Code); //http://www.restapitutorial.com/httpstatuscodes.html
                    if (!string.IsNullOrEmpty(data.Error))
                    {
                        _logger.LogWarn("failed to lookup device id by device key ({0}).  Api error: {1} {2}: '{3}'", _deviceName, data.Code, data.Error ?? string.Empty, data.CodeText ?? string.Empty);
                    }
                    else
                    {
                        _logger.LogWarn("failed to lookup device id by device key {0}", _deviceName);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarn("Exception occurred while deserializing device lookup response (by key {0}); there was likely a problem with the communications channel.  Registration will be attempated again later.\n{1}", _deviceName, exception);
            }

            return null;
        }

        /// <summary>
        /// Returns null until an attempt has validated OrgInfo.json; the lock orders this read with
        /// the work thread's write.
        /// </summary>
        public OrgInfoData getOrgInfo()
        {
            lock (_registrationLock)
            {
                return _validatedOrgInfo;
            }
        }
    }
}
