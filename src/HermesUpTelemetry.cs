/*
 * Formats a telemetry record from the VPN host name, tunnel name and adapter id captured at
 * construction, plus the current process id and a comment that is blanked when null or replaced by
 * a placeholder when it contains the field separator.
 */
using System.Diagnostics;

namespace Core
{
   public class HermesUpTelemetry : Telemetry
   {
      private readonly string _adapterId;
      private readonly string _tunnelName;
      private readonly string _vpnHostname;

      public HermesUpTelemetry(string tunnelName, string tunnelAdapterId, string vpnHostname)
      {
         // Null arguments are stored as given; nothing here turns them into empty strings, unlike
         // the connect-error record.
         _tunnelName = tunnelName;
         _vpnHostname = vpnHostname;
         _adapterId = tunnelAdapterId;
      }

      public override string ToString()
      {
         return ToString(string.Empty);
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

         // Field order is host, tunnel name, adapter id, which differs from the constructor's
         // parameter order.
         string result = FormatRecord(
            "iu",
            Process.GetCurrentProcess().Id,
            _vpnHostname,
            _tunnelName,
            _adapterId,
            comments);

         return result;
      }
   }
}
