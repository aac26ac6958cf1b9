/*
 * Wires the game into the plugin: after Terminal.QuitTerminal it notifies Plugin.Instance.Bridge,
 * Runner forwards Unity's frame and GUI callbacks to Plugin.Instance, and SavePatch overrides the
 * saved integer of portable terminals.
 */
using HarmonyLib;
using UnityEngine;
namespace PortableTerminal
{
    [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
    internal static class QuitPatch { [HarmonyPostfix] private static void Postfix() { Plugin.Instance.Bridge.OnQuit(); } }
    internal sealed class Runner : MonoBehaviour
    {
        private void Update() { Plugin.Instance.Tick(); }
        private void LateUpdate() { Plugin.Instance.LateTick(); }
        private void OnGUI() { Plugin.Instance.DrawGUI(); }
    }
    [HarmonyPatch(typeof(GrabbableObject), "GetItemDataToSave")]
    internal static class SavePatch
    {
        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance, ref int __result)
        {
            var marker = __instance.GetComponent<PortableMarker>();
            // When deployed, the low two bits are 3 and the yaw, rounded to whole degrees in
            // 0–359, is shifted left by 2; when folded, 0 is saved. Example: yaw 90.4 gives 3 |
            // 360 = 363, and 359.7 rounds to 360, wraps to 0 and saves 3.
            if (marker) __result = marker.Deployed ? 3 | ((int)Mathf.Round(Mathf.Repeat(marker.Rotation.y, 360f)) % 360) << 2 : 0;
        }
    }
}
