// Stand-in for the mod loader (BepInEx): `ConfigEntry<T>`, one bound setting of a .cfg file.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    // What the file needs from an entry of any type.
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string SerializedValue { get; }
        void SetSerializedValue(string text);
        void WriteDescription(TextWriter writer);
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        internal string Section { get; }

        internal string Key { get; }

        internal T DefaultValue { get; }

        internal ConfigDescription Description { get; }

        /// <summary>
        /// The setting's value. Setting a different value (after the allowed-value rule) tells the
        /// file, which saves when its SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
                _value = clamped;
                _file.OnSettingChanged();
            }
        }

        private T Clamp(T value)
        {
            var rule = Description.AcceptableValues;
            return rule == null ? value : (T)rule.Clamp(value);
        }

        string IConfigEntry.Section => Section;
        string IConfigEntry.Key => Key;
        string IConfigEntry.SerializedValue => TypeConverters.ToText(_value, typeof(T));

        // Throws when the text does not parse; the file decides what to do then.
        void IConfigEntry.SetSerializedValue(string text)
        {
            Value = (T)TypeConverters.FromText(text, typeof(T));
        }

        void IConfigEntry.WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                string text = Description.Description.Replace("\r\n", "\n").Replace('\r', '\n');
                writer.WriteLine("## " + text.Replace("\n", Environment.NewLine + "## "));
            }
            writer.WriteLine("# Setting type: " + typeof(T).Name);
            writer.WriteLine("# Default value: " + TypeConverters.ToText(DefaultValue, typeof(T)));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }

        public override string ToString()
        {
            return "[" + Section + "] " + Key;
        }
    }
}
