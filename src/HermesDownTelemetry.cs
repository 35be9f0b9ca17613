/*
 * Formats a telemetry record holding only the current process id and a comment; a null comment
 * becomes empty and one containing the field separator is swapped for a fixed placeholder.
 */
using System.Diagnostics;

namespace Core
{
   public class HermesDownTelemetry : Telemetry
   {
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
         return FormatRecord("id", Process.GetCurrentProcess().Id, comments);
      }
   }
}
