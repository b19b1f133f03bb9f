// Stand-in for the mod loader (BepInEx): `ConfigDescription`, the text and the allowed values of a setting.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        internal string Description { get; }

        internal AcceptableValueBase AcceptableValues { get; }

        internal object[] Tags { get; }

        internal static readonly ConfigDescription Empty = new ConfigDescription(string.Empty);
    }
}
