/*
 * A console host that drives AnyConnectAPI by hand. Main takes the working directory, client
 * version and device id from the command line and passes a Program as the callback to Init, then
 * calls Start. After that it turns each line of standard input into one API call and prints the
 * call's name with its result. Every callback writes its arguments as one line to the writer
 * handed to the constructor. The two callbacks that return a value return 0 or ErcError.Success.
 * Uninit runs once, either on "quit" or when input ends.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Core;

namespace Host
{
    /// <summary>
    /// Example host: plays the loading program's part. It prints every callback on one line,
    /// starts the plug-in in the working directory given on the command line, then reads
    /// commands from standard input.
    /// Usage: mono Host.exe workingDirectory [clientVersion] [deviceId]
    /// Commands: vpn json | upgrade json | swg rs rst rse result | disrupted | stop | start | quit
    /// </summary>
    public class Program : IAnyConnectAPICallback
    {
        /// <summary>
        /// Main passes Console.Out here, so callback lines and command results go to the same
        /// stream.
        /// </summary>
        private readonly TextWriter _out;

        public Program(TextWriter output)
        {
            _out = output;
        }

        static void Main(string[] args)
        {
            // GetFullPath resolves a relative argument against the current directory, and with no
            // arguments the current directory itself is used.
            string workingDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            string version = args.Length > 1 ? args[1] : "5.0.0";
            string deviceId = args.Length > 2 ? args[2] : "example-device";
            // The binary directory is the folder holding the assembly that defines AnyConnectAPI,
            // so it needs no argument.
            string binaryDirectory = Path.GetDirectoryName(typeof(AnyConnectAPI).Assembly.Location);

            AnyConnectAPI api = new AnyConnectAPI();
            // Print shows whatever Init returns through its string form.
            Print("Init", api.Init(binaryDirectory, workingDirectory, version, deviceId, new Program(Console.Out)));
            Print("Start", api.Start());

            string line;
            // ReadLine returns null at end of input, which ends the loop and falls through to the
            // final Uninit.
            while ((line = Console.ReadLine()) != null)
            {
                // A count of 2 keeps everything after the first space as one argument, so JSON
                // with spaces passes intact: "vpn {\"a\": 1}" gives command "vpn" and rest
                // "{\"a\": 1}".
                string[] words = line.Trim().Split(new char[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : string.Empty;
                // Exceptions from argument parsing or from the API call are printed, and the loop
                // keeps reading.
                try
                {
                    switch (words[0])
                    {
                        case "vpn": Print("VpnStateChanged", api.VpnStateChanged(rest)); break;
                        case "upgrade": Print("UpgradeStateChanged", api.UpgradeStateChanged(rest)); break;
                        case "swg":
                            // The four words must be separated by single spaces: a double space
                            // yields an empty word that fails to parse, and fewer than four words
                            // throw on indexing, both caught below.
                            string[] v = rest.Split(' ');
                            // Enum.Parse ignores case and also accepts numeric text.
                            Print("SwgRunStateChanged", api.SwgRunStateChanged(
                                (SwgRunState)Enum.Parse(typeof(SwgRunState), v[0], true),
                                (SwgRunStateTransition)Enum.Parse(typeof(SwgRunStateTransition), v[1], true),
                                (SwgRunStateError)Enum.Parse(typeof(SwgRunStateError), v[2], true),
                                int.Parse(v[3])));
                            break;
                        case "disrupted": Print("RedirectionDisrupted", api.RedirectionDisrupted()); break;
                        case "stop": Print("Stop", api.Stop()); break;
                        case "start": Print("Start", api.Start()); break;
                        // Returning here skips the Uninit after the loop, so Uninit runs only
                        // once.
                        case "quit": Print("Uninit", api.Uninit()); return;
                        // A blank or all-space line trims to "", which Split returns as a single
                        // empty word.
                        case "": break;
                        default: Console.WriteLine("unknown command: " + words[0]); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("bad command: " + e.Message);
                }
            }
            Print("Uninit", api.Uninit());
        }

        static void Print(string name, object result)
        {
            // Writes to Console directly rather than _out, since Print is static.
            Console.WriteLine("{0} -> {1}", name, result);
        }

        static string List<T>(System.Collections.Generic.IEnumerable<T> items)
        {
            // Null prints "null", an empty sequence prints "[]", and otherwise elements are joined
            // by their string form, so {1, 2} prints "[1, 2]".
            return items == null ? "null" : "[" + string.Join(", ", items) + "]";
        }

        public int ChangeDnsRedirection(AddressFamily af, bool redirect, string[] whitelist, uint[] pids, string[] resolvers)
        {
            _out.WriteLine("ChangeDnsRedirection({0}, {1}, {2}, {3}, {4})", af, redirect, List(whitelist), List(pids), List(resolvers));
            return 0;
        }

        public void DnsProtectionStateChanged(AddressFamily af, AnyConnectDnsProtectionState state)
        {
            _out.WriteLine("DnsProtectionStateChanged({0}, {1})", af, state);
        }

        public void IpProtectionStateChanged(AddressFamily af, AnyConnectIpProtectionState state)
        {
            _out.WriteLine("IpProtectionStateChanged({0}, {1})", af, state);
        }

        public void EffectiveUserChanged(string user)
        {
            // The quotes make an empty user name visible as "".
            _out.WriteLine("EffectiveUserChanged(\"{0}\")", user);
        }

        public void IpProtectionConnectionFailed(AddressFamily af, bool failed)
        {
            _out.WriteLine("IpProtectionConnectionFailed({0}, {1})", af, failed);
        }

        public void UpgradeDetailsChanged(string manifestUrl, string downloadUrl, bool upgradeWindowIsOpen, uint upgradeCheckIntervalMinutes)
        {
            _out.WriteLine("UpgradeDetailsChanged({0}, {1}, {2}, {3})", manifestUrl, downloadUrl, upgradeWindowIsOpen, upgradeCheckIntervalMinutes);
        }

        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            _out.WriteLine("ApplyPolicyAndProfile(policy: syncInterval={0} logLevel={1} enableDns4={2} enableDns6={3} ipFilteringEnabled={4} whitelist={5}; profile: {6}; new={7})",
                policy.SyncInterval, policy.LogLevel, policy.EnabledDns4, policy.EnabledDns6, policy.IpFilteringEnabled, List(policy.Whitelist),
                profile == null ? "none" : "vpnHostname=" + profile.VpnHostname + " profileHostname=" + profile.ProfileHostname, newlyProvisionnedProfile);
        }

        public void SwgStatsChanged(bool isLicensed, bool isEnabled)
        {
            _out.WriteLine("SwgStatsChanged({0}, {1})", isLicensed, isEnabled);
        }

        public AnyConnectAPI.ErcError SwgConfigChanged(string assetSyncOrgId, string assetSyncDeviceId,
            string adUserGuid, string adUserUPN, string adUserSAM,
            string swgCommonConfigJson, string swgOrgConfigJson, string swgConfigJson,
            bool anyConnectTrustedNetwork, bool dns4Backoff, DnsBackoffReason dns4Reason, bool dns6Backoff,
            DnsBackoffReason dns6Reason, ref SwgRunState o_rs, ref SwgRunStateTransition o_rst, ref SwgRunStateError o_rse,
            ref int o_sendMessageResult)
        {
            // string.Format prints null as nothing, so the optional strings are replaced by "null"
            // to tell absence from an empty value; the two ids are printed as they are.
            _out.WriteLine("SwgConfigChanged({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12})",
                assetSyncOrgId, assetSyncDeviceId, adUserGuid ?? "null", adUserUPN ?? "null", adUserSAM ?? "null",
                swgCommonConfigJson ?? "null", swgOrgConfigJson ?? "null", swgConfigJson ?? "null",
                anyConnectTrustedNetwork, dns4Backoff, dns4Reason, dns6Backoff, dns6Reason);
            // The ref outputs are returned exactly as the caller passed them in.
            return AnyConnectAPI.ErcError.Success;
        }
    }
}
