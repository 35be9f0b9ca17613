/*
 * Data-contract types for a JSON payload: FedrampData carries a ttl number, a dpop string and a
 * nested browser result, which holds a type, a result string and a cookie name/value pair.
 */
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public class Cookie{
        [DataMember(Name = "cookieValue")]
        public string CookieValue { get; set; }
        [DataMember(Name = "cookieName")]
        public string CookieName { get; set; }
    }

    [DataContract]
    public class BrowserResult{
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "result")]
        public string Result { get; set; }
        [DataMember(Name = "cookie")]
        public Cookie Cookie { get; set; }
    }
    
    [DataContract]
    public class FedrampData
    {
        /// <summary>
        /// Constant, so it is never serialized; each JSON key comes from its DataMember name.
        /// </summary>
        public const string Filename = "fedrampinfo.json";
        [DataMember(Name = "ttl")]
        public double TTL { get; set; }

        [DataMember(Name = "dpop")]
        public string DPOP { get; set; }

        /// <summary>
        /// The key is still browserresult despite the lower-case property name.
        /// </summary>
        [DataMember(Name = "browserresult")]
        public BrowserResult browserResult { get; set; }
    }
}
