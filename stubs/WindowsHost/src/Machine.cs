// Stand-in for the hardware that WMI, the power and security APIs and the inventory collector
// report on Windows: a machine description file (TORRITIX_MACHINE, else Machine.xml beside this assembly).
using System;
using System.IO;
using System.Xml.Linq;

namespace Torritix.Obviria.Interop
{
    internal static class Machine
    {
        public static XElement Root
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TORRITIX_MACHINE");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "Machine.xml");
                }

                return XElement.Load(path);
            }
        }

        /// <summary>
        /// A true/false attribute of the machine's single element of that name.
        /// </summary>
        public static bool Flag(string element, string attribute)
        {
            return (bool)Root.Element(element).Attribute(attribute);
        }
    }
}
