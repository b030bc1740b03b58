using System.IO;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.XmlModels
{
    public static class XmlSerialized
    {
        /// <summary>
        /// Reads an XML file with XmlSerializer; throws when it is missing or does not fit T.
        /// </summary>
        public static T LoadFromFile<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
