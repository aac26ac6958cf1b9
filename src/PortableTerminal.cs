/*
 * Adds a portable terminal item to the game through Harmony patches, some helpers and a
 * saved-state format. The patches stop the game's own handling of marked items: the item's
 * activate press deploys it, interaction with its triggers is gated, and a carried, undeployed
 * item is posed by the hand after the game places it. DeviceState packs the item's deploy flags
 * and pose into a fixed binary record and checks that record when reading it back. KeyboardModel
 * and ModelParts build geometry from embedded resources. DisplayBinding moves the ship terminal's
 * canvas onto a world-space mount and returns every changed setting when disposed. LoadPatch
 * unpacks the deploy flag and yaw from the game's save integer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace PortableTerminal
{
    /// <summary>
    /// Fixed-size binary record of one device's deploy flags and pose; Encode and Decode must keep
    /// the same field order.
    /// </summary>
    internal sealed class DeviceState
    {
        /// <summary>
        /// 8 bytes for the ulong Id, 4 for the uint Revision, 1 for each bool and 4 for each of the
        /// six floats: 8 + 4 + 2 + 24 = 38.
        /// </summary>
        internal const int Size = 38;
        internal ulong Id;
        internal uint Revision;
        internal bool Deployed;
        internal bool InShip;
        internal float X, Y, Z, Pitch, Yaw, Roll;

        /// <summary>
        /// BinaryWriter writes little-endian values and each bool as a single 0 or 1 byte, so the
        /// array is exactly Size bytes long.
        /// </summary>
        internal byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream(Size))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Id);
                writer.Write(Revision);
                writer.Write(Deployed);
                writer.Write(InShip);
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
                writer.Write(Pitch);
                writer.Write(Yaw);
                writer.Write(Roll);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The bytes must not be null, because Length is read before any other check. State is
        /// assigned even when false is returned, so callers must check the result before using its
        /// fields.
        /// </summary>
        internal static bool Decode(byte[] bytes, out DeviceState state)
        {
            state = new DeviceState();
            if (bytes.Length != Size)
            {
                return false;
            }
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                state.Id = reader.ReadUInt64();
                state.Revision = reader.ReadUInt32();
                // The flags are read as raw bytes rather than with ReadBoolean, so any value other
                // than 0 or 1 can be rejected instead of being read as true.
                byte deployed = reader.ReadByte();
                byte inShip = reader.ReadByte();
                if (deployed > 1 || inShip > 1)
                {
                    return false;
                }
                state.Deployed = deployed == 1;
                state.InShip = inShip == 1;
                state.X = reader.ReadSingle();
                state.Y = reader.ReadSingle();
                state.Z = reader.ReadSingle();
                state.Pitch = reader.ReadSingle();
                state.Yaw = reader.ReadSingle();
                state.Roll = reader.ReadSingle();
                // Checking runs only after all six floats are read, so one NaN or infinite
                // coordinate rejects the whole record.
                foreach (float value in new[] { state.X, state.Y, state.Z, state.Pitch, state.Yaw, state.Roll })
                {
                    if (float.IsNaN(value) || float.IsInfinity(value))
                    {
                        return false;
                    }
                }
                // A record with Revision 0 is rejected even if everything else is valid, so every
                // accepted record has Revision 1 or higher.
                return state.Revision > 0;
            }
        }
    }

    /// <summary>
    /// Turns signed 16-bit little-endian PCM bytes into floats in the range -1 up to just below 1.
    /// </summary>
    internal static class PcmSamples
    {
        internal static float[] Decode(byte[] pcm)
        {
            // Each sample takes two bytes, so an odd length would leave half a sample.
            if (pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0)
            {
                throw new ArgumentException("Expected nonempty 16-bit PCM audio.");
            }
            float[] samples = new float[pcm.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // The low byte comes first and the cast to short makes the high bit the sign.
                // Bytes 00 80 give -32768, which becomes -1.0, and bytes FF 7F give 32767, which
                // becomes about 0.99997.
                samples[i] = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768f;
            }
            return samples;
        }
    }

    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    internal static class InteractionPatch
    {
        /// <summary>
        /// The prefix runs ahead of other prefixes, and returning false skips the game's Interact.
        /// Triggers under a PortableMarker follow AllowProxyInteraction. Every other trigger is
        /// blocked only when the bridge reports it as a locked ship trigger.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(InteractTrigger __instance)
        {
            Plugin plugin = Plugin.Instance;
            if (__instance.GetComponentInParent<PortableMarker>())
            {
                return plugin.AllowProxyInteraction;
            }
            return !plugin.Bridge.IsLockedShipTrigger(__instance);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
    internal static class DeployPatch
    {
        /// <summary>
        /// For marked items the game's ItemActivate never runs. Only the press, with buttonDown
        /// true, deploys, and the release is swallowed.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(GrabbableObject __instance, bool buttonDown)
        {
            if (!__instance.GetComponent<PortableMarker>())
            {
                return true;
            }
            if (buttonDown)
            {
                Plugin.Instance.DeployHeld(__instance);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
    internal static class CarryPose
    {
        /// <summary>
        /// Grip point in the item's own local space. Placement puts this point, not the item's
        /// origin, at the hand.
        /// </summary>
        static readonly Vector3 Handle = new Vector3(0f, .12f, -.43f);

        /// <summary>
        /// Runs after the game's own held placement in LateUpdate and overrides it. This happens
        /// only while the item is in hand, not pocketed, has a holder and parent, and is not
        /// deployed.
        /// </summary>
        [HarmonyPostfix]
        static void AfterHeldPlacement(GrabbableObject __instance)
        {
            if (!__instance.isHeld || __instance.isPocketed || !__instance.playerHeldBy || !__instance.parentObject)
            {
                return;
            }
            PortableMarker marker = __instance.GetComponent<PortableMarker>();
            if (!marker || marker.Deployed)
            {
                return;
            }
            Transform transform = __instance.transform;
            // Only the holder's body yaw is used, plus 90 degrees. Multiplying in this order
            // applies the 90-degree pitch about the item's local X first and then the yaw, so the
            // device does not tilt when the player looks up or down.
            transform.rotation = Quaternion.Euler(0f, __instance.playerHeldBy.transform.eulerAngles.y + 90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
            // TransformVector applies the new rotation and scale but not translation. Subtracting
            // it puts the local Handle point exactly on parentObject. The rotation must be set
            // first because this line reads it.
            transform.position = __instance.parentObject.position - transform.TransformVector(Handle);
        }
    }

    internal static class KeyboardModel
    {
        /// <summary>
        /// Builds two children under parent from the embedded keyboard image: one mesh of raised
        /// key boxes drawn with the sides material, and one textured mesh with the base plate and
        /// key tops. Texture pixel coordinates are mapped into the parent's local space.
        /// </summary>
        internal static void Build(Transform parent, Material sides)
        {
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("PortableTerminal.keyboard.png"))
            {
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked, so reading repeats until the
                // buffer is full. A zero return before then means the resource is truncated.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                    {
                        throw new InvalidOperationException("Incomplete keyboard resource.");
                    }
                    offset += read;
                }
                // The 2x2 size is a placeholder. LoadImage resizes the texture to the image's real
                // dimensions.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes))
                {
                    throw new InvalidOperationException("Could not load keyboard texture.");
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                // Clamp stops the edge pixels from wrapping, and point filtering keeps the
                // lettering pixels sharp.
                texture.filterMode = FilterMode.Point;
                // A new material on the sides shader works under the same render pipeline.
                // Whichever color properties that shader has are set to white so the texture is
                // not tinted.
                Material material = new Material(sides.shader);
                foreach (string color in new[] { "_BaseColor", "_UnlitColor", "_Color" })
                {
                    if (material.HasProperty(color))
                    {
                        material.SetColor(color, Color.white);
                    }
                }
                // The texture goes into the first texture slot the shader has, falling back to
                // mainTexture.
                if (material.HasProperty("_BaseColorMap"))
                {
                    material.SetTexture("_BaseColorMap", texture);
                }
                else if (material.HasProperty("_UnlitColorMap"))
                {
                    material.SetTexture("_UnlitColorMap", texture);
                }
                else
                {
                    material.mainTexture = texture;
                }
                if (material.HasProperty("_Smoothness"))
                {
                    material.SetFloat("_Smoothness", .15f);
                }
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

                List<Vector3> vertices = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<int> triangles = new List<int>();
                float width = texture.width;
                float height = texture.height;
                // Width always spans 0.5 local units, so depth keeps the image's aspect ratio. For
                // example, a 640 by 256 image gives a depth of 0.2.
                float depth = .5f * height / width;
                // The primitive is created only to borrow its unit cube mesh. Destroying the
                // GameObject leaves the shared built-in mesh in place for the key instances.
                GameObject cubeObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Mesh cube = cubeObject.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(cubeObject);
                List<CombineInstance> keys = new List<CombineInstance>();

                // Pixel x from 0 to width maps to local x from -0.25 to 0.25. Pixel y grows
                // downward, so y 0 maps to z = -0.055 + depth/2 and y = height maps to -0.055 -
                // depth/2. The centre pixel lands at x 0, z -0.055.
                Func<float, float, float, Vector3> point = delegate(float x, float y, float elevation)
                {
                    return new Vector3((x / width - .5f) * .5f, elevation, -.055f + (.5f - y / height) * depth);
                };
                // V is flipped because texture coordinates start at the bottom while pixel y
                // starts at the top. Both triangles share the same winding, so RecalculateNormals
                // points every quad the same way.
                Action<float, float, float, float, float> quad = delegate(float x0, float y0, float x1, float y1, float elevation)
                {
                    int start = vertices.Count;
                    vertices.Add(point(x0, y0, elevation));
                    vertices.Add(point(x1, y0, elevation));
                    vertices.Add(point(x0, y1, elevation));
                    vertices.Add(point(x1, y1, elevation));
                    uv.Add(new Vector2(x0 / width, 1 - y0 / height));
                    uv.Add(new Vector2(x1 / width, 1 - y0 / height));
                    uv.Add(new Vector2(x0 / width, 1 - y1 / height));
                    uv.Add(new Vector2(x1 / width, 1 - y1 / height));
                    triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1, start + 3 });
                };
                // Edges holds left and right pixel pairs, so its length must be even. Each pair
                // becomes one key: a unit cube scaled to 0.008 high and centred at 0.852, which
                // spans 0.848 to 0.856. Its textured top is placed at 0.8561, just above the box
                // top, so the two surfaces do not overlap.
                Action<float, float, float[]> row = delegate(float y0, float y1, float[] edges)
                {
                    for (int i = 0; i < edges.Length; i += 2)
                    {
                        float x0 = edges[i], x1 = edges[i + 1];
                        keys.Add(new CombineInstance
                        {
                            mesh = cube,
                            transform = Matrix4x4.TRS(point((x0 + x1) * .5f, (y0 + y1) * .5f, .852f), Quaternion.identity, new Vector3((x1 - x0) / width * .5f, .008f, (y1 - y0) / height * depth))
                        });
                        quad(x0, y0, x1, y1, .8561f);
                    }
                };

                // The base plate sits at 0.848, the same height as the bottoms of the key boxes.
                quad(0, 0, width, height, .848f);
                // Each row gives the top and bottom pixel rows of its keys, then their edge pairs.
                // This row's 26 values make 13 keys.
                row(15f, 46f, new[] { 16f, 46f, 62f, 89f, 105f, 131f, 148f, 175f, 191f, 217f, 234f, 260f, 277f, 304f, 320f, 346f, 363f, 390f, 406f, 432f, 449f, 476f, 492f, 518f, 534f, 602f });
                row(60f, 90f, new[] { 16f, 60f, 77f, 104f, 120f, 147f, 164f, 190f, 207f, 234f, 251f, 278f, 294f, 321f, 338f, 365f, 381f, 408f, 425f, 452f, 468f, 495f, 512f, 539f, 556f, 601f });
                row(106f, 135f, new[] { 16f, 85f, 102f, 129f, 146f, 173f, 190f, 217f, 234f, 261f, 278f, 305f, 322f, 349f, 366f, 393f, 410f, 437f, 454f, 481f, 498f, 525f, 542f, 600f });
                row(151f, 180f, new[] { 16f, 107f, 124f, 151f, 168f, 195f, 212f, 239f, 256f, 283f, 300f, 327f, 344f, 371f, 388f, 415f, 432f, 459f, 476f, 600f });
                row(196f, 225f, new[] { 16f, 60f, 77f, 104f, 122f, 151f, 170f, 396f, 405f, 432f, 449f, 479f, 496f, 523f, 540f, 564f, 582f, 602f });

                Mesh combined = new Mesh();
                combined.name = "Ship keyboard raised keys";
                // Merging submeshes and applying each instance's matrix bakes every key into one
                // mesh with a single submesh.
                combined.CombineMeshes(keys.ToArray(), true, true);
                combined.RecalculateBounds();
                GameObject keysObject = new GameObject("Ship-style raised keys");
                keysObject.transform.SetParent(parent, false);
                keysObject.layer = LayerMask.NameToLayer("Props");
                keysObject.AddComponent<MeshFilter>().sharedMesh = combined;
                keysObject.AddComponent<MeshRenderer>().sharedMaterial = sides;

                Mesh quadMesh = new Mesh();
                quadMesh.name = "Ship keyboard lettering and key tops";
                quadMesh.SetVertices(vertices);
                quadMesh.SetUVs(0, uv);
                quadMesh.SetTriangles(triangles, 0);
                quadMesh.RecalculateNormals();
                quadMesh.RecalculateBounds();
                GameObject quadsObject = new GameObject("Ship-style keyboard surface");
                quadsObject.transform.SetParent(parent, false);
                quadsObject.layer = LayerMask.NameToLayer("Props");
                quadsObject.AddComponent<MeshFilter>().sharedMesh = quadMesh;
                quadsObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
    }

    internal static class ModelParts
    {
        internal sealed class Part
        {
            internal PrimitiveType Shape;
            internal string Material = "", Name = "";
            internal Vector3 Position, Size, Rotation;
        }

        /// <summary>
        /// Each non-blank line that does not start with # must contain: shape, material, nine
        /// invariant-culture floats (position, size and rotation) and a name. For example, "box
        /// metal 0 0 0 1 1 1 0 0 0 Front panel" gives a cube named "Front panel". Splitting
        /// collapses repeated spaces, so the name is rejoined from column 11 with single spaces.
        /// </summary>
        internal static List<Part> Load(string resource)
        {
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException($"Model parts resource {resource} is missing."))
            using (StreamReader reader = new StreamReader(stream))
            {
                List<Part> parts = new List<Part>();
                string line;
                // Number counts skipped lines too, so error messages give the line's real position
                // in the resource.
                int number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    number++;
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string[] columns = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Twelve columns is the minimum, which guarantees at least one word of name.
                    if (columns.Length < 12)
                    {
                        throw new FormatException($"{resource} line {number}: expected 12 columns.");
                    }
                    float[] values = new float[9];
                    for (int i = 0; i < 9; i++)
                    {
                        values[i] = float.Parse(columns[i + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    parts.Add(new Part
                    {
                        Shape = columns[0] == "box" ? PrimitiveType.Cube : columns[0] == "cyl" ? PrimitiveType.Cylinder : columns[0] == "sphere" ? PrimitiveType.Sphere : throw new FormatException($"{resource} line {number}: unknown shape '{columns[0]}'."),
                        Material = columns[1],
                        Position = new Vector3(values[0], values[1], values[2]),
                        Size = new Vector3(values[3], values[4], values[5]),
                        Rotation = new Vector3(values[6], values[7], values[8]),
                        Name = string.Join(" ", columns, 11, columns.Length - 11)
                    });
                }
                return parts;
            }
        }
    }

    /// <summary>
    /// Borrows the ship terminal's canvas. The constructor records every setting that Attach
    /// changes. Attach is called once, LateTick each frame and Dispose once to put everything back.
    /// </summary>
    internal sealed class DisplayBinding : IDisposable
    {
        private readonly Canvas canvas;
        private readonly Terminal sourceTerminal;
        private GameObject mount;
        private readonly TMPro.TMP_InputField input;
        private readonly Transform screen;
        private readonly RectTransform rect;
        private readonly Transform parent;
        private readonly Vector3 position;
        private readonly Vector3 scale;
        private readonly Quaternion rotation;
        private readonly Vector2 anchorMin, anchorMax, pivot, size;
        private readonly RenderMode mode;
        private readonly Camera camera;
        private readonly Camera view;
        private readonly bool active;
        private readonly bool canvasEnabled;
        private readonly bool interactable;
        private readonly bool readOnly;
        private readonly Animator animator;
        private readonly bool animatorEnabled;
        private readonly CanvasGroup group;
        private readonly float alpha;
        private readonly bool groupInteractable;
        private readonly bool groupBlocks;
        /// <summary>
        /// Original layer of every transform under the canvas, recorded at construction so Dispose
        /// can restore it.
        /// </summary>
        private readonly Dictionary<Transform, int> layers = new Dictionary<Transform, int>();
        private readonly int originalLayer;
        private readonly GameObject selected;
        private bool disposed;
        private int layerFrames;
        /// <summary>
        /// Focus is applied again on the first two LateTicks after Attach.
        /// </summary>
        private int focusFrames = 2;
        private readonly List<Transform> children = new List<Transform>();

        internal DisplayBinding(Terminal terminal, Transform target, Camera view)
        {
            sourceTerminal = terminal;
            canvas = terminal.terminalUIScreen;
            input = terminal.screenText;
            if (!canvas || !input)
            {
                throw new InvalidOperationException("Ship terminal UI or input field is unavailable.");
            }
            screen = target;
            this.view = view;
            rect = (RectTransform)canvas.transform;
            parent = rect.parent;
            position = rect.localPosition;
            rotation = rect.localRotation;
            scale = rect.localScale;
            anchorMin = rect.anchorMin;
            anchorMax = rect.anchorMax;
            pivot = rect.pivot;
            size = rect.sizeDelta;
            mode = canvas.renderMode;
            camera = canvas.worldCamera;
            active = canvas.gameObject.activeSelf;
            canvasEnabled = canvas.enabled;
            interactable = input.interactable;
            readOnly = input.readOnly;
            animator = terminal.terminalUIAnimator;
            animatorEnabled = animator && animator.enabled;
            group = canvas.GetComponent<CanvasGroup>();
            if (group)
            {
                alpha = group.alpha;
                groupInteractable = group.interactable;
                groupBlocks = group.blocksRaycasts;
            }
            originalLayer = canvas.gameObject.layer;
            // The prior selection is kept so Dispose can restore it. It is dropped when it was the
            // borrowed input itself.
            selected = UnityEngine.EventSystems.EventSystem.current ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected == input.gameObject)
            {
                selected = null;
            }
            // Passing true includes inactive children, so hidden parts also get their layers
            // recorded.
            foreach (Transform child in canvas.GetComponentsInChildren<Transform>(true))
            {
                layers[child] = child.gameObject.layer;
            }
        }

        internal void Attach()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("DisplayBinding");
            }
            try
            {
                canvas.gameObject.SetActive(true);
                canvas.enabled = true;
                // Forcing a canvas update first makes the rect size current. The 640 by 480
                // minimum covers a rect that reports a smaller or zero size.
                Canvas.ForceUpdateCanvases();
                float width = Mathf.Max(rect.rect.width, 640f);
                float height = Mathf.Max(rect.rect.height, 480f);
                if (animator)
                {
                    // The animator is switched off so it cannot drive the canvas settings that are
                    // set below.
                    animator.enabled = false;
                }

                mount = new GameObject("Portable terminal display mount");
                // The mount, and the canvas placed under it, survive scene loads until Dispose
                // destroys the mount.
                UnityEngine.Object.DontDestroyOnLoad(mount);
                // The mount is placed before reparenting, because SetParent with false keeps the
                // local values, which are then relative to the already positioned mount.
                FollowScreen();
                rect.SetParent(mount.transform, false);
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.worldCamera = view;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
                rect.sizeDelta = new Vector2(width, height);
                // For 640 by 480, the scale is min(0.39/640, 0.32/480), which is about 0.000609.
                // The canvas then covers about 0.39 by 0.29 mount units.
                rect.localScale = Vector3.one * DisplayLayout.Fit(width, height);
                rect.localPosition = Vector3.zero;
                rect.localRotation = Quaternion.identity;
                if (group)
                {
                    group.alpha = 1;
                    group.interactable = group.blocksRaycasts = true;
                }
                input.interactable = true;
                input.readOnly = false;
                MoveLayers();
                Focus();
            }
            catch
            {
                // On any failure the partial changes are undone through Dispose and the exception
                // is rethrown. The binding cannot be attached again after that.
                Dispose();
                throw;
            }
        }

        private void FollowScreen()
        {
            if (mount && screen)
            {
                mount.transform.position = screen.position;
                mount.transform.rotation = screen.rotation;
                mount.transform.localScale = screen.lossyScale;
            }
        }

        private void MoveLayers()
        {
            int props = LayerMask.NameToLayer("Props");
            // This list overload refills children each call, so the list can be reused without
            // growing.
            canvas.GetComponentsInChildren(true, children);
            foreach (Transform child in children)
            {
                // Children added after construction had no recorded layer, so they are given the
                // canvas's original layer on restore.
                if (!layers.ContainsKey(child))
                {
                    layers[child] = originalLayer;
                }
                child.gameObject.layer = props;
            }
        }

        private void Focus()
        {
            if (UnityEngine.EventSystems.EventSystem.current)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(input.gameObject);
            }
            input.Select();
            input.ActivateInputField();
            // The caret moves to the end so typing continues after the existing text.
            input.caretPosition = input.text.Length;
        }

        internal void LateTick()
        {
            if (disposed || !canvas || !screen)
            {
                return;
            }
            // The mount tracks the screen every frame, and the rect is pinned back to the mount's
            // origin in case anything moved it.
            FollowScreen();
            rect.localPosition = Vector3.zero;
            rect.localRotation = Quaternion.identity;
            // Every tenth tick the layers are applied again, which moves any newly created
            // children to Props.
            if (++layerFrames >= 10)
            {
                layerFrames = 0;
                MoveLayers();
            }
            // The post-decrement makes Focus run when the counter is 2 and when it is 1, so
            // exactly two ticks.
            if (focusFrames-- > 0)
            {
                Focus();
            }
        }

        /// <summary>
        /// Calling Dispose again does nothing. If the canvas is gone, only the mount is removed. If
        /// the terminal is gone, the canvas is destroyed with the mount because there is nothing to
        /// return it to. Otherwise every recorded setting is restored.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (!canvas)
            {
                if (mount)
                {
                    UnityEngine.Object.Destroy(mount);
                }
                return;
            }
            if (!sourceTerminal)
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
                if (mount)
                {
                    UnityEngine.Object.Destroy(mount);
                }
                return;
            }
            input.DeactivateInputField();
            input.interactable = interactable;
            input.readOnly = readOnly;
            // Reparenting comes first because the anchors, position, rotation and scale that
            // follow are all relative to the parent.
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.localPosition = position;
            rect.localRotation = rotation;
            rect.localScale = scale;
            canvas.renderMode = mode;
            canvas.worldCamera = camera;
            canvas.enabled = canvasEnabled;
            foreach (KeyValuePair<Transform, int> pair in layers)
            {
                if (pair.Key)
                {
                    pair.Key.gameObject.layer = pair.Value;
                }
            }
            if (group)
            {
                group.alpha = alpha;
                group.interactable = groupInteractable;
                group.blocksRaycasts = groupBlocks;
            }
            if (animator)
            {
                animator.enabled = animatorEnabled;
            }
            canvas.gameObject.SetActive(active);
            if (mount)
            {
                UnityEngine.Object.Destroy(mount);
            }
            if (UnityEngine.EventSystems.EventSystem.current)
            {
                // The earlier selection is restored only if it is still active in the hierarchy.
                // Otherwise the selection is cleared.
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(selected && selected.activeInHierarchy ? selected : null);
            }
        }
    }

    internal static class DisplayLayout
    {
        internal const float DeployedScale = 2f;

        /// <summary>
        /// Returns one uniform scale that fits width by height units inside 0.39 by 0.32 while
        /// keeping the aspect ratio. Sizes that are zero, negative, NaN or infinite throw.
        /// </summary>
        internal static float Fit(float width, float height)
        {
            if (width <= 0 || height <= 0 || float.IsNaN(width) || float.IsNaN(height) || float.IsInfinity(width) || float.IsInfinity(height))
            {
                throw new ArgumentOutOfRangeException();
            }
            return Math.Min(.39f / width, .32f / height);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "EnablePhysics")]
    internal static class PhysicsPatch
    {
        /// <summary>
        /// Runs after the game's EnablePhysics, so the marker's collider and pass-through updates
        /// happen after the game's own physics changes.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(GrabbableObject __instance)
        {
            PortableMarker marker = __instance.GetComponent<PortableMarker>();
            if (marker)
            {
                marker.SyncColliders();
                marker.RefreshPassThrough();
            }
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "LoadItemSaveData")]
    internal static class LoadPatch
    {
        [HarmonyPostfix]
        static void Postfix(GrabbableObject __instance, int saveData)
        {
            PortableMarker marker = __instance.GetComponent<PortableMarker>();
            if (marker)
            {
                marker.RestoreDeployed = (saveData & 1) == 1;
                // The yaw is reduced modulo 360. Without bit 1 it is null rather than 0, so a
                // stored yaw of zero can be told apart from no yaw at all.
                marker.RestoreYaw = (saveData & 2) == 2 ? (saveData >> 2) % 360 : null;
            }
        }
    }
}
