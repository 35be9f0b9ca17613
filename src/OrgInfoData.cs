using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// OrgInfo.json: the organization, user and fingerprint the device registers under, and the
    /// settings that come with them. Members it doesn't know are kept, so a rewrite of the file
    /// carries them over.
    /// </summary>
    [DataContract]
    public class OrgInfoData : IExtensibleDataObject
    {
        [DataMember(Name = "organizationId")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [DataMember(Name = "fingerprint")]
        public string Fingerprint { get; set; }

        [DataMember(Name = "tags", EmitDefaultValue = false)]
        public string[] Tags { get; set; }

        [DataMember(Name = "customUSResolvers", EmitDefaultValue = false)]
        public string[] CustomUSResolvers { get; set; }

        [DataMember(Name = "noAutoSuffix", EmitDefaultValue = false)]
        public string NoAutoSuffix { get; set; }

        [DataMember(Name = "noNXDOMAIN", EmitDefaultValue = false)]
        public string NoNXDOMAIN { get; set; }

        [DataMember(Name = "suppressWarningsUntilUmbrellaIsAvailable", EmitDefaultValue = false)]
        public bool SuppressWarningsUntilUmbrellaIsAvailable { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
