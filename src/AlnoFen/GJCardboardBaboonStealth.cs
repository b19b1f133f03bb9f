/*
 * Hides a concealed wearer from baboon hawks in three ways. A postfix on the player's visibility
 * getter returns 0 for a hidden wearer. A prefix on ReactToThreat skips any threat that leads back
 * to a hidden wearer the bird should ignore. Postfixes on Update and DoAIInterval make the bird
 * drop a hidden wearer it already targets or focuses on, once per hold and only on the server. The
 * thread-static activeHawk is set by EnterScan in each prefix and restored by ExitScan in the
 * matching postfix, so visibility checks made during a bird's own code know which bird is asking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace AlnoFen;

// The wearer is removed from Baboon visibility while hidden. These patches
// also stop an already-seen threat from reimplanting the hidden wearer as a target.
internal static class GJCardboardBaboonStealth
{
    /// <summary>
    /// NonPublic is included so the game's private fields on BaboonBirdAI and on threat objects are
    /// found too.
    /// </summary>
    private const BindingFlags InstanceFields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Computed once when the class is first used: every BaboonBirdAI instance field whose name
    /// contains both "focus" and "threat", in any case. If none match, the focus checks below find
    /// nothing and only targetPlayer is considered.
    /// </summary>
    private static readonly FieldInfo[] FocusFields = typeof(BaboonBirdAI).GetFields(InstanceFields)
        .Where(f => f.Name.IndexOf("focus", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    f.Name.IndexOf("threat", StringComparison.OrdinalIgnoreCase) >= 0)
        .ToArray();
    /// <summary>
    /// Null when the game has no such method; ForgetHiddenTarget checks for that before invoking
    /// it.
    /// </summary>
    private static readonly MethodInfo StopFocus = AccessTools.Method(typeof(BaboonBirdAI), "StopFocusingThreat");
    /// <summary>
    /// Keyed by Unity instance ID. A bird is added when its hold on a hidden wearer is released and
    /// removed once it holds none, so each continuous hold is released at most once.
    /// </summary>
    private static readonly HashSet<int> ReleasedHiddenFocus = new();

    // The bird whose Update, AI interval or threat reaction is currently running.
    [ThreadStatic] private static BaboonBirdAI activeHawk;

    /// <summary>
    /// Returns the bird that was active before, so nesting restores correctly: Update sets A
    /// (previous null); a ReactToThreat inside it sets A again (previous A); its exit restores A,
    /// and Update's exit restores null.
    /// </summary>
    internal static BaboonBirdAI EnterScan(BaboonBirdAI hawk)
    {
        var previous = activeHawk;
        activeHawk = hawk;
        return previous;
    }

    /// <summary>
    /// Must be given the value the matching EnterScan returned, or activeHawk stays pointing at the
    /// wrong bird.
    /// </summary>
    internal static void ExitScan(BaboonBirdAI previous) => activeHawk = previous;

    /// <summary>Report zero visibility for a hidden wearer, unless the bird
    /// currently scanning should not ignore that wearer.
    /// </summary>
    internal static bool ShouldMaskVisibility(PlayerControllerB player)
    {
        if (!Hidden(player))
        {
            return false;
        }

        // With no bird scanning, activeHawk is null and any caller sees zero visibility for a
        // hidden wearer. During a scan, the zero is reported only if GJCardboard says this bird
        // should ignore the wearer.
        return activeHawk == null || GJCardboard.ShouldIgnore(activeHawk, player);
    }

    /// <summary>Recognize a player referenced by an abstract stimulus without
    /// naming concrete AI threat classes.</summary>
    internal static bool RefersToPlayer(object threat, PlayerControllerB player, int depth)
    {
        // Depth 0, 1 and 2 are examined, so the search reaches the threat, its fields and their
        // fields. Depth 3 stops, which also bounds any reference cycles.
        if (threat == null || depth > 2)
        {
            return false;
        }

        if (threat is PlayerControllerB asPlayer)
        {
            return asPlayer == player;
        }

        if (threat is Component component)
        {
            // GetComponentInParent searches the component's own GameObject and then its parents,
            // so a collider on a player's child object still matches.
            return component.GetComponentInParent<PlayerControllerB>() == player;
        }

        if (threat is GameObject gameObject)
        {
            return gameObject.GetComponentInParent<PlayerControllerB>() == player;
        }

        if (threat is string)
        {
            return false;
        }

        var type = threat.GetType();
        // Leaf values such as primitives, enums, strings and positions cannot hold a player and
        // are not walked.
        if (type.IsPrimitive || type.IsEnum || type == typeof(Vector3))
        {
            return false;
        }

        // Types in Unity.* namespaces are not reflected into; players reachable through engine
        // objects are only caught by the Component and GameObject cases above.
        if (type.Namespace != null && type.Namespace.StartsWith("Unity", StringComparison.Ordinal))
        {
            return false;
        }

        // Follow only fields whose names suggest they point at the threat's owner.
        foreach (var field in type.GetFields(InstanceFields))
        {
            if (field.IsStatic)
            {
                continue;
            }

            // The name filter keeps the reflective walk small; a player stored in a field named
            // otherwise is not followed.
            var lowered = field.Name.ToLowerInvariant();
            if (!lowered.Contains("threat") && !lowered.Contains("player") &&
                !lowered.Contains("target") && !lowered.Contains("script") &&
                !lowered.Contains("object") && !lowered.Contains("transform"))
            {
                continue;
            }

            object value;
            try
            {
                value = field.GetValue(threat);
            }
            catch
            {
                // A field that throws on read is skipped rather than ending the search.
                continue;
            }

            // ReferenceEquals only stops a field pointing straight back at the same object; longer
            // loops are cut off by the depth limit.
            if (!ReferenceEquals(value, threat) && RefersToPlayer(value, player, depth + 1))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool IsAwareOfPlayer(BaboonBirdAI bird, PlayerControllerB player)
    {
        // Null or dead birds are never aware. Awareness means either targetPlayer is this player
        // or any focus field leads to them.
        if (bird == null || player == null || bird.isEnemyDead)
        {
            return false;
        }

        if (bird.targetPlayer == player)
        {
            return true;
        }

        foreach (var field in FocusFields)
        {
            try
            {
                if (RefersToPlayer(field.GetValue(bird), player, 0))
                {
                    return true;
                }
            }
            catch { }
        }

        return false;
    }

    internal static bool Hidden(PlayerControllerB player)
    {
        // A dead player never counts as hidden, even if the cardboard state says so.
        return player != null && !player.isPlayerDead && GJCardboard.IsThirdPersonHidden(player);
    }

    internal static bool RefersToUnseenHiddenWearer(object threat, BaboonBirdAI bird, int depth)
    {
        // Mirrors RefersToPlayer with the same depth and field rules. Instead of matching one
        // given player, it matches any hidden player this bird should ignore.
        if (threat == null || depth > 2)
        {
            return false;
        }

        if (threat is PlayerControllerB player)
        {
            return Hidden(player) && GJCardboard.ShouldIgnore(bird, player);
        }

        if (threat is Component component)
        {
            var owner = component.GetComponentInParent<PlayerControllerB>();
            // The owner can be null; Hidden(null) is false, so ShouldIgnore is never called with a
            // null player.
            return Hidden(owner) && GJCardboard.ShouldIgnore(bird, owner);
        }

        if (threat is GameObject gameObject)
        {
            var owner = gameObject.GetComponentInParent<PlayerControllerB>();
            return Hidden(owner) && GJCardboard.ShouldIgnore(bird, owner);
        }

        if (threat is string)
        {
            return false;
        }

        var type = threat.GetType();
        if (type.IsPrimitive || type.IsEnum || type == typeof(Vector3))
        {
            return false;
        }

        if (type.Namespace != null && type.Namespace.StartsWith("Unity", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var field in type.GetFields(InstanceFields))
        {
            if (field.IsStatic)
            {
                continue;
            }

            var lowered = field.Name.ToLowerInvariant();
            if (!lowered.Contains("threat") && !lowered.Contains("player") &&
                !lowered.Contains("target") && !lowered.Contains("script") &&
                !lowered.Contains("object") && !lowered.Contains("transform"))
            {
                continue;
            }

            object value;
            try
            {
                value = field.GetValue(threat);
            }
            catch
            {
                continue;
            }

            if (!ReferenceEquals(value, threat) && RefersToUnseenHiddenWearer(value, bird, depth + 1))
            {
                return true;
            }
        }

        return false;
    }

    internal static void ForgetHiddenTarget(BaboonBirdAI bird)
    {
        if (bird == null || bird.isEnemyDead)
        {
            return;
        }

        // The bird's instance ID keys ReleasedHiddenFocus.
        var birdId = bird.GetInstanceID();
        var target = bird.targetPlayer;
        var hasDirectHiddenTarget = Hidden(target) &&
            GJCardboard.ShouldIgnore(bird, target);
        var hasHiddenFocus = false;

        // Check only the bird's focused-threat fields; never scan players here.
        foreach (var field in FocusFields)
        {
            // If the read fails, value stays null and RefersToUnseenHiddenWearer returns false for
            // that field.
            object value = null;
            try
            {
                value = field.GetValue(bird);
            }
            catch { }

            if (RefersToUnseenHiddenWearer(value, bird, 0))
            {
                hasHiddenFocus = true;
                break;
            }
        }

        if (!hasDirectHiddenTarget && !hasHiddenFocus)
        {
            // The bird holds no hidden wearer now, so its entry is cleared and a later hidden hold
            // will be released again.
            ReleasedHiddenFocus.Remove(birdId);
            return;
        }

        if (ReleasedHiddenFocus.Contains(birdId))
        {
            // This hold was already released; the bird is left alone until it lets go of the
            // wearer.
            return;
        }

        var networkManager = NetworkManager.Singleton;
        // Only the server changes AI state. Clients return before the ID is added, so they
        // re-check on every tick.
        if (networkManager == null || !networkManager.IsServer)
        {
            return;
        }

        // Release once through the game's own StopFocusingThreat and clear the
        // target; after this first release, rediscovery is normal AI behavior again.
        ReleasedHiddenFocus.Add(birdId);
        if (hasHiddenFocus && StopFocus != null)
        {
            try
            {
                // StopFocusingThreat takes no arguments, hence the null argument array; any
                // exception it throws is swallowed.
                StopFocus.Invoke(bird, null);
            }
            catch { }
        }

        if (hasDirectHiddenTarget)
        {
            bird.targetPlayer = null;
            // The movement flag is cleared along with the target so the two stay consistent.
            bird.movingTowardsTargetPlayer = false;
        }
    }
}

// Zero the returned visibility of a hidden wearer.
[HarmonyPatch]
internal static class GJCardboardBaboonVisibilityPatch
{
    /// <summary>
    /// Caches the resolved getter. A failed lookup stays null and is simply repeated on the next
    /// call.
    /// </summary>
    private static MethodBase visibilityMethod;

    private static MethodBase ResolveMethod()
    {
        if (visibilityMethod != null)
        {
            return visibilityMethod;
        }

        // Accept either a plainly named or an explicitly implemented GetVisibility.
        visibilityMethod = typeof(PlayerControllerB)
            .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.ReturnType == typeof(float) && m.GetParameters().Length == 0 &&
                                 (m.Name == "GetVisibility" ||
                                  m.Name.EndsWith(".GetVisibility", StringComparison.Ordinal)));
        return visibilityMethod;
    }

    [HarmonyPrepare]
    private static bool Prepare() => ResolveMethod() != null;

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => ResolveMethod();

    [HarmonyPostfix]
    private static void Postfix(PlayerControllerB __instance, ref float __result)
    {
        // Only the returned value is replaced; the original getter still runs in full.
        if (GJCardboardBaboonStealth.ShouldMaskVisibility(__instance))
        {
            __result = 0f;
        }
    }
}

// Mark the bird as scanning for the duration of its update, then release any
// hold it still has on a hidden wearer.
[HarmonyPatch(typeof(BaboonBirdAI), "Update")]
internal static class GJCardboardBaboonUpdatePatch
{
    /// <summary>
    /// DeclaredMethod requires BaboonBirdAI itself to declare Update; an inherited one does not
    /// count, and the patch is then skipped.
    /// </summary>
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(BaboonBirdAI), "Update") != null;

    [HarmonyPrefix]
    private static void Prefix(BaboonBirdAI __instance, out BaboonBirdAI __state)
    {
        // __state carries the previous active bird to the postfix.
        __state = GJCardboardBaboonStealth.EnterScan(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(BaboonBirdAI __instance, BaboonBirdAI __state)
    {
        // activeHawk is restored first. ForgetHiddenTarget does not depend on it, since it passes
        // the bird explicitly.
        GJCardboardBaboonStealth.ExitScan(__state);
        GJCardboardBaboonStealth.ForgetHiddenTarget(__instance);
    }
}

[HarmonyPatch(typeof(BaboonBirdAI), "DoAIInterval")]
internal static class GJCardboardBaboonIntervalPatch
{
    /// <summary>
    /// Same scan-and-release pairing as the Update patch, around the periodic AI step.
    /// </summary>
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(BaboonBirdAI), "DoAIInterval") != null;

    [HarmonyPrefix]
    private static void Prefix(BaboonBirdAI __instance, out BaboonBirdAI __state)
    {
        __state = GJCardboardBaboonStealth.EnterScan(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(BaboonBirdAI __instance, BaboonBirdAI __state)
    {
        GJCardboardBaboonStealth.ExitScan(__state);
        GJCardboardBaboonStealth.ForgetHiddenTarget(__instance);
    }
}

[HarmonyPatch(typeof(BaboonBirdAI), "ReactToThreat")]
internal static class GJCardboardBaboonReactPatch
{
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(BaboonBirdAI), "ReactToThreat") != null;

    [HarmonyPrefix]
    private static bool Prefix(BaboonBirdAI __instance, object __0, out BaboonBirdAI __state)
    {
        // The scan is entered even when the original is skipped. Harmony still runs the postfix in
        // that case, so ExitScan always pairs with this call.
        __state = GJCardboardBaboonStealth.EnterScan(__instance);
        // Skip only threats that lead back to a hidden wearer this bird should ignore.
        return !GJCardboardBaboonStealth.RefersToUnseenHiddenWearer(__0, __instance, 0);
    }

    [HarmonyPostfix]
    private static void Postfix(BaboonBirdAI __state)
    {
        GJCardboardBaboonStealth.ExitScan(__state);
    }
}
