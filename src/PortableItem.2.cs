/*
 * Builds the portable terminal's shop item entirely at runtime, reaching LethalLib through
 * reflection. It creates a network prefab and gives it a hash derived from its name. It then adds
 * physics, audio, the PortableMarker and the procedural model, fills in an Item definition and
 * wraps everything in a PhysicsProp. Finally it registers the item with the shop at 250 credits.
 * The model must be built before the definition is finished, because the trigger's hover icons are
 * set on the Trigger that PortableModel.Build creates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace PortableTerminal;

internal static class PortableItem
{
    /// <summary>
    /// Stays null until Register has run.
    /// </summary>
    internal static Item? Definition;

    internal static void Register()
    {
        const string prefabName = "fenvalio.portableterminal.Case.v1";
        // The plugin registry indexer throws if LethalLib is not loaded. Its types are then found
        // through that plugin's assembly rather than by direct reference.
        var assembly = BepInEx.Bootstrap.Chainloader.PluginInfos["evaisa.lethallib"].Instance.GetType().Assembly;
        var prefab = (GameObject)assembly.GetType("LethalLib.Modules.NetworkPrefabs")!
            .GetMethod("CreateNetworkPrefab", new[] { typeof(string) })!.Invoke(null, new object[] { prefabName });
        // An xor-then-multiply hash over the name's characters is deterministic. Every game
        // instance that runs this code therefore assigns the same GlobalObjectIdHash, which
        // Netcode uses to match network prefabs.
        uint hash = 2166136261;
        foreach (var ch in prefabName) hash = (hash ^ ch) * 16777619;
        // The field is found by reflection across public and non-public instance fields and
        // written directly on the prefab's NetworkObject.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(prefab.GetComponent<NetworkObject>(), hash);
        prefab.tag = "PhysicsProp";
        prefab.layer = LayerMask.NameToLayer("Props");
        var body = prefab.AddComponent<Rigidbody>();
        // Starts kinematic and without gravity. PortableMarker.Apply later toggles physics through
        // EnablePhysics.
        body.isKinematic = true;
        body.useGravity = false;
        body.mass = 0.4f;
        var grabCollider = prefab.AddComponent<BoxCollider>();
        // The folded model is scaled by 2, so its 0.49 x 0.13 x 0.33 case measures about 0.98 x
        // 0.26 x 0.66 with its center at 0.13. This grab box is slightly larger around it.
        grabCollider.center = new Vector3(0, 0.13f, 0);
        grabCollider.size = new Vector3(1.0f, 0.3f, 0.68f);
        prefab.AddComponent<AudioSource>().playOnAwake = false;

        var marker = prefab.AddComponent<PortableMarker>();
        // Build fills the marker's model, trigger and anchor fields and returns the briefcase body
        // renderer, which becomes mainObjectRenderer below.
        var inventoryRenderer = PortableModel.Build(prefab.transform, marker);

        Definition = ScriptableObject.CreateInstance<Item>();
        Definition.name = "RocketPortableItem";
        Definition.itemName = "Portable terminal";
        Definition.itemId = 847292;
        Definition.spawnPrefab = prefab;
        Definition.creditsWorth = 250;
        Definition.weight = 1.1f;
        Definition.isScrap = false;
        Definition.twoHanded = Definition.twoHandedAnimation = false;
        Definition.canBeGrabbedBeforeGameStart = true;
        Definition.disallowUtilitySlot = false;
        // Enables the per-item save value that SavePatch and LoadPatch replace with the deployed
        // flag.
        Definition.saveItemVariable = true;
        Definition.requiresBattery = false;
        Definition.highestSalePercentage = 0;
        Definition.syncGrabFunction = Definition.syncDiscardFunction = true;
        Definition.throwAnim = Definition.grabAnim =
            Definition.useAnim = Definition.pocketAnim = "";
        Definition.grabAnimationTime = 0f;
        Definition.toolTips = new[] { "Deploy terminal: [LMB]" };
        Definition.spawnPositionTypes = new List<ItemGroup>();
        Definition.meshVariants = Array.Empty<Mesh>();
        Definition.materialVariants = Array.Empty<Material>();
        Definition.clinkAudios = Array.Empty<AudioClip>();
        Definition.positionOffset = new Vector3(0.05f, -0.03f, -0.05f);
        Definition.rotationOffset = new Vector3(0f, 0f, -90f);
        Definition.restingRotation = Vector3.zero;
        Definition.verticalOffset = 0.015f;
        Definition.allowDroppingAheadOfPlayer = true;
        Definition.itemIcon = LoadIcon();
        // Trigger is assigned inside PortableModel.Build, so this line depends on Build having run
        // above.
        marker.Trigger.hoverIcon = marker.Trigger.disabledHoverIcon = Definition.itemIcon;

        var prop = prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = Definition;
        prop.grabbable = prop.grabbableToEnemies = true;
        prop.mainObjectRenderer = inventoryRenderer;
        prop.propBody = body;
        // Only the root grab box is listed; Box removes the colliders from every model piece.
        prop.propColliders = new Collider[] { grabCollider };
        prop.originalScale = Vector3.one;
        prop.useCooldown = 0.1f;

        // The same reflection route registers the definition as a shop item at a price of 250.
        assembly.GetType("LethalLib.Modules.Items")!.GetMethod(
                "RegisterShopItem", new[] { typeof(Item), typeof(int) })!
            .Invoke(null, new object[] { Definition, 250 });
    }

    private static Sprite LoadIcon()
    {
        // Reads the embedded icon PNG in full. A missing resource fails at the null-forgiving
        // access.
        using var resource = typeof(Plugin).Assembly
            .GetManifestResourceStream("PortableTerminal.icon.png")!;
        var data = new byte[resource.Length];
        // Stream.Read may return fewer bytes than asked, so this loops until the buffer is full. A
        // zero-byte read before that point means the resource is truncated.
        for (var offset = 0; offset < data.Length;)
        {
            var read = resource.Read(data, offset, data.Length - offset);
            if (read == 0)
                throw new InvalidOperationException(
                    "Incomplete portable terminal icon resource.");
            offset += read;
        }
        // The 2x2 texture is a placeholder that LoadImage resizes to the PNG's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, data))
            throw new InvalidOperationException(
                "Could not load portable terminal icon.");
        // The sprite covers the whole texture, is pivoted at its center and uses 256 pixels per
        // unit.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 256f);
    }
}
