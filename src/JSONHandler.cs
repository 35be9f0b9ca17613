using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Core
{
    /// <summary>
    /// Reads and writes the [DataContract] types as JSON with DataContractJsonSerializer. Bad
    /// input throws; callers catch it.
    /// </summary>
    public static class JSONHandler
    {
        public static T Deserialize<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static string Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
