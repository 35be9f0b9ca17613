/*
 * Exposes a small lifecycle API (Init, Start, Stop, Uninit) around one main worker object and
 * forwards external state notifications to it, returning ErcError codes instead of throwing. Init
 * only stores paths, identifiers and the callback; Start checks them, prepares a data folder
 * holding the configuration file, resets DNS state through the callback and only then creates and
 * starts the worker. A single lock guards the worker reference, so start, stop and the forwarded
 * notifications never race on it. The file also holds a value class for DNS redirection settings
 * with an ordered comparison and a copy method.
 */
using System;
using System.IO;

namespace Core
{    
    public class AnyConnectAPI
    {
        /// <summary>
        /// Status codes returned by every public method here; Success is zero and the generic
        /// Failure is negative.
        /// </summary>
        public enum ErcError
        {
            Failure = -1,
            Success = 0,
            NotImplemented = 1,
            NotFound = 2,
            BadArguments = 3,
            MemoryFull = 4,
            NotInitialized = 5,
            AlreadyInitialized = 6,
            AlreadyStarted = 7,
            AlreadyStopped = 8,
            CreateDirectoryFailed = 9,
            CreateFileFailed = 10,
            ConfigurationNotFound = 11,
            BadState = 12,
            OperationPending = 13,
        };

        /// <summary>
        /// Guards every read and write of _main, so a notification can't reach a worker that Stop
        /// is tearing down.
        /// </summary>
        readonly object _lock = new object();
        AnyConnectMain _main;
        string _wd;
        string _bd;
        string _anyConnectVersion;
        string _anyConnectDeviceId;
        IAnyConnectAPICallback _cb;

        /// <summary>
        /// Leaves the object uninitialized; Start returns NotInitialized until Init has set the
        /// paths, version and callback.
        /// </summary>
        public AnyConnectAPI()
        {
            _main = null;
            _cb = null;
            _anyConnectVersion = null;
            _bd = null;
            _wd = null;            
        }

        public ErcError Init(string binaryDirectory, string workingDirectory,  string anyConnectVersion, string anyConnectDeviceId, IAnyConnectAPICallback callback)
        {
            _wd = workingDirectory;
            _cb = callback;
            _bd = binaryDirectory;
            _anyConnectVersion = anyConnectVersion;
            _anyConnectDeviceId = anyConnectDeviceId;

            // Called on every Init, whether or not a worker is running.
            DnsCryptProxy.KillAll();

            return ErcError.Success;
        }

        public string GetWorkingDirectory()
        {
            return _wd;
        }

        public ErcError Start()
        {
            // The device id isn't checked here, so a null id still reaches the worker's Init.
            if (_wd == null || _bd == null || _cb == null || _anyConnectVersion == null)
                return ErcError.NotInitialized;

            // The configuration may sit in the working directory root or in its data subfolder;
            // the worker is only ever given the data subfolder.
            string dataPath = Path.Combine(_wd, "data");
            string defaultPath = Path.Combine(_wd, "OrgInfo.json");
            string newPath = Path.Combine(dataPath, "OrgInfo.json");

            lock (_lock)
            {
                if (_main != null)
                    return ErcError.AlreadyStarted;

                // Start fails only when neither copy exists; a root copy alone is enough, because
                // it is copied into the data folder below.
                if (!File.Exists(defaultPath) && !File.Exists(newPath))
                    return ErcError.ConfigurationNotFound;

                if (!Directory.Exists(dataPath))
                {
                    try
                    {
                        Directory.CreateDirectory(dataPath);
                    }
                    catch (Exception) 
                    {
                        return ErcError.CreateDirectoryFailed;
                    }
                }

                // An existing data copy is never overwritten, so it wins over the root copy.
                if (!File.Exists(newPath))
                {
                    try
                    {
                        File.Copy(defaultPath, newPath);
                    }
                    catch (Exception)
                    {
                        return ErcError.CreateFileFailed;
                    }
                }

                // Both address families start as Disabled unless the configuration flag below sets
                // them to Reserved.
                AnyConnectDnsProtectionState State4 = AnyConnectDnsProtectionState.Disabled;
                AnyConnectDnsProtectionState State6 = AnyConnectDnsProtectionState.Disabled;

                bool suppressed = false;

                // OrgInfo.json data...

                if (File.Exists(newPath))
                {
                    // A file that can't be read or parsed is ignored, leaving both states Disabled
                    // and suppressed false rather than failing Start.
                    try
                    {
                        if (JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(newPath)).SuppressWarningsUntilUmbrellaIsAvailable)
                        {
                            suppressed = true;

                            State4 = AnyConnectDnsProtectionState.Reserved;
                            State6 = AnyConnectDnsProtectionState.Reserved;
                        }
                    }
                    catch (Exception) { }
                }

                // DNS redirection is switched off for IPv4 and IPv6 with empty lists before any
                // protection state is reported, so the client begins from a known baseline.
                _cb.ChangeDnsRedirection(System.Net.Sockets.AddressFamily.InterNetwork, false, new string[0], new uint[0], new string[0]);
                _cb.ChangeDnsRedirection(System.Net.Sockets.AddressFamily.InterNetworkV6, false, new string[0], new uint[0], new string[0]);

                _cb.DnsProtectionStateChanged(System.Net.Sockets.AddressFamily.InterNetwork, State4);
                _cb.DnsProtectionStateChanged(System.Net.Sockets.AddressFamily.InterNetworkV6, State6);
                
                _cb.EffectiveUserChanged(string.Empty);

                // The worker is created, initialized and started inside the lock, so a second
                // Start waiting on the lock sees _main set and gets AlreadyStarted.
                _main = new AnyConnectMain(suppressed);
                _main.Init(_bd, dataPath, _anyConnectVersion, _anyConnectDeviceId, _cb);
                _main.Start();
            }

