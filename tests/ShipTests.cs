/*
 * Checks how the mod turns its model file into the ValmodShip prefab at world load, and what that
 * prefab carries: renderers, collision, helm, deck trigger and physics taken from the Drakkar.
 * Every scenario goes through Rebuild, which starts a new world with the given model bytes and
 * layout setting. It then hands the stored prefab, or null, and the load log to a check. WithMesh
 * appends one extra mesh record to the shipped model file. Shape makes a valid collision shape of
 * any kind, which tests then break one field at a time. Collision layouts are covered through the
 * file loader and through Validate and Create directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class ShipTests
{
    /// <summary>
    /// Mesh names looked up in the model. The first four get fitted collision and merged rendering;
    /// the last four keep their own renderers.
    /// </summary>
    static readonly string[] Parts = { "deck_02", "deck_02_upper", "bort_coper_port", "bort_coper_starboard", "sail_aft", "sail_main", "sail_fore", "rope_main" };

    [Fact]
    public void WorldLoadRegistersTheValmodShipBuiltOnTheDrakkar() => Rebuild((ship, log) =>
    {
        // The prefab must be in the prefab list and also in the named lookup keyed by the stable
        // hash of its name, since lookups by name go through the latter.
        var scene = ZNetScene.instance;
        Assert.Contains(ship, scene.m_prefabs);
        Assert.Same(ship, Game.Get<Dictionary<int, GameObject>>(scene, "m_namedPrefabs")["ValmodShip".GetStableHashCode()]);
        // The four offline shapes come from the layout file that Rebuild supplies by default.
        Assert.Contains("Registered ValmodShip with 4 offline collision shapes; vanilla Drakkar handling.", log);
        // Order of the expected string: the visual renderer, then the colliders of hull,
        // FloatCollider, controls and OnboardTrigger. The first two are off; the helm and boarding
        // trigger stay on.
        Assert.Equal("False False True True True", Game.Child(ship, "visual").GetComponent<MeshRenderer>().enabled + " " + string.Join(" ",
            new[] { "hull", "FloatCollider", "controls", "OnboardTrigger" }.Select(name => Game.Child(ship, name).GetComponent<Collider>().enabled)));
        // Where(Parts.Contains) keeps hierarchy order, so this also checks the meshes appear in
        // the same order as Parts.
        Assert.Equal(Parts, Game.Child(ship, "Valmod").GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name).Where(Parts.Contains));
        var layout = Game.Child(ship, "Optimized ship collision").GetComponentsInChildren<Collider>(true);
        // Layout colliders go on the piece layer, and repeating the layer four times also pins the
        // shape count at four.
        Assert.Equal(Enumerable.Repeat(LayerMask.NameToLayer("piece"), 4), layout.Select(c => c.gameObject.layer));
        var (body, deck) = (ship.GetComponent<Ship>(), Game.Child(ship, "Deck occupancy").GetComponent<BoxCollider>());
        var helm = body.m_shipControlls;
        // Vector3.ToString prints two decimals, so positions and sizes are compared as text.
        Assert.Equal("(0.00, 10.21, -17.33) Valmod helm 10 (3.00, 3.00, 2.00) True (22.00, 16.56, 83.50)", $"{helm.transform.localPosition} " +
            $"{helm.m_hoverText} {helm.m_maxUseRange} {helm.GetComponent<BoxCollider>().size} {deck.isTrigger} {deck.size}");
        var drakkar = scene.GetPrefab("VikingShip_Ashlands");
        var (rb, source, health) = (ship.GetComponent<Rigidbody>(), drakkar.GetComponent<Rigidbody>(), ship.GetComponent<WearNTear>());
        // Mass and force are twice the Drakkar's. Water impact and upside-down damage are zero,
        // health is 3000, and the ship cannot burn.
        Assert.Equal((source.mass * 2, drakkar.GetComponent<Ship>().m_force * 2, 0f, 0f, 3000f, false),
            (rb.mass, body.m_force, body.m_waterImpactDamage, body.m_upsideDownDmg, health.m_health, health.m_burnable));
        // Only the x and z inertia components are doubled. Comparing strings sidesteps exact float
        // equality on the product.
        Assert.Equal(Vector3.Scale(source.inertiaTensor, new Vector3(2, 1, 2)).ToString(), rb.inertiaTensor.ToString());
    });

    [Fact]
    public void LaterWorldLoadsReuseTheStoredShipOrWaitForTheDrakkar()
    {
        // The first world registers the ship. The mark is taken after it, so the log reads below
        // cover only later worlds.
        Game.NewWorld();
        int mark = Game.Mark;
        Game.NewWorld();
        // The second world takes the prefab back from storage and lists it once, without logging a
        // new registration.
        Assert.Same(Game.Storage.Find("ValmodShip").gameObject, ZNetScene.instance.GetPrefab("ValmodShip"));
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "ValmodShip");
        Assert.DoesNotContain("Registered ValmodShip", Game.LogSince(mark));
        // The postfix runs with first priority, so the Drakkar is gone from the named lookup
        // before later ZNetScene.Awake postfixes look for it.
        var harmony = new Harmony("tests.ship.nodrakkar");
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(ShipTests), nameof(DropDrakkar))) { priority = Priority.First });
        try
        {
            // With the Drakkar missing, registration is deferred and this world has no ValmodShip
            // prefab.
            Game.NewWorld();
            Assert.Contains("Vanilla Drakkar prefab is unavailable. Valmod registration deferred.", Game.LogSince(mark));
            Assert.Null(ZNetScene.instance.GetPrefab("ValmodShip"));
        }
        finally { harmony.UnpatchAll(harmony.Id); Game.NewWorld(); }
    }

    /// <summary>
    /// Harmony fills the argument from the private m_namedPrefabs field by its triple-underscore
    /// name. The key removed is the stable hash of the Drakkar's prefab name.
    /// </summary>
    static void DropDrakkar(Dictionary<int, GameObject> ___m_namedPrefabs) => ___m_namedPrefabs.Remove("VikingShip_Ashlands".GetStableHashCode());

    [Fact]
    public void BrokenModelFileLeavesNoShipAndTheWorldGoesOn()
    {
        // Changing a single byte of the shipped file stops the embedded texture from decoding, as
        // the expected log line says.
        var notPng = File.ReadAllBytes(Game.Bin);
        notPng[8] = 0;
        // The second case adds a mesh with material index 7, which is out of range and surfaces as
        // IndexOutOfRangeException.
        foreach (var (bin, error) in new[] { (notPng, "texture could not be decoded"), (WithMesh("plank", 7), "IndexOutOfRangeException") })
            Rebuild((ship, log) =>
            {
                Assert.Contains(error, log);
                Assert.Null(ship);
                Assert.Null(ZNetScene.instance.GetPrefab("ValmodShip"));
                // A failed build leaves no half-built object behind in storage.
                Assert.DoesNotContain(Game.Storage.GetComponentsInChildren<Transform>(true), t => t.name == "Failed ship prefab");
                // Other prefabs, such as the Valmod raft, are still registered, so one broken
                // model does not stop the world.
                Assert.NotNull(ZNetScene.instance.GetPrefab("ValheimVehicles_WaterVehicleShip_Valmod"));
            }, bin, layout: false);
    }

    [Fact]
    public void LoadReturnsNullWithoutAFileAndRejectsBadLayouts()
    {
        // Each run gets its own temp directory, which the finally block deletes.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var model = Path.Combine(dir, "model.bin");
        File.WriteAllBytes(model, new byte[] { 1, 2, 3 });
        // The layout stores the model's SHA-256 as uppercase hex from Convert.ToHexString, and
        // Load checks it against the model file's bytes.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(model)));
        // Writes a layout JSON beside the model and loads it, so each case differs from a good
        // layout in one field.
        ValmodCollisionLayout Load(int schema, string hash, params ValmodCollisionShape[] shapes)
        {
            File.WriteAllText(Path.Combine(dir, "ValmodCollision.json"), JsonConvert.SerializeObject(
                new ValmodCollisionLayout { SchemaVersion = schema, ModelSha256 = hash, Shapes = shapes }));
            return ValmodCollisionLayout.Load(dir, model);
        }
        ValmodCollisionShape[] Boxes(int count) => Enumerable.Range(0, count).Select(_ => Shape("box")).ToArray();
        try
        {
            // There is no ValmodCollision.json yet, so Load returns null rather than throwing.
            Assert.Null(ValmodCollisionLayout.Load(dir, model));
            // 1024 shapes are accepted; 1025 below are not.
            Assert.Equal(1024, Load(1, sha, Boxes(1024)).Shapes.Length);
            // Rejected cases: schema 2, an empty shape list from the empty params, 1025 shapes, a
            // hash other than the model's, a null entry and a negative size component.
            Assert.All(new Func<ValmodCollisionLayout>[]
            {
                () => Load(2, sha, Boxes(1)), () => Load(1, sha), () => Load(1, sha, Boxes(1025)), () => Load(1, new string('0', 64), Boxes(1)),
                () => Load(1, sha, Shape("box"), null), () => Load(1, sha, Shape("box", s => s.Size = new[] { 1f, 1f, -1f })),
            }, load => Assert.Throws<InvalidDataException>(load));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ValidateRejectsEveryBrokenShape()
    {
        // The defaults from Shape pass for all three supported types.
        Assert.All(new[] { "box", "capsule", "convex" }, type => Shape(type).Validate());
        // Each case breaks one field. Convex fails with 3 or 129 vertices, with 9, 13 or 753
        // indices, or with index 4 among four vertices. Also rejected: NaN or infinite numbers, a
        // null rotation, a quaternion (0, 0, 0.1, 1) of length about 1.005, a zero size, a zero
        // radius, capsule height 0.9 against the 1.0 diameter, and the unknown type sphere.
        Assert.All(new (string, Action<ValmodCollisionShape>)[]
        {
            ("box", s => s.Name = ""), ("convex", s => s.Vertices = s.Vertices.Take(3).ToArray()),
            ("convex", s => s.Vertices = Enumerable.Repeat(new[] { 0f, 0f, 0f }, 129).ToArray()),
            ("convex", s => s.Triangles = s.Triangles.Take(9).ToArray()), ("convex", s => s.Triangles = s.Triangles.Append(0).ToArray()),
            ("convex", s => s.Triangles = new int[753]), ("convex", s => s.Triangles[5] = 4),
            ("convex", s => s.Vertices[2] = new[] { 0f, float.NaN, 0f }), ("box", s => s.Center = new[] { 0f, float.PositiveInfinity, 0f }),
            ("box", s => s.Rotation = null), ("box", s => s.Rotation = new[] { 0f, 0f, 0.1f, 1f }),
            ("box", s => s.Size = new[] { 1f, 0f, 1f }), ("capsule", s => s.Radius = 0f), ("capsule", s => s.Height = 0.9f),
            ("sphere", s => { }),
        }, c => Assert.Throws<InvalidDataException>(() => Shape(c.Item1, c.Item2).Validate()));
    }

    [Fact]
    public void CreateBuildsBoxCapsuleAndConvexColliders()
    {
        var parent = new GameObject("parent");
        // Layer 9 is passed through to every collider created.
        new ValmodCollisionLayout { Shapes = new[] { Shape("box"), Shape("capsule"), Shape("convex") } }.Create(parent.transform, 9);
        var root = parent.transform.Find("Optimized ship collision").gameObject;
        Assert.Equal(new[] { 9, 9, 9 }, root.GetComponentsInChildren<Collider>().Select(c => c.gameObject.layer));
        var (box, capsule, convex) = (root.GetComponentInChildren<BoxCollider>(), root.GetComponentInChildren<CapsuleCollider>(), root.GetComponentInChildren<MeshCollider>());
        // The box sits at Center (0, 1, 0) with Size as given. The capsule keeps radius 0.5 and
        // height 2 with direction 1, the Y axis. The convex mesh holds the tetrahedron's four
        // vertices.
        Assert.Equal("(0.00, 1.00, 0.00) (1.00, 2.00, 3.00) 0.5 2 1 True 4", $"{box.transform.localPosition} {box.size} {capsule.radius} " +
            $"{capsule.height} {capsule.direction} {convex.convex} {convex.sharedMesh.vertexCount}");
        // Destroys the parent so its colliders do not linger in the scene for later tests.
        UnityEngine.Object.Destroy(parent);
    }

    [Fact]
    public void WithoutALayoutCollisionIsFittedFromTheModel()
    {
        int piece = LayerMask.NameToLayer("piece");
        Rebuild((ship, log) =>
        {
            // Without a layout, the log line carries no shape count.
            Assert.Contains("Registered ValmodShip.", log);
            // Each of the first four parts gets convex sections on the piece layer, none deeper
            // than 3 units along z apart from a small tolerance.
            foreach (var sections in Parts.Take(4).Select(part => Game.Child(ship, part).GetComponentsInChildren<MeshCollider>(true)))
            {
                Assert.NotEmpty(sections);
                Assert.All(sections, c => Assert.True(c.name == "Ship collision section" && c.convex && c.gameObject.layer == piece && c.sharedMesh.bounds.size.z <= 3.001f));
            }
            // Sails get no collision at all.
            Assert.Empty(Game.Child(ship, "sail_main").GetComponentsInChildren<Collider>(true));
        }, layout: false);
        Rebuild((ship, log) =>
        {
            // In the second run the model gains a mesh named COLLISION_hull.
            var hull = Game.Child(ship, "COLLISION_hull");
            var collider = hull.GetComponent<MeshCollider>();
            // That mesh becomes the convex collider and loses its renderer; Unity's bool
            // conversion is false for a missing component.
            Assert.Equal((true, "COLLISION_hull", piece, false), (collider.convex, collider.sharedMesh.name, hull.layer, (bool)hull.GetComponent<MeshRenderer>()));
            // With an authored hull, no sections are fitted to the deck.
            Assert.Empty(Game.Child(ship, "deck_02").GetComponentsInChildren<Collider>(true));
        }, WithMesh("COLLISION_hull", 0), layout: false);
    }

    [Fact]
    public void StaticRenderersMergeIntoBatchesAndRebuildsReuseTheMesh() => Rebuild((ship, log) =>
    {
        // Per the log, five static renderers sharing two materials become two batches.
        Assert.Contains("Static render groups: 5 renderers -> 2 material batches. Sail panels remain independent.", log);
        var batch = Game.Child(ship, "Valmod").transform.Find("Valmod render batch 1");
        // The merged mesh of batch 1 has 16 vertices.
        Assert.Equal(16, batch.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        // The four merged parts have their renderers off, while the sails and rope still render
        // themselves.
        Assert.Equal("False False False False True True True True", string.Join(" ", Parts.Select(name => Game.Child(ship, name).GetComponent<MeshRenderer>().enabled)));
        // keepAsset keeps the earlier build in storage as "ValmodShip (kept)". Its batch mesh is
        // the very instance the new build uses, so the merge is not redone.
        var before = Game.Storage.Find("ValmodShip (kept)/Valmod/Valmod render batch 1");
        Assert.Same(before.GetComponent<MeshFilter>().sharedMesh, batch.GetComponent<MeshFilter>().sharedMesh);
    }, keepAsset: true);

    // Builds the ship again on a new world as asked and checks it.
    static void Rebuild(Action<GameObject, string> check, byte[] bin = null, bool layout = true, bool keepAsset = false) =>
        Game.Rebuild(new[] { "ValmodShip" }, log => check(Game.Storage.Find("ValmodShip")?.gameObject, log), bin, layout, keepAsset);

    // The shipped model file with one more mesh, the tetrahedron of Shape("convex"), in the layout LoadAsset reads.
    internal static byte[] WithMesh(string name, int material)
    {
        // Copies the shipped file and appends one mesh record after it.
        var (bin, writer, tetrahedron) = (File.ReadAllBytes(Game.Bin), new BinaryWriter(new MemoryStream()), Shape("convex"));
        writer.Write(bin);
        // The name is written as a four-byte length followed by its characters, one byte each for
        // these ASCII names under BinaryWriter's default UTF-8.
        writer.Write(name.Length);
        writer.Write(name.ToCharArray());
        writer.Write(material);
        // Four vertices follow. Each is its three coordinates plus five zero floats, eight floats
        // per vertex.
        writer.Write(4);
        foreach (var value in tetrahedron.Vertices.SelectMany(vertex => vertex.Concat(new float[5]))) writer.Write(value);
        // Then twelve indices, the tetrahedron's four triangles.
        writer.Write(12);
        foreach (int index in tetrahedron.Triangles) writer.Write(index);
        var bytes = ((MemoryStream)writer.BaseStream).ToArray();
        // The offset comes from two int32 fields of the original header, so the appended bytes do
        // not move it. The increment changes a single byte of the count.
        bytes[12 + BitConverter.ToInt32(bin, 4) + 20 * BitConverter.ToInt32(bin, 8 + BitConverter.ToInt32(bin, 4))]++; // mesh count
        return bytes;
    }

    /// <summary>
    /// Builds a shape that is valid as a box, capsule or convex hull alike; the convex data is a
    /// unit tetrahedron at the origin. change runs afterwards, so a test can break one field.
    /// </summary>
    static ValmodCollisionShape Shape(string type, Action<ValmodCollisionShape> change = null)
    {
        var shape = new ValmodCollisionShape
        {
            Name = type, Type = type, Center = new[] { 0f, 1f, 0f }, Rotation = new[] { 0f, 0f, 0f, 1f }, Size = new[] { 1f, 2f, 3f },
            Radius = 0.5f, Height = 2f, Vertices = new[] { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f }, new[] { 0f, 0f, 1f } },
            Triangles = new[] { 0, 1, 2, 0, 3, 1, 0, 2, 3, 1, 3, 2 },
        };
        change?.Invoke(shape);
        return shape;
    }
}
