/* Stand-in for the Unity engine: 2D colliders, rigid bodies and the Physics2D queries. Queries test
   the enabled BoxCollider2D boxes of active objects in loaded scenes, by layer mask; nothing is
   simulated. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public Vector2 linearVelocity { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public bool usedByEffector { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);
        /// <summary>
        /// This base collider's bounds are an empty box at the object's position in this stub,
        /// while in Unity a collider's bounds cover its shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        Vector2 Min => offset - size / 2f;
        Vector2 Max => offset + size / 2f;
        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(Min), Vector3.zero);
                b.Encapsulate(m.MultiplyPoint3x4(Max));
                b.Encapsulate(m.MultiplyPoint3x4(new Vector2(Min.x, Max.y)));
                b.Encapsulate(m.MultiplyPoint3x4(new Vector2(Max.x, Min.y)));
                return b;
            }
        }

        /// Distance along the ray to the box, 0 when the ray starts inside, null when it misses.
        /// The ray is taken into the box's own space, where the distance along it stays the same.
        internal float? Cast(Vector2 origin, Vector2 dir, float distance)
        {
            float z = transform.position.z;
            Vector2 o = transform.InverseTransformPoint(new Vector3(origin.x, origin.y, z));
            Vector2 d = (Vector2)transform.InverseTransformPoint(new Vector3(origin.x + dir.x, origin.y + dir.y, z)) - o;
            float near = 0f, far = distance;
            for (int i = 0; i < 2; i++)
            {
                float oi = i == 0 ? o.x : o.y, di = i == 0 ? d.x : d.y, lo = i == 0 ? Min.x : Min.y, hi = i == 0 ? Max.x : Max.y;
                if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return null; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return null;
            }
            return near;
        }
    }

    public sealed class PlatformEffector2D : Behaviour
    {
        public bool useOneWay { get; set; } = true;
        public float surfaceArc { get; set; } = 180f;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Only BoxCollider2D boxes are tested in this stub, unlike Unity, whose 2D queries cover
        /// every collider shape.
        /// </summary>
        static IEnumerable<BoxCollider2D> Boxes(int layerMask) => Object.AllOf<BoxCollider2D>().Where(c =>
            c.enabled && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid() && (layerMask & (1 << c.gameObject.layer)) != 0);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (var box in Boxes(layerMask))
                if (box.Cast(origin, dir, distance) is float t) hits.Add(new RaycastHit2D { collider = box, point = origin + dir * t, distance = t });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
            => Raycast(start, end - start, (end - start).magnitude, layerMask);

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            var q = new Bounds(point, size);
            // A rotated query box is widened to its axis-aligned bounds here, and each collider is
            // compared by its own bounds, so this stub can report overlaps that Unity, which tests
            // the actual shapes, would not.
            if (angle != 0f)
            {
                var r = Quaternion.Euler(0, 0, angle); var h = size / 2f;
                q = new Bounds(point, Vector3.zero);
                foreach (var c in new[] { h, -h, new Vector2(h.x, -h.y), new Vector2(-h.x, h.y) }) q.Encapsulate((Vector3)point + r * c);
            }
            return Boxes(layerMask).Where(b => { var w = b.bounds; return w.min.x < q.max.x && w.max.x > q.min.x && w.min.y < q.max.y && w.max.y > q.min.y; })
                .ToArray<Collider2D>();
        }

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
            => OverlapBoxAll(point, size, angle, layerMask).FirstOrDefault();

        /// Transforms are read live by every query, so there is nothing to bring up to date.
        public static void SyncTransforms() { }
    }
}
