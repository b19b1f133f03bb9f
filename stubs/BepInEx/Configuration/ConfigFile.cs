// Stand-in for the mod loader (BepInEx): `ConfigFile`, a plugin's .cfg file in the loader's format:
//   [Section]
//   ## description
//   # Setting type: Single
//   # Default value: 1
//   Key = Value
// Values read from the file whose key is not bound yet are kept ("orphaned") and written back with
// their comment lines, so a later Bind of that key picks the stored value up. The file is written
// only when its text changes, so a file that is already as it would be written keeps its time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static ManualLogSource _log;

        private readonly object _gate = new object();
        private readonly BepInPlugin _owner;
        // Bound entries by (section, key), and their binding order for writing.
        private readonly Dictionary<(string, string), IConfigEntry> _entries = new Dictionary<(string, string), IConfigEntry>();
        private readonly List<IConfigEntry> _order = new List<IConfigEntry>();
        // Values from the file whose key is not bound, in the order they were read.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly List<(string, string)> _orphanOrder = new List<(string, string)>();
        // The comment lines read above each orphaned value.
        private readonly Dictionary<(string, string), List<string>> _orphanComments = new Dictionary<(string, string), List<string>>();
        private bool _reading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Full path of the .cfg file.</summary>
        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every changed value and every Bind writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        private static ManualLogSource Log => _log ?? (_log = Logger.CreateLogSource("BepInEx"));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry;
            lock (_gate)
            {
                var id = (section, key);
                if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (_orphans.TryGetValue(id, out string stored))
                {
                    _orphans.Remove(id);
                    _orphanOrder.Remove(id);
                    _orphanComments.Remove(id);
                    bool wasReading = _reading;
                    _reading = true;
                    try { Apply(entry, stored); }
                    finally { _reading = wasReading; }
                }
                _entries[id] = entry;
                _order.Add(entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Reads the file again: bound entries take the stored values, unbound keys are kept as
        /// orphans. Keys missing from the file keep their current values. Nothing is written.
        /// </summary>
        public void Reload()
        {
            string[] lines = File.ReadAllLines(ConfigFilePath, Encoding.UTF8);
            lock (_gate)
            {
                _reading = true;
                try
                {
                    _orphans.Clear();
                    _orphanOrder.Clear();
                    _orphanComments.Clear();
                    string section = string.Empty;
                    List<string> comments = new List<string>();
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal)) comments.Add(line);
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            comments = new List<string>();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        var id = (section, key);
                        if (_entries.TryGetValue(id, out var entry)) Apply(entry, value);
                        else
                        {
                            if (!_orphans.ContainsKey(id)) _orphanOrder.Add(id);
                            _orphans[id] = value;
                            _orphanComments[id] = comments;
                        }
                        comments = new List<string>();
                    }
                }
                finally { _reading = false; }
            }
        }

        /// <summary>Writes every bound entry (with its comments) and every orphaned value to the file, if that changes its text.</summary>
        public void Save()
        {
            lock (_gate)
            {
                if (_reading) return;
                var rows = new List<(string Section, string Key, string Value, IConfigEntry Entry)>();
                foreach (var e in _order) rows.Add((e.Section, e.Key, e.SerializedValue, e));
                foreach (var id in _orphanOrder) rows.Add((id.Item1, id.Item2, _orphans[id], null));

                var text = new StringWriter();
                if (_owner != null)
                {
                    text.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + (_owner.Version?.ToString() ?? _owner.VersionText));
                    text.WriteLine("## Plugin GUID: " + _owner.GUID);
                    text.WriteLine();
                }
                foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + group.Key + "]");
                    foreach (var row in group)
                    {
                        text.WriteLine();
                        if (row.Entry != null) row.Entry.WriteDescription(text);
                        else foreach (string comment in _orphanComments[(row.Section, row.Key)]) text.WriteLine(comment);
                        text.WriteLine(row.Key + " = " + row.Value);
                    }
                    text.WriteLine();
                }

                if (File.Exists(ConfigFilePath) && File.ReadAllText(ConfigFilePath, Encoding.UTF8) == text.ToString()) return;
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        // Called by an entry whose value changed.
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reading) Save();
        }

        // A stored value that does not parse is ignored: the entry keeps its value.
        private static void Apply(IConfigEntry entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e)
            {
                Log.LogWarning("Config value of setting [" + entry.Section + "] " + entry.Key
                    + " could not be parsed and is ignored. Reason: " + e.Message + "; value: " + text);
            }
        }
    }
}
