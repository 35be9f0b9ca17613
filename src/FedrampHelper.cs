/*
 * Builds request headers from FedrampData: a bearer Authorization value taken from the nested
 * cookie, plus the DPOP value.
 */
using System.Collections.Generic;

namespace Core
{
    public class FedrampHelper
    {
        public static string ApiRoot =>
            "https://devices.api.umbrellagov.com/deployments/v2/roamingmodule";
        
        public static Dictionary<string, string> CreateFedrampHeader(FedrampData data)
        {
            var header = new Dictionary<string, string>();
            // Throws if browserResult or its Cookie is null; a null cookie value yields just
            // "Bearer ".
            var authToken = $"Bearer {data.browserResult.Cookie.CookieValue}";
            header.Add("Authorization", authToken);
            header.Add("DPOP", data.DPOP);
            return header;
        }
    }
}
