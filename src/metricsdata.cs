using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// Serializable class to wrap a generic dictionary
    /// </summary>
    [Serializable]
    public struct MetricDictionary : ISerializable
    {
        /// <summary>
        /// The contained dictionary.
        /// </summary>
        public Dictionary<string, object> entries;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">dictionary to encapsulate</param>
        public MetricDictionary(System.Collections.Generic.IDictionary<string, object> data)
        {
            // Copies the entries, so later changes to the caller's dictionary do not show here. A
            // null argument throws ArgumentNullException.
            this.entries = new Dictionary<string, object>(data);
        }

        /// <summary>
        /// Serialization method containing logic for adding MetricData to 
        /// the serialization info object
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Each key becomes a serialized member name, and dictionary keys are unique, so
            // AddValue never sees a duplicate name. A default-constructed struct has null entries,
            // so this needs an instance built with the constructor.
            foreach (KeyValuePair<string, object> entry in entries)
            {
                info.AddValue(entry.Key, entry.Value);
            }
        }
    }

    /// <summary>
    /// Type containing the metrics gathered by the client to be sent to the
    /// the service
    /// </summary>
    [DataContract]
    public class MetricsData
    {
        /// <summary>
        /// The number of successful uploads, mapped by the unique id 
        /// of the destinationlist
        /// </summary>
        [DataMember(Name = "upld")]
        public MetricDictionary upld { get; set; }

        /// <summary>
        /// The number of failed uploads mapped by the block type http/https
        /// </summary>
        [DataMember(Name = "failup")]
        public MetricDictionary failup { get; set; }

        /// <summary>
        /// The number of bytes uploaded, grouped by block type
        /// </summary>
        [DataMember(Name = "upldkbyte")]
        public MetricDictionary upldkbyte { get; set; }

        /// <summary>
        /// The number of bytes in logs (only the files that can be posted)
        /// </summary>
        [DataMember(Name = "lgkbyte")]
        public MetricDictionary lgkbyte { get; set; }
    }
};
