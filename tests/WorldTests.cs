/*
 * Plays the ValmodShip in a live world and checks what the mod adds: climb routes that move the
 * player and reset fall tracking, muted rain and extra shelter under the upper deck, kraken
 * warnings, refused damage and the collision probe. ShipWithPlayer starts each test in a fresh
 * world with the ship at the origin and the player at a chosen spot. It then runs 0.1 s so the
 * placement settles. Most checks move the player, run frames, and read game state, shown messages
 * or the log.
 */
using System.Linq;
using UnityEngine;
using ValheimVehicles.Propulsion.Rudder;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// A point on the main deck under the upper deck, covered for both rain tests.
    /// </summary>
    static readonly Vector3 UnderUpperDeck = new Vector3(0f, 6.18f, -20f);

    static GameObject ShipWithPlayer(out Player player, Vector3 playerAt)
    {
        player = Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero);
        player.transform.position = playerAt;
        Host.RunFrames(0.1f);
        return ship;
    }

    /// <summary>
    /// Wraps the out parameters of Cover into a tuple so results compare as a whole.
    /// </summary>
    static (float, bool) CoverAt(Vector3 point)
    {
        Cover.GetCoverForPoint(point, out float cover, out bool underRoof);
        return (cover, underRoof);
    }

    [Fact]
    public void ClimbRoutesMoveThePlayerAndResetFallTrackingWithTheDecksVelocity()
    {
        // The player starts at deck height amidships. The raft hull, 100 m away, must carry the
        // same routes.
        var ship = ShipWithPlayer(out var player, new Vector3(0f, 6.18f, 0f));
        var hull = Host.Place("ValmodRAFTHull", new Vector3(100f, 0f, 0f));
        Host.RunFrames(0.1f);
        string[] sides = { "port", "starboard" }, nests = { "aft", "main", "forward" };
        // Two ladders per side and two per crow's nest, ten in all, compared as sorted names.
        var expected = sides.SelectMany(s => new[] { "Board ship (" + s + " ladder)", "Climb down to water (" + s + ")" })
            .Concat(nests.SelectMany(n => new[] { "Climb to " + n + " crow's nest", "Climb down " + n + " mast" }))
            .OrderBy(n => n);
        foreach (var model in new[] { Game.Child(ship, "Valmod"), Game.Child(hull, "Valmod model") })
            Assert.Equal(expected, model.transform.Find("Valmod climb routes").GetComponentsInChildren<Ladder>()
                .Select(l => l.m_name).OrderBy(n => n));

        var body = ship.GetComponent<Rigidbody>();
        // The ship moves and turns, so the point velocity at a landing differs from zero and from
        // the player's dummy velocity.
        body.linearVelocity = new Vector3(0f, 0f, 2f);
        body.angularVelocity = new Vector3(0f, 0.1f, 0f);
        var rb = player.GetComponent<Rigidbody>();
        void Use(Ladder ladder, Vector3 from)
        {
            player.transform.position = from;
            rb.linearVelocity = Vector3.one;
            Game.Set(player, "m_maxAirAltitude", 50f);
            Game.Set(player, "m_fallTimer", 3f);
            ladder.Interact(player, false, false);
        }
        (float, float, Vector3) Fall() =>
            (Game.Get<float>(player, "m_maxAirAltitude"), Game.Get<float>(player, "m_fallTimer"), rb.linearVelocity);

        var board = Game.Child(ship, "Board ship (port ladder)").GetComponent<Ladder>();
        // Used from 7 m to the side, the ladder moves the player onto its target.
        Use(board, board.transform.position + Vector3.left * 7f);
        var landing = board.m_targetPos.position;
        Assert.Equal(landing, player.transform.position);
        // After the move, max air altitude equals the landing height, the fall timer is zero, and
        // the velocity is the deck's at that point.
        Assert.Equal((landing.y, 0f, body.GetPointVelocity(landing)), Fall());

        // Used from its own landing: no move, so no reset.
        Use(board, landing);
        Assert.Equal((50f, 3f, Vector3.one), Fall());

        // A plain ladder, outside any climb routes, leaves fall tracking alone.
        var plain = new GameObject("ladder").AddComponent<Ladder>();
        // The plain ladder stands far from the ship, at z 200.
        plain.transform.position = new Vector3(0f, 0f, 200f);
        plain.m_targetPos = new GameObject("top").transform;
        plain.m_targetPos.position = new Vector3(0f, 20f, 200f);
        Use(plain, new Vector3(0f, 0f, 200f));
        Assert.Equal(plain.m_targetPos.position, player.transform.position);
        Assert.Equal((50f, 3f, Vector3.one), Fall());
    }

    [Fact]
    public void RainUnderTheUpperDeckIsMutedAndComesBackOutside()
    {
        // The player starts in the open, 300 m ahead of the ship.
        ShipWithPlayer(out var player, new Vector3(0f, 0f, 300f));
        var env = EnvMan.instance;
        GameObject[] Roots() => new[] { new GameObject("rain") };
        var wet = new EnvSetup { m_isWet = true, m_psystems = Roots() };
        // A fresh particle system becomes the current environment's rain, so it emits at once in
        // the open.
        var rain = wet.m_psystems[0].AddComponent<ParticleSystem>();
        env.m_currentEnv = wet;
        Host.RunFrames(0.5f);
        Assert.True(rain.particleCount > 0);

        player.transform.position = UnderUpperDeck;
        Host.RunFrames(0.3f);
        // Under the deck, emission is off and live particles are cleared rather than left to fade.
        Assert.Equal((false, 0), (rain.emission.enabled, rain.particleCount));
        var emission = rain.emission;
        // Turning emission back on by hand is undone within the next frames.
        emission.enabled = true;
        Host.RunFrames(0.5f);
        Assert.False(rain.emission.enabled);

        player.transform.position = new Vector3(0f, 0f, 300f);
        Host.RunFrames(0.3f);
        Assert.True(rain.emission.enabled);
        // The environment still holds the same system array, so muting acts on the particles and
        // does not swap the environment.
        Assert.Same(wet.m_psystems, Game.Get<GameObject[]>(env, "m_currentPSystems"));

        // Outside-only systems: out of the deck's cover but under a plain roof they stay off, and
        // come back in the open.
        var outside = new EnvSetup { m_isWet = true, m_psystems = Roots(), m_psystemsOutsideOnly = true };
        var drizzle = outside.m_psystems[0].AddComponent<ParticleSystem>();
        env.m_currentEnv = outside;
        // A 100 by 100 roof on the piece layer, 10 m up over z 300, covers the second spot but not
        // z 400.
        var roof = new GameObject("roof");
        roof.layer = LayerMask.NameToLayer("piece");
        roof.transform.position = new Vector3(0f, 10f, 300f);
        roof.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        foreach (var (at, on) in new[] { (UnderUpperDeck, false), (new Vector3(0f, 0f, 300f), false),
                                         (new Vector3(0f, 0f, 400f), true) })
        {
            player.transform.position = at;
            Host.RunFrames(0.3f);
            Assert.Equal(on, drizzle.emission.enabled);
        }
    }

    [Fact]
    public void ShelterUnderTheUpperDeckNeedsADeckBelowAndWallsOnBothSides()
    {
        var ship = ShipWithPlayer(out _, new Vector3(0f, 0f, 300f));
        // Two points under the upper deck: its open end, and 1.5 m further in.
        Vector3 openEnd = new Vector3(0f, 7.08f, -10.5f), inside = new Vector3(0f, 7.08f, -12f);
        var deck = Game.Child(ship, "Deck_main");
        // Renaming the main deck hides it from the mod's check, so these two readings are the
        // game's own values.
        deck.name = "Main floor";
        var (gameOpen, gameInside) = (CoverAt(openEnd), CoverAt(inside));
        deck.name = "Deck_main";
        Assert.True(gameOpen.Item2 && gameOpen.Item1 < 0.8f);
        // With the deck name restored, the open end rises to 0.85 and counts as under a roof.
        Assert.Equal((0.85f, true), CoverAt(openEnd));
        // The game's own 0.8 or more is left as it is.
        Assert.True(gameInside.Item1 >= 0.8f && gameInside.Item1 < 0.85f);
        Assert.Equal(gameInside, CoverAt(inside));

        // Taking out either hull wall brings back the game's value.
        foreach (var wall in new[] { "Hull_port", "Hull_starboard" }.Select(n => Game.Child(ship, n).GetComponent<Collider>()))
        {
            wall.enabled = false;
            Assert.Equal(gameOpen, CoverAt(openEnd));
            wall.enabled = true;
        }
    }

    [Fact]
    public void KrakenWarningForTheNearestLivingKrakenWhileAboard()
    {
        var ship = ShipWithPlayer(out var player, new Vector3(0f, 6.18f, 0f));
        // Binding the existing key returns the plugin's entry, so writing it toggles the real
        // setting.
        var enabled = GameObject.Find("BepInEx_Manager").GetComponent<RoyalFleet>().Config.Bind("Kraken warning", "Enabled", true, "");
        void Creature(string name, float z, float health = 100f)
        {
            var c = new GameObject(name).AddComponent<Character>();
            c.transform.position = new Vector3(0f, 6.18f, z);
            c.m_health = health;
        }
        int Warnings(float seconds, Vector3 at)
        {
            player.transform.position = at;
            Host.RunFrames(seconds, 0.25f);
            return MessageHud.s_shown.Count(m => m.StartsWith("Kraken nearby"));
        }
        Vector3 deck = player.transform.position, ashore = new Vector3(30f, 6.18f, 100f);
        // A tentacle, a dead kraken 20 m off and a living one 300 m off, beyond the 250 m range,
        // give no warning.
        Creature("KrakenTentacle", 10f);
        Creature("Kraken", 20f, 0f);
        Creature("Kraken", 300f);
        Assert.Equal(0, Warnings(3.5f, deck));
        Creature("Kraken", 100f);
        // Adds living krakens at 100 and 200 m. With the setting off there is still no warning.
        Creature("Kraken(Clone)", 200f);
        try
        {
            enabled.Value = false;
            Assert.Equal(0, Warnings(3.5f, deck));
        }
        finally { enabled.Value = true; }
        // Off the ship, steering it counts as aboard; standing on another piece does not.
        Host.Place("piece_workbench", ashore + Vector3.down);
        player.StartDoodadControl(ship.GetComponent<Ship>().m_shipControlls);
        // Steering the ship from shore counts as aboard. From (30, 6.18, 100) the kraken at z 100
        // is 30 m away.
        Assert.Equal(1, Warnings(3.5f, ashore));
        Assert.Equal("Kraken nearby - 30 m", MessageHud.s_shown.Last());
        player.StopDoodadControl();
        // Once control stops, standing on the workbench adds nothing.
        Assert.Equal(1, Warnings(3.5f, ashore));
        // Back aboard: at once, then at most every 30 s.
        Assert.Equal(2, Warnings(3.5f, deck));
        Assert.Equal(2, Warnings(24f, deck));
        // 30.5 s after the warning on coming back aboard, the 30 s wait has passed and a third one
        // shows.
        Assert.Equal(3, Warnings(6.5f, deck));
        // A Valmod raft counts the same: on its deck, or at its wheel off it.
        var raft = Host.Place("ValheimVehicles_WaterVehicleShip_Valmod", new Vector3(0f, 0f, 400f));
        Assert.Equal(3, Warnings(3.5f, ashore));
        Assert.Equal(4, Warnings(3.5f, new Vector3(0f, 6.18f, 410f)));
        // From z 410 the nearest living kraken is the one at z 300, 110 m away; each return aboard
        // warns at once.
        Assert.Equal("Kraken nearby - 110 m", MessageHud.s_shown.Last());
        Assert.Equal(4, Warnings(3.5f, ashore));
        // Taking the raft's wheel from shore counts as aboard again.
        Assert.True(raft.GetComponentInChildren<SteeringWheelComponent>().Interact(player, false, false));
        Assert.Equal(5, Warnings(3.5f, ashore));
    }

    [Fact]
    public void DamageIsRefusedForTheShipItsCargoAndTheRaftHull()
    {
        Game.NewWorld();
        var ship = Host.Place("ValmodShip", Vector3.zero);
        var cargo = Host.Place("piece_workbench", new Vector3(300f, 0f, 0f));
        // The workbench is tied to the ship as cargo through its ZDO's valmod_parent, even though
        // it stands 300 m away.
        cargo.GetComponent<ZNetView>().GetZDO().Set("valmod_parent", ship.GetComponent<ZNetView>().GetZDO().m_uid);
        var hull = Host.Place("ValmodRAFTHull", new Vector3(100f, 0f, 0f));
        foreach (var piece in new[] { ship, cargo, hull }.Select(p => p.GetComponent<WearNTear>()))
        {
            float health = piece.m_health;
            // ApplyDamage returns false, and health stays the same for the ship, its cargo and the
            // raft hull.
            Assert.False(piece.ApplyDamage(50f));
            Assert.Equal(health, piece.m_health);
        }
        var bench = Host.Place("piece_workbench", new Vector3(-300f, 0f, 0f)).GetComponent<WearNTear>();
        // A workbench tied to no ship takes the damage as usual.
        Assert.True(bench.ApplyDamage(50f));
        Assert.Equal(50f, bench.m_health);
    }

    [Fact]
    public void CollisionProbeReportsTheMeshAndLocalPointUnderTheCrosshair()
    {
        var ship = ShipWithPlayer(out var player, new Vector3(0f, 6.18f, 5f));
        Game.Child(ship, "Valmod").AddComponent<ValmodCollisionProbe>();
        // Disabling one hull collider shows in the report as 14 of 15 active.
        Game.Child(ship, "Hull_port").GetComponent<Collider>().enabled = false;
        // Looking down and forward from the deck puts the crosshair on the main deck.
        player.SetLookDir(new Vector3(0f, -1f, 1f));
        Host.RunFrames(0.05f);
        int mark = Game.Mark;
        ValmodCollisionProbe.Inspect();
        // The probe logs the model mesh under the crosshair, deck_02, with the point in its local
        // space, plus the physics collider it hit.
        Assert.Contains("Collision probe: deck_02 local=(0.000, 5.430, ", Game.LogSince(mark));
        Assert.Contains(" activeColliders=14/15 physicsHit=Deck_main at ", Game.LogSince(mark));
        Assert.StartsWith("deck_02 (0.000, 5.430, ", MessageHud.s_shown.Last());

        // Far from the ship nothing is hit, and the probe shows the aiming hint instead.
        player.transform.position = new Vector3(500f, 0f, 0f);
        Host.RunFrames(0.05f);
        ValmodCollisionProbe.Inspect();
        Assert.Equal("Aim at a ship surface, then press F8.", MessageHud.s_shown.Last());
    }
}
