/*
 * Reads private state of the showroom plugin through reflection: shop position, the in-company
 * flag, merchant aiming, the shovel item, a desk slot and placement targets, and applies a shovel
 * tint. Field and method handles are resolved once, and each accessor checks them and the live
 * instance for null, returning null, false or Vector3.zero instead of throwing when a member
 * cannot be found.
 */
using System;
using System.Reflection;
using CyviVik;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace VeltaTec
{
    // Reflection access into CyviVik for shop position, merchant aim
    // and shovel lookup/placement/tint.
    internal static class Showroom
    {
        private static readonly Type T = typeof(CompanyShowroomPlugin);
        private static readonly FieldInfo FInstance = AccessTools.Field(T, "_instance");
        private static readonly FieldInfo FShopPos = AccessTools.Field(T, "_shopPosition");
        private static readonly FieldInfo FInCompany = AccessTools.Field(T, "_inCompany");
        private static readonly MethodInfo MAimed = AccessTools.Method(T, "IsMerchantAimed");
        private static readonly MethodInfo MFindShovel = AccessTools.Method(T, "FindShovel");
        private static readonly MethodInfo MDesk = AccessTools.Method(T, "DeskSlotWorld23");
        private static readonly MethodInfo MTint = AccessTools.Method(T, "ApplyVanillaShovelTint");
        private static readonly FieldInfo FSurface = AccessTools.Field(T, "_shovelPlacementSurface");
        private static readonly FieldInfo FDesk = AccessTools.Field(T, "_shovelPlacementDesk");

        public static Collider PlacementSurface => Plugin != null && FSurface != null
            ? FSurface.GetValue(Plugin) as Collider : null;
        public static Transform PlacementDesk => Plugin != null && FDesk != null
            ? FDesk.GetValue(Plugin) as Transform : null;

        /// <summary>
        /// Read fresh on every access from the static _instance field, so it is null until the
        /// showroom plugin has set it.
        /// </summary>
        public static object Plugin => FInstance?.GetValue(null);
        public static bool InCompany => Plugin != null && FInCompany != null && (bool)FInCompany.GetValue(Plugin);
        public static Vector3 ShopPosition =>
            Plugin != null && FShopPos != null ? (Vector3)FShopPos.GetValue(Plugin) : Vector3.zero;
        /// <summary>
        /// Unlike the other members, this works on the instance the caller passes rather than on
        /// Plugin.
        /// </summary>
        public static bool MerchantAimed(object inst) =>
            inst != null && MAimed != null && (bool)MAimed.Invoke(inst, null);
        public static Item FindShovel()
        {
            var p = Plugin;
            return p != null && MFindShovel != null ? MFindShovel.Invoke(p, null) as Item : null;
        }
        public static Vector3 DeskSlot()
        {
            var p = Plugin;
            return p != null && MDesk != null ? (Vector3)MDesk.Invoke(p, null) : Vector3.zero;
        }
        public static void Tint(NetworkObject no, int colorId)
        {
            // Only ids 0 to 15 are passed on; the target method is invoked statically, with no
            // instance.
            if (no != null && MTint != null && colorId >= 0 && colorId <= 15) MTint.Invoke(null, new object[] { no, colorId });
        }
    }
}
