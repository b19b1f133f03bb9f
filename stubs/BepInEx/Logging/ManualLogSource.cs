// Stand-in for the mod loader (BepInEx): `ManualLogSource`, a named log source that plugins write to.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? string.Empty;
        }

        internal string SourceName { get; }

        public void LogInfo(object data) { Logger.Write("Info", SourceName, data); }

        public void LogWarning(object data) { Logger.Write("Warning", SourceName, data); }

        public void LogError(object data) { Logger.Write("Error", SourceName, data); }
    }
}
