// Stand-in for the mod loader (BepInEx): `BaseUnityPlugin`, the base class of every plugin; gives it
// its log source, its config file (<config>/<GUID>.cfg) and its PluginInfo.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Chainloader.MetadataOf(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Cannot create " + GetType().FullName
                    + ": it derives from BaseUnityPlugin but has no [BepInPlugin] attribute.");

            // The chainloader registers the plugin before it creates the component; a plugin made
            // any other way gets an info of its own.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info != null
                && (info.Instance == null || info.Instance.GetType() == GetType()) && info.Metadata?.GUID == metadata.GUID)
            {
                Info = info;
            }
            else
            {
                Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            if (Info.Instance == null) Info.Instance = this;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>The plugin's log source, named after its [BepInPlugin] Name.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>The plugin's own settings file, &lt;config folder&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        /// <summary>What the loader knows about this plugin.</summary>
        public PluginInfo Info { get; }
    }
}
