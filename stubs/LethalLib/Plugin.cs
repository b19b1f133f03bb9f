// Small working replacement of the LethalLib library: its plugin, which hands registered shop items
// to the terminal once one exists.
using BepInEx;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Update()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null) Modules.Items.AddToTerminal(terminal);
        }
    }
}

namespace LethalLib.Extras
{
    // The files import this namespace; it holds nothing that they call.
    internal static class Namespace { }
}