            return ErcError.Success;
        }

        /// <summary>
        /// Unlike Uninit, reports AlreadyStopped when no worker is running.
        /// </summary>
        public ErcError Stop()
        {
            lock (_lock)
            {
                if (_main == null)
                    return ErcError.AlreadyStopped;

                _main.Stop();
                _main.Uninit();
                _main = null;
            }
            return ErcError.Success;
        }
        
        /// <summary>
        /// Always returns Success; the stored paths and callback are kept, so Start can run again
        /// without a new Init.
        /// </summary>
        public ErcError Uninit()
        {
            lock (_lock)
            {
                if (_main != null)
                {
                    _main.Stop();
                    _main.Uninit();
                    _main = null;
                }
            }
            return ErcError.Success;
        }

        /// <summary>
        /// Deserializes outside the lock; a parse error or an exception from the worker yields
        /// BadArguments, while a missing worker still counts as Success and the state is dropped.
        /// </summary>
        public ErcError VpnStateChanged(string jsonAnyConnectState)
        {
            ErcError ret = ErcError.BadArguments;

            try
            {
                AnyConnectVpnStateDetails anyConnectState = JSONHandler.Deserialize<AnyConnectVpnStateDetails>(jsonAnyConnectState);

                lock (_lock)
                    if (_main != null)
                        _main.SetVpnState(anyConnectState);

                ret = ErcError.Success;
            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// Same pattern as VpnStateChanged: BadArguments on any exception, Success if no worker is
        /// running.
        /// </summary>
        public ErcError UpgradeStateChanged(string jsonUpgradeState)
        {
            ErcError ret = ErcError.BadArguments;

            try
            {
                AnyConnectUpgradeStateDetails details = JSONHandler.Deserialize<AnyConnectUpgradeStateDetails>(jsonUpgradeState);

                lock (_lock)
                    if (_main != null)
                        _main.SetUpgradeState(details);

                ret = ErcError.Success;
            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// Maps OutOfMemoryException to MemoryFull and any other exception to Failure; with no
        /// worker the call is a no-op returning Success.
        /// </summary>
        public ErcError SwgRunStateChanged(SwgRunState rs, SwgRunStateTransition rst, SwgRunStateError rse, int messagingResult)
        {
            try
            {
                lock (_lock)
                    if (_main != null)
                        _main.SetSwgRunState(rs, rst, rse, messagingResult);

                return ErcError.Success;
            }
            catch (OutOfMemoryException)
            {
                return ErcError.MemoryFull;
            }
            catch (Exception) { }

            return ErcError.Failure;
        }

        /// <summary>
        /// Follows the same error mapping as SwgRunStateChanged.
        /// </summary>
        public ErcError RedirectionDisrupted()
        {
            try
            {
                lock (_lock)
                    if (_main != null)
                        _main.RedirectionDisrupted();

                return ErcError.Success;
            }
            catch (OutOfMemoryException)
            {
                return ErcError.MemoryFull;
            }
            catch (Exception) { }

            return ErcError.Failure;
        }
    }

    // DATA CLASSES & STRUCTURES

    class AnyConnectDnsRedirectionDetails
    {
        public bool redirect;
        public System.Collections.Generic.List<string> whitelist = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<uint> ignorePids = new System.Collections.Generic.List<uint>();
        public System.Collections.Generic.List<string> resolvers = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Overloads Equals for this type only, so code calling object.Equals won't use it. Lists
        /// are compared in order: whitelist ["a","b"] and ["b","a"] differ.
        /// </summary>
        public bool Equals(AnyConnectDnsRedirectionDetails other)
        {
            if (other == null)
                return false;

            if (redirect != other.redirect)
                return false;
            // Counts are checked first so the element loops below can index other's lists without
            // going out of range.
            if (whitelist.Count != other.whitelist.Count)
                return false;
            if (ignorePids.Count != other.ignorePids.Count)
                return false;
            if (resolvers.Count != other.resolvers.Count)
                return false;

            for (int i = 0; i < whitelist.Count; i++)
                if (whitelist[i] != other.whitelist[i])
                    return false;

            for (int i = 0; i < ignorePids.Count; i++)
                if (ignorePids[i] != other.ignorePids[i])
                    return false;

            for (int i = 0; i < resolvers.Count; i++)
                if (resolvers[i] != other.resolvers[i])
                    return false;

            return true;
        }       
        
        /// <summary>
        /// Builds new lists so changes to the copy's lists don't alter this instance; the elements
        /// are strings and uints, so copying the lists is enough.
        /// </summary>
        public AnyConnectDnsRedirectionDetails Copy()
        {
            return new AnyConnectDnsRedirectionDetails()
            {
                redirect = redirect,
                whitelist = new System.Collections.Generic.List<string>(whitelist),
                ignorePids = new System.Collections.Generic.List<uint>(ignorePids),
                resolvers = new System.Collections.Generic.List<string>(resolvers)
            };
        }
    }
}
