/*
 * Checks that the Valmod raft registers its prefabs and hammer build piece with each world,
 * refuses to register without its layout or the vehicle prefab, and on placement assembles a hull,
 * a wheel and three masts whose ids it keeps in the vehicle's ZDO. Later tests reload that world,
 * stop the vehicle from starting, compare its handling with a plain vehicle, and feed point sets
 * to the convex hull API. Vehicles are placed 40 m on either side of the origin and time is moved
 * on with Engine.RunFrame or Host.RunFrames. Results are read from ZNetScene, Jotunn's managers,
 * ZDO values and the log text written after Game.Mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.SharedScripts;
using Xunit;

public class RaftTests
{
    const string Raft = "ValheimVehicles_WaterVehicleShip_Valmod", Hull = "ValmodRAFTHull", Mast = "ValheimVehicles_Mast_Tier4_Valmod";
    static readonly string[] Names = { Raft, Hull, Mast };
    /// <summary>
    /// Parallel arrays by index: the vehicle ZDO key that holds a piece's id, the prefab name that
    /// piece's name starts with, and its position in the vehicle's frame; for example
    /// valmod_raft_wheel holds a ShipSteeringWheel at (0, 9.31, -17.328), and all three sail keys
    /// hold masts.
    /// </summary>
    static readonly string[] Keys = { "valmod_raft_hull", "valmod_raft_wheel", "valmod_raft_sail0", "valmod_raft_sail1", "valmod_raft_sail2" };
    static readonly string[] PiecePrefabs = { Hull, PrefabNames.ShipSteeringWheel, Mast, Mast, Mast };
    static readonly Vector3[] Positions =
        { Vector3.zero, new Vector3(0, 9.31f, -17.328f), new Vector3(0, 8, -20), new Vector3(0, 5, -1.7f), new Vector3(0, 5, 29) };

    [Fact]
    public void WorldLoadRegistersTheRaftPrefabsAndItsBuildPiece()
    {
        Game.NewWorld();
        var stored = Registered();
        // stored follows Names order, so [1] is the hull prefab, whose model must carry both the
        // climb-route and visuals components.
        var model = Game.Child(stored[1], "Valmod model");
        Assert.True(model.GetComponent<ValmodClimbRoutes>() && model.GetComponent<ValmodRaftVisuals>());
        Game.Child(model, "Optimized ship collision");
        Assert.Contains(model.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("Valmod render batch"));
        // Every mesh name used under the model must be one of the cached asset's meshes.
        var meshes = Game.Get<Mesh[]>(Game.GetStatic<object>("cachedValmodAsset"), "Meshes").Select(m => m.name);
        Assert.Subset(model.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name).ToHashSet(), meshes.ToHashSet());
        var piece = PieceManager.Instance.GetPiece(Raft);
        Assert.Same(stored[0], piece.PiecePrefab);
        // The build piece sits on the hammer under Valmod, needs a workbench and has seven
        // requirements.
        Assert.Equal(("Hammer", "Valmod", "piece_workbench", 7, "Valmod Man-o'-War"),
            (piece.PieceTable, piece.Category, piece.CraftingStation, piece.Requirements.Length, piece.Piece.m_name));
        Assert.Contains("Build recipe registered: Hammer > Valmod, workbench", Game.LogSince(0));
        // A second world must hand back the very same three objects, so registration reuses the
        // prefabs rather than building them again.
        Game.NewWorld();
        Assert.Equal(stored, Registered());
        // A rebuild with ShipTests.WithMesh("COLLISION_hull", 0) must still leave no transform of
        // that name under the stored hull.
        Game.Rebuild(Names, log => Assert.DoesNotContain(Game.Storage.Find(Hull).GetComponentsInChildren<Transform>(true), t => t.name == "COLLISION_hull"),
            ShipTests.WithMesh("COLLISION_hull", 0));
    }

    [Fact]
    public void RaftRegistrationFailsCleanlyWithoutLayoutOrRaftPrefabs()
    {
        // Without the layout, registration stops with the logged requirement and leaves no raft,
        // hull or mast prefab in ZNetScene or in storage.
        Game.Rebuild(Names, log =>
        {
            Assert.Contains("Valmod optimized collision is required.", log);
            Assert.False(ZNetScene.instance.GetPrefab(Raft) || Game.Storage.Find(Hull) || Game.Storage.Find(Mast) || Game.Storage.Find(Raft));
        }, layout: false);
        // Priority.Low runs this ZNetScene.Awake postfix after default-priority ones, such as the
        // RAFT plugin's, so the vehicle prefab that plugin registered is removed again.
        var harmony = new Harmony("tests.raft");
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: new HarmonyMethod(typeof(RaftTests), nameof(DropRaftVehicle)) { priority = Priority.Low });
        // The finally block unpatches only this id, so later tests see the vehicle prefab again.
        try { Game.Rebuild(Names, log => Assert.Contains("ValmodRAFT: native vehicle/hull prefabs were not registered.", log)); }
        finally { harmony.UnpatchAll("tests.raft"); }
    }

    [Fact]
    public void PlacingTheRaftAssemblesItsPieces()
    {
        Game.NewWorld();
        // Log position; only the lines written after it are searched.
        int mark = Game.Mark;
        var raft = Place(Raft);
        Engine.RunFrame(0.05f);
        // Set to true by hand, so the later false shows that assembly reset the sail cache.
        raft.PiecesController.m_sailCacheValid = true;
        Host.RunFrames(3f);
        var zdo = raft.m_nview.GetZDO();
        Assert.Equal("Valmod", raft.VehicleName);
        for (int i = 0; i < Keys.Length; i++)
        {
            // Each stored id must resolve to a live piece of the right prefab that is listed in
            // the pieces controller; StartsWith lets the instance name carry a suffix.
            var piece = ZNetScene.instance.FindInstance(zdo.GetZDOID(Keys[i]));
            Assert.StartsWith(PiecePrefabs[i], piece.name);
            Assert.Contains(piece.GetComponent<ZNetView>(), raft.PiecesController.m_pieces);
            // Measured in the MovementController's frame, which is the vehicle root, because
            // VehicleManager adds that controller to its own GameObject.
            Assert.True((Positions[i] - raft.MovementController.transform.InverseTransformPoint(piece.transform.position)).magnitude < 0.01f);
            // Indices 2 to 4 are the masts: each carries a proxy and keeps every renderer and
            // collider off, with its colliders on the Ignore Raycast layer.
            if (i < 2) continue;
            Assert.True(piece.GetComponent<ValmodRaftMastProxy>());
            Assert.DoesNotContain(piece.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Assert.All(piece.GetComponentsInChildren<Collider>(true),
                c => Assert.Equal((false, LayerMask.NameToLayer("Ignore Raycast")), (c.enabled, c.gameObject.layer)));
        }
        Assert.False(raft.PiecesController.m_sailCacheValid);
        // ForceRebuildBounds stores the previous revision plus one, so a positive value shows that
        // at least one hull rebuild happened during assembly.
        Assert.True(raft.PiecesController.GetHullRevision() > 0);
        // Assembly fixes the flotation height at -1.5 and leaves the anchor Recovered.
        Assert.Equal((true, -1.5f, (int)AnchorState.Recovered),
            (zdo.GetBool("vehicle_flotation_fixed"), zdo.GetFloat("vehicle_flotation_height"), zdo.GetInt("vehicle_anchor_state")));
        Assert.Contains("ValmodRAFT assembled: ", Game.LogSince(mark));
    }

    [Fact]
    public void ReloadRelinksTheStoredPiecesWithoutASecondSet()
    {
        Game.NewWorld();
        var zdo = Place(Raft).m_nview.GetZDO();
        Host.RunFrames(3f);
        // The counts are ZDOs per distinct prefab, in PiecePrefabs order: one hull, one wheel,
        // three masts.
        Assert.Equal(new[] { 1, 1, 3 }, Counts());
        int mark = Game.Mark;
        Host.LoadWorld();
        Host.RunFrames(3f);
        var raft = ZNetScene.instance.FindInstance(zdo.m_uid).GetComponent<VehicleManager>();
        // The same counts after a reload mean no second set was made; the controller's list must
        // hold the stored pieces in Keys order, and no assembly may be logged.
        Assert.Equal(new[] { 1, 1, 3 }, Counts());
        Assert.Equal(Keys.Select(key => ZNetScene.instance.FindInstance(zdo.GetZDOID(key)).GetComponent<ZNetView>()),
            raft.PiecesController.m_pieces);
        Assert.DoesNotContain("ValmodRAFT assembled", Game.LogSince(mark));
    }

    [Fact]
    public void SetupGivesUpAfter45SecondsWithoutControllers()
    {
        Game.NewWorld();
        // Disabling the VehicleManager before its first frame keeps Unity from calling Start, so
        // the controllers are never built.
        Place(Raft).enabled = false;
        int mark = Game.Mark;
        // No timeout may appear by 44 s, but one must appear by 46 s.
        Host.RunFrames(44f);
        Assert.DoesNotContain("timed out", Game.LogSince(mark));
        Host.RunFrames(2f);
        Assert.Contains("ValmodRAFT setup timed out waiting for native controllers.", Game.LogSince(mark));
    }

    [Fact]
    public void RaftHandlingIsTunedOnlyOnTheValmodRaftAndPutBackAfterATurn()
    {
        Game.NewWorld();
        var raft = Place(Raft);
        // A plain vehicle 80 m away serves as the untuned baseline.
        var plain = Place(PrefabNames.WaterVehicleShip, -40f);
        Host.RunFrames(1f);
        var weigh = raft.PiecesController;
        // By ComputePieceWeight's rule, the RAFT hull centre's single 2 × 1 × 4 box is 8 m³, and 8
        // × 500 = 4000; the Valmod hull must weigh 9000.
        Assert.Equal((9000f, 4000f), (weigh.ComputePieceWeight(ZNetScene.instance.GetPrefab(Hull).GetComponent<Piece>()),
            weigh.ComputePieceWeight(ZNetScene.instance.GetPrefab(PrefabNames.ShipHullCenterWoodPrefabName).GetComponent<Piece>())));
        // For each vehicle: the rudder target and yaw factor expected inside
        // ApplyRudderRotationForce, the angular cap, the steering force and the wheel speed. The
        // plain row matches VehicleMovementController as written: force 1, wheel speed 1 below
        // Full sail, and a cap of 7, Unity's default.
        foreach (var (vehicle, rudder, yaw, cap, steer, wheel) in new[] { (raft, 0.05f, 0.4f, 0.12f, 0.35f, 0.6f), (plain, 1f, 1f, 7f, 1f, 1f) })
        {
            var mc = vehicle.MovementController;
            mc.UpdateWaterStats();
            mc.UpdateShipWheelTurningSpeed();
            Assert.Equal((steer, wheel), (mc.m_stearForce, mc.m_rudderSpeed));
            mc.m_stearForce = 1f;
            Game.Set(mc, "m_rudderValue", 1f);
            mc.m_body.angularVelocity = new Vector3(0f, 0.1f, 0f);
            mc.ApplyRudderRotationForce();
            // Expected yaw rate after one call: for the plain vehicle with a 0.02 s frame, 0.1 +
            // 0.9 × 2 × 1 × 0.02 = 0.136; the raft steers toward 0.05 at 0.4 of that rate.
            Assert.Equal(0.1f + (rudder - 0.1f) * 2f * yaw * Time.deltaTime, mc.m_body.angularVelocity.y, 5);
            Assert.Equal(cap, mc.m_body.maxAngularVelocity);
            // The raft's tuned values must be back at 1 and 2 after the call, both after a normal
            // return and after the null body throws.
            Assert.Equal((1f, 2f), (Game.Get<float>(mc, "m_rudderValue"), Game.Get<float>(mc, "YawAccelPerError")));
            var body = mc.m_body;
            mc.m_body = null;
            Assert.Throws<NullReferenceException>(mc.ApplyRudderRotationForce);
            mc.m_body = body;
            Assert.Equal((1f, 2f), (Game.Get<float>(mc, "m_rudderValue"), Game.Get<float>(mc, "YawAccelPerError")));
        }
    }

    [Fact]
    public void RaftHullRebuildSendsAtMost96PointsAndLogsTheSave()
    {
        Game.NewWorld();
        var raft = Place(Raft);
        Host.RunFrames(3f);
        int revision = raft.PiecesController.GetHullRevision(), mark = Game.Mark;
        // The rebuild gathers eight corners per enabled box plus all mesh vertices, which on the
        // raft comes to more than 96 points.
        raft.PiecesController.ForceRebuildBounds();
        var sent = Points(raft.PiecesController.transform);
        Assert.InRange(sent.Length, 4, 96);
        // The regex needs an input count of at least 97: either 97 to 99 or any number of three or
        // more digits.
        Assert.Matches(@"Valmod RAFT hull reduced: (9[7-9]|\d{3,}) input points -> " + sent.Length + " support points", Game.LogSince(mark));
        // The save log names the revision just written, one above the value read before the
        // rebuild.
        Assert.Contains("Valmod RAFT hull saved and sync requested successfully; revision " + (revision + 1) + ".", Game.LogSince(mark));
    }

    [Fact]
    public void HullReductionKeepsEarliestTiesOnceInInputOrder()
    {
        Game.NewWorld();
        var raft = Place(Raft);
        var plain = Place(PrefabNames.WaterVehicleShip, -40f);
        Engine.RunFrame(0.05f);
        // The +x face centre first: it ties every other x = 2 point on the right, and comes again in the grid.
        var points = new List<Vector3> { new Vector3(2, 0, 0) };
        // Then the 125 points of a 5 × 5 × 5 grid, x outermost, for 126 points in all.
        for (int x = -2; x <= 2; x++) for (int y = -2; y <= 2; y++) for (int z = -2; z <= 2; z++) points.Add(new Vector3(x, y, z));
        // The eight grid corners, where every coordinate is ±2.
        var corners = points.Skip(1).Where(p => Mathf.Abs(p.x * p.y * p.z) == 8f);
        int mark = Game.Mark;
        // The raft keeps (2, 0, 0) only once, at its first place, followed by the corners in grid
        // order: 9 points.
        Assert.Equal(points.Take(1).Concat(corners), Generate(raft, points));
        Assert.Contains("Valmod RAFT hull reduced: 126 input points -> 9 support points.", Game.LogSince(mark));
        // 96 points or fewer pass through unchanged, while 97 are reduced.
        Assert.Equal(points.Take(96), Generate(raft, points.Take(96).ToList()));
        Assert.True(Generate(raft, points.Take(97).ToList()).Length < 97);
        // The plain vehicle keeps all 126 points in their order.
        Assert.Equal(points, Generate(plain, points));
    }

    /// <summary>
    /// Harmony fills ___m_namedPrefabs with ZNetScene's private field; the entry is keyed by the
    /// stable hash of the prefab name.
    /// </summary>
    static void DropRaftVehicle(Dictionary<int, GameObject> ___m_namedPrefabs) =>
        ___m_namedPrefabs.Remove(PrefabNames.WaterVehicleShip.GetStableHashCode());

    /// <summary>
    /// Places the prefab at (x, 0, 0), 40 m out by default, and returns the vehicle's manager.
    /// </summary>
    static VehicleManager Place(string prefab, float x = 40f) =>
        Host.Place(prefab, new Vector3(x, 0f, 0f)).GetComponent<VehicleManager>();

    /// <summary>
    /// Requires the ValmodRAFT alias to map to the raft object, and each name in Names to be in
    /// m_prefabs and in Jotunn's PrefabManager.
    /// </summary>
    static GameObject[] Registered()
    {
        var named = Game.Get<Dictionary<int, GameObject>>(ZNetScene.instance, "m_namedPrefabs");
        Assert.Same(named[Raft.GetStableHashCode()], named["ValmodRAFT".GetStableHashCode()]);
        return Names.Select(name =>
        {
            var prefab = named[name.GetStableHashCode()];
            Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
            Assert.Same(prefab, PrefabManager.Instance.GetPrefab(name));
            return prefab;
        }).ToArray();
    }

    /// <summary>
    /// Counts in hull, wheel, mast order, the order Distinct gives over PiecePrefabs.
    /// </summary>
    static int[] Counts() => PiecePrefabs.Distinct()
        .Select(name => ZDOMan.instance.GetAllZDOs().Count(zdo => zdo.GetPrefab() == name.GetStableHashCode())).ToArray();

    /// <summary>
    /// Reads the vertices that ConvexHullAPI stored on the ConvexHull child's mesh.
    /// </summary>
    static Vector3[] Points(Transform pieces) => pieces.Find("ConvexHull").GetComponent<MeshCollider>().sharedMesh.vertices;

    /// <summary>
    /// Calls the hull API directly and returns the points that reached the collider mesh.
    /// </summary>
    static Vector3[] Generate(VehicleManager vehicle, List<Vector3> points)
    {
        var pieces = vehicle.PiecesController.transform;
        pieces.GetComponent<ConvexHullAPI>().GenerateConvexHullMesh(points, pieces);
        return Points(pieces);
    }
}
