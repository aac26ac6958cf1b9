/*
 * Assembles the portable terminal's visuals from cube primitives under the item root. The result
 * is a folded briefcase and a deployed field terminal with legs, keyboard, screen, switch, vents
 * and antenna. The builder also creates an empty anchor for the live terminal canvas, a standing
 * point in front of the screen, and an interaction collider with an InteractTrigger. Each of these
 * is stored on the PortableMarker so Apply can toggle them. Materials come from the local Mat
 * helper, and every piece is created by Box, which strips its collider so only the grab and
 * interaction boxes collide.
 */
using System;
using UnityEngine;

namespace PortableTerminal;

internal static class PortableModel
{
    internal static MeshRenderer Build(Transform root, PortableMarker marker)
    {
        // Prefers HDRP/Lit and falls back to HDRP/Unlit. If neither shader exists, the build
        // throws.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
        if (!shader) throw new InvalidOperationException(
            "Portable terminal shader unavailable.");
        var dark = Mat(new Color(0.18f, 0.21f, 0.17f), 0.4f);
        var recess = Mat(new Color(0.025f, 0.035f, 0.03f), 0f);
        var metal = Mat(new Color(0.42f, 0.46f, 0.39f), 0.65f);
        var red = Mat(new Color(0.48f, 0.08f, 0.035f), 0f);
        var amber = Mat(new Color(0.65f, 0.37f, 0.055f), 0f);

        marker.Folded = new GameObject("Briefcase model");
        marker.Folded.transform.SetParent(root, false);
        var folded = marker.Folded.transform;
        // At scale 2, every local size below is half its rendered size. For example, the 0.49-wide
        // case renders about 0.98 wide.
        folded.localScale = Vector3.one * 2f;
        // This case body is returned as the inventory renderer.
        var inventoryRenderer = Box(folded, "Rugged briefcase", new Vector3(0, .065f, 0),
            new Vector3(.49f, .13f, .33f), dark);
        // The seam is 0.497 x 0.337 against the case's 0.49 x 0.33, so it shows as a thin dark
        // band around the lid line.
        Box(folded, "Lid seam", new Vector3(0, .072f, 0), new Vector3(.497f, .009f, .337f), recess);
        foreach (var x in new[] { -.17f, .17f })
        {
            Box(folded, "Latch", new Vector3(x, .075f, -.172f), new Vector3(.044f, .06f, .014f), metal);
            // Multiplying x by 0.45 places the mounts at plus or minus 0.0765, just inside the
            // 0.17-wide handle's ends at plus or minus 0.085.
            Box(folded, "Handle mount", new Vector3(x * .45f, .06f, -.19f), new Vector3(.024f, .025f, .055f), recess);
        }
        Box(folded, "Carry handle", new Vector3(0, .06f, -.215f), new Vector3(.17f, .025f, .024f), recess);
        foreach (var x in new[] { -.24f, .24f })
            foreach (var z in new[] { -.16f, .16f })
                Box(folded, "Corner guard", new Vector3(x, .065f, z), new Vector3(.025f, .14f, .025f), metal);

        marker.DeployedModel = new GameObject("Deployed field terminal");
        marker.DeployedModel.transform.SetParent(root, false);
        var deployed = marker.DeployedModel.transform;
        // Uses the same scale constant as DisplayLayout. All positions below are in unscaled
        // deployed units.
        deployed.localScale = Vector3.one * DisplayLayout.DeployedScale;
        deployed.localPosition = new Vector3(0, .07f, 0);

        // A freestanding case: two front and two rear folding legs, not a wall display.
        foreach (var x in new[] { -.23f, .23f })
            foreach (var z in new[] { -.16f, .16f })
            {
                // A leg of height 0.8 centered at 0.34 spans -0.06 to 0.74, which nearly meets the
                // keyboard case's underside at 0.78 - 0.055 = 0.725.
                Box(deployed, "Folding leg", new Vector3(x, .34f, z), new Vector3(.022f, .8f, .022f), metal);
                Box(deployed, "Rubber foot", new Vector3(x, -.055f, z), new Vector3(.055f, .025f, .055f), recess);
            }

        Box(deployed, "Keyboard case", new Vector3(0, .78f, 0), new Vector3(.57f, .11f, .42f), dark);
        Box(deployed, "Keyboard recess", new Vector3(0, .841f, -.055f), new Vector3(.49f, .012f, .23f), recess);
        // The keyboard keys are built with the dark recess material.
        KeyboardModel.Build(deployed, recess);

        Box(deployed, "Screen casing", new Vector3(0, 1.09f, .145f), new Vector3(.57f, .49f, .10f), dark);
        foreach (var x in new[] { -.075f, .075f })
            Box(deployed, "Top carry handle mount", new Vector3(x, 1.365f, .145f), new Vector3(.025f, .06f, .025f), recess);
        Box(deployed, "Top carry handle", new Vector3(0, 1.395f, .145f), new Vector3(.175f, .025f, .025f), recess);
        Box(deployed, "Screen bezel", new Vector3(-.035f, 1.09f, .087f), new Vector3(.44f, .37f, .018f), recess);
        // The glass is 0.39 x 0.32, the area DisplayLayout.Fit scales content into.
        Box(deployed, "Monitor glass", new Vector3(-.035f, 1.09f, .075f), new Vector3(.39f, .32f, .008f), recess);
        var anchor = new GameObject("Live terminal canvas anchor");
        anchor.transform.SetParent(deployed, false);
        // The glass's front face sits at 0.075 - 0.004 = 0.071. The anchor at 0.064 places the
        // canvas just in front of it, on the negative-z side where the standing position is.
        anchor.transform.localPosition = new Vector3(-.035f, 1.09f, .064f);
        marker.Screen = anchor.transform;
        Box(deployed, "Red power switch", new Vector3(.237f, 1.22f, .08f), new Vector3(.035f, .06f, .022f), red);
        for (var i = 0; i < 7; i++)
            Box(deployed, "Vent", new Vector3(.237f, 1.1f - i * .023f, .083f), new Vector3(.028f, .008f, .014f), recess);
        Box(deployed, "Antenna base", new Vector3(.23f, 1.35f, .16f), new Vector3(.035f, .05f, .035f), recess);
        Box(deployed, "Antenna", new Vector3(.23f, 1.5f, .16f), new Vector3(.007f, .28f, .007f), metal);
        // The deployed model starts hidden; PortableMarker.Apply shows it once the item is
        // deployed.
        marker.DeployedModel.SetActive(false);

        var standing = new GameObject("Terminal standing position");
        standing.transform.SetParent(root, false);
        // Converting the anchor's world position back into root space includes the deployed scale,
        // so the player stands centered on the screen: -0.035 times 2 gives -0.07.
        var screenX = root.InverseTransformPoint(marker.Screen.position).x;
        standing.transform.localPosition = new Vector3(screenX, -.075f, -1.35f);
        marker.Standing = standing.transform;
        var interaction = new GameObject("Portable terminal interaction");
        interaction.transform.SetParent(root, false);
        interaction.layer = LayerMask.NameToLayer("InteractableObject");
        interaction.tag = "InteractTrigger";
        marker.InteractionCollider = interaction.AddComponent<BoxCollider>();
        // In root space the deployed model sits at 0.07 with scale 2. The keyboard top lands near
        // 1.69 and the screen center near 2.25, and this box spans 1.38 to 2.68 to cover both.
        marker.InteractionCollider.center = new Vector3(0, 2.03f, 0);
        marker.InteractionCollider.size = new Vector3(1.28f, 1.3f, 0.96f);
        // The collider stays disabled until Apply deploys the item.
        marker.InteractionCollider.enabled = false;

        var trigger = interaction.AddComponent<InteractTrigger>();
        marker.Trigger = trigger;
        trigger.hoverTip = "Tap interact to use the terminal. Hold to pick up";
        trigger.disabledHoverTip = "Terminal in use";
        trigger.oneHandedItemAllowed = true;
        // A player holding a one-handed item can still use the trigger; a player holding a
        // two-handed item cannot.
        trigger.twoHandedItemAllowed = false;
        trigger.interactable = false;
        trigger.holdInteraction = false;
        // InteractTrigger invokes these events; leaving them null would break interaction.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        return inventoryRenderer;

        // Sets the color on each listed property that the shader has. Metallic and smoothness are
        // set only where the shader exposes them.
        Material Mat(Color c, float metallic = 0f)
        {
            var mat = new Material(shader);
            // HDRP/Lit exposes _BaseColor; HDRP/Unlit uses _UnlitColor.
            var names = new[] { "_BaseColor", "_UnlitColor", "_Color" };
            foreach (var name in names) if (mat.HasProperty(name)) mat.SetColor(name, c);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
            return mat;
        }
    }

    /// <summary>
    /// Creates one named cube under the parent with the given local position and scale. It puts the
    /// cube on the Props layer, removes its collider and returns its renderer.
    /// </summary>
    private static MeshRenderer Box(Transform parent, string name, Vector3 position,
        Vector3 scale, Material mat)
    {
        var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
        piece.name = name;
        // Passing false to SetParent keeps the local values set next, instead of preserving a
        // world pose.
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = scale;
        piece.layer = LayerMask.NameToLayer("Props");
        var collider = piece.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so the collider is disabled first to
        // keep it out of physics in the meantime.
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
        var renderer = piece.GetComponent<MeshRenderer>();
        // sharedMaterial lets every piece built with one Mat result share that single material
        // instance.
        renderer.sharedMaterial = mat;
        return renderer;
    }
}
