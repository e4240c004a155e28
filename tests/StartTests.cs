/*
 * Boots the game with the plugin and checks its settings and Harmony patches. Binding a key that
 * already exists returns the stored entry, so the defaults passed here are ignored and the values
 * read are the plugin's: warning on, range 250, placement distance 80. Writing 1000 and 1 reads
 * back as 500 and 10, so both settings are clamped; the old values are restored because later
 * tests share this config. The methods patched under the plugin's Harmony id must be exactly these
 * sixteen, compared in sorted order.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.SharedScripts;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeBindsTheSettingsAndAppliesEveryPatch()
    {
        Game.Boot();
        var plugin = GameObject.Find("BepInEx_Manager").GetComponent<RoyalFleet>();
        Assert.True(plugin.Config.Bind("Kraken warning", "Enabled", false, "").Value);
        var range = plugin.Config.Bind("Kraken warning", "Range", 0f, "");
        var reach = plugin.Config.Bind("Construction", "Ship placement distance", 0f, "");
        Assert.Equal((250f, 80f), (range.Value, reach.Value));
        range.Value = 1000f;
        reach.Value = 1f;
        Assert.Equal((500f, 10f), (range.Value, reach.Value));
        range.Value = 250f;
        reach.Value = 80f;

        string[] patched =
        {
            "EnvMan.SetEnv", "Cover.GetCoverForPoint", "Player.PieceRayTest", "Player.UpdatePlacementGhost",
            "Ladder.Interact", "ConvexHullAPI.GenerateConvexHullMesh", "VehiclePiecesController.SaveConvexHullColliderZdoData",
            "Piece.Awake", "Piece.SetCreator", "WearNTear.ApplyDamage", "GameCamera.UpdateCamera",
            "VehiclePiecesController.ComputePieceWeight", "VehicleMovementController.ApplyRudderRotationForce",
            "VehicleMovementController.UpdateWaterStats", "VehicleMovementController.UpdateShipWheelTurningSpeed", "ZNetScene.Awake"
        };
        var byRoyalFleet = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("local.valheim.royalfleet"))
            .Select(method => method.DeclaringType.Name + "." + method.Name);
        Assert.Equal(patched.OrderBy(name => name), byRoyalFleet.OrderBy(name => name));
        var damage = Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "ApplyDamage"));
        // The damage hook is one prefix, ProtectShipAndCargo.
        Assert.Equal("ProtectShipAndCargo", damage.Prefixes.Single().PatchMethod.Name);
    }
}
