// Stand-in for the RAFT vehicle mod (plugin id zolantris.ValheimRAFT): a BepInEx plugin that adds
// its four prefabs (vehicle, centre hull, tier-4 mast, steering wheel) to each world's ZNetScene.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimVehicles.Components;
using ValheimVehicles.Propulsion.Rudder;
using ValheimVehicles.SharedScripts;

namespace ValheimRAFT
{
    [BepInPlugin("zolantris.ValheimRAFT", "ValheimRAFT", "5.1.3")]
    public class ValheimRaftPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("zolantris.ValheimRAFT").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ValheimRaftPlugin), nameof(RegisterPrefabs))));
        }

        static void RegisterPrefabs(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            // Every prefab here is built in code from bare objects, box colliders and
            // MeshRenderers with no mesh or material, while the mod itself loads its pieces,
            // models and materials included, from asset bundles.
            var assets = new GameObject("ValheimVehicles prefabs").transform;
            assets.gameObject.SetActive(false);
            assets.SetParent(__instance.transform, false);

            var vehicle = Prefab(PrefabNames.WaterVehicleShip, "vehicle", assets, "Water vehicle");
            vehicle.GetComponent<Piece>().m_waterPiece = true;
            vehicle.AddComponent<Rigidbody>().mass = 2000f;
            vehicle.AddComponent<VehicleManager>();

            var hull = Prefab(PrefabNames.ShipHullCenterWoodPrefabName, "piece", assets, "Hull center");
            hull.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 4f);
            hull.AddComponent<MeshRenderer>();

            var mast = Prefab(PrefabNames.Tier4RaftMastName, "piece", assets, "Tier 4 mast");
            mast.AddComponent<BoxCollider>().size = new Vector3(0.5f, 20f, 0.5f);
            var sail = new GameObject("sail");
            sail.transform.SetParent(mast.transform, false);
            sail.transform.localPosition = new Vector3(0f, 12f, 0f);
            sail.AddComponent<MeshRenderer>();
            sail.AddComponent<BoxCollider>().size = new Vector3(10f, 12f, 0.1f);

            var wheel = Prefab(PrefabNames.ShipSteeringWheel, "piece", assets, "Steering wheel");
            wheel.AddComponent<BoxCollider>();
            wheel.AddComponent<MeshRenderer>();
            wheel.AddComponent<SteeringWheelComponent>();

            foreach (var prefab in new[] { vehicle, hull, mast, wheel })
            {
                __instance.m_prefabs.Add(prefab);
                ___m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        static GameObject Prefab(string name, string layer, Transform assets, string title)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(assets, false);
            prefab.layer = LayerMask.NameToLayer(layer);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>().m_name = title;
            prefab.AddComponent<WearNTear>();
            return prefab;
        }
    }
}
