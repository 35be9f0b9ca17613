/*
 * Reports whether a fixed host is reachable by TCP, trying at most one connect per interval and
 * failing only after consecutive failures reach a threshold. Probe reads and updates static state;
 * Reset clears it so the next Probe connects at once.
 */
using System;
using System.Net.Sockets;

namespace Core
{
  class ProbeTunnel
  {
    private const string ProbeIP = "203.0.113.10";
    public const string ProbeListEntry = ProbeIP + "/32";

    private static DateTime s_lastProbeTime = DateTime.MinValue;
    private static uint s_probeFailureCount = 0;
    private const int ProbePort = 8077;
    private const int ProbeTimeout = 3000;

    private const uint ProbeInterval = 60;
    private const uint ProbeErrCount = 3;

    public static bool Probe()
    {
      if ((DateTime.Now - s_lastProbeTime).TotalSeconds > ProbeInterval)
      {
        if (TryProbe(ProbeIP, ProbePort, ProbeTimeout))
        {
          s_probeFailureCount = 0;
        }
        else
        {
          s_probeFailureCount += 1;
        }

        s_lastProbeTime = DateTime.Now;
      }

      // Two straight failures still give true; the third gives false until a success.
      return (s_probeFailureCount < ProbeErrCount);
    }

    public static void Reset()
    {
      s_lastProbeTime = DateTime.MinValue;
      s_probeFailureCount = 0;
    }

    private static bool TryProbe(string ip, int port, int timeout)
    {
      Socket s = null;
      try
      {
        s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, false);
        // If the connect hasn't finished within the timeout, Connected reads false and counts as a
        // failure.
        s.BeginConnect(ip, port, null, null).AsyncWaitHandle.WaitOne(timeout, true);
        return s.Connected;
      }
      catch { return false; }
      finally { if (s != null) { s.Close(); } }
    }
  }
}
