/*
 * Fetches a plain-text server id from a sync host's "/serverid" path over HTTPS and caches the
 * last good value under a lock. Download returns false when the request fails, which it logs, or
 * when the body is blank or whitespace; in both cases the cached id is kept and handed back.
 * HasData turns true after the first non-empty reply.
 */
namespace Core
{
    using System;
    using System.Collections.Generic;

    class IpfServerIdDownloader
    {
        private readonly string _label;
        private readonly ILogging _logger;
        private readonly ITransport _transport;
        private string _lastServerId;
        private readonly object _serverIdLock = new object();
        private readonly bool _useInsecureSync;

        public IpfServerIdDownloader(ITransport transport, ILogging logger)
        {
            _logger = logger;
            _label = "Serverid downloader";
            // "unknown" is what Download hands back through serverid until a non-empty reply
            // arrives.
            _lastServerId = "unknown";
            _useInsecureSync = false;
            HasData = false;
            _transport = transport;
        }

        public string ServerId
        {
            get
            {
                lock (_serverIdLock)
                {
                    return _lastServerId;
                }
            }
            private set
            {
                lock (_serverIdLock)
                {
                    _lastServerId = value;
                }
            }
        }

        public bool HasData { get; private set; }

        public bool Download(string syncHost, ushort port, out string serverid, out bool changed)
        {
            serverid = ServerId;
            changed = false;

            // Port 0 leaves the port out of the URL, so the scheme's default port is used; for
            // example, 8443 gives ":8443".
            string portString = port == 0 ? string.Empty : ":" + port;

            var scheme = this._useInsecureSync ? "http" : "https";
            var url = $"{scheme}://{Uri.EscapeDataString(syncHost)}{portString}/serverid";

            var fOk = false;
            Dictionary<string, string> dummy;
            if (this._transport.SendWebGET(url, false, out dummy, out string body))
            {
                string trimmed = body.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    serverid = trimmed;
                    // The cached value is compared before the next line overwrites it; in the
                    // other order, changed would always be false.
                    changed = (serverid != ServerId);
                    ServerId = serverid;
                    fOk = true;
                    HasData = true;
                }
            }
            else if (body != null)
            {
                // Only the first 100 characters of the failure body are logged.
                this._logger.LogError("{0}: download failed for ipf serverid: {1}", this._label, (body.Length < 100) ? body : body.Substring(0, 100));
            }
            else
            {
                this._logger.LogError("{0}: download of ipf serverId failed", this._label);
            }

            return fOk;
        }
    }
}
