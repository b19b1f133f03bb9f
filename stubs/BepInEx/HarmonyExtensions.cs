// Stand-in for the mod loader (BepInEx): the loader's Harmony calls that Lib.Harmony lacks,
// `harmony.PatchAll(Type)` and `harmony.UnpatchSelf()`, handing on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the Harmony patches declared by one class.</summary>
        public static void PatchAll(this Harmony harmonyInstance, Type type)
        {
            if (harmonyInstance == null) throw new ArgumentNullException(nameof(harmonyInstance));
            if (type == null) throw new ArgumentNullException(nameof(type));
            harmonyInstance.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch made under this instance's Harmony id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmonyInstance)
        {
            if (harmonyInstance == null) throw new ArgumentNullException(nameof(harmonyInstance));
            harmonyInstance.UnpatchAll(harmonyInstance.Id);
        }
    }
}
