// Stand-in for the Unity engine's physics (UnityEngine): box, sphere and capsule colliders and ray casts
// against them. Plain code written from the plug-in's callers.
namespace UnityEngine;

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // Intersects a ray given in this collider's local space; t is measured in lengths of d. n need not be unit.
    // A ray that starts inside misses, as in Unity.
    internal abstract bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n);

    // Slab test against the box around center with the given size.
    internal static bool BoxRaycast(Vector3 o, Vector3 d, Vector3 center, Vector3 size, out float t, out Vector3 n)
    {
        t = 0; n = Vector3.zero;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            float oi = At(o, i), di = At(d, i), half = Mathf.Abs(At(size, i)) / 2, lo = At(center, i) - half, hi = lo + 2 * half;
            if (Mathf.Abs(di) < 1e-12f)
            {
                if (oi < lo || oi > hi) return false;
                continue;
            }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > enter) { enter = t1; axis = i; }
            exit = Mathf.Min(exit, t2);
        }
        if (axis < 0 || enter < 0 || enter > exit) return false;
        t = enter;
        float s = At(d, axis) > 0 ? -1 : 1; // the entered face looks back at the ray
        n = new Vector3(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0);
        return true;
    }

    static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n) => BoxRaycast(o, d, center, size, out t, out n);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
    {
        t = 0; n = Vector3.zero;
        var m = o - center;
        float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - radius * radius, disc = b * b - a * c;
        if (a == 0 || c < 0 || b > 0 || disc < 0) return false;
        t = (-b - System.MathF.Sqrt(disc)) / a;
        n = m + d * t;
        return true;
    }
}

// Ray casts treat the capsule as its bounding box.
public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1; // 0, 1, 2 = X, Y, Z

    internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
    {
        float h = Mathf.Max(height, 2 * radius), w = 2 * radius;
        return BoxRaycast(o, d, center, new Vector3(direction == 0 ? h : w, direction == 1 ? h : w, direction == 2 ? h : w), out t, out n);
    }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider != null ? collider.transform : null;
}

public class Collision
{
    public Collision(Collider collider) { this.collider = collider; }
    public Collider collider { get; }
    public GameObject gameObject => collider.gameObject;
}

public static class Physics
{
    // The nearest hit on an enabled collider (triggers included) whose layer is in the mask.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
    {
        hitInfo = default;
        bool found = false;
        var dir = direction.normalized;
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            // The local direction is the world unit direction mapped, so t stays the world distance.
            var toLocal = c.transform.worldToLocalMatrix;
            if (!c.LocalRaycast(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(dir), out float t, out Vector3 n)
                || t > maxDistance || (found && t >= hitInfo.distance)) continue;
            // Normals map back by the inverse transpose of local-to-world, which is worldToLocal transposed.
            hitInfo = new RaycastHit { point = origin + dir * t, normal = toLocal.transpose.MultiplyVector(n).normalized, distance = t, collider = c };
            found = true;
        }
        return found;
    }
}
