/*
 * Adds ship behaviours: sails that shrink toward their top edge when furled and hide from the
 * player steering; a JSON collision layout that is checked against a SHA-256 of the model file and
 * then built into box, capsule and convex mesh colliders; deck pieces that store the ship they
 * were placed on in their ZDO and follow it every frame; a footprint outline on the placement
 * ghost; and ladder volumes for boarding and the crow's nests. Load validates every shape before
 * Create builds anything from the layout. Attached pieces share one ValmodCollisionCache per ship
 * through the vessel transform.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

/// <summary>
/// Animates the furling of child renderers named "sail_…" and hides them while the local player is
/// steering the ship they belong to.
/// </summary>
public sealed class ValmodSailVisibility : MonoBehaviour
{
    /// <summary>
    /// The sails, originalPositions, originalScales and sailTops arrays are parallel and are all
    /// indexed by sail.
    /// </summary>
    private Renderer[] sails;
    private Ship ship;
    private bool hidden;
    private Vector3[] originalPositions;
    private Vector3[] originalScales;
    private float[] sailTops;
    /// <summary>
    /// Current unfurl fraction: 1 is fully set, and 0.06 is the furled floor that LateUpdate moves
    /// toward.
    /// </summary>
    private float unfurled = 1f;
    void Awake()
    {
        ship = GetComponentInParent<Ship>();
        // Matches "sail_" case-insensitively and includes inactive children, so sails that start
        // disabled are animated too.
        sails = GetComponentsInChildren<MeshRenderer>(true)
            .Where(renderer => renderer.gameObject.name.StartsWith("sail_",
                   StringComparison.OrdinalIgnoreCase)).Cast<Renderer>().ToArray();
        originalPositions = sails.Select(sail => sail.transform.localPosition)
            .ToArray();
        originalScales = sails.Select(sail => sail.transform.localScale)
            .ToArray();
        // Top of each sail mesh in mesh space, later scaled by the original Y scale to find the
        // top edge that must stay fixed.
        sailTops = sails.Select(sail => sail.GetComponent<MeshFilter>()
            .sharedMesh.bounds.max.y).ToArray();
    }
    void LateUpdate()
    {
        bool hide = Player.m_localPlayer &&
            Player.m_localPlayer.GetControlledShip() == ship;
        // At 0.4 per second, a full furl from 1 to 0.06 takes 0.94 / 0.4 = 2.35 seconds.
        float target = ship && ship.IsSailUp() ? 1f : 0.06f;
        float previousUnfurled = unfurled;
        unfurled = Mathf.MoveTowards(unfurled, target, Time.deltaTime *
            0.4f);
        // The loop runs only on frames where unfurled changed, so a settled sail gets no transform
        // writes.
        for (int index = 0; index < sails.Length && previousUnfurled !=
            unfurled; index++)
        {
            if (!sails[index]) continue;
            Vector3 scale = originalScales[index];
            scale.y *= unfurled;
            sails[index].transform.localScale = scale;
            // Lifts the sail by the height it lost so its top edge stays put, at least while the
            // sail's up axis matches its parent's. Example: top 3, Y scale 2, unfurled 0.5 lifts
            // it 3 × 2 × 0.5 = 3 units.
            sails[index].transform.localPosition = originalPositions[index] +
                Vector3.up * sailTops[index] * originalScales[index].y *
                (1f - unfurled);
        }
        // Renderers are toggled only when the hide state flips, not on every frame.
        if (hide == hidden) return;
        foreach (Renderer sail in sails)
            if (sail) sail.enabled = !hide;
        hidden = hide;
    }
    void OnDisable()
    {
        // sails is still null if Awake never ran.
        if (sails == null) return;
        foreach (Renderer sail in sails)
            if (sail) sail.enabled = true;
        hidden = false;
    }
}

/// <summary>
/// JSON collision manifest for one ship model, with a schema version, the model hash and its
/// primitive list.
/// </summary>
public sealed class ValmodCollisionLayout
{
    public int SchemaVersion { get; set; }
    public string ModelSha256 { get; set; }
    public ValmodCollisionShape[] Shapes { get; set; }

    /// <summary>
    /// Returns null when no manifest exists in the directory. Every other problem throws
    /// InvalidDataException, so a layout that comes back has passed every check.
    /// </summary>
    public static ValmodCollisionLayout Load(string directory, string
        modelPath)
    {
        string manifest = Path.Combine(directory, "ValmodCollision.json");
        if (!File.Exists(manifest)) return null;
        ValmodCollisionLayout layout = JsonConvert
            .DeserializeObject<ValmodCollisionLayout>(File.ReadAllText(
                manifest));
        // Accepts schema 1 only and between 1 and 1024 shapes.
        if (layout == null || layout.SchemaVersion != 1 || layout.Shapes == null
            || layout.Shapes.Length == 0 || layout.Shapes.Length > 1024)
            throw new InvalidDataException("Invalid Valmod collision layout.");
        // The digest is formatted as lowercase hex without dashes and compared case-insensitively
        // with ModelSha256, so a manifest stays bound to the exact model bytes it was made for.
        string hash;
        using (SHA256 digest = SHA256.Create())
        using (FileStream model = File.OpenRead(modelPath))
            hash = BitConverter.ToString(digest.ComputeHash(model))
                .Replace("-", "").ToLowerInvariant();
        if (!string.Equals(hash, layout.ModelSha256, StringComparison
            .OrdinalIgnoreCase)) throw new InvalidDataException(
            "The Valmod model and collision layout do not match.");
        foreach (ValmodCollisionShape shape in layout.Shapes)
        {
            if (shape == null) throw new InvalidDataException(
                "Null collider entry.");
            shape.Validate();
        }
        return layout;
    }

    /// <summary>
    /// Builds one root object under parent and gives it one child collider per shape, all on the
    /// given layer.
    /// </summary>
    public void Create(Transform parent, int layer)
    {
        GameObject root = new GameObject("Optimized ship collision");
        root.transform.SetParent(parent, false);
        foreach (ValmodCollisionShape shape in Shapes)
        {
            GameObject child = new GameObject(shape.Name);
            child.layer = layer;
            child.transform.SetParent(root.transform, false);
            // Convex children keep a zero local transform, so their vertices are read in the
            // root's space.
            if (shape.Type == "convex")
            {
                MeshCollider collider = child.AddComponent<MeshCollider>();
                collider.convex = true;
                collider.cookingOptions = MeshColliderCookingOptions.WeldColocatedVertices
                    | MeshColliderCookingOptions.EnableMeshCleaning
                    | MeshColliderCookingOptions.CookForFasterSimulation
                    | MeshColliderCookingOptions.UseFastMidphase;
                collider.sharedMesh = shape.GetMesh();
            }
            else
            {
                child.transform.localPosition = ValmodCollisionShape
                    .Vector(shape.Center);
                // Rotation is read in x, y, z, w order.
                child.transform.localRotation = new Quaternion(
                    shape.Rotation[0], shape.Rotation[1], shape.Rotation[2],
                    shape.Rotation[3]);
                if (shape.Type == "box")
                    child.AddComponent<BoxCollider>().size =
                        ValmodCollisionShape.Vector(shape.Size);
                else
                {
                    // Any type other than convex or box lands here, and Validate admits only
                    // "capsule" for it.
                    CapsuleCollider capsule = child.AddComponent<
                        CapsuleCollider>();
                    // capsule.rotation in the export has its axis on Unity's
                    // local Y axis before rotation.
                    capsule.direction = 1;
                    capsule.radius = shape.Radius;
                    capsule.height = shape.Height;
                }
            }
        }
    }
}

/// <summary>
/// One primitive of the layout. Which fields matter depends on Type.
/// </summary>
public sealed class ValmodCollisionShape
{
    /// <summary>
    /// Built once and shared by every collider Create makes from this shape.
    /// </summary>
    private Mesh cachedMesh;
    public string Name { get; set; }
    public string Type { get; set; }
    public float[] Center { get; set; }
    public float[] Rotation { get; set; }
    public float[] Size { get; set; }
    public float Radius { get; set; }
    public float Height { get; set; }
    public float[][] Vertices { get; set; }
    public int[] Triangles { get; set; }

    /// <summary>
    /// Needs exactly three finite values and throws otherwise.
    /// </summary>
    public static Vector3 Vector(float[] values)
    {
        if (values == null || values.Length != 3) throw new
            InvalidDataException("Invalid collider vector.");
        foreach (float value in values)
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("Nonfinite collider vector.");
        return new Vector3(values[0], values[1], values[2]);
    }

    public void Validate()
    {
        if (string.IsNullOrEmpty(Name)) throw new InvalidDataException(
            "Unnamed collider.");
        if (Type == "convex")
        {
            // The budget is 4–128 vertices and 12–750 indices in whole triangles, which is 4 to
            // 250 triangles. A tetrahedron with 4 vertices and 12 indices is the smallest mesh
            // allowed.
            if (Vertices == null || Vertices.Length < 4 || Vertices.Length >
                128 || Triangles == null || Triangles.Length < 12 || Triangles
                .Length > 750 || Triangles.Length % 3 != 0)
                throw new InvalidDataException(
                    "Collider exceeds the convex mesh budget.");
            // Vector is called here only for its checks, and its result is discarded.
            foreach (float[] vertex in Vertices) Vector(vertex);
            foreach (int index in Triangles)
                if (index < 0 || index >= Vertices.Length)
                    throw new InvalidDataException("Invalid collider index.");
            return;
        }
        Vector(Center);
        if (Rotation == null || Rotation.Length != 4) throw new
            InvalidDataException("Missing collider orientation.");
        // The quaternion must be unit length within 0.001. (0, 0, 0, 1) gives 1 and passes, while
        // (0, 0, 0, 0.9) gives 0.81 and fails.
        float length = 0;
        foreach (float component in Rotation) length += component * component;
        if (float.IsNaN(length) || float.IsInfinity(length) || Mathf.Abs(
            length - 1) > 0.001f) throw new InvalidDataException(
            "Invalid collider orientation.");
        if (Type == "box")
        {
            Vector3 size = Vector(Size);
            if (size.x <= 0 || size.y <= 0 || size.z <= 0)
                throw new InvalidDataException("Invalid box dimensions.");
        }
        else if (Type == "capsule")
        {
            // Height covers both end caps, so it must be at least the diameter. A radius of 0.5
            // needs a height of 1 or more.
            if (float.IsNaN(Radius) || float.IsInfinity(Radius) ||
                float.IsNaN(Height) || float.IsInfinity(Height) || Radius <= 0
                || Height < Radius * 2) throw new InvalidDataException(
                "Invalid capsule dimensions.");
        }
        else throw new InvalidDataException(
            "Unknown collision primitive.");
    }

    /// <summary>
    /// Converts the validated vertex arrays into a Mesh on the first call and returns the cached
    /// one after that.
    /// </summary>
    public Mesh GetMesh()
    {
        if (cachedMesh) return cachedMesh;
        Vector3[] vertices = new Vector3[Vertices.Length];
        for (int index = 0; index < vertices.Length; index++)
            vertices[index] = Vector(Vertices[index]);
        cachedMesh = new Mesh { name = Name };
        // 16-bit indices are enough because Validate caps vertices at 128.
        cachedMesh.indexFormat = IndexFormat.UInt16;
        cachedMesh.vertices = vertices;
        cachedMesh.triangles = Triangles;
        cachedMesh.RecalculateBounds();
        // Passing false keeps the mesh data readable on the CPU after upload.
        cachedMesh.UploadMeshData(false);
        return cachedMesh;
    }
}

// Caches the hull's colliders so attached pieces avoid repeated searches in
// the hull hierarchy.
public sealed class ValmodCollisionCache : MonoBehaviour
{
    private Collider[] colliders;
    public Collider[] Colliders
    {
        get
        {
            // Filled lazily on the first read and never refreshed, so colliders added to the hull
            // later are not included.
            if (colliders == null) colliders = GetComponentsInChildren<
                Collider>(true);
            return colliders;
        }
    }
}

/// <summary>
/// Keeps a placed piece fixed to a ship by storing the ship's ZDOID and the piece's ship-local
/// position and rotation in the piece's ZDO.
/// </summary>
public sealed class OdinDeckAttachment : MonoBehaviour
{
    private ZNetView view;
    private Transform vessel;
    private Vector3 offset;
    private Quaternion rotation;
    private float timer;

    /// <summary>
    /// Pieces with no stored parent stop updating, and Attach can turn them back on later.
    /// </summary>
    void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetZDOID("valmod_parent")
            .Equals(new ZDOID())) enabled = false;
    }

    public void Attach()
    {
        view = GetComponent<ZNetView>();
        // Only the owner attaches, and objects that are ships themselves are skipped.
        if (!view || !view.IsValid() || !view.IsOwner() || GetComponent<Ship>())
            return;
        // The ray starts 1 unit above the piece and runs 8 units down, so it finds surfaces from 1
        // above to 7 below, on all layers and ignoring triggers.
        RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up,
            Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore);
        // Use the nearest hit that belongs to a ship, either directly or
        // through another piece already attached to one.
        foreach (RaycastHit hit in hits.OrderBy(hit => hit.distance))
        {
            // Skips the piece's own colliders.
            if (hit.collider.transform.IsChildOf(transform)) continue;
            Ship ship = hit.collider.GetComponentInParent<Ship>();
            OdinDeckAttachment surface = hit.collider
                .GetComponentInParent<OdinDeckAttachment>();
            // A piece resting on another attached piece takes that piece's ship.
            if (!ship && surface && surface.vessel) ship = surface.vessel
                .GetComponent<Ship>();
            // Only ships whose name starts with "ValmodShip" are accepted. The nearest match wins,
            // and farther hits are not checked.
            if (!ship || !ship.name.StartsWith("ValmodShip",
                StringComparison.Ordinal)) continue;
            vessel = ship.transform;
            // Offset and rotation are stored in the ship's local frame so the piece can be rebuilt
            // from them as the ship moves.
            offset = vessel.InverseTransformPoint(transform.position);
            rotation = Quaternion.Inverse(vessel.rotation) * transform.rotation;
            ZDO zdo = view.GetZDO();
            zdo.Set("valmod_parent", ship.GetComponent<ZNetView>().GetZDO().m_uid);
            zdo.Set("valmod_position", offset);
            zdo.Set("valmod_rotation", rotation);
            enabled = true;
            Configure();
            return;
        }
    }

    /// <summary>
    /// Turns off support and roof wear and stops this piece's colliders from touching the hull's
    /// colliders.
    /// </summary>
    private void Configure()
    {
        WearNTear wear = GetComponent<WearNTear>();
        if (wear)
        {
            wear.m_noSupportWear = true;
            wear.m_noRoofWear = true;
        }

        // Keep this piece from colliding with the hull it rides on.
        ValmodCollisionCache collisions = vessel.GetComponent<ValmodCollisionCache>();
        // One cache per ship, shared by every piece attached to it.
        if (!collisions) collisions = vessel.gameObject.AddComponent<ValmodCollisionCache>();
        foreach (Collider col in GetComponentsInChildren<Collider>())
        {
            foreach (Collider hullCollider in collisions.Colliders)
                Physics.IgnoreCollision(col, hullCollider, true);
        }
    }

    void LateUpdate()
    {
        if (!view || !view.IsValid()) return;
        // One timer serves both the one-second parent lookup and the half-second ZDO write.
        timer -= Time.deltaTime;

        if (!vessel)
        {
            // The parent ship may not be loaded yet; look it up once a second.
            if (timer > 0 || !ZNetScene.instance) return;
            timer = 1f;
            GameObject attached = ZNetScene.instance.FindInstance(view.GetZDO()
                .GetZDOID("valmod_parent"));
            if (!attached) return;
            vessel = attached.transform;
            // On clients and after a reload, the pose comes from the ZDO instead of from Attach.
            offset = view.GetZDO().GetVec3("valmod_position", Vector3.zero);
            rotation = view.GetZDO().GetQuaternion("valmod_rotation",
                Quaternion.identity);
            Configure();
        }

        Vector3 position = vessel.TransformPoint(offset);
        Quaternion worldRotation = vessel.rotation * rotation;
        // The transform is moved only past about 1 mm (squared distance 0.000001) or 0.01 degrees,
        // which skips needless updates.
        if ((transform.position - position).sqrMagnitude > 0.000001f ||
            Quaternion.Angle(transform.rotation, worldRotation) > 0.01f)
            transform.SetPositionAndRotation(position, worldRotation);

        // The owner writes the world pose to the ZDO at most every 0.5 s. Right after a lookup,
        // the timer is 1, so the first write comes a second later.
        if (timer <= 0 && view.IsOwner())
        {
            timer = 0.5f;
            view.GetZDO().SetPosition(position);
            view.GetZDO().SetRotation(worldRotation);
        }
    }
}

// Draws the ship's footprint outline on the placement ghost.
public sealed class ValmodBuildPreview : MonoBehaviour
{
    private Material outlineMaterial;
    /// <summary>
    /// Runs only for the placement ghost: the view exists but is not valid, and the private m_ghost
    /// flag, read by reflection, is true.
    /// </summary>
    void Start()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || view.IsValid()) return;
        FieldInfo ghostField = AccessTools.Field(typeof(ZNetView), "m_ghost");
        if (ghostField == null || !(bool)ghostField.GetValue(view)) return;
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) return;
        GameObject footprint = new GameObject("Valmod placement footprint");
        footprint.transform.SetParent(transform, false);
        LineRenderer line = footprint.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.loop = true;
        line.startWidth = 0.16f;
        line.endWidth = 0.16f;
        outlineMaterial = new Material(shader);
        line.sharedMaterial = outlineMaterial;
        line.startColor = line.endColor = new Color(0.3f, 1f, 0.6f, 0.8f);
        // Nine local-space corners, 0.2 units up, spanning x ±9.5 and z −37 to 42. Setting loop
        // closes the outline from the last corner back to the first.
        Vector3[] corners = {
            new Vector3(-5f, 0.2f, -37f), new Vector3(-8.5f, 0.2f, -25f),
            new Vector3(-9.5f, 0.2f, 15f), new Vector3(-6f, 0.2f, 32f),
            new Vector3(0f, 0.2f, 42f), new Vector3(6f, 0.2f, 32f),
            new Vector3(9.5f, 0.2f, 15f), new Vector3(8.5f, 0.2f, -25f),
            new Vector3(5f, 0.2f, -37f)
        };
        line.positionCount = corners.Length;
        line.SetPositions(corners);
    }

    void OnDestroy()
    {
        // The material belongs to this instance, so it is destroyed along with it.
        if (outlineMaterial) Destroy(outlineMaterial);
    }
}

// Ladders are one-way jumps, so boarding from the water and returning down a
// loading ladder must use separate volumes and target points.
public sealed class ValmodClimbRoutes : MonoBehaviour
{
    void Start()
    {
        // Finding the child by name stops the routes from being built a second time on the same
        // ship.
        if (transform.Find("Valmod climb routes")) return;
        Transform routes = new GameObject("Valmod climb routes").transform;
        routes.SetParent(transform, false);
        // Port and starboard mirror each other through the sign of x.
        foreach (float side in new float[] { -1f, 1f })
        {
            string label = side < 0 ? "port" : "starboard";
            // A tall trigger at the hull side, 8 high with its center raised 2, sends the player
            // up to the deck at x ±6.10 facing inboard. Its use distance of 8 lets the player
            // reach it from the water.
            Add(routes, "Board ship (" + label + " ladder)",
                new Vector3(side * 9.65f, 0.5f, 1.05f),
                new Vector3(0.22f, 8.0f, 1.25f), Vector3.up * 2f,
                new Vector3(side * 6.10f, 5.43f, 1.05f),
                new Vector3(-side, 0f, 0f), 8f);
            // A small trigger at the deck edge sends the player out to x ±10.40 near the
            // waterline, facing outboard.
            Add(routes, "Climb down to water (" + label + ")",
                new Vector3(side * 6.65f, 6.1f, 1.05f),
                new Vector3(0.25f, 1.15f, 0.7f), Vector3.zero,
                new Vector3(side * 10.40f, 0.2f, 1.05f),
                new Vector3(side, 0f, 0f), 2.5f);
        }

        // Deck and platform positions of the three crow's nests.
        Nest(routes, "aft", new Vector3(1.8f, 8.69f, -21.12f),
            new Vector3(2.2f, 24.9f, -20.5f));
        Nest(routes, "main", new Vector3(1.8f, 5.64f, -1.77f),
            new Vector3(2.4f, 28.24f, -1.9f));
        Nest(routes, "forward", new Vector3(1.8f, 6.17f, 29.21f),
            new Vector3(2.2f, 26.63f, 30.2f));
        RoyalFleet.ReportRaft("Climb routes ready: both side boarding ladders and three crow's nests.");
    }

    /// <summary>
    /// Adds the pair of one-way ladders between one mast's deck spot and its platform: the way up
    /// lands facing forward, and the way down lands facing right.
    /// </summary>
    private static void Nest(Transform root, string name, Vector3 deck,
        Vector3 platform)
    {
        Add(root, "Climb to " + name + " crow's nest",
            new Vector3(0.95f, deck.y + 0.8f, deck.z), new Vector3(0.32f, 1.25f, 0.7f),
            Vector3.zero, platform, Vector3.forward, 3f);
        Add(root, "Climb down " + name + " mast",
            new Vector3(1.45f, platform.y + 0.65f, platform.z),
            new Vector3(0.25f, 1f, 0.65f), Vector3.zero, deck, Vector3.right, 3f);
    }

    /// <summary>
    /// Creates a landing transform at destination, facing along facing, and a trigger volume
    /// carrying a Ladder that sends the user to that landing.
    /// </summary>
    private static void Add(Transform root, string title, Vector3 position,
        Vector3 size, Vector3 center, Vector3 destination, Vector3 facing,
        float useDistance)
    {
        Transform target = new GameObject(title + " landing").transform;
        target.SetParent(root, false);
        target.localPosition = destination;
        target.localRotation = Quaternion.LookRotation(facing, Vector3.up);

        GameObject volume = new GameObject(title);
        volume.transform.SetParent(root, false);
        volume.transform.localPosition = position;
        // The volume is put on the "piece" layer.
        volume.layer = LayerMask.NameToLayer("piece");
        BoxCollider trigger = volume.AddComponent<BoxCollider>();
        trigger.size = size;
        trigger.center = center;
        Ladder ladder = volume.AddComponent<Ladder>();
        ladder.m_name = title;
        ladder.m_targetPos = target;
        ladder.m_useDistance = useDistance;
        ladder.m_hoverOffset = 0.5f;
    }
}
