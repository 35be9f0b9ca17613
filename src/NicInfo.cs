/*
 * A data-contract struct that pairs a NicDetails value with a list of unicast address strings, so
 * both serialize together.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public struct NicInfo
    {
        [DataMember]
        public NicDetails details;

        [DataMember]
        public List<string> unicastAddresses;
    }
}
