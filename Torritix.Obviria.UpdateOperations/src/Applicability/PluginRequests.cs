/*
 * Describes, in XML-serializable form, the files a plugin requests and the host's answer for each
 * file, plus the event and progress types passed to plugins. ComponentRequestItemInfo.IsValid
 * checks that a file lies under the plugin's download folder and matches its hash.
 * ToResponseItemInfoWithValidation uses that check to turn a DataUnchanged answer into
 * DataNotFound when it fails. MarshalProgress forwards reports as events and, being a
 * MarshalByRefObject, is used by reference across application domains.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// The files one plugin asks for, in groups.
    /// </summary>
    public class ComponentRequestInfo
    {
        [XmlElement("Group")]
        public List<ComponentRequestGroup> Groups { get; set; } = new List<ComponentRequestGroup>();

        public ComponentRequestGroup GetGroup(string uniqueId)
        {
            // First throws InvalidOperationException when no group has the ID; with duplicate IDs
            // the earliest group wins.
            return Groups.First(group => group.UniqueID == uniqueId);
        }
    }

    public class ComponentRequestGroup
    {
        public string UniqueID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        [XmlElement("Item")]
        public List<ComponentRequestItemInfo> RequestItemList { get; set; } = new List<ComponentRequestItemInfo>();
    }

    public class ComponentRequestItemInfo
    {
        /// <summary>
        /// Full local path, inside the plugin's download folder.
        /// </summary>
        public string FilePathName { get; set; }

        [XmlIgnore]
        public Uri RequestUri { get; set; }

        /// <summary>
        /// The serialized form of RequestUri; setting a relative or malformed string throws
        /// UriFormatException, and null clears the URI.
        /// </summary>
        [XmlElement("RequestUri")]
        public string RequestAddress
        {
            get => RequestUri?.AbsoluteUri;
            set => RequestUri = value == null ? null : new Uri(value);
        }

        public FileHash Hash { get; set; }

        /// <summary>
        /// True when the file lies in the plugin's folder and has the requested hash.
        /// </summary>
        public bool IsValid(PluginContext context)
        {
            var path = Path.GetFullPath(FilePathName);
            // Appending the separator keeps a sibling sharing the prefix out, e.g. folder
            // C:\dl\abc would otherwise accept C:\dl\abcd\x; GetFullPath resolves ".." first, so a
            // path climbing out also fails.
            if (!path.StartsWith(Path.GetFullPath(context.DownloadFolder) + Path.DirectorySeparatorChar) || !File.Exists(path) || Hash?.Data == null)
            {
                return false;
            }

            // The algorithm is chosen at run time from AlgorithmName, which must be a name
            // HashAlgorithm.Create recognizes.
            using (var algorithm = HashAlgorithm.Create(Hash.AlgorithmName))
            using (var stream = File.OpenRead(path))
            {
                // Byte-by-byte comparison; digests of different lengths, such as 16-byte MD5
                // against 32-byte SHA256 data, give false.
                return algorithm.ComputeHash(stream).SequenceEqual(Hash.Data);
            }
        }

        /// <summary>
        /// The answer for the plugin; data reported unchanged is checked against the file once more.
        /// </summary>
        public ResponseItemInfo ToResponseItemInfoWithValidation(PluginContext context, ResponseState state)
        {
            // Only DataUnchanged is rechecked: DataUnchanged with a missing or altered file
            // becomes DataNotFound, while DataNotFound passes through as it is.
            return new ResponseItemInfo
            {
                FilePathName = FilePathName,
                State = state == ResponseState.DataUnchanged && !IsValid(context) ? ResponseState.DataNotFound : state
            };
        }
    }

    public class FileHash
    {
        public byte[] Data { get; set; }

        /// <summary>
        /// MD5, SHA1, SHA256, ...
        /// </summary>
        public string AlgorithmName { get; set; }
    }

    public class ResponseItemInfo
    {
        public string FilePathName { get; set; }

        public ResponseState State { get; set; }
    }

    public enum ResponseState
    {
        /// <summary>
        /// Being value 0, this is the default, so an unset State reads as not found.
        /// </summary>
        DataNotFound,
        DataUnchanged
    }

    public class ResponseInfo
    {
        public ResponseInfo(ReadOnlyCollection<ResponseItemInfo> items)
        {
            Items = items;
        }

        public ReadOnlyCollection<ResponseItemInfo> Items { get; }
    }

    public enum HostStage
    {
        Update
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(HostStage stage, ResponseItemInfo item)
        {
            Stage = stage;
            Item = item;
        }

        public HostStage Stage { get; }

        public ResponseItemInfo Item { get; }
    }

    public class UpdateProgressInfo
    {
        public int Percent { get; set; }
    }

    /// <summary>
    /// Hands a plugin's progress reports on across application domains.
    /// </summary>
    public class MarshalProgress<T> : MarshalByRefObject, IProgress<T>
    {
        public event EventHandler<T> ProgressChanged;

        /// <summary>
        /// Raises the event synchronously on the reporting thread; with no subscriber the report is
        /// dropped.
        /// </summary>
        public void Report(T value)
        {
            ProgressChanged?.Invoke(this, value);
        }
    }
}
