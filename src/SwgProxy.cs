/*
 * Enums cover proxy mode, run state, in-progress transitions and their errors, resolver probe
 * types and verification outcomes; two delegates report redirection changes.
 */
using System.DirectoryServices;

namespace Core
{
    public enum ProxyState
    {
        Encrypted,
        Transparent,
    };

    public enum SwgRunState
    {
        Stopped,
        Running,
    };

    public enum SwgRunStateTransition
    {
        None,
        Starting,
        Stopping,
    };

    public enum SwgRunStateError
    {
        None,
        StartFailed,
        StopFailed,
    };

    /// <summary>
    /// Values match the standard DNS QTYPE codes, so each fits in one byte.
    /// </summary>
    public enum SystemResolverProbeQType : byte
    {
        A = 1,
        TXT = 16,
    }

    public enum ResolverVerificationResult
    {
        Ok,
        Dns64Response,
        NoResponse,
        UnexpecteddResponse,
        SuspiciousResponse
    }

    /// <summary>
    /// The applied callback receives the previous and current choices; the failed callback receives
    /// the current choice and the failed target.
    /// </summary>
    public delegate void RedirectionChangeAppliedCallback(System.Net.Sockets.AddressFamily af, DnsRedirectionChoice previous, DnsRedirectionChoice current, NicDetails[] nicDefaults);
    public delegate void RedirectionChangeFailedCallback(System.Net.Sockets.AddressFamily af, DnsRedirectionChoice current, DnsRedirectionChoice failedTarget, NicDetails[] nicDefaults);
}
