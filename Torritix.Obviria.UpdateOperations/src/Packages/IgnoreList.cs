/*
 * Records, per release, whether an update was installed and when, in an XML file that is read and
 * rewritten whole on every call. RememberInstalledUpdate loads the list, drops any entry with the
 * same ReleaseId, appends the new entry and saves. The lock keeps concurrent calls in this process
 * from losing each other's entries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.Update.Custom
{
    /// <summary>
    /// Install outcomes by release, kept in IgnoreList.xml in the data folder.
    /// </summary>
    public static class IgnoreList
    {
        internal const string FileName = "IgnoreList.xml";
        private static readonly object _Lock = new object();

        public static void RememberInstalledUpdate(string releaseId, bool installed, DateTime when)
        {
            lock (_Lock)
            {
                var list = XmlStore.Load<IgnoreListData>(FileName);
                // Matching is ordinal and case-sensitive, so at most one entry per ReleaseId
                // survives, and a null releaseId replaces the entry whose ReleaseId is null.
                list.Updates.RemoveAll(item => item.ReleaseId == releaseId);
                list.Updates.Add(new InstalledUpdate { ReleaseId = releaseId, Installed = installed, When = when });
                XmlStore.Save(FileName, list);
            }
        }
    }

    [XmlRoot("IgnoreList")]
    public class IgnoreListData
    {
        [XmlElement("Update")]
        public List<InstalledUpdate> Updates { get; set; } = new List<InstalledUpdate>();
    }

    public class InstalledUpdate
    {
        [XmlAttribute]
        public string ReleaseId { get; set; }

        [XmlAttribute]
        public bool Installed { get; set; }

        [XmlAttribute]
        public DateTime When { get; set; }
    }
}
