// Stands in for the converters of the vendor's shared GUI library.
using System.Collections.Generic;
using System.Xml.Linq;
using Torritix.GUI.Core.Extensions;

namespace Torritix.GUI.Core.Converters
{
    public static class XmlToDictionaryConverter
    {
        /// <summary>
        /// The element's children as name/text pairs; null for a missing element.
        /// </summary>
        public static Dictionary<string, string> XElementToDictionaryString(XElement element)
        {
            return element?.ChildrenToDictionary();
        }
    }
}
