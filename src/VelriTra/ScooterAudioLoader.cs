using System.IO;
using System.Reflection;
using UnityEngine;

namespace VelriTra
{
    /// <summary>
    /// Loads the motor loop from Assets/GJ_ScooterRideLoop.wav beside the plugin DLL (16-bit PCM).
    /// A missing or bad file throws; BuildItem logs it and builds the item without a clip.
    /// </summary>
    internal static class ScooterAudioLoader
    {
        internal static AudioClip LoadRideLoop()
        {
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return RuntimeAssets.LoadPcmWav(Path.Combine(root, "Assets", "GJ_ScooterRideLoop.wav"));
        }
    }
}
