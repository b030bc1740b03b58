// Stands in for the extension methods of the vendor's shared GUI library.
using System.Collections.Generic;
using System.Xml.Linq;

namespace Torritix.GUI.Core.Extensions
{
    public static class XElementExtensions
    {
        /// <summary>
        /// The child elements' local names and texts; a repeated name keeps its last text.
        /// </summary>
        public static Dictionary<string, string> ChildrenToDictionary(this XElement element)
        {
            var result = new Dictionary<string, string>();
            foreach (var child in element.Elements())
                result[child.Name.LocalName] = child.Value;
            return result;
        }
    }
}
