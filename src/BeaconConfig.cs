using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The policy's beacon settings: where logs are uploaded.
    /// </summary>
    [DataContract]
    public class BeaconConfig
    {
        [DataMember(Name = "apiUrl")]
        public string APIUrl { get; set; }
    }
}
