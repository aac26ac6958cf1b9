/*
 * Lends the ship terminal's canvas to a world-space mount that tracks another screen. The
 * constructor snapshots every canvas, input, group, animator, layer and selection value it will
 * change. Attach applies the new placement. LateTick must be called each frame to keep the mount
 * on the screen and the focus on the input. Dispose, which can run only once, writes the snapshot
 * back.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PortableTerminal {
    // Moves the game terminal canvas onto a mount that follows the given screen,
    // then returns every object, layer and option to its prior owner.
    internal sealed class DisplayBinding : IDisposable {
        readonly Canvas canvas;
        readonly Terminal sourceTerminal;
        GameObject mount;
        readonly TMP_InputField input;
        readonly Transform screen;
        readonly RectTransform rect;
        readonly Transform parent;
        /// <summary>
        /// Holds each canvas descendant's layer as captured at construction, so Dispose can restore
        /// layers after MoveLayers overwrites them.
        /// </summary>
        readonly Dictionary<Transform, int> layers = new Dictionary<Transform, int>();
        readonly Vector3 position, scale;
        readonly Quaternion rotation;
        readonly Vector2 anchorMin, anchorMax, pivot, size;
        readonly RenderMode mode;
        readonly Camera camera, view;
        readonly bool active, canvasEnabled, interactable, readOnly, animatorEnabled, groupInteractable, groupBlocks;
        readonly Animator animator;
        readonly CanvasGroup group;
        readonly float alpha;
        readonly int originalLayer;
        readonly GameObject selected;
        bool disposed;
        /// <summary>
        /// Post-decrement makes LateTick refocus on its first two calls: 2 and 1 pass the test, 0
        /// does not.
        /// </summary>
        int focusFrames = 2;

        internal DisplayBinding(Terminal terminal, Transform target, Camera view) {
            sourceTerminal = terminal;
            canvas = terminal.terminalUIScreen;
            input = terminal.screenText;
            // Throwing here, before anything is captured or changed, leaves nothing to undo.
            if (!canvas || !input) throw new InvalidOperationException("Ship terminal UI or input field is unavailable.");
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
            if (group) {
                alpha = group.alpha;
                groupInteractable = group.interactable;
                groupBlocks = group.blocksRaycasts;
            }
            originalLayer = canvas.gameObject.layer;
            selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Forgetting the input field here means Dispose clears the selection rather than
            // reselecting the field.
            if (selected == input.gameObject) selected = null;
            // The true argument includes inactive children, and the canvas's own transform is in
            // the list too.
            foreach (var t in canvas.GetComponentsInChildren<Transform>(true)) layers[t] = t.gameObject.layer;
        }

        internal void Attach() {
            if (disposed) throw new ObjectDisposedException(nameof(DisplayBinding));
            try {
                canvas.gameObject.SetActive(true);
                canvas.enabled = true;
                // Forcing a canvas update refreshes rect after activation, and each side is
                // clamped to a minimum. For example, a 0 by 0 rect gives 640 by 480.
                Canvas.ForceUpdateCanvases();
                float width = Mathf.Max(rect.rect.width, 640), height = Mathf.Max(rect.rect.height, 480);
                // The animator stays off while mounted, and Dispose restores its previous enabled
                // state.
                if (animator) animator.enabled = false;
                mount = new GameObject("Portable terminal display mount");
                // Kept across scene loads, since the canvas is parented under it; Dispose destroys
                // it.
                UnityEngine.Object.DontDestroyOnLoad(mount);
                // The mount is posed first; SetParent with false keeps the canvas's local values,
                // which the lines that follow then overwrite.
                FollowScreen();
                rect.SetParent(mount.transform, false);
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.worldCamera = view;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
                rect.sizeDelta = new Vector2(width, height);
                rect.localScale = Vector3.one * DisplayLayout.Fit(width, height);
                rect.localPosition = Vector3.zero;
                rect.localRotation = Quaternion.identity;
                if (group) { group.alpha = 1; group.interactable = group.blocksRaycasts = true; }
                input.interactable = true;
                input.readOnly = false;
                MoveLayers();
                Focus();
            } catch {
                Dispose();
                throw;
            }
        }

        void FollowScreen() {
            if (!mount || !screen) return;
            mount.transform.position = screen.position;
            mount.transform.rotation = screen.rotation;
            // The mount has no parent, so copying lossyScale into its local scale matches the
            // screen's world size.
            mount.transform.localScale = screen.lossyScale;
        }
        void MoveLayers() {
            int prop = LayerMask.NameToLayer("Props");
            foreach (var t in canvas.GetComponentsInChildren<Transform>(true)) {
                // Transforms created after construction get the canvas's original layer as their
                // restore value.
                if (!layers.ContainsKey(t)) layers[t] = originalLayer;
                t.gameObject.layer = prop;
            }
        }
        void Focus() {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(input.gameObject);
            input.Select();
            input.ActivateInputField();
            input.caretPosition = input.text.Length;
        }
        internal void LateTick() {
            // Re-read the screen pose and reset the canvas's local placement after every game update.
            if (disposed || !canvas || !screen) return;
            // The pose is copied again each frame because the screen may move.
            FollowScreen();
            rect.localPosition = Vector3.zero;
            rect.localRotation = Quaternion.identity;
            MoveLayers();
            if (focusFrames-- > 0) Focus();
        }
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            // With the canvas destroyed there is nothing to restore, so only the mount is cleaned
            // up.
            if (!canvas) { if (mount) UnityEngine.Object.Destroy(mount); return; }
            if (!sourceTerminal) {
                // The owning terminal is gone; discard the canvas instead of restoring it.
                UnityEngine.Object.Destroy(canvas.gameObject);
                if (mount) UnityEngine.Object.Destroy(mount);
                return;
            }
            // Input is deactivated before its interactable and readOnly flags are restored.
            input.DeactivateInputField(false);
            input.interactable = interactable;
            input.readOnly = readOnly;
            // Reparenting without keeping world position, so the saved local values apply relative
            // to the original parent.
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
            // Transforms destroyed in the meantime are skipped.
            foreach (var pair in layers) if (pair.Key) pair.Key.gameObject.layer = pair.Value;
            if (group) { group.alpha = alpha; group.interactable = groupInteractable; group.blocksRaycasts = groupBlocks; }
            if (animator) animator.enabled = animatorEnabled;
            canvas.gameObject.SetActive(active);
            if (mount) UnityEngine.Object.Destroy(mount);
            // The earlier selection comes back only if it still exists and is active in the
            // hierarchy.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(selected && selected.activeInHierarchy ? selected : null);
        }
    }
}
