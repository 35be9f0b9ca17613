// Stand-in for the product's diagnostic tool: the program src/DiagnosticsRunner.cs starts from the
// plug-in's folder when a policy asks for diagnostics. It writes a plain-text report gathered on
// this machine into the --output file (creating its directory) and exits 0. The report holds:
//   - the tail of each *.log file directly in the plug-in's working directory and of
//     beacon-logs/probe/probe.log (the working directory is the parent of the beacon-logs folder
//     that contains the output path, i.e. output = <wd>/beacon-logs/diagnostic/<name>);
//   - every network interface with its addresses, gateways and DNS servers, and /etc/resolv.conf;
//   - the --domain name resolved through the system resolver, with the result or the error.
// That one lookup is the only thing it sends anywhere. It writes nothing to standard output,
// which DiagnosticsRunner redirects and reads away; errors go to standard error.
//
// Usage: mono <tool>.exe -s --output="<file>" [--domain="<name>"] (the file name is the
// AssemblyName in Diagnostic.csproj, the one DiagnosticsRunner.cs looks for).
// -s and any other argument are accepted and ignored. Exit codes: 0 report written, 1 the report
// could not be written, 2 no --output given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Diagnostic
{
    internal static class Program
    {
        private const int TailLines = 200;

        private static int Main(string[] args)
        {
            string output = null, domain = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("--output=", StringComparison.Ordinal)) output = arg.Substring(9);
                else if (arg.StartsWith("--domain=", StringComparison.Ordinal)) domain = arg.Substring(9).Trim();
            }
            if (string.IsNullOrEmpty(output))
            {
                Console.Error.WriteLine("usage: {0} -s --output=\"<file>\" [--domain=\"<name>\"]", AppDomain.CurrentDomain.FriendlyName);
                return 2;
            }

            try
            {
                output = Path.GetFullPath(output);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                using (var w = new StreamWriter(output, false, new UTF8Encoding(false)))
                {
                    w.WriteLine("Diagnostic report (stand-in tool)");
                    w.WriteLine("Time (UTC): {0:yyyy-MM-dd HH:mm:ss}, machine {1}, OS {2}", DateTime.UtcNow, Environment.MachineName, Environment.OSVersion);
                    w.WriteLine("Arguments: {0}", string.Join(" ", args));
                    WriteLogs(w, FindWorkingDirectory(output));
                    WriteNetwork(w);
                    WriteLookup(w, domain);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("diagnostic: cannot write {0}: {1}", output, e.Message);
                return 1;
            }
        }

        private static string FindWorkingDirectory(string output)
        {
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(output)); dir != null; dir = dir.Parent)
            {
                if (dir.Name == "beacon-logs" && dir.Parent != null) return dir.Parent.FullName;
            }
            return null;
        }

        private static void WriteLogs(TextWriter w, string wd)
        {
            Section(w, "Working directory logs");
            if (wd == null)
            {
                w.WriteLine("(output path is not under a beacon-logs folder; working directory unknown)");
                return;
            }
            w.WriteLine("Working directory: {0}", wd);
            var files = Directory.GetFiles(wd, "*.log").OrderBy(f => f, StringComparer.Ordinal).ToList();
            files.Add(Path.Combine(Path.Combine(Path.Combine(wd, "beacon-logs"), "probe"), "probe.log"));
            foreach (var file in files)
            {
                w.WriteLine();
                w.WriteLine("----- {0} (last {1} lines) -----", file, TailLines);
                Guard(w, "log", () => Tail(w, file, TailLines));
            }
        }

        private static void Tail(TextWriter w, string path, int count)
        {
            // The plug-in keeps its log open for writing, so share both reading and writing.
            var lines = new Queue<string>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                    if (lines.Count > count) lines.Dequeue();
                }
            }
            foreach (var line in lines) w.WriteLine(line);
        }

        private static void WriteNetwork(TextWriter w)
        {
            Section(w, "Network interfaces");
            Guard(w, "interfaces", () =>
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    w.WriteLine();
                    w.WriteLine("{0} ({1}) type {2}, status {3}, MAC {4}", nic.Name, nic.Description,
                        nic.NetworkInterfaceType, nic.OperationalStatus, nic.GetPhysicalAddress());
                    Guard(w, "IP properties", () =>
                    {
                        var ip = nic.GetIPProperties();
                        foreach (var a in ip.UnicastAddresses)
                        {
                            var v4 = a.Address.AddressFamily == AddressFamily.InterNetwork;
                            w.WriteLine("  Address: {0}{1}", a.Address, v4 ? " mask " + a.IPv4Mask : "");
                        }
                        foreach (var g in ip.GatewayAddresses) w.WriteLine("  Gateway: {0}", g.Address);
                        foreach (var d in ip.DnsAddresses) w.WriteLine("  DNS server: {0}", d);
                        if (!string.IsNullOrEmpty(ip.DnsSuffix)) w.WriteLine("  DNS suffix: {0}", ip.DnsSuffix);
                        Guard(w, "IPv4 properties", () => w.WriteLine("  IPv4 MTU: {0}", ip.GetIPv4Properties().Mtu));
                        // Mono throws NotImplementedException here.
                        Guard(w, "IPv6 properties", () => w.WriteLine("  IPv6 MTU: {0}", ip.GetIPv6Properties().Mtu));
                    });
                }
            });

            Section(w, "/etc/resolv.conf");
            if (File.Exists("/etc/resolv.conf")) Guard(w, "resolv.conf", () => w.Write(File.ReadAllText("/etc/resolv.conf")));
            else w.WriteLine("(not present)");
        }

        private static void WriteLookup(TextWriter w, string domain)
        {
            Section(w, "Name lookup");
            if (string.IsNullOrEmpty(domain))
            {
                w.WriteLine("(no --domain given; skipped)");
                return;
            }
            w.WriteLine("{0} (through the system resolver):", domain);
            var watch = Stopwatch.StartNew();
            Guard(w, "lookup", () => w.WriteLine("  {0}", string.Join(", ", Dns.GetHostAddresses(domain).Select(x => x.ToString()))));
            w.WriteLine("  ({0} ms)", watch.ElapsedMilliseconds);
        }

        private static void Section(TextWriter w, string title)
        {
            w.WriteLine();
            w.WriteLine("===== {0} =====", title);
        }

        private static void Guard(TextWriter w, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                w.WriteLine("  ({0} unavailable: {1}: {2})", what, e.GetType().Name, e.Message);
            }
        }
    }
}
