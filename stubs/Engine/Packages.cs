// Stand-in for the engine packages the plugin uses: input system actions, UI events and selection, TextMeshPro input fields, collections' allocators.
using System;
using System.Collections.Generic;
using System.Linq;
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => listeners.Add(call);
        public void Invoke(T arg) { foreach (var l in listeners.ToArray()) l(arg); }
    }
}
namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        internal bool pressed; internal int pressFrame = -1, releaseFrame = -1;
        public string name { get; internal set; }
        public bool IsPressed() => pressed;
        public bool WasPressedThisFrame() => pressFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => releaseFrame == Time.frameCount;
    }
    public sealed class InputActionAsset
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        /// <summary>
        /// Matching is by exact name only; Unity's FindAction also takes an action ID or a
        /// "map/action" path and ignores case.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.FirstOrDefault(a => a.name == actionNameOrId) ?? (throwIfNotFound ? throw new ArgumentException(actionNameOrId) : (InputAction)null);
    }
    public sealed class PlayerInput : MonoBehaviour { public InputActionAsset actions; }
}
namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : UnityEngine.MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public UnityEngine.GameObject currentSelectedGameObject { get; private set; }
        void Awake() => current = this;
        public void SetSelectedGameObject(UnityEngine.GameObject selected) => currentSelectedGameObject = selected;
    }
}
namespace TMPro
{
    public sealed class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public bool interactable = true, readOnly; public string text = ""; public int caretPosition;
        public bool isFocused { get; private set; }
        public void Select() { if (UnityEngine.EventSystems.EventSystem.current) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// Focus is set at once and follows interactable, whereas TextMeshPro's field only becomes
        /// focused on a later update.
        /// </summary>
        public void ActivateInputField() => isFocused = interactable;
        public void DeactivateInputField() => isFocused = false;
    }
}
namespace StandIn
{
    using UnityEngine;
    using UnityEngine.InputSystem;
    /// <summary>Stand-in only: the local player's input, pressed and released from outside; the edges show on the next frame.</summary>
    public static class Controls
    {
        public const string Interact = "Interact", Activate = "ActivateItem";
        internal static readonly InputActionAsset Actions = new InputActionAsset();
        static Controls() { foreach (var name in new[] { Interact, Activate }) Actions.actions.Add(new InputAction { name = name }); }
        public static void Press(string action) { var a = Actions.FindAction(action, true); if (a.pressed) return; a.pressed = true; a.pressFrame = Time.frameCount + 1; }
        public static void Release(string action) { var a = Actions.FindAction(action, true); if (!a.pressed) return; a.pressed = false; a.releaseFrame = Time.frameCount + 1; }
        internal static void ReleaseAll() { foreach (var a in Actions.actions) { a.pressed = false; a.pressFrame = a.releaseFrame = -1; } }
    }
}
