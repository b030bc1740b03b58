using System;
using System.Collections.Generic;
using Torritix.Obviria.Interop;
using Torritix.Obviria.ServiceShell.Configuration;

namespace Torritix.Obviria.FrameworkCore
{
    public static class LogonUser
    {
        /// <summary>
        /// True while a user is logged on to this machine.
        /// </summary>
        public static bool AnyActiveConsoleSession => ConsoleSession.AnyActive;
    }
}

namespace Torritix.Obviria.FrameworkCore.ApplicationModel
{
    public enum BrandType
    {
        Torritix,
        Anzer
    }

    public static class ClientInfo
    {
        /// <summary>
        /// The brand of this installation, from the service configuration.
        /// </summary>
        public static BrandType Brand => ServiceCfg.ApplicationData.Brand;
    }
}

namespace Torritix.Obviria.FrameworkCore.ObjectExtension
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Passes the value to the function, so that calls chain from left to right.
        /// </summary>
        public static TR Pipe<T, TR>(this T value, Func<T, TR> function)
        {
            return function(value);
        }

        /// <summary>
        /// Removes the matching items from the list and returns them.
        /// </summary>
        public static List<T> MoveAll<T>(this List<T> list, Predicate<T> match)
        {
            var moved = list.FindAll(match);
            list.RemoveAll(match);
            return moved;
        }
    }
}
