/*
 * Data contract for the device's registration record: its device id, origin id and an optional
 * profile host.
 */
using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// Config.json: the device this installation registered as.
    /// </summary>
    [DataContract]
    public class ConfigData
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "originId")]
        public string OriginId { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, profileHost is left out of the written JSON when it is
        /// null.
        /// </summary>
        [DataMember(Name = "profileHost", EmitDefaultValue = false)]
        public string ProfileHost { get; set; }
    }
}
