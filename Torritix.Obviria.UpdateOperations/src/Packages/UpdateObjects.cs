using System.Xml.Serialization;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// A named value of a catalog update; two are equal when type and name match.
    /// </summary>
    public abstract class NamedUpdateObject
    {
        [XmlAttribute]
        public string Name { get; set; }

        public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && ((NamedUpdateObject)obj).Name == Name;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Name;

        public static bool operator ==(NamedUpdateObject a, NamedUpdateObject b) => a?.Equals(b) ?? b is null;

        public static bool operator !=(NamedUpdateObject a, NamedUpdateObject b) => !(a == b);
    }

    /// <summary>
    /// A package's category; ForceReboot and PendingInstallList are the scheduler's event categories.
    /// </summary>
    public class Category : NamedUpdateObject
    {
        public static readonly Category Bios = new Category { Name = "BIOS" };
        public static readonly Category Firmware = new Category { Name = "Firmware" };
        public static readonly Category Application = new Category { Name = "Application" };
        public static readonly Category ForceReboot = new Category { Name = "ForceReboot" };
        public static readonly Category PendingInstallList = new Category { Name = "PendingInstallList" };

        private static readonly Category[] _Coded = { Bios, Firmware, Application, ForceReboot, PendingInstallList };

        /// <summary>
        /// 1 to 5 for the categories above, in that order; 0 for any other.
        /// </summary>
        public static explicit operator uint(Category category) => (uint)(System.Array.IndexOf(_Coded, category) + 1);
    }

    public class ComponentType : NamedUpdateObject
    {
        public static readonly ComponentType Bios = new ComponentType { Name = "BIOS" };
    }
}
