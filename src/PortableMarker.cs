/*
 * Keeps each portable item's model references and its deployed state. Apply takes a DeviceState
 * and skips any revision equal to the one already applied. It switches between the folded and
 * deployed models and, when deploying or folding, reparents the item to the ship or the props
 * container and pins it at the state's pose. While deployed, LateUpdate holds the item at that
 * pose every frame.
 */
using UnityEngine;

namespace PortableTerminal;

public sealed class PortableMarker : MonoBehaviour
{
    [SerializeField] internal GameObject? Folded;
    [SerializeField] internal GameObject? DeployedModel;
    [SerializeField] internal InteractTrigger? Trigger;
    [SerializeField] internal BoxCollider? InteractionCollider;
    [SerializeField] internal Transform? Standing;
    [SerializeField] internal Transform? Screen;
    internal uint Revision;
    internal bool Deployed, RestoreDeployed;
    internal float Created;
    internal Vector3 Anchor, Rotation;

    /// <summary>
    /// Records the unscaled time at which the component first starts.
    /// </summary>
    private void Start() => Created = Time.unscaledTime;

    internal void Apply(DeviceState state)
    {
        // Only an equal revision is skipped, so any different revision, lower or higher, is
        // applied.
        if (state.Revision == Revision) return;
        var wasDeployed = Deployed;
        Revision = state.Revision;
        Deployed = state.Deployed;
        Folded!.SetActive(!Deployed);
        DeployedModel!.SetActive(Deployed);
        InteractionCollider!.enabled = Deployed;
        Trigger!.interactable = Deployed;
        // A folded-to-folded update stops after the visibility toggles. Repositioning happens only
        // when the item is deployed now or was deployed before.
        if (!Deployed && !wasDeployed) return;

        var item = GetComponent<GrabbableObject>();
        var round = StartOfRound.Instance;
        transform.SetParent(state.InShip ? round.elevatorTransform : round.propsContainer, true);
        Anchor = new Vector3(state.X, state.Y, state.Z);
        Rotation = new Vector3(state.Pitch, state.Yaw, state.Roll);
        // Outside the ship, the coordinates are treated as world space and converted into the
        // props container's local space. Inside the ship, they are already local to
        // elevatorTransform.
        if (!state.InShip) Anchor = transform.parent.InverseTransformPoint(Anchor);
        if (!item.isHeld) item.parentObject = null;
        // A held item that folds keeps its hand position and is not moved to the anchor.
        if (Deployed || !item.isHeld)
        {
            transform.localPosition = Anchor;
            transform.localEulerAngles = Rotation;
        }
        item.isInElevator = item.isInShipRoom = state.InShip;
        item.grabbable = item.grabbableToEnemies = !Deployed;
        item.EnablePhysics(!Deployed);
        // This finds the root grab box. The interaction collider lives on a child object.
        GetComponent<BoxCollider>().enabled = !Deployed;
        InteractionCollider!.enabled = Deployed;
        Trigger!.interactable = Deployed;
        Folded!.SetActive(!Deployed);
        DeployedModel!.SetActive(Deployed);
        // Folding while no one holds the item drops it to the ground.
        if (!Deployed && !item.isHeld) item.FallToGround(false, true, default);
    }

    private void LateUpdate()
    {
        // Each frame while deployed, this writes the fall-state fields as if the item had already
        // landed at Anchor. It then reapplies Anchor and Rotation.
        if (!Deployed) return;
        var item = GetComponent<GrabbableObject>();
        item.parentObject = null;
        item.fallTime = 1f;
        item.hasHitGround = item.reachedFloorTarget = true;
        item.targetFloorPosition = item.startFallingPosition = Anchor;
        transform.localPosition = Anchor;
        transform.localEulerAngles = Rotation;
    }
}
