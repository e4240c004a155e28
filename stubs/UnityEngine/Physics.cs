// Stand-in for the Unity engine (UnityEngine): plain colliders, rigid bodies, layers and ray casts (no simulation) for running the plugin without Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide
}

[Flags]
public enum MeshColliderCookingOptions
{
    CookForFasterSimulation = 2,
    EnableMeshCleaning = 4,
    WeldColocatedVertices = 8,
    UseFastMidphase = 16
}

/// <summary>
/// Has no members here, unlike Unity's enum with None and the FreezePosition and FreezeRotation
/// flags, so constraints only holds zero unless a number is cast to it.
/// </summary>
[Flags]
public enum RigidbodyConstraints
{
}

public struct RaycastHit
{
    internal Collider colliderValue;

    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => colliderValue;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);

    internal override void OnAttach() => Engine.Colliders.Add(this);
    internal override void OnDetach() => Engine.Colliders.Remove(this);

    // Ray (unit direction, world space) against this collider; false when missed or started inside.
    internal virtual bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        // Colliders that do not override this, such as CapsuleCollider, are never hit by ray casts
        // in this stub, unlike Unity, which tests every collider shape.
        hit = default;
        return false;
    }

    // Runs a local-space test. The local ray keeps the world parameter, so its distance is in
    // world units; the local normal goes back to world space by the inverse transpose.
    internal delegate bool LocalTest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal);

    internal bool LocalRayTest(Vector3 origin, Vector3 direction, float maxDistance, LocalTest test, out RaycastHit hit)
    {
        hit = default;
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        Vector3 localOrigin = toLocal.MultiplyPoint3x4(origin), localDirection = toLocal.MultiplyVector(direction);
        if (!test(localOrigin, localDirection, maxDistance, out float distance, out Vector3 normal)) return false;
        Vector3 worldNormal = toLocal.MultiplyTransposed(normal).normalized;
        if (Vector3.Dot(worldNormal, direction) > 0f) worldNormal = -worldNormal;
        hit = new RaycastHit { point = origin + direction * distance, normal = worldNormal, distance = distance, colliderValue = this };
        return true;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        return LocalRayTest(origin, direction, maxDistance, TestBox, out hit);
    }

    bool TestBox(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
    {
        normal = default;
        Vector3 half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
        // An origin inside the box does not hit it, like Unity.
        bool hit = Bounds.Slab(origin, direction, center - half, center + half, out distance, out _, out int axis);
        if (!hit || distance < 0f || axis < 0 || distance > maxDistance) return false;
        normal[axis] = direction[axis] > 0f ? -1f : 1f;
        return true;
    }
}

public class CapsuleCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

public class MeshCollider : Collider
{
    /// <summary>
    /// Convex and cookingOptions are stored but ignored, so ray tests always use the raw triangles,
    /// while Unity tests a convex collider against its hull.
    /// </summary>
    public bool convex { get; set; }
    public Mesh sharedMesh { get; set; }

    public MeshColliderCookingOptions cookingOptions { get; set; } =
        MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning
        | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

    internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        return sharedMesh && LocalRayTest(origin, direction, maxDistance, TestMesh, out hit);
    }

    // Both faces of every triangle; nearest hit.
    bool TestMesh(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = maxDistance;
        normal = default;
        Bounds box = sharedMesh.bounds;
        box.extents += Vector3.one * 1E-4f;
        if (!Bounds.Slab(origin, direction, box.min, box.max, out float enter, out _, out _) || enter > maxDistance) return false;
        Vector3[] vertices = sharedMesh.vertexData;
        bool found = false;
        foreach (int[] triangles in sharedMesh.subMeshes)
        {
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (triangles[i] >= vertices.Length || triangles[i + 1] >= vertices.Length || triangles[i + 2] >= vertices.Length) continue;
                Vector3 a = vertices[triangles[i]], edge1 = vertices[triangles[i + 1]] - a, edge2 = vertices[triangles[i + 2]] - a;
                Vector3 p = Vector3.Cross(direction, edge2);
                float determinant = Vector3.Dot(edge1, p);
                if (determinant == 0f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / determinant;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, edge1);
                float v = Vector3.Dot(direction, q) / determinant;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(edge2, q) / determinant;
                if (t <= 1E-6f || t > distance) continue;
                distance = t;
                normal = Vector3.Cross(edge1, edge2);
                found = true;
            }
        }
        return found;
    }
}

/// <summary>
/// Nothing here simulates: velocities change only when set, and centerOfMass and inertiaTensor keep
/// fixed defaults, whereas Unity integrates the body and derives both from its colliders until they
/// are set by hand.
/// </summary>
public class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    public float angularDamping { get; set; } = 0.05f;
    public float linearDamping { get; set; }
    public float maxAngularVelocity { get; set; } = 7f;
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }

    public Vector3 GetPointVelocity(Vector3 worldPoint)
    {
        return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }
}

public struct LayerMask
{
    /// <summary>
    /// Layer names come from a fixed table here, whereas Unity reads them from the project's layer
    /// settings.
    /// </summary>
    static readonly string[] names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain",
        "item", "ghost", "character_net", "static_solid", "piece_nonsolid", "vehicle", "character_noenv",
        "Default_small", "viewblock", "WaterVolume", "character_trigger", "smoke", "hitbox", "skybox", "effect",
        "", "", "", "", ""
    };

    public static int NameToLayer(string layerName)
    {
        return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
    }

    public static int GetMask(params string[] layerNames)
    {
        int result = 0;
        foreach (string layerName in layerNames)
        {
            int layer = NameToLayer(layerName);
            if (layer >= 0) result |= 1 << layer;
        }
        return result;
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
    static readonly List<RaycastHit> buffer = new List<RaycastHit>();

    public static bool queriesHitTriggers { get; set; } = true;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        foreach (RaycastHit hit in buffer)
        {
            if (!hitInfo.colliderValue || hit.distance < hitInfo.distance) hitInfo = hit;
        }
        return buffer.Count > 0;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        return buffer.ToArray();
    }

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int count = Math.Min(results.Length, buffer.Count);
        buffer.CopyTo(0, results, 0, count);
        return count;
    }

    /// <summary>
    /// Pairs are only recorded for GetIgnoreCollision and, with no simulation, change nothing else,
    /// unlike Unity, where they stop contacts between the two colliders.
    /// </summary>
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) ignoredPairs.Add(Pair(collider1, collider2));
        else ignoredPairs.Remove(Pair(collider1, collider2));
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains(Pair(collider1, collider2));

    static (int, int) Pair(Collider a, Collider b)
    {
        int first = a.GetInstanceID(), second = b.GetInstanceID();
        return first < second ? (first, second) : (second, first);
    }

    // Fills the buffer with the nearest hit on each matching collider.
    static void Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        buffer.Clear();
        float length = direction.magnitude;
        if (length < 1E-6f || !(maxDistance >= 0f)) return;
        direction /= length;
        bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        foreach (Collider collider in Engine.Colliders.Items)
        {
            if (collider is null || !collider.enabled || (collider.isTrigger && !triggers)) continue;
            GameObject gameObject = collider.gameObject;
            if ((layerMask & (1 << gameObject.layer)) == 0 || !gameObject.activeInHierarchy) continue;
            if (collider.RayTest(origin, direction, maxDistance, out RaycastHit hit)) buffer.Add(hit);
        }
    }
}
