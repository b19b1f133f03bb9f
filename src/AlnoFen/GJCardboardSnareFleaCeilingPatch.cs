/*
 * Skips the snare flea's Update while it is alive, in behaviour state 1, and all controlled,
 * living, in-factory players within eight units are hidden by GJCardboard; otherwise Update runs
 * normally.
 */
using HarmonyLib;

namespace AlnoFen
{
    [HarmonyPatch(typeof(CentipedeAI), "Update")]
    internal static class GJCardboardSnareFleaCeilingPatch
    {
        /// <summary>
        /// 64 is eight squared, so comparing against sqrMagnitude avoids a square root.
        /// </summary>
        private const float CeilingAwarenessDistanceSquared = 64f;

        [HarmonyPrefix]
        private static bool Prefix(CentipedeAI __instance)
        {
            if (__instance == null || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 1) return true;

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null) return true;

            var hiddenPlayerNearby = false;
            var enemyPosition = __instance.transform.position;
            foreach (var player in startOfRound.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory) continue;
                if ((player.transform.position - enemyPosition).sqrMagnitude > CeilingAwarenessDistanceSquared) continue;
                // A single unhidden nearby player lets Update run, ending the scan early.
                if (!GJCardboard.IsThirdPersonHidden(player)) return true;

                hiddenPlayerNearby = true;
            }

            // False makes Harmony skip the original Update; with no nearby players this returns
            // true.
            return !hiddenPlayerNearby;
        }
    }
}
