// Stand-in for the engine's physics: box colliders, raycasts and linecasts by layer (nearest hit), layer names, ignored pairs.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool isTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Colliders other than boxes report a zero-size box at their position, so a
        /// CharacterController here has no extent, unlike Unity.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>The world box that holds all eight corners.</summary>
        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix; Vector3 min = Vector3.one * float.MaxValue, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint(center + Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1)));
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * .5f, max - min);
            }
        }
        /// <summary>Slab test in the box's own space; the distance is along the unit direction in world units.</summary>
        internal bool Cast(Vector3 origin, Vector3 direction, out float distance)
        {
            var inverse = transform.worldToLocalMatrix; Vector3 o = inverse.MultiplyPoint(origin) - center, d = inverse.MultiplyVector(direction);
            float near = 0, far = float.MaxValue; distance = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * .5f;
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -half || o[i] > half) return false; continue; }
                float a = (-half - o[i]) / d[i], b = (half - o[i]) / d[i];
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
                if (near > far) return false;
            }
            // A ray that starts inside the box does not hit it, as in the engine.
            distance = near; return near > 0;
        }
    }
    public sealed class CharacterController : Collider { }
    /// <summary>
    /// Fields only: nothing here simulates bodies, so mass, gravity and kinematic state never move
    /// anything, unlike Unity's physics step.
    /// </summary>
    public sealed class Rigidbody : Component { public bool isKinematic, useGravity = true; public float mass = 1; }
    public struct RaycastHit
    {
        public Vector3 point; public float distance; public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }
    public struct LayerMask
    {
        /// <summary>The fixed layer table of this stand-in.</summary>
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "Room", "InteractableObject", "Colliders", "Railing", "Triggers" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }
    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; direction = direction.normalized; float best = maxDistance;
            // Only BoxColliders are searched, so a CharacterController or any other collider is
            // never hit, unlike Unity, where any enabled collider on a layer in the mask can be.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0 || (box.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                if (box.Cast(origin, direction, out var distance) && distance <= best) { best = distance; hit = new RaycastHit { point = origin + direction * distance, distance = distance, collider = box }; }
            }
            return hit.collider;
        }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hit, Vector3.Distance(start, end), layerMask, query);
        /// <summary>Transforms are read directly, so there is nothing to push.</summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); } }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
    }
}
