/*
 * Holds three public fields with no behavior: a support flag, a TTL count and an IP string.
 */
using System;



namespace Core
{
    public class DnsCapabilitiesResult
    {
        public bool altUidsSupported;
        public UInt64 ttl;
        public string ip;
    }
}
