/*
 * Creates the portable terminal's shop item at load time and keeps each spawned copy's folded or
 * deployed posture in sync. Register asks LethalLib for a network prefab and pins its network id.
 * It then adds physics and pickup components and has PortableModel build both models and the
 * interaction colliders under the prefab. Last, it fills the Item definition and lists it in the
 * shop. At runtime PortableMarker.Apply takes a DeviceState and switches models, colliders, parent
 * and pose, and LateUpdate reasserts that posture every frame from Anchor and Rotation.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
namespace PortableTerminal
{
    // Builds the in-game shop item and its network prefab. The folded and deployed models are children of this prefab.
    internal static class PortableItem
    {
        internal static Item Definition;
        internal static void Register()
        {
            // LethalLib is reached by reflection through the loaded plugin's assembly, so a
            // missing plugin entry throws KeyNotFoundException here, and a method not found by
            // GetMethod leaves Invoke to be called on null.
            var lethalLibAssembly = BepInEx.Bootstrap.Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
            var networkPrefabsType = lethalLibAssembly.GetType("LethalLib.Modules.NetworkPrefabs");
            var prefab = (GameObject)networkPrefabsType.GetMethod("CreateNetworkPrefab", new Type[] { typeof(string) }).Invoke(null, new object[] { "fenvalio.portableterminal.Case.v1" });
            // The network id is a 32-bit FNV-1a hash of the same name string (xor each UTF-16
            // char, then multiply, wrapping at 2^32), so every peer computes the same value
            // without exchanging it.
            uint networkId = 2166136261; foreach (var ch in "fenvalio.portableterminal.Case.v1") networkId = (networkId ^ ch) * 16777619;
            // Netcode matches spawned objects to registered prefabs by GlobalObjectIdHash, so
            // overwriting it with the name-derived hash makes the prefab identity the same on
            // every peer and every run.
            typeof(Unity.Netcode.NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(prefab.GetComponent<Unity.Netcode.NetworkObject>(), networkId);
            prefab.tag = "PhysicsProp";
            prefab.layer = LayerMask.NameToLayer("Props");
            // Kinematic and gravity-free, so the rigidbody itself never moves the prop; its pose
            // comes from GrabbableObject and PortableMarker.
            var body = prefab.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.mass = 0.4f;
            // This root BoxCollider is the pickup collider: PortableMarker finds it with
            // GetComponent<BoxCollider>() on the root, since the interaction and body colliders
            // sit on child objects, and disables it while deployed. Centre 0.13 and height 0.30
            // make it span y from -0.02 to 0.28.
            var collider = prefab.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.13f, 0f);
            collider.size = new Vector3(1f, 0.30f, 0.68f);
            prefab.AddComponent<AudioSource>().playOnAwake = false;
            // The marker must exist before PortableModel.Build, which writes the model, collider,
            // trigger and anchor references into it.
            var marker = prefab.AddComponent<PortableMarker>();
            // Build returns the merged briefcase renderer for the body material, used below as the
            // prop's main renderer.
            var inventoryRenderer = PortableModel.Build(prefab.transform, marker);
            Definition = ScriptableObject.CreateInstance<Item>();
            Definition.name = "RocketPortableItem";
            Definition.itemName = "Portable terminal"; Definition.itemId = 847292;
            Definition.spawnPrefab = prefab;
            // 250 matches the shop price passed to RegisterShopItem at the end.
            Definition.creditsWorth = 250; Definition.weight = 1.10f; Definition.isScrap = false;
            Definition.twoHanded = false; Definition.twoHandedAnimation = false; Definition.canBeGrabbedBeforeGameStart = true;
            Definition.disallowUtilitySlot = false;
            // saveItemVariable pairs with SavePatch, which writes the deployed flag and yaw into
            // the saved item integer.
            Definition.saveItemVariable = true; Definition.requiresBattery = false;
            Definition.highestSalePercentage = 0;
            Definition.syncGrabFunction = true; Definition.syncDiscardFunction = true;
            Definition.throwAnim = Definition.pocketAnim = Definition.useAnim = Definition.grabAnim = "";
            Definition.grabAnimationTime = 0f; Definition.toolTips = new[] { "Deploy terminal: [LMB]" };
            Definition.spawnPositionTypes = new List<ItemGroup>();
            Definition.meshVariants = Array.Empty<Mesh>(); Definition.materialVariants = Array.Empty<Material>();
            Definition.clinkAudios = Array.Empty<AudioClip>();
            Definition.positionOffset = new Vector3(0.05f, -0.03f, -0.05f); Definition.rotationOffset = new Vector3(0f, 0f, -90f);
            Definition.restingRotation = Vector3.zero; Definition.verticalOffset = 0.015f;
            Definition.allowDroppingAheadOfPlayer = true;
            // One sprite serves as the inventory icon and as both hover icons of the deployed
            // trigger, which PortableModel.Build created above.
            Definition.itemIcon = LoadIcon(); marker.Trigger.hoverIcon = marker.Trigger.disabledHoverIcon = Definition.itemIcon;
            // PhysicsProp is added only after Definition is filled, so itemProperties points at
            // the finished item. Its collider list holds just the root pickup collider, not the
            // child interaction or body colliders.
            var prop = prefab.AddComponent<PhysicsProp>();
            prop.itemProperties = Definition;
            prop.grabbable = prop.grabbableToEnemies = true;
            prop.mainObjectRenderer = inventoryRenderer; prop.propBody = body; prop.propColliders = new Collider[] { collider };
            prop.originalScale = Vector3.one;
            prop.useCooldown = 0.1f;
            // Lists the item at 250 credits through the RegisterShopItem(Item, int) overload,
            // looked up by exact parameter types.
            lethalLibAssembly.GetType("LethalLib.Modules.Items").GetMethod("RegisterShopItem", new Type[] { typeof(Item), typeof(int) })
                .Invoke(null, new object[] { Definition, 250 });
        }

        /// <summary>
        /// Reads the embedded PNG in full, decodes it and wraps it in a sprite with a centred pivot
        /// at 256 pixels per unit.
        /// </summary>
        private static Sprite LoadIcon()
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("PortableTerminal.icon.png"))
            {
                var data = new byte[stream.Length]; int offset = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // buffer is full; a zero-byte read before then means the resource is shorter than
                // its reported length and aborts registration.
                while (offset < data.Length) { int read = stream.Read(data, offset, data.Length - offset); if (read == 0) throw new InvalidOperationException("Incomplete portable terminal icon resource."); offset += read; }
                // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's
                // dimensions, and its third argument makes the texture non-readable after upload.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, data, true)) throw new InvalidOperationException("Could not load portable terminal icon.");
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 256f);
            }
        }
    }

    // Synchronises the item's local components. Grabbing resets the collider/kinematic posture, so this runs after
    // every state advance and late in the frame.
    public sealed class PortableMarker : MonoBehaviour
    {
        /// <summary>
        /// Serialized so these references, set by PortableModel.Build on the prefab, are copied
        /// into every instance Unity instantiates from it; internal fields that are not serialized
        /// would come out empty.
        /// </summary>
        [SerializeField] internal GameObject Folded;
        [SerializeField] internal GameObject DeployedModel;
        [SerializeField] internal InteractTrigger Trigger;
        [SerializeField] internal BoxCollider InteractionCollider;
        [SerializeField] internal BoxCollider BodyCollider;
        [SerializeField] internal Transform Standing;
        [SerializeField] internal Transform Screen;
        /// <summary>
        /// Revision of the last DeviceState applied. Apply skips a state whose revision equals it
        /// and applies any different revision, lower or higher.
        /// </summary>
        internal uint Revision;
        internal bool Deployed;
        internal bool RestoreDeployed;
        internal float? RestoreYaw;
        internal float Created;
        /// <summary>
        /// Anchor and Rotation hold the deployed pose in the current parent's local space; Apply
        /// sets them and LateUpdate reapplies them every frame while deployed.
        /// </summary>
        internal Vector3 Anchor;
        internal Vector3 Rotation;
        /// <summary>
        /// pickup caches the root BoxCollider, and pickupWasEnabled and nextIgnoreRefresh decide
        /// when IgnorePlayers reapplies its collision ignores.
        /// </summary>
        private BoxCollider pickup;
        private bool pickupWasEnabled;
        private float nextIgnoreRefresh;
        private void Start() { Created = Time.unscaledTime; }
        internal void Apply(DeviceState state)
        {
            if (state.Revision == Revision) return;
            var wasDeployed = Deployed;
            Revision = state.Revision; Deployed = state.Deployed;
            Folded.SetActive(!Deployed); DeployedModel.SetActive(Deployed);
            // The child colliders and trigger follow Deployed on every new revision, even when the
            // pose block below is skipped.
            InteractionCollider.enabled = Deployed; BodyCollider.enabled = Deployed;
            Trigger.interactable = Deployed;
            // Parent and pose change only when the item is deployed now or was before, so a folded
            // item that stays folded keeps whatever holder or position it already has.
            if (Deployed || wasDeployed)
            {
                var grabbable = GetComponent<GrabbableObject>();
                var round = StartOfRound.Instance;
                // worldPositionStays keeps the world position through the reparent until the pose
                // is set below.
                transform.SetParent(state.InShip ? round.elevatorTransform : round.propsContainer, true);
                Anchor = new Vector3(state.X, state.Y, state.Z); Rotation = new Vector3(state.Pitch, state.Yaw, state.Roll);
                // In the ship X/Y/Z are taken as elevator-local coordinates; elsewhere they are
                // world coordinates converted into propsContainer space. Example: world (10, 0, 5)
                // with an unrotated, unscaled propsContainer at (2, 0, 0) gives Anchor (8, 0, 5).
                // Rotation is used as local Euler angles in both cases.
                if (!state.InShip) Anchor = transform.parent.InverseTransformPoint(Anchor);
                // When folding in a player's hand the item keeps its hand and is not moved to the
                // anchor; in every other case it drops the hand and snaps to the stored pose.
                if (!grabbable.isHeld) grabbable.parentObject = null;
                if (Deployed || !grabbable.isHeld) { transform.localPosition = Anchor; transform.localEulerAngles = Rotation; }
                grabbable.isInElevator = grabbable.isInShipRoom = state.InShip;
                // A standing terminal cannot be grabbed by players or enemies, and its physics is
                // off until it folds.
                grabbable.grabbable = grabbable.grabbableToEnemies = !Deployed;
                grabbable.EnablePhysics(!Deployed);
                GetComponent<BoxCollider>().enabled = !Deployed; InteractionCollider.enabled = Deployed; BodyCollider.enabled = Deployed;
                Trigger.interactable = Deployed; Folded.SetActive(!Deployed); DeployedModel.SetActive(Deployed);
                // A folded item left in the world drops from the anchor to the floor.
                if (!Deployed && !grabbable.isHeld) grabbable.FallToGround(false, true, default(Vector3));
            }
        }
        /// <summary>
        /// Reasserts the collider half of the posture each LateUpdate, writing only on a mismatch.
        /// While deployed it also turns the root pickup collider off; when folded, the pickup
        /// collider is left as it is.
        /// </summary>
        internal void SyncColliders()
        {
            if (BodyCollider && BodyCollider.enabled != Deployed) BodyCollider.enabled = Deployed;
            if (InteractionCollider && InteractionCollider.enabled != Deployed) InteractionCollider.enabled = Deployed;
            if (Deployed) { var pickupCollider = GetComponent<BoxCollider>(); if (pickupCollider && pickupCollider.enabled) pickupCollider.enabled = false; }
        }
        /// <summary>
        /// Makes the pickup collider pass through each player's controller and collider. It acts on
        /// the frame the collider becomes enabled and then every 3 seconds while it stays enabled,
        /// looping over allPlayerScripts each time, so players present later are covered too.
        /// </summary>
        private void IgnorePlayers()
        {
            if (!pickup) pickup = GetComponent<BoxCollider>();
            var enabled = pickup && pickup.enabled;
            if (enabled && (!pickupWasEnabled || Time.time >= nextIgnoreRefresh) && StartOfRound.Instance)
            {
                nextIgnoreRefresh = Time.time + 3f;
                foreach (var player in StartOfRound.Instance.allPlayerScripts)
                    if (player)
                    {
                        if (player.thisController) Physics.IgnoreCollision(pickup, player.thisController, true);
                        // Skips playerCollider when it is the same object as thisController, which
                        // the line above already handled.
                        if (player.playerCollider && player.playerCollider != player.thisController)
                            Physics.IgnoreCollision(pickup, player.playerCollider, true);
                    }
            }
            pickupWasEnabled = enabled;
        }
        /// <summary>
        /// Clearing pickupWasEnabled makes the next check treat the collider as newly enabled,
        /// forcing an immediate refresh.
        /// </summary>
        internal void RefreshPassThrough() { pickupWasEnabled = false; IgnorePlayers(); }
        /// <summary>
        /// SyncColliders runs before IgnorePlayers so the pickup collider's enabled state is final
        /// for this frame. While deployed, the fall state is marked as landed with every target at
        /// Anchor, and the transform is reset to Anchor and Rotation, overriding any movement made
        /// earlier in the frame.
        /// </summary>
        private void LateUpdate() { SyncColliders(); IgnorePlayers();
            if (Deployed) { var grabbable = GetComponent<GrabbableObject>(); grabbable.parentObject = null; grabbable.fallTime = 1f; grabbable.hasHitGround = grabbable.reachedFloorTarget = true; grabbable.targetFloorPosition = grabbable.startFallingPosition = Anchor; transform.localPosition = Anchor; transform.localEulerAngles = Rotation; }
        }
    }

    internal static class PortableModel
    {
        /// <summary>
        /// Builds the briefcase and deployed models from resource part lists and merges each into
        /// one mesh per material. It also adds the screen anchor, standing point, interaction
        /// trigger and body collider under root, recording each on marker. Returns the briefcase's
        /// merged body-material renderer.
        /// </summary>
        internal static MeshRenderer Build(Transform root, PortableMarker marker)
        {
            // HDRP/Unlit is the fallback when HDRP/Lit is missing; with neither, the item cannot
            // be built.
            var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
            if (!shader) throw new InvalidOperationException("Portable terminal shader unavailable.");
            var body = Mat(new Color(.18f, .21f, .17f), .4f); var dark = Mat(new Color(.025f, .035f, .030f)); var metal = Mat(new Color(.42f, .46f, .39f), .65f); var red = Mat(new Color(.48f, .08f, .035f));
            // Keys must match the material names used in the part resources, because BuildParts
            // throws on any other name.
            var materials = new Dictionary<string, Material> { ["body"] = body, ["dark"] = dark, ["metal"] = metal, ["red"] = red, ["led_green"] = Unlit(new Color(.25f, 1f, .35f)), ["led_amber"] = Unlit(new Color(1f, .62f, .12f)) };
            marker.Folded = new GameObject("Briefcase model"); marker.Folded.transform.SetParent(root, false);
            var folded = marker.Folded.transform; folded.localScale = Vector3.one * 2f;
            BuildParts(folded, "PortableTerminal.folded.parts", materials);
            // Indexing with body throws KeyNotFoundException if no folded part uses the body
            // material.
            var inventoryRenderer = CombineByMaterial(folded)[body];
            marker.DeployedModel = new GameObject("Deployed field terminal"); marker.DeployedModel.transform.SetParent(root, false);
            // Both models are doubled in size, and the deployed one is also lifted 0.07 above the
            // root.
            var deployed = marker.DeployedModel.transform; deployed.localScale = Vector3.one * DisplayLayout.DeployedScale; deployed.localPosition = new Vector3(0f, .07f, 0f);
            BuildParts(deployed, "PortableTerminal.deployed.parts", materials);
            // Called before CombineByMaterial so any MeshFilter it adds under deployed is merged
            // as well.
            KeyboardModel.Build(deployed, dark);
            // An empty transform with no MeshFilter, so CombineByMaterial leaves it in place. With
            // the parent's 2x scale and 0.07 lift, it sits at (-0.07, 2.25, 0.128) in root space.
            var screenAnchor = new GameObject("Live terminal canvas anchor"); screenAnchor.transform.SetParent(deployed, false);
            screenAnchor.transform.localPosition = new Vector3(-.035f, 1.09f, .064f); marker.Screen = screenAnchor.transform;
            // The deployed model stays hidden until Apply shows it on deploy.
            CombineByMaterial(deployed); marker.DeployedModel.SetActive(false);
            var standing = new GameObject("Terminal standing position"); standing.transform.SetParent(root, false);
            // The standing point lines up with the screen in x, 1.35 in front of the root along
            // negative z and 0.075 below it; with the anchor above, x is -0.07.
            standing.transform.localPosition = new Vector3(root.InverseTransformPoint(marker.Screen.position).x, -.075f, -1.35f);
            marker.Standing = standing.transform;
            var trigger = new GameObject("Portable terminal interaction"); trigger.transform.SetParent(root, false);
            trigger.layer = LayerMask.NameToLayer("InteractableObject"); trigger.tag = "InteractTrigger";
            marker.InteractionCollider = trigger.AddComponent<BoxCollider>();
            // Starts disabled like the trigger itself, and Apply and SyncColliders enable it only
            // while deployed. Centre 2.03 and height 1.30 cover y from 1.38 to 2.68, around the
            // raised screen.
            marker.InteractionCollider.center = new Vector3(0f, 2.03f, 0f); marker.InteractionCollider.size = new Vector3(1.28f, 1.30f, .96f); marker.InteractionCollider.enabled = false;
            var bodyHost = new GameObject("Deployed terminal body"); bodyHost.transform.SetParent(root, false); bodyHost.layer = LayerMask.NameToLayer("Colliders");
            // A solid box spanning y from 0.025 to 1.775 for the standing unit, on the Colliders
            // layer and likewise off until deployed.
            marker.BodyCollider = bodyHost.AddComponent<BoxCollider>(); marker.BodyCollider.center = new Vector3(0f, .90f, 0f); marker.BodyCollider.size = new Vector3(1f, 1.75f, .8f); marker.BodyCollider.enabled = false;
            marker.Trigger = trigger.AddComponent<InteractTrigger>();
            marker.Trigger.hoverTip = marker.Trigger.disabledHoverTip = "";
            marker.Trigger.oneHandedItemAllowed = true; marker.Trigger.twoHandedItemAllowed = false;
            marker.Trigger.interactable = false; marker.Trigger.holdInteraction = false;
            marker.Trigger.onInteract = new InteractEvent(); marker.Trigger.onInteractEarly = new InteractEvent(); marker.Trigger.onInteractEarlyOtherClients = new InteractEvent();
            marker.Trigger.onStopInteract = new InteractEvent(); marker.Trigger.onCancelAnimation = new InteractEvent(); marker.Trigger.holdingInteractEvent = new InteractEventFloat();
            return inventoryRenderer;

            // LED colours go through HDRP/Unlit's _UnlitColor; if that shader is absent, it falls
            // back to Mat with the main shader.
            Material Unlit(Color c)
            {
                var unlitShader = Shader.Find("HDRP/Unlit"); if (!unlitShader) return Mat(c);
                var mat = new Material(unlitShader); if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", c);
                return mat;
            }
            // Sets whichever colour property the shader has (_BaseColor, _UnlitColor or _Color),
            // so the same call works with either fallback shader. Smoothness is fixed at 0.25.
            Material Mat(Color c, float metallic = 0f)
            {
                var mat = new Material(shader);
                foreach (var prop in new[] { "_BaseColor", "_UnlitColor", "_Color" }) if (mat.HasProperty(prop)) mat.SetColor(prop, c);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", .25f);
                return mat;
            }
        }
        /// <summary>
        /// Turns every part listed in the named resource into a primitive under parent; an unknown
        /// material key aborts with a message naming the part and the resource.
        /// </summary>
        private static void BuildParts(Transform parent, string resource, Dictionary<string, Material> materials)
        {
            foreach (var part in ModelParts.Load(resource))
            {
                Material material;
                if (!materials.TryGetValue(part.Material, out material))
                    throw new InvalidOperationException("Unknown material '" + part.Material + "' for " + part.Name + " in " + resource + ".");
                Primitive(parent, part.Shape, part.Name, part.Position, part.Rotation, part.Size, material);
            }
        }
        private static MeshRenderer Primitive(Transform parent, PrimitiveType shape, string name, Vector3 position, Vector3 rotation, Vector3 size, Material mat)
        {
            var obj = GameObject.CreatePrimitive(shape); obj.name = name; obj.transform.SetParent(parent, false);
            obj.transform.localPosition = position; obj.transform.localEulerAngles = rotation;
            // Unity's built-in cylinder is 2 units tall at scale 1, so halving y makes Size.y the
            // real height: a size y of 0.4 gives scale 0.2 and a 0.4-tall cylinder.
            obj.transform.localScale = shape == PrimitiveType.Cylinder ? new Vector3(size.x, size.y * .5f, size.z) : size;
            obj.layer = LayerMask.NameToLayer("Props");
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics in the meantime.
            var collider = obj.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
            var renderer = obj.GetComponent<MeshRenderer>(); renderer.sharedMaterial = mat; return renderer;
        }
        /// <summary>
        /// Bakes every MeshFilter under model into model-local space and merges them into one mesh
        /// per shared material on a new child. It then destroys the originals and returns the new
        /// renderer for each material. Materials match by instance, so parts sharing a dictionary
        /// entry merge together.
        /// </summary>
        private static Dictionary<Material, MeshRenderer> CombineByMaterial(Transform model)
        {
            var result = new Dictionary<Material, MeshRenderer>();
            var grouped = new Dictionary<Material, List<CombineInstance>>();
            var sources = new List<GameObject>(); var toLocal = model.worldToLocalMatrix;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // Objects lacking a renderer, mesh or material are skipped and also survive the
                // destruction pass.
                var renderer = filter.GetComponent<MeshRenderer>(); if (!renderer || !filter.sharedMesh || !renderer.sharedMaterial) continue;
                List<CombineInstance> list;
                if (!grouped.TryGetValue(renderer.sharedMaterial, out list)) list = grouped[renderer.sharedMaterial] = new List<CombineInstance>();
                // toLocal * localToWorld re-expresses each part relative to model, so the merged
                // mesh keeps the parts' layout and scale when hosted under model with an identity
                // transform.
                list.Add(new CombineInstance { mesh = filter.sharedMesh, transform = toLocal * filter.transform.localToWorldMatrix });
                sources.Add(filter.gameObject);
            }
            foreach (var pair in grouped)
            {
                // 32-bit indices allow a merged mesh with more than 65,535 vertices.
                var mesh = new Mesh(); mesh.name = model.name + " (" + pair.Key.name + ")"; mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // The two true arguments merge all parts into a single submesh and apply each
                // instance's matrix.
                mesh.CombineMeshes(pair.Value.ToArray(), true, true); mesh.RecalculateBounds();
                var host = new GameObject(mesh.name); host.transform.SetParent(model, false); host.layer = LayerMask.NameToLayer("Props");
                host.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = host.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = pair.Key; result[pair.Key] = renderer;
            }
            // The hosts were created after sources was filled, so only the originals are removed.
            // DestroyImmediate takes them out at once, and any child of a source object goes with
            // it.
            foreach (var source in sources) UnityEngine.Object.DestroyImmediate(source);
            return result;
        }
    }
}
