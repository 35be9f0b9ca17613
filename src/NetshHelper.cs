/*
 * Runs netsh.exe from the system directory to show or change a network interface's IPv6 DNS
 * servers. The static Netsh facade forwards each call to whatever INetshHelper is assigned to its
 * helper property. NetshHelper builds the netsh argument list for each operation and hands it to
 * Exec. Exec starts the process, gathers stdout and stderr lines through ListHolder as they
 * arrive, waits for exit, and returns them tagged by stream. Each public operation then keeps the
 * non-null lines, in the order collected, as outputLines.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Core {
	/// <summary>
	/// When helper is null, each method returns false with exitCode -1 and outputLines null, the
	/// same values NetshHelper gives when netsh cannot be started.
	/// </summary>
	public class Netsh {
		/// <summary>
		/// Shared by all callers of the static methods below; while it is null they do nothing and
		/// return false.
		/// </summary>
		public static INetshHelper helper { get; set; }
		public static bool showIPv6Dns(string networkName, out int exitCode, out string[] outputLines) {
			outputLines = null;
			exitCode = -1;
			if (helper == null) {
				return false;
			}
			else {
				return helper.showIPv6Dns(networkName, out exitCode, out outputLines);
			}
		}
		public static bool setDhcpDns6(string networkName, out int exitCode, out string[] outputLines) {
			outputLines = null;
			exitCode = -1;
			if (helper == null) {
				return false;
			}
			else {
				return helper.setDhcpDns6(networkName, out exitCode, out outputLines);
			}
		}
		public static bool setStaticDns6(string networkName, string dnsAddress, out int exitCode, out string[] outputLines) {
			outputLines = null;
			exitCode = -1;
			if (helper == null) {
				return false;
			}
			else {
				return helper.setStaticDns6(networkName, dnsAddress, out exitCode, out outputLines);
			}
		}
		public static bool addStaticDns6(string networkName, string dnsAddress, out int exitCode, out string[] outputLines) {
			outputLines = null;
			exitCode = -1;
			if (helper == null) {
				return false;
			}
			else {
				return helper.addStaticDns6(networkName, dnsAddress, out exitCode, out outputLines);
			}
		}
	}


	public class NetshHelper : INetshHelper {
		private readonly string _exe;
		private readonly ILogging _logger;

		/// <summary>
		/// Resolves the executable path once. Construction throws FileNotFoundException when the
		/// system directory is unknown or holds no netsh.exe, so an instance always has a path that
		/// existed when it was built.
		/// </summary>
		public NetshHelper(ILogging logger) {
			_logger = new LogWrapper(logger, "NetshHelper: ");
			string exe = null;
			if (!string.IsNullOrEmpty(Environment.SystemDirectory)) {
				exe = Path.Combine(Environment.SystemDirectory, "netsh.exe");
			}

			if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
				_logger.LogWarn("Could not find netsh.exe at {0}", exe);
				exe = null;
				throw new FileNotFoundException("Could not find netsh.exe", "netsh.exe");
			}

			_exe = exe;
		}

		/// <summary>
		/// Returns true whenever the process started and exited, whatever its exit code, so callers
		/// must inspect exitCode to learn whether netsh succeeded. lines pairs each output line
		/// with 1 for stdout or 2 for stderr, in the order the handlers added them.
		/// </summary>
		private static bool Exec(ILogging logger, string cmd, string[] args, out int exitCode, out KeyValuePair<string, int>[] lines) {
			lines = null;
			exitCode = -1;

			if (string.IsNullOrEmpty(cmd))
				return false;

			var first = true;
			StringBuilder sb = new StringBuilder();

			foreach (var s in args) {
				if (!first)
					sb.Append(' ');
				first = false;
				// An argument containing a space is wrapped in double quotes unless it already
				// ends in a quote. For example, Local Area Connection becomes "Local Area
				// Connection", while dns and static pass through unchanged.
				if (s.Contains(" ") && !s.EndsWith("'") && !s.EndsWith("\"")) {
					sb.Append('"').Append(s).Append('"');
				}
				else
					sb.Append(s);
			}

			try {
				var startInfo = new ProcessStartInfo(cmd, sb.ToString()) {
					FileName = cmd,
					Arguments = sb.ToString(),
					CreateNoWindow = true,
					RedirectStandardError = true,
					RedirectStandardInput = false,
					RedirectStandardOutput = true,
					UseShellExecute = false
				};

				// Shared by both data handlers, which may run on different threads, hence the
				// locking inside ListHolder.
				var output = new ListHolder();

				logger.LogDebug("executing [{0} {1}]", cmd, sb.ToString());

				var p = new Process();
				p.OutputDataReceived += (sender, e) => StdOutReceived(sender, e, output);
				p.ErrorDataReceived += (sender, e) => StdErrReceived(sender, e, output);
				p.StartInfo = startInfo; // setting read stdout and stderr redirects prevents this method from setting up valid .StartInfo() object
				if (!p.Start()) {
					logger.LogError("failed to start {0}", cmd);
					return false;
				}
				// Asynchronous reading can only begin after Start. Draining both streams
				// concurrently keeps netsh from blocking on a full pipe.
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				// The parameterless WaitForExit also waits for the asynchronous readers to reach
				// end of stream, so the snapshot taken next holds all output.
				p.WaitForExit();

				exitCode = p.ExitCode;
				// Each stream ends with an event whose Data is null, so lines can contain entries
				// with a null Key; they are skipped here and by the callers.
				lines = output.GetList().ToArray();
				logger.LogDebug("exit code {0}", exitCode);
				foreach (var l in lines) {
					if (l.Key != null) {
						if (1 == l.Value) {
							logger.LogDebug("[stdout]\t{0}", l.Key);
							continue;
						}

						if (2 == l.Value) {
							logger.LogDebug("[stderr]\t{0}", l.Key);
							continue;
						}

						logger.LogDebug("[? ({0})]\t{1}", l.Value, l.Key);
					}
				}
				return true;
			}
			catch (Exception e) {
				logger.LogError("Exception while executing [{0} {1}]: {2}", cmd, sb.ToString(), e.ToString());
			}

			return false;
		}

		private static void StdErrReceived(object sender, DataReceivedEventArgs e, ListHolder output) {
			output.Add(e.Data, 2);
		}

		private static void StdOutReceived(object sender, DataReceivedEventArgs e, ListHolder output) {
			output.Add(e.Data, 1);
		}

		/// <summary>
		/// Replaces the interface's IPv6 DNS servers with dnsAddress as primary, via interface ipv6
		/// set dns &lt;name&gt; static &lt;address&gt; primary. A true result means netsh ran, not
		/// that it succeeded.
		/// </summary>
		public bool setStaticDns6(string networkName, string dnsAddress, out int exitCode, out string[] outputLines) {
			outputLines = null;
			var args = new string[] {
				"interface", "ipv6", "set", "dns", networkName as string, "static", dnsAddress, "primary"
			};

			KeyValuePair<string, int>[] lines;
			if (!Exec(_logger, _exe, args, out exitCode, out lines))
				return false;

			var list = new List<string>(lines.Length);
			foreach (var l in lines) {
				if (l.Key != null) {
					if (1 == l.Value) {
						_logger.LogDebug("[stdout]\t{0}", l.Key);
					}

					if (2 == l.Value) {
						_logger.LogDebug("[stderr]\t{0}", l.Key);
					}
					else {
						_logger.LogDebug("[? ({0})]\t{1}", l.Value, l.Key);
					}

					list.Add(l.Key);
				}
			}

			outputLines = list.ToArray();
			return true;
		}

		/// <summary>
		/// Appends dnsAddress to the interface's IPv6 DNS list without removing existing entries.
		/// As elsewhere, true means only that netsh ran.
		/// </summary>
		public bool addStaticDns6(string networkName, string dnsAddress, out int exitCode,
			out string[] outputLines) {
			outputLines = null;
			var args = new string[] {
				"interface", "ipv6", "add", "dns", networkName as string, dnsAddress
			};

			KeyValuePair<string, int>[] lines;
			if (!Exec(_logger, _exe, args, out exitCode, out lines))
				return false;

			var list = new List<string>(lines.Length);
			foreach (var l in lines) {
				if (l.Key == null)
					continue;
				if (1 == l.Value) {
					_logger.LogDebug("[stdout]\t{0}", l.Key);
				}

				if (2 == l.Value) {
					_logger.LogDebug("[stderr]\t{0}", l.Key);
				}
				else {
					_logger.LogDebug("[? ({0})]\t{1}", l.Value, l.Key);
				}

				list.Add(l.Key);
			}

			outputLines = list.ToArray();
			return true;
		}

		/// <summary>
		/// Switches the interface back to IPv6 DNS servers supplied by DHCP.
		/// </summary>
		public bool setDhcpDns6(string networkName, out int exitCode, out string[] outputLines) {
			outputLines = null;
			string[] args = new string[] {
				 "interface", "ipv6", "set", "dns", networkName as string, "dhcp"
			};

			KeyValuePair<string,int>[] lines;
			if (!Exec(_logger, _exe, args, out exitCode, out lines))
				return false;

			List<string> list = new List<string>(lines.Length);
			foreach (KeyValuePair<string, int> l in lines) {
				if (l.Key == null)
					continue;
				if (1 == l.Value) {
					_logger.LogDebug("[stdout]\t{0}", l.Key);
				}
				if (2 == l.Value) {
					_logger.LogDebug("[stderr]\t{0}", l.Key);
				}
				else {
					_logger.LogDebug("[? ({0})]\t{1}", l.Value, l.Key);
				}
				list.Add(l.Key);
			}

			outputLines = list.ToArray();
			return true;
		}

		/// <summary>
		/// Lists the interface's configured IPv6 DNS servers. The addresses appear only as raw
		/// netsh text in outputLines, which callers must parse.
		/// </summary>
		public bool showIPv6Dns(string networkName, out int exitCode, out string[] outputLines) {
			outputLines = null;
			string[] args = new string[] {
				 "interface", "ipv6", "show", "dns", networkName as string
			};

			KeyValuePair<string, int>[] lines;
			if (!Exec(_logger, _exe, args, out exitCode, out lines))
				return false;

			List<string> list = new List<string>(lines.Length);
			foreach (KeyValuePair<string, int> l in lines) {
				if (l.Key == null)
					continue;
				if (1 == l.Value) {
					_logger.LogDebug("[stdout]\t{0}", l.Key);
				}
				if (2 == l.Value) {
					_logger.LogDebug("[stderr]\t{0}", l.Key);
				}
				else {
					_logger.LogDebug("[? ({0})]\t{1}", l.Value, l.Key);
				}

				list.Add(l.Key);
			}

			outputLines = list.ToArray();
			return true;
		}
	}
}
