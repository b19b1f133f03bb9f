// Stand-in for the mod loader (BepInEx): `Paths`, the loader's folders (game root, BepInEx root, config, plugins).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        /// <summary>The folder that holds the plugins' .cfg files (&lt;root&gt;/BepInEx/config).</summary>
        public static string ConfigPath
        {
            get { EnsureRoot(); return _configPath; }
        }

        private static string _configPath, _bepInExRootPath, _pluginPath;

        /// <summary>
        /// Stand-in only (the real loader sets its paths itself while starting the game): points
        /// every path at <paramref name="root"/> as the game folder and creates
        /// root/BepInEx/config and root/BepInEx/plugins.
        /// </summary>
        public static void SetRoot(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("A root folder is needed.", nameof(root));
            string full = Path.GetFullPath(root);
            _root = full;
            _bepInExRootPath = Path.Combine(full, "BepInEx");
            _configPath = Path.Combine(_bepInExRootPath, "config");
            _pluginPath = Path.Combine(_bepInExRootPath, "plugins");
            Directory.CreateDirectory(_configPath);
            Directory.CreateDirectory(_pluginPath);
        }

        // Without SetRoot the folder of the running program counts as the game folder.
        private static void EnsureRoot()
        {
            if (_root == null) SetRoot(AppContext.BaseDirectory);
        }
    }
}
