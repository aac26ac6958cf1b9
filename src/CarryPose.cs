/*
 * Runs after every GrabbableObject.LateUpdate and re-poses any held, unpocketed object whose
 * PortableMarker is not Deployed. Its yaw follows the holder's yaw plus 90 degrees, it is pitched
 * 90 degrees, and it is shifted so its Handle point lands on parentObject.
 */
using HarmonyLib;
using UnityEngine;

namespace PortableTerminal {
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
    internal static class CarryPose {
        static readonly Vector3 Handle = new Vector3(0, .12f, -.43f);
        [HarmonyPostfix]
        static void AfterHeldPlacement(GrabbableObject __instance) {
            if (!__instance.isHeld || __instance.isPocketed || !__instance.playerHeldBy || !__instance.parentObject) return;
            var marker = __instance.GetComponent<PortableMarker>();
            if (!marker || marker.Deployed) return;
            var target = __instance.transform;
            target.rotation = Quaternion.Euler(0, __instance.playerHeldBy.transform.eulerAngles.y + 90, 0) * Quaternion.Euler(90, 0, 0);
            // TransformVector applies the rotation just set, so the offset is measured in the new
            // orientation.
            target.position = __instance.parentObject.position - target.TransformVector(Handle);
        }
    }
}
