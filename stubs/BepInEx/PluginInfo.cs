// Stand-in for the mod loader (BepInEx): `PluginInfo`, what the loader knows about one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The plugin's [BepInPlugin] attribute.</summary>
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>File path of the assembly the plugin class lives in.</summary>
        public string Location { get; internal set; }

        /// <summary>The plugin component, once it exists.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? "(no metadata)" : Metadata.Name + " " + (Metadata.Version?.ToString() ?? Metadata.VersionText);
        }
    }
}
