/*
 * Builds one telemetry record for a failed tunnel connect from the host and error number given at
 * construction, the current process id and a comment. A null comment becomes empty, and one
 * containing the field separator is replaced by a fixed placeholder.
 */
using System.Diagnostics;

namespace Core
{
   public class HermesConnectErrorTelemetry : Telemetry
   {
      public readonly uint connectError;
      public readonly string tunnelHost;

      public HermesConnectErrorTelemetry(string tunnelHost, uint errno)
      {
         this.tunnelHost = tunnelHost ?? string.Empty;
         connectError = errno;
      }

      public override string ToString()
      {
         return ToString(null);
      }

      public string ToString(string comments)
      {
         if (comments == null)
         {
            comments = string.Empty;
         }
         else if (ContainsFieldSeparator(comments))
         {
            comments = "{contains field separator}";
         }
         return FormatRecord("ice", Process.GetCurrentProcess().Id, tunnelHost, connectError, comments);
      }
   }
}
