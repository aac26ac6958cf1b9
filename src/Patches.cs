/*
 * Harmony patches hook game item and trigger methods. For items that carry a PortableMarker, they
 * replace activation with the plugin's deploy call and persist the deployed flag as the item's
 * save value. They also filter trigger interaction through the plugin and its Bridge, and tell the
 * Bridge when the terminal is quit.
 */
using HarmonyLib;

namespace PortableTerminal;

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
internal static class DeployPatch
{
    [HarmonyPrefix]
    private static bool Prefix(GrabbableObject __instance, bool buttonDown)
    {
        // Items without a PortableMarker return true, so the game's own ItemActivate runs
        // unchanged.
        if (!__instance.GetComponent<PortableMarker>()) return true;
        // Only the press calls DeployHeld. Returning false skips the original activation for both
        // press and release.
        if (buttonDown) Plugin.Instance.DeployHeld(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemDataToSave))]
internal static class SavePatch
{
    [HarmonyPostfix]
    private static void Postfix(GrabbableObject __instance, ref int __result)
    {
        var marker = __instance.GetComponent<PortableMarker>();
        // Overwrites whatever the game computed with 1 for deployed and 0 for folded, and only for
        // marked items.
        if (marker) __result = marker.Deployed ? 1 : 0;
    }
}

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
internal static class LoadPatch
{
    [HarmonyPostfix]
    private static void Postfix(GrabbableObject __instance, int saveData)
    {
        var marker = __instance.GetComponent<PortableMarker>();
        // Any saved value other than 1 restores as folded.
        if (marker) marker.RestoreDeployed = saveData == 1;
    }
}

[HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
internal static class InteractionPatch
{
    /// <summary>
    /// Priority.First makes this prefix run ahead of other prefixes on Interact. Returning false
    /// skips the original Interact.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(InteractTrigger __instance)
    {
        var plugin = Plugin.Instance;
        // Triggers inside a portable item work only while AllowProxyInteraction is set. Every
        // other trigger is blocked when the Bridge reports it as a locked ship trigger.
        if (__instance.GetComponentInParent<PortableMarker>())
            return plugin.AllowProxyInteraction;
        return !plugin.Bridge.IsLockedShipTrigger(__instance);
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
internal static class QuitPatch
{
    [HarmonyPostfix]
    private static void Postfix() => Plugin.Instance.Bridge.OnQuit();
}
