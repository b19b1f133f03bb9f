namespace AlnoFen
{
    /// <summary>The items plugin's GUID, as its [BepInPlugin] and its config file name it.</summary>
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "gj.noisydog";
    }
}
