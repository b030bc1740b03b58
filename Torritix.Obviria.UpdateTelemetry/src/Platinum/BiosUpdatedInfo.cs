/*
 * Holds the facts of a BIOS update and turns them into a JSON object for later reporting.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    /// <summary>
    /// What is kept of a successful BIOS update until it is reported.
    /// </summary>
    [DataContract]
    public class BiosUpdatedInfo
    {
        public BiosUpdatedInfo(string applicationName, string applicationVersion, string biosVersion, string releaseId)
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
            BiosVersion = biosVersion;
            ReleaseId = releaseId;
        }

        /// <summary>
        /// A private setter is enough here, because DataContractJsonSerializer sets DataMember
        /// properties directly when it reads an object back.
        /// </summary>
        [DataMember]
        public string ApplicationName { get; private set; }

        [DataMember]
        public string ApplicationVersion { get; private set; }

        [DataMember]
        public string BiosVersion { get; private set; }

        [DataMember]
        public string ReleaseId { get; private set; }

        /// <summary>
        /// Writes the object to a memory stream as UTF-8 JSON keyed by property name, then decodes
        /// those bytes into a string. Null members appear as JSON null.
        /// </summary>
        public string ToJsonString()
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(BiosUpdatedInfo)).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
