/*
 * Drives a player through building on and steering ValmodShip decks and the Valmod raft, then
 * checks the game state each action leaves. Every test starts from Game.NewWorld, places ships
 * with Host.Place and moves time on with Engine.RunFrame for one 0.05 s frame or Host.RunFrames
 * for a span of seconds. Aim and Look set the feet and look direction and run a frame, so the
 * piece ray, the placement ghost and the camera all see the new pose; Ray then calls Player's
 * private PieceRayTest by reflection and returns its out values. Placed pieces are checked through
 * their ZDO values valmod_parent, valmod_position and valmod_rotation, camera orbits through
 * AssertOrbit, and sails through their scale and the height of their top edge.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Propulsion.Rudder;
using Xunit;

public class PlayerTests
{
    /// <summary>
    /// The raft's build piece prefab, a name separate from the WaterVehicleShip vehicle prefab;
    /// RaftPiece fetches it from Jotunn's PieceManager.
    /// </summary>
    const string Raft = "ValheimVehicles_WaterVehicleShip_Valmod";
    /// <summary>
    /// Drops 1.6 for every 3 forward: traced from 1.6 m above the feet, the height AssertGameCamera
    /// uses, it reaches the feet's own height 3 m ahead, so feet at (0, 6.18, 0) give the deck
    /// point (0, 6.18, 3) that the first two tests expect.
    /// </summary>
    static readonly Vector3 DeckAhead = new Vector3(0f, -1.6f, 3f);
    static Piece Bench => ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
    static Piece RaftPiece => PieceManager.Instance.GetPiece(Raft).Piece;

    [Fact]
    public void RayOnAValmodDeckReportsTheShipAndTheGhostTurnsValid()
    {
        var player = Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero);
        // A vanilla Ashlands longship 100 m off, aimed at later with the same look, must give no
        // hit, so only the Valmod deck counts as ground here.
        Host.Place("VikingShip_Ashlands", new Vector3(100f, 0f, 0f));
        player.SetSelectedPiece(Bench);
        Aim(player, new Vector3(0f, 6.18f, 0f), DeckAhead);
        // The out values come back by position: [0] is the hit point, [2] the hit piece, and [3]
        // must stay null on a deck, while the raft reach test sees it set when the ray meets the
        // sea floor.
        var args = Ray(player, true);
        Near(new Vector3(0f, 6.18f, 3f), (Vector3)args[0]);
        Assert.Same(ship.GetComponent<Piece>(), args[2]);
        Assert.Null(args[3]);
        // With the ray on the deck, the ghost update must leave placement status 0 and the ghost
        // without the invalid highlight.
        Game.Call(player, "UpdatePlacementGhost", false);
        Assert.Equal(0, Convert.ToInt32(Game.Get<object>(player, "m_placementStatus")));
        Assert.False(Game.Get<GameObject>(player, "m_placementGhost").GetComponent<Piece>().IsPlacementHighlightedInvalid());

        // The deck point lies at least sqrt(1.6² + 3²) ≈ 3.4 m from a point 1.6 m above the feet,
        // beyond a 2 m reach, so the ray must miss; the reach goes back to 8 before the next aim.
        Game.Set(player, "m_maxPlaceDistance", 2f);
        Ray(player, false);
        Game.Set(player, "m_maxPlaceDistance", 8f);
        Aim(player, new Vector3(100f, 2.5f, 0f), DeckAhead);
        Ray(player, false);
    }

    [Fact]
    public void PlacedPieceRidesTheShipChainsAndFindsItAfterAReload()
    {
        var player = Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero);
        var shipId = ship.GetComponent<ZNetView>().GetZDO().m_uid;
        // The player faces 180°, and the bench's stored rotation must match that facing.
        player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        player.SetSelectedPiece(Bench);
        Aim(player, new Vector3(7.5f, 6.18f, 0f), DeckAhead);
        // One frame lets the ghost settle on the aimed deck point before PlacePiece.
        Engine.RunFrame(0.05f);
        var bench = player.PlacePiece();
        player.SetSelectedPiece(null);
        var zdo = bench.GetComponent<ZNetView>().GetZDO();
        // With the ship at the origin and unrotated, the world hit point is also the ship-local
        // offset that must be stored.
        var offset = new Vector3(7.5f, 6.18f, 3f);
        Assert.Equal(shipId, zdo.GetZDOID("valmod_parent"));
        Near(offset, zdo.GetVec3("valmod_position", Vector3.zero));
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 180f, 0f), zdo.GetQuaternion("valmod_rotation", Quaternion.identity)) < 0.1f);
        // The bench must not collide with the ship's Deck_main, the collider it rests on.
        Assert.True(Physics.GetIgnoreCollision(bench.GetComponent<Collider>(), Game.Child(ship, "Deck_main").GetComponent<Collider>()));

        // Moved to (20, 1, 0) and turned 90°, the bench must sit at ship.TransformPoint(offset)
        // and face 180° + 90° = 270°, with its ZDO position already matching.
        ship.transform.SetPositionAndRotation(new Vector3(20f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f));
        Engine.RunFrame(0.05f);
        Near(ship.transform.TransformPoint(offset), bench.transform.position);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 270f, 0f), bench.transform.rotation) < 0.1f);
        Near(bench.transform.position, zdo.GetPosition());
        // A second move a frame later: the bench transform follows at once, but the ZDO position
        // stays more than 10 m behind until half a second of frames has passed.
        ship.transform.position = new Vector3(40f, 1f, 0f);
        Engine.RunFrame(0.05f);
        Near(ship.transform.TransformPoint(offset), bench.transform.position);
        Assert.True(Vector3.Distance(bench.transform.position, zdo.GetPosition()) > 10f);
        Host.RunFrames(0.5f);
        Near(bench.transform.position, zdo.GetPosition());

        // Beside the deck and the hull wall, the ray down from this piece meets only the bench.
        var top = Host.Place("piece_workbench", bench.transform.TransformPoint(new Vector3(-0.9f, 1f, 0f)));
        top.GetComponent<Piece>().SetCreator(player.GetPlayerID());
        var topZdo = top.GetComponent<ZNetView>().GetZDO();
        // The top bench rests on the first bench, not on the deck, yet it must store the ship
        // itself as its parent.
        Assert.Equal(shipId, topZdo.GetZDOID("valmod_parent"));

        // After a reload, both benches must be rebuilt at the reloaded ship's TransformPoint of
        // their stored offsets, the top one's offset read back from its own ZDO.
        Host.LoadWorld();
        Host.RunFrames(1.5f);
        var again = ZNetScene.instance.FindInstance(shipId).transform;
        Near(again.TransformPoint(offset), ZNetScene.instance.FindInstance(zdo.m_uid).transform.position);
        Near(again.TransformPoint(topZdo.GetVec3("valmod_position", Vector3.zero)),
             ZNetScene.instance.FindInstance(topZdo.m_uid).transform.position);
    }

    [Fact]
    public void RaftPieceReachesFartherOnlyWhileSelectedAndPutsTheReachBack()
    {
        var player = Game.NewWorld();
        player.SetSelectedPiece(RaftPiece);
        // 30 degrees down: the sea floor is about 66 m from the camera, 62 m from the eyes.
        Aim(player, Vector3.zero, new Vector3(0f, -1f, 1.732f));
        // With the raft piece selected, the ray reaches the sea floor and sets out value [3].
        Assert.NotNull(Ray(player, true)[3]);
        // The field still reads 8 once the ray returns, so the longer reach lasts only for the
        // call.
        Assert.Equal(8f, Game.Get<float>(player, "m_maxPlaceDistance"));
        // 8.4 m up, the floor is 83 m from the camera and 79 m from the eyes: past reach + 2, but
        // within reach + camera distance + 2.
        Aim(player, new Vector3(0f, 8.4f, 0f), new Vector3(0f, -1f, 1.732f));
        Ray(player, true);

        player.SetSelectedPiece(Bench);
        // With the bench selected, even a 200 m reach gives no hit at this aim, so the floor hits
        // above depend on the raft being selected, not on distance alone.
        Game.Set(player, "m_maxPlaceDistance", 200f);
        Ray(player, false);
        Game.Set(player, "m_maxPlaceDistance", 8f);
        // 45 degrees down: the floor is within 50 m of the camera but beyond the bench's reach.
        Aim(player, Vector3.zero, new Vector3(0f, -1f, 1f));
        Ray(player, false);

        player.SetSelectedPiece(RaftPiece);
        var camera = GameCamera.instance;
        try
        {
            // A GameCamera made with new belongs to no GameObject, so the ray fails inside;
            // reflection wraps that NullReferenceException in a TargetInvocationException.
            GameCamera.instance = new GameCamera();
            var thrown = Assert.Throws<TargetInvocationException>(() => Ray(player, false));
            Assert.IsType<NullReferenceException>(thrown.InnerException);
        }
        finally { GameCamera.instance = camera; }
        // Even after the failing call the reach reads 8, so it is put back on the throwing path as
        // well.
        Assert.Equal(8f, Game.Get<float>(player, "m_maxPlaceDistance"));
    }

    [Fact]
    public void RaftGhostShowsAClosedFootprintThatAPlacedRaftLacks()
    {
        var player = Game.NewWorld();
        player.SetSelectedPiece(RaftPiece);
        Aim(player, Vector3.zero, new Vector3(0f, -1f, 1.732f));
        Host.RunFrames(0.1f);
        var ghost = Game.Get<GameObject>(player, "m_placementGhost");
        var line = Game.Child(ghost, "Valmod placement footprint").GetComponent<LineRenderer>();
        Assert.True(line.loop);
        Assert.Equal(9, line.positionCount);

        // A placed raft 300 m off, after half a second of frames, must have no footprint child,
        // inactive ones included, since GetComponentsInChildren is called with true.
        var placed = Host.Place(Raft, new Vector3(0f, 0f, 300f));
        Host.RunFrames(0.5f);
        Assert.DoesNotContain(placed.GetComponentsInChildren<Transform>(true), t => t.name == "Valmod placement footprint");
    }

    [Fact]
    public void SteeringOrbitsTheCameraAroundTheShipOrRaft()
    {
        var player = Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero).GetComponent<Ship>();
        // Headings of 30° and 90° make the orbit yaw of each ship tell apart.
        ship.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        var other = Host.Place("ValmodShip", new Vector3(100f, 0f, 0f)).GetComponent<Ship>();
        other.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var drakkar = Host.Place("VikingShip_Ashlands", new Vector3(-100f, 0f, 0f)).GetComponent<Ship>();
        Steer(player, ship.m_shipControlls);
        // Taking the helm starts the orbit at 65° pitch, with the ship's own heading as yaw.
        AssertOrbit(ship.transform, 65f, 30f);

        // Looking at yaw 179 and then -179 is a 2° turn across the wrap, and orbitYaw must grow by
        // 2 rather than jump by 358.
        Look(player, 0f, 179f);
        float yaw = Game.GetStatic<float>("orbitYaw");
        Look(player, 0f, -179f);
        Assert.Equal(yaw + 2f, Game.GetStatic<float>("orbitYaw"), 2);
        Look(player, 80f, -179f);
        // Orbit yaw is the ship's heading plus the look yaw: 30 + 181 (the -179 look) = 211; look
        // pitches of 80 and -80 give orbit pitches of 85 and 15.
        AssertOrbit(ship.transform, 85f, 211f);
        Look(player, -80f, -179f);
        AssertOrbit(ship.transform, 15f, 211f);

        // Switching to the second ship restarts at 65° pitch and its 90° heading, not at the last
        // pitch of 15.
        Steer(player, other.m_shipControlls);
        AssertOrbit(other.transform, 65f, 90f);
        // The helm of a vanilla longship, and then no helm at all, leave the ordinary follow
        // camera.
        Steer(player, drakkar.m_shipControlls);
        AssertGameCamera(player);
        player.StopDoodadControl();
        Look(player, 10f, 50f);
        AssertGameCamera(player);

        // The raft is steered through its wheel's Interact after three seconds of setup; since it
        // is not turned, its orbit yaw is 0.
        var raft = Host.Place(Raft, new Vector3(0f, 0f, 300f));
        Host.RunFrames(3f);
        Assert.True(raft.GetComponentInChildren<SteeringWheelComponent>().Interact(player, false, false));
        Engine.RunFrame(0.05f);
        AssertOrbit(raft.transform, 65f, 0f);
    }

    [Fact]
    public void ShipSailsFurlKeepingTheirTopAndHideWhileSteered()
    {
        var player = Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero).GetComponent<Ship>();
        var other = Host.Place("ValmodShip", new Vector3(100f, 0f, 0f)).GetComponent<Ship>();
        // The first renderer named sail_*, inactive ones included; its full scale and top edge are
        // read before any frame runs.
        var sail = ship.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name.StartsWith("sail_"));
        float full = sail.transform.localScale.y, top = Top(sail);
        // Unsteered, one second furls the sail to 0.6 of its height with the top edge held in
        // place, and 2.5 s more bring it to 0.06.
        Host.RunFrames(1f);
        Near(0.6f * full, sail.transform.localScale.y);
        Near(top, Top(sail));
        Assert.True(sail.enabled);
        Host.RunFrames(2.5f);
        Near(0.06f * full, sail.transform.localScale.y);

        Steer(player, ship.m_shipControlls);
        // Two forward inputs at the helm; after a second the sail is hidden from the steering
        // player and stands at 0.46, its top edge still held.
        player.SetControls(Vector3.forward);
        player.SetControls(Vector3.forward);
        Host.RunFrames(1f);
        Assert.False(sail.enabled);
        Near(0.46f * full, sail.transform.localScale.y);
        Near(top, Top(sail));
        Steer(player, other.m_shipControlls);
        // Taking another ship's helm shows this sail again.
        Assert.True(sail.enabled);
    }

    [Fact]
    public void RaftSailsFollowTheSpeedSettingAndHideAtTheWheel()
    {
        var player = Game.NewWorld();
        var raft = Host.Place(Raft, Vector3.zero);
        // Four seconds for the raft to assemble and furl before its sail is read.
        Host.RunFrames(4f);
        var sail = raft.GetComponentInChildren<ValmodRaftVisuals>().GetComponentsInChildren<MeshRenderer>()
                       .First(r => r.name.StartsWith("sail_"));
        float furled = sail.transform.localScale.y;
        Assert.True(raft.GetComponentInChildren<SteeringWheelComponent>().Interact(player, false, false));
        // VehicleMovementController steps through Back, Stop, Slow, Half, Full one place per
        // input, so three forward inputs from Stop reach Full.
        for (int step = 0; step < 3; step++) player.SetControls(Vector3.forward);
        Host.RunFrames(3f);
        Assert.Equal(Ship.Speed.Full, raft.GetComponent<VehicleManager>().MovementController.GetSpeedSetting());
        float full = sail.transform.localScale.y;
        // The furled scale read earlier is 0.06 of the full one, the same fraction as on the ship.
        Near(0.06f * full, furled);
        Assert.False(sail.enabled);
        // One back input steps Full down to Half, and two seconds bring the sail to half height.
        player.SetControls(Vector3.back);
        Host.RunFrames(2f);
        Near(0.5f * full, sail.transform.localScale.y);
        // Leaving the wheel shows the sail again within one frame.
        player.StopDoodadControl();
        Engine.RunFrame(0.05f);
        Assert.True(sail.enabled);
    }

    /// <summary>
    /// Sets the feet and the look, then runs one 0.05 s frame so the ray and the ghost see the new
    /// pose.
    /// </summary>
    static void Aim(Player player, Vector3 feet, Vector3 look)
    {
        player.transform.position = feet;
        player.SetLookDir(look);
        Engine.RunFrame(0.05f);
    }

    /// <summary>
    /// Calls the private PieceRayTest with six slots, five out values plus false as the last input
    /// flag; reflection writes the out values back into args. The bool result must equal hit, and a
    /// throw inside arrives wrapped in TargetInvocationException.
    /// </summary>
    static object[] Ray(Player player, bool hit)
    {
        var args = new object[] { null, null, null, null, null, false };
        Assert.Equal(hit, (bool)AccessTools.Method(typeof(Player), "PieceRayTest").Invoke(player, args));
        return args;
    }

    /// <summary>
    /// Stands the player on the helm first, then requires Interact to accept and runs a frame so
    /// the camera switches.
    /// </summary>
    static void Steer(Player player, ShipControlls helm)
    {
        player.transform.position = helm.transform.position;
        Assert.True(helm.Interact(player, false, false));
        Engine.RunFrame(0.05f);
    }

    /// <summary>
    /// Builds the look by applying pitch and then yaw Euler angles to forward, so a positive pitch
    /// looks down and Look(0, 179) faces almost straight back.
    /// </summary>
    static void Look(Player player, float pitch, float yaw)
    {
        player.SetLookDir(Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward);
        Engine.RunFrame(0.05f);
    }

    /// <summary>
    /// Compares angles with Mathf.DeltaAngle so that 359.95 and -0.05 count as equal, then requires
    /// the camera to sit 32 m back along its forward from a point 6 m above the ship's origin in
    /// the ship's own frame.
    /// </summary>
    static void AssertOrbit(Transform ship, float pitch, float yaw)
    {
        var camera = GameCamera.instance.transform;
        Assert.InRange(Mathf.DeltaAngle(pitch, camera.eulerAngles.x), -0.1f, 0.1f);
        Assert.InRange(Mathf.DeltaAngle(yaw, camera.eulerAngles.y), -0.1f, 0.1f);
        Near(ship.TransformPoint(new Vector3(0f, 6f, 0f)) - camera.forward * 32f, camera.position);
    }

    /// <summary>
    /// The ordinary camera sits 1.6 m above the feet and 4 m back along the look.
    /// </summary>
    static void AssertGameCamera(Player player) =>
        Near(player.transform.position + Vector3.up * 1.6f - player.GetLookDir() * 4f, GameCamera.instance.transform.position);

    /// <summary>
    /// World height of the top of the sail mesh's bounds, the edge that furling must keep in place.
    /// </summary>
    static float Top(MeshRenderer sail) =>
        sail.transform.TransformPoint(sail.GetComponent<MeshFilter>().sharedMesh.bounds.max).y;

    /// <summary>
    /// Vectors must agree within 1 cm and floats within ±0.021, which is enough for the sail
    /// fractions.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);
    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.021f, expected + 0.021f);
}
