/*
 * Resolves the data folder and reads and writes XML-serialized stores in it. Every path goes
 * through Folder, which reads the environment variable again on each access, so changing the
 * variable redirects later loads and saves. StoredConfig compares this folder to decide when to
 * reload.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// The service's data folder (TORRITIX_DATA, else %ProgramData%\Torritix\UpdateService) and
    /// its stores, one XML file each.
    /// </summary>
    public static class XmlStore
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TORRITIX_DATA");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "UpdateService");
                }

                // CreateDirectory does nothing when the folder exists and creates any missing
                // parents, so each access guarantees the folder before files are opened.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string DataPath(string fileName)
        {
            return Path.Combine(Folder, fileName);
        }

        /// <summary>
        /// Reads a store; a missing file gives a new, empty one.
        /// </summary>
        public static T Load<T>(string fileName) where T : new()
        {
            var path = DataPath(fileName);
            if (!File.Exists(path))
            {
                return new T();
            }

            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void Save<T>(string fileName, T value)
        {
            var path = DataPath(fileName);
            // File.Create truncates an existing file, so each save replaces the whole store.
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
