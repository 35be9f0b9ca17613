using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The service's reply about a roaming device; an error reply carries code, error and
    /// codeText instead (e.g. code 404 or 409).
    /// </summary>
    [DataContract]
    public abstract class RoamingDeviceResponseData
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "originId")]
        public string OriginId { get; set; }

        [DataMember(Name = "profileHostname")]
        public string ProfileHostname { get; set; }

        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "codeText")]
        public string CodeText { get; set; }
    }

    /// <summary>
    /// Reply to creating a roaming device.
    /// </summary>
    [DataContract]
    public class RoamingDeviceCreateResponseData : RoamingDeviceResponseData
    {
    }

    /// <summary>
    /// Reply to looking up a roaming device.
    /// </summary>
    [DataContract]
    public class RoamingDeviceLookupResponseData : RoamingDeviceResponseData
    {
    }

    /// <summary>
    /// The roaming profile (reply to the profile request, and RoamingProfile.json, where the
    /// secret is kept encrypted). CreationTime is in Unix seconds, UTC; 0 means none.
    /// </summary>
    [DataContract]
    public class RoamingDeviceProfileResponseData
    {
        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "vpnHostname")]
        public string VpnHostname { get; set; }

        [DataMember(Name = "profileHostname")]
        public string ProfileHostname { get; set; }

        [DataMember(Name = "creationTime")]
        public ulong CreationTime { get; set; }
    }
}
