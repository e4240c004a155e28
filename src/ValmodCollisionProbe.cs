/*
 * Enabled probes register themselves in a shared static list. Inspect casts a ray along the game
 * camera's forward direction against the readable meshes under each registered probe, testing
 * triangles in each mesh's own local space. The nearest hit closer than 60 world units is
 * converted into the owning probe's local coordinates and reported with collider counts and a
 * physics raycast result. Any exception is reported rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Developer tool which records the local space of the exact surface point under
/// the crosshair.
/// </summary>
public sealed class ValmodCollisionProbe : MonoBehaviour
{
    /// <summary>
    /// OnEnable and OnDisable keep this list in step with enabled probes, and the Contains check
    /// stops a probe being added twice.
    /// </summary>
    private static readonly List<ValmodCollisionProbe> instances = new List<ValmodCollisionProbe>();

    private void OnEnable()
    {
        if (!instances.Contains(this)) instances.Add(this);
    }

    private void OnDisable()
    {
        instances.Remove(this);
    }

    /// <summary>
    /// Ray–triangle test that returns the hit distance in multiples of ray.direction. It rejects
    /// near-parallel rays (|d| below 1e-7), points outside the triangle (u outside 0..1, v below 0,
    /// or u+v above 1) and hits at or behind the origin.
    /// </summary>
    private static bool Triangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float distance)
    {
        distance = 0f;
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 p = Vector3.Cross(ray.direction, ac);
        float d = Vector3.Dot(ab, p);
        if (Mathf.Abs(d) < 0.0000001f) return false;
        float invD = 1f / d;
        Vector3 ap = ray.origin - a;
        float u = Vector3.Dot(ap, p) * invD;
        if (u < 0f || u > 1f) return false;
        Vector3 q = Vector3.Cross(ap, ab);
        float v = Vector3.Dot(ray.direction, q) * invD;
        if (v < 0f || u + v > 1f) return false;
        distance = Vector3.Dot(ac, q) * invD;
        return distance > 0f;
    }

    public static void Inspect()
    {
        if (!GameCamera.instance) return;
        try
        {
            Transform cam = GameCamera.instance.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            // Only hits closer than 60 world units count, and the limit shrinks to the nearest hit
            // found so far.
            float best = 60f;
            MeshFilter bestMesh = null;
            ValmodCollisionProbe owner = null;
            Vector3 bestPoint = Vector3.zero;
            foreach (ValmodCollisionProbe probe in instances)
            {
                if (!probe || !probe.isActiveAndEnabled) continue;
                foreach (MeshFilter filter in probe.GetComponentsInChildren<MeshFilter>())
                {
                    Mesh mesh = filter.sharedMesh;
                    if (!mesh || !mesh.isReadable) continue;
                    // Ignore the generated render batch.
                    if (filter.name.StartsWith("Valmod render batch", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (filter.name.StartsWith("sail_", StringComparison.OrdinalIgnoreCase)
                        || filter.name.StartsWith("rope", StringComparison.OrdinalIgnoreCase)
                        || filter.name.StartsWith("net_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    Ray local = new Ray(filter.transform.InverseTransformPoint(ray.origin), filter.transform.InverseTransformVector(ray.direction));
                    // The cheap bounding-box test skips meshes the ray misses before the vertex
                    // and index arrays are copied.
                    if (!mesh.bounds.IntersectRay(local, out _)) continue;
                    Vector3[] v = mesh.vertices;
                    int[] t = mesh.triangles;
                    for (int i = 0; i < t.Length; i += 3)
                    {
                        if (!Triangle(local, v[t[i]], v[t[i + 1]], v[t[i + 2]], out float d)) continue;
                        Vector3 world = filter.transform.TransformPoint(local.GetPoint(d));
                        float worldDistance = Vector3.Distance(cam.position, world);
                        // Using >= keeps the first triangle found when distances tie.
                        if (worldDistance >= best) continue;
                        best = worldDistance;
                        bestMesh = filter;
                        owner = probe;
                        bestPoint = world;
                    }
                }
            }
            if (!bestMesh)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Aim at a ship surface, then press F8.");
                return;
            }
            // The point is given relative to the probe's transform, not the hit mesh's.
            Vector3 probePoint = owner.transform.InverseTransformPoint(bestPoint);
            int total = 0, active = 0;
            // Passing true counts inactive colliders in the total; active counts only those
            // enabled and active in the hierarchy.
            foreach (Collider collider in owner.GetComponentsInChildren<Collider>(true))
            {
                total++;
                if (collider.enabled && collider.gameObject.activeInHierarchy) active++;
            }
            // The extra 0.25 m lets a collider slightly behind the visible surface still register.
            // Only the piece and vehicle layers are tested, and triggers are ignored.
            Collider physicsHit = Physics.Raycast(ray, out RaycastHit hit, best + 0.25f, LayerMask.GetMask("piece", "vehicle"), QueryTriggerInteraction.Ignore) ? hit.collider : null;
            string physicsText = physicsHit ? physicsHit.name + " at " + hit.distance.ToString("F2", CultureInfo.InvariantCulture) + " m" : "NONE";
            // Invariant culture keeps a dot as the decimal separator in every locale.
            string text = string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", probePoint.x, probePoint.y, probePoint.z);
            string report = "Collision probe: " + bestMesh.name + " local=" + text + " activeColliders=" + active + "/" + total + " physicsHit=" + physicsText;
            RoyalFleet.ReportRaft(report);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, bestMesh.name + " " + text + " - saved to log");
        }
        catch (Exception e)
        {
            RoyalFleet.ReportRaft("Collision probe failed: " + e);
        }
    }
}
