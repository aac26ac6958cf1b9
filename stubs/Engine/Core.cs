// Stand-in for the engine's object model: objects, game objects, components, transforms, behaviours, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public class Object
    {
        internal bool destroyed; string objectName = "";
        public HideFlags hideFlags;
        public virtual string name { get => objectName; set => objectName = value; }
        static bool Missing(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Missing(o);
        public static bool operator ==(Object a, Object b) => Missing(a) ? Missing(b) : !Missing(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Missing(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
        public static void Destroy(Object obj, float t = 0) => World.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object obj) { var go = obj is Component c ? c.gameObject : obj as GameObject; if (go) go.transform.root.gameObject.keep = true; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            World.objects.Where(o => !o.destroyed && o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().Where(c => !c.destroyed).ToArray();
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object => World.Instantiate(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            // Awake has already run inside World.Instantiate before the position and rotation are
            // set here; Unity places the copy first, so its Awake sees the given pose.
            var copy = World.Instantiate(original, parent); var t = copy is Component c ? c.transform : ((GameObject)(Object)copy).transform;
            t.position = position; t.rotation = rotation; return copy;
        }
    }
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        Transform own; bool active = true; internal bool keep;
        public int layer; public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name; World.objects.Add(this);
            own = (Transform)Attach(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public Transform transform => own;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!own.parent || own.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only runs Awake on behaviours that never had it; OnEnable and OnDisable are never
        /// called, while Unity calls them on each change of activation.
        /// </summary>
        public void SetActive(bool value) { if (active == value) return; active = value; if (value) World.Wake(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) { var c = Attach(type); if (c is MonoBehaviour b && activeInHierarchy) World.Awake(b); return c; }
        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true); c.owner = this; components.Add(c);
            if (c is MonoBehaviour b) World.behaviours.Add(b);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() { for (var t = own; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear(); Collect(this);
            void Collect(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                result.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var child in go.own.children.ToArray()) Collect(child.gameObject);
            }
        }
        internal void SetActiveQuietly(bool value) => active = value;
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type); go.AddComponent<MeshRenderer>();
            // Every primitive gets a box collider here; raycasts here know boxes only.
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
    }
    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        /// <summary>
        /// Setting enabled only flips the flag; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isActiveAndEnabled => m_Enabled && owner.activeInHierarchy;
    }
    public sealed class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; }
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        /// <summary>Runs the routine up to its first yield now; each later frame resumes it after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = this };
            // Whatever is yielded, the routine resumes on the next frame; Unity waits out a
            // WaitForSeconds or a nested coroutine before resuming.
            if (routine.MoveNext()) World.coroutines.Add(co);
            return co;
        }
        public void StopAllCoroutines() => World.coroutines.RemoveAll(c => c.owner == this);
    }
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
    public class Transform : Component, IEnumerable
    {
        [SerializeField] Vector3 m_LocalPosition; [SerializeField] Quaternion m_LocalRotation = Quaternion.identity; [SerializeField] Vector3 m_LocalScale = Vector3.one;
        Transform up; internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get => up; set => SetParent(value, true); }
        public Transform root => up ? up.root : this;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale; var rot = rotation;
            up?.children.Remove(this); up = parent; parent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            m_LocalScale = parent ? new Vector3(scale.x / parent.lossyScale.x, scale.y / parent.lossyScale.y, scale.z / parent.lossyScale.z) : scale;
        }
        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }
        public Quaternion rotation { get => up ? up.rotation * m_LocalRotation : m_LocalRotation; set => m_LocalRotation = up ? Quaternion.Inverse(up.rotation) * value : value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 position { get => up ? up.TransformPoint(m_LocalPosition) : m_LocalPosition; set => m_LocalPosition = up ? up.InverseTransformPoint(value) : value; }
        public Vector3 lossyScale => up ? Vector3.Scale(up.lossyScale, m_LocalScale) : m_LocalScale;
        public Matrix4x4 localToWorldMatrix { get { var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return up ? up.localToWorldMatrix * local : local; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 forward => rotation * Vector3.forward;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
    }
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), sizeDelta;
        /// <summary>
        /// The size comes from sizeDelta alone; in Unity the parent's size between anchorMin and
        /// anchorMax adds to it when those anchors differ.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
    public static class Time
    {
        /// <summary>
        /// These values advance only by World.Step's dt, never by the wall clock, and time and
        /// unscaledTime always move together.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
namespace StandIn
{
    using UnityEngine;
    /// <summary>
    /// Stand-in only: the frame loop, object registry, scene loading and the report log.
    /// </summary>
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object Target, float At)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Every log line, tip and sound, in order; each is also printed.</summary>
        public static readonly List<string> Reports = new List<string>();
        public static event Action<string> Reported;
        public static void Report(string line) { lock (Reports) Reports.Add(line); Console.WriteLine(line); Reported?.Invoke(line); }
        public const float Step60 = 1f / 60;
        /// <summary>One frame: network receive, Start, Update, coroutines, LateUpdate, OnGUI, then due destruction.</summary>
        public static void Step(float dt = Step60)
        {
            Time.frameCount++; Time.deltaTime = dt; Time.time += dt; Time.unscaledTime += dt;
            if (Unity.Netcode.NetworkManager.Singleton) Unity.Netcode.NetworkManager.Singleton.Receive();
            foreach (var b in Live()) if (!b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in Live()) Call(b, "Update");
            foreach (var co in coroutines.ToArray())
            {
                if (!coroutines.Contains(co)) continue;
                // A routine is dropped as soon as its behaviour is disabled; Unity stops
                // coroutines when the object is deactivated, but not when the behaviour is only
                // disabled.
                if (!co.owner || !co.owner.isActiveAndEnabled) { coroutines.Remove(co); continue; }
                bool more; try { more = co.routine.MoveNext(); } catch (Exception ex) { Report("[Exception] " + ex.Message); more = false; }
                if (!more) coroutines.Remove(co);
            }
            foreach (var b in Live()) Call(b, "LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI runs once per frame here; Unity calls it for the layout and repaint events and
            // for each input event.
            foreach (var b in Live()) Call(b, "OnGUI");
            foreach (var d in doomed.ToArray()) if (d.At <= Time.time) { doomed.Remove(d); DestroyNow(d.Target); }
        }
        /// <summary>Steps frames for the given seconds of game time.</summary>
        public static void Run(float seconds) { for (float t = 0; t < seconds - 1e-4f; t += Step60) Step(); }
        static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToArray();
        internal static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null || b.destroyed) return;
            try { method.Invoke(b, null); } catch (TargetInvocationException ex) { Report($"[Exception] {b.GetType().Name}.{name}: {ex.InnerException}"); }
        }
        internal static void Awake(MonoBehaviour b) { if (b.awoken) return; b.awoken = true; Call(b, "Awake"); }
        internal static void Wake(GameObject go) { foreach (var b in go.GetComponentsInChildren<MonoBehaviour>()) Awake(b); }
        internal static void Destroy(Object obj, float t) { if (obj) doomed.Add((obj, Time.time + t)); }
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                // Components are only marked destroyed and unregistered; no OnDisable or OnDestroy
                // is called, unlike Unity.
                foreach (var c in go.components.ToArray()) Remove(c);
                go.transform.parent?.children.Remove(go.transform); objects.Remove(go);
            }
            else if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            else if (obj is Component c) { Remove(c); c.gameObject.components.Remove(c); }
            obj.destroyed = true;
        }
        static void Remove(Component c) { c.destroyed = true; if (c is MonoBehaviour b) { behaviours.Remove(b); coroutines.RemoveAll(co => co.owner == b); } }
        /// <summary>Loads an empty scene: every root object not kept by DontDestroyOnLoad goes.</summary>
        public static void LoadScene()
        {
            foreach (var go in objects.Where(o => !o.transform.parent && !o.keep).ToArray()) DestroyNow(go);
            doomed.RemoveAll(d => !d.Target);
        }
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Clone(source, parent, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            Wake(copy);
            return (T)map[original];
        }
        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.SetActiveQuietly(source.activeSelf); copy.transform.SetParent(parent, false);
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (var c in source.components.Where(c => !(c is Transform) && !c.destroyed)) map[c] = copy.Attach(c.GetType());
            foreach (Transform child in source.transform) Clone(child.gameObject, copy.transform, map);
            return copy;
        }
        /// <summary>Copies the serialized fields (public, or marked SerializeField), pointing references into the copied hierarchy at the copies.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    var value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var list = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) { var e = (Object)array.GetValue(i); list.SetValue(e is object && map.TryGetValue(e, out var m) ? m : e, i); }
                        value = list;
                    }
                    // Values that are not engine objects, such as UnityEvents and lists, are
                    // shared by reference with the original; Unity clones serialized plain objects
                    // and remaps references inside lists as well.
                    f.SetValue(to, value);
                }
        }
    }
}
