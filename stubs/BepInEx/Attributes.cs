// Stand-in for the mod loader (BepInEx): the plugin attributes `BepInPlugin` and `BepInDependency`.
using System;

namespace BepInEx
{
    /// <summary>Marks a class as a plugin: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            VersionText = Version;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        internal string GUID { get; }

        public string Name { get; }

        internal Version Version { get; }

        internal string VersionText { get; }
    }

    /// <summary>Declares that a plugin needs (hard) or only follows (soft) another plugin.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        internal string DependencyGUID { get; }

        internal DependencyFlags Flags { get; }
    }
}
