// Stand-in for BepInEx 5 (BepInEx.dll): the plugin attributes [BepInPlugin] and [BepInDependency],
// read by the chainloader (through Mono.Cecil, without loading the assembly) and by BaseUnityPlugin.
using System;
using System.Linq;
using Mono.Cecil;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        // System.Version, as in BepInEx 5; null when the text is not a version.
        public Version Version { get; protected set; }

        internal static Version ParseVersion(string version)
        {
            return System.Version.TryParse(version, out Version v) ? v : null;
        }

        internal static BepInPlugin FromCecilType(TypeDefinition type)
        {
            CustomAttribute attr = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
            if (attr == null || attr.ConstructorArguments.Count != 3)
                return null;
            return new BepInPlugin((string)attr.ConstructorArguments[0].Value, (string)attr.ConstructorArguments[1].Value,
                (string)attr.ConstructorArguments[2].Value);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            // The plugin is not loaded when this dependency is missing.
            HardDependency = 1,
            // The plugin loads without it; when present, it loads first.
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            // An unparsable minimum version becomes an empty Version in this stub, so the
            // dependency has no minimum; BepInEx builds it with new Version, which throws on such
            // text.
            MinimumVersion = BepInPlugin.ParseVersion(MinimumDependencyVersion) ?? new Version();
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }

        internal static BepInDependency[] FromCecilType(TypeDefinition type)
        {
            return type.CustomAttributes
                .Where(a => a.AttributeType.FullName == typeof(BepInDependency).FullName && a.ConstructorArguments.Count == 2)
                .Select(a =>
                {
                    string guid = (string)a.ConstructorArguments[0].Value;
                    object second = a.ConstructorArguments[1].Value;
                    return second is string version
                        ? new BepInDependency(guid, version)
                        : new BepInDependency(guid, (DependencyFlags)Convert.ToInt32(second));
                })
                .ToArray();
        }
    }
}
