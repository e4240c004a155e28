/*
 * Works as a Harmony prefix on WearNTear that skips the original method for three kinds of object
 * and makes it report false: ships named with the ValmodShip prefix, objects linked to a
 * valmod_parent, and objects with the RaftHullHash prefab. Every other object runs normally.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using ValheimVehicles.Controllers;
using ValheimVehicles.SharedScripts;

public sealed partial class RoyalFleet
{
    private static bool ProtectShipAndCargo(WearNTear __instance, ref bool __result)
    {
        var ship = __instance.GetComponent<Ship>();
        var isValmod = ship && ship.name.StartsWith("ValmodShip", StringComparison.Ordinal);
        var zn = __instance.GetComponent<ZNetView>();
        // An unset valmod_parent reads as the default ZDOID, so any other value marks cargo.
        var isCargo = zn && zn.IsValid() && !zn.GetZDO().GetZDOID("valmod_parent").Equals(default(ZDOID));
        var isRaftHull = zn && zn.IsValid() && zn.GetZDO().GetPrefab() == RaftHullHash;
        if (!isValmod && !isCargo && !isRaftHull)
        {
            return true;
        }
        // Returning false makes Harmony skip the original method, so __result alone is its
        // outcome.
        __result = false;
        return false;
    }
}
