using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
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

[BepInPlugin("local.valheim.royalfleet", "Royal Fleet", "3.0.3")]
[BepInDependency("zolantris.ValheimRAFT", "5.1.3")]
public sealed class RoyalFleet : BaseUnityPlugin
{
    private static RoyalFleet plugin;
    internal const string RaftName = "ValheimVehicles_WaterVehicleShip_Valmod";
    internal static readonly string RaftMastName = PrefabNames.Tier4RaftMastName + "_Valmod";
    internal const string RaftHullName = "ValmodRAFTHull";
    /// <summary>
    /// Compared against a ZDO's prefab hash to recognise raft hulls in damage checks.
    /// </summary>
    internal static readonly int RaftHullHash = StringExtensionMethods.GetStableHashCode(RaftHullName);

    [UsedImplicitly]
    private void Awake()
    {
        plugin = this;
        var harmony = new Harmony("local.valheim.royalfleet");
        harmony.Patch(AccessTools.Method(typeof(Player), "PieceRayTest"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DeckRay))));
        harmony.Patch(AccessTools.Method(typeof(Piece), "Awake"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BuildingAwake))));
        harmony.Patch(AccessTools.Method(typeof(Piece), "SetCreator"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BuildingPlaced))));
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DeckPlacement))));
        harmony.Patch(AccessTools.Method(typeof(WearNTear), "ApplyDamage"), prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(ProtectShipAndCargo))));
        harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DrivingCamera))));
        harmony.Patch(AccessTools.Method(typeof(VehiclePiecesController), "ComputePieceWeight"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RaftHullWeight))));
        // The prefix scales the turn values for one call. The finalizer puts them back even if the
        // call throws.
        harmony.Patch(AccessTools.Method(typeof(VehicleMovementController), nameof(VehicleMovementController.ApplyRudderRotationForce)),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftTurn))),
            finalizer: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RestoreRaftTurn))));
        harmony.Patch(AccessTools.Method(typeof(VehicleMovementController), nameof(VehicleMovementController.UpdateWaterStats)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftWaterSteering))));
        harmony.Patch(AccessTools.Method(typeof(VehicleMovementController), nameof(VehicleMovementController.UpdateShipWheelTurningSpeed)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftWheel))));
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RegisterShip))) {
            // Runs after other ZNetScene.Awake postfixes, including quaririx.OdinShip's.
            priority = Priority.Last,
            after = ["quaririx.OdinShip"]
        });
    }

    /// <summary>
    /// Added to every Piece on Awake. BuildingPlaced acts only on pieces that have it.
    /// </summary>
    private static void BuildingAwake(Piece __instance)
    {
        __instance.gameObject.AddComponent<OdinDeckAttachment>();
    }

    private static void BuildingPlaced(Piece __instance)
    {
        var attachment = __instance.GetComponent<OdinDeckAttachment>();
        if (attachment) attachment.Attach();
    }

    private static void DeckRay(Player __instance, ref bool __result, ref Vector3 __0,
        ref Vector3 __1, ref Piece __2, ref Heightmap __3, ref Collider __4,
        int ___m_placeRayMask, float ___m_maxPlaceDistance)
    {
        // Runs only when the game's own ray found nothing, so normal placement is never
        // overridden. The checks here must match DeckPlacement, or a hit would be accepted by one
        // and rejected by the other.
        if (__result || !GameCamera.instance) return;
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var ray, 50f, ___m_placeRayMask, QueryTriggerInteraction.Ignore)) return;
        var ship = ray.collider.GetComponentInParent<Ship>();
        if (!ship || !ship.name.StartsWith("ValmodShip", StringComparison.Ordinal)) return;
        // Distance is measured from a point 1.6 above the player's feet to the hit point.
        if (Vector3.Distance(__instance.transform.position + Vector3.up * 1.6f, ray.point) > ___m_maxPlaceDistance) return;
        // The ship's own Piece is reported as the hit piece, and the heightmap and water collider
        // outputs are cleared.
        __0 = ray.point; __1 = ray.normal; __2 = ship.GetComponent<Piece>(); __3 = null; __4 = null; __result = true;
    }

    private static void DeckPlacement(Player __instance, GameObject ___m_placementGhost)
    {
        const int invalidPlacementStatus = 1;
        if (!___m_placementGhost || !___m_placementGhost.activeSelf || !GameCamera.instance) return;
        var status = AccessTools.Field(typeof(Player), "m_placementStatus");
        // Only the invalid-placement result is overridden. Any other status, for example a blocked
        // spot, stays as the game set it.
        if (Convert.ToInt32(status.GetValue(__instance)) != invalidPlacementStatus) return;
        var camera = GameCamera.instance.transform;
        var mask = (int)AccessTools.Field(typeof(Player), "m_placeRayMask").GetValue(__instance);
        if (!Physics.Raycast(camera.position, camera.forward, out var ray, 50f, mask, QueryTriggerInteraction.Ignore)) return;
        var ship = ray.collider.GetComponentInParent<Ship>();
        if (!ship || !ship.name.StartsWith("ValmodShip", StringComparison.Ordinal)) return;
        var maxDistance = (float)AccessTools.Field(typeof(Player), "m_maxPlaceDistance").GetValue(__instance);
        if (Vector3.Distance(__instance.transform.position + Vector3.up * 1.6f, ray.point) > maxDistance) return;
        // 0 is written through the field's own enum type so the game reads it as a valid
        // placement.
        status.SetValue(__instance, Enum.ToObject(status.FieldType, 0));
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid").Invoke(__instance, [true]);
    }

    private static bool ProtectShipAndCargo(WearNTear __instance, ref bool __result)
    {
        var ship = __instance.GetComponent<Ship>();
        var isValmod = ship && ship.name.StartsWith("ValmodShip", StringComparison.Ordinal);
        var zn = __instance.GetComponent<ZNetView>();
        // Cargo means any networked object whose ZDO holds a valmod_parent id other than the
        // default empty id.
        var isCargo = zn && zn.IsValid() && !zn.GetZDO().GetZDOID("valmod_parent").Equals(default(ZDOID));
        var isRaftHull = zn && zn.IsValid() && zn.GetZDO().GetPrefab() == RaftHullHash;
        if (!isValmod && !isCargo && !isRaftHull)
        {
            return true;
        }
        // Returning false skips the original ApplyDamage, and the false result reports that no
        // damage was applied.
        __result = false;
        return false;
    }

    private static void DrivingCamera(GameCamera __instance)
    {
        var player = Player.m_localPlayer;
        // The camera takes over either the Valmod ship being steered or the wheel of a Valmod
        // raft.
        var ship = player ? player.GetControlledShip() : null;
        Transform target = ship && ship.name.StartsWith("ValmodShip", StringComparison.Ordinal) ? ship.transform : null;
        if (!target && player?.GetDoodadController() is ValheimVehicles.Propulsion.Rudder.SteeringWheelComponent wheel &&
            wheel.Controls && wheel.Controls.Manager && wheel.Controls.Manager.name.StartsWith(RaftName, StringComparison.Ordinal))
            target = wheel.Controls.transform;
        if (!target)
        {
            // Clearing this makes the next drive reset the orbit to the ship's heading instead of
            // continuing from stale angles.
            cameraShip = null;
            return;
        }

        var lookForward = player.GetLookDir().normalized;
        var lookYaw = Mathf.Atan2(lookForward.x, lookForward.z) * Mathf.Rad2Deg;
        // The clamp keeps Asin inside its domain when normalisation overshoots 1. The sign is
        // flipped because a positive x rotation in Unity tilts the view down.
        var lookPitch = -Mathf.Asin(Mathf.Clamp(lookForward.y, -1f, 1f)) * Mathf.Rad2Deg;
        if (cameraShip != target)
        {
            orbitYaw = target.eulerAngles.y;
            orbitPitch = 65f;
            previousLookYaw = lookYaw;
            previousLookPitch = lookPitch;
        }

        // Only the change in look direction since the last frame is applied, so the mouse orbits
        // the camera. DeltaAngle handles the wrap at ±180.
        orbitYaw += Mathf.DeltaAngle(previousLookYaw, lookYaw);
        orbitPitch = Mathf.Clamp(orbitPitch + Mathf.DeltaAngle(previousLookPitch, lookPitch), 15f, 85f);
        previousLookYaw = lookYaw;
        previousLookPitch = lookPitch;

        var pivot = target.TransformPoint(new Vector3(0f, 6f, 0f));
        var rotation = Quaternion.Euler(orbitPitch, orbitYaw, 0f);
        // The camera sits 32 units from a pivot 6 above the ship. At the initial 65-degree pitch
        // that is about 29 units up and 13.5 units back.
        __instance.transform.SetPositionAndRotation(pivot - rotation * Vector3.forward * 32f, rotation);
        cameraShip = target;
    }

    private static GameObject storage;
    private static Transform cameraShip;
    private static float orbitYaw, orbitPitch, previousLookYaw, previousLookPitch;

    private static void RegisterShip(ZNetScene __instance)
    {
        Register(__instance, "ValmodShip", "Valmod", 8.56f, 75.5f);
        // RegisterRaft uses storage, so it must run after Register.
        RegisterRaft(__instance);
    }
    private static void Register(ZNetScene __instance, string PrefabName, string title, float deckHeight, float length)
    {
        // Helm anchor in ship space. With deckHeight 8.56 it is (0, 9.31, -17.328). The helm sits
        // 0.9 above it, the attach point 0.65 behind it and the GUI point 1.9 above it.
        var cameraHeight = new Vector3(0f, deckHeight + 0.75f, -17.328f);
        if (__instance.m_prefabs.Any(p => p && p.name == PrefabName)) return;
        var template = __instance.GetPrefab("VikingShip_Ashlands");
        if (!template) { plugin.Logger.LogError("Vanilla Drakkar prefab is unavailable. Valmod registration deferred."); return; }
        GameObject container = null;
        try
        {
            // Clones under this inactive, persistent parent stay inactive in the hierarchy, so
            // their components do not run Awake while they serve as prefabs.
            if (!storage)
            {
                storage = new GameObject("Ship of the Line Prefab Storage");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
            }
            // ZNetScene.Awake runs again on each world load. Reusing the clone kept under storage
            // avoids rebuilding the meshes and materials every time.
            var cached = storage.transform.Find(PrefabName);
            if (cached)
            {
                __instance.m_prefabs.Add(cached.gameObject);
                var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
                named[PrefabName.GetStableHashCode()] = cached.gameObject;
                return;
            }
            var sourceBody = template.GetComponent<Rigidbody>();
            if (!sourceBody) throw new InvalidOperationException("Drakkar Rigidbody is unavailable.");
            // These are read before the colliders are swapped. They are written back below so the
            // ship keeps the Drakkar's centre of mass and inertia instead of values Unity would
            // derive from the new collider set.
            var mass = sourceBody.centerOfMass;
            var inertia = sourceBody.inertiaTensor;
            var inertiaRotation = sourceBody.inertiaTensorRotation;
            var asset = LoadAsset(template, PrefabName);
            container = UnityEngine.Object.Instantiate(template, storage.transform, false);
            container.name = PrefabName;
            var ship = container.GetComponent<Ship>();
            var controls = ship.GetComponentInChildren<ShipControlls>(true);
            if (!controls || controls.transform == ship.transform || !ship.m_floatCollider)
                throw new InvalidOperationException("Unexpected longship hierarchy.");

            foreach (var renderer in container.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = false;

            var pieceLayer = container.layer;
            // The float collider and helm colliders stay active, and triggers are left as they
            // were. All other solid colliders from the Drakkar are turned off.
            foreach (var collider in container.GetComponentsInChildren<Collider>(true))
            {
                if (collider == ship.m_floatCollider) continue;
                if (collider.transform.IsChildOf(controls.transform)) continue;
                if (!collider.isTrigger && collider.enabled) collider.enabled = false;
            }

            // Pieces built on deck must hit these colliders. If no "piece" layer exists, the
            // container's layer is used instead.
            pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = container.layer;
            var visual = new GameObject(title).transform;
            visual.SetParent(ship.transform, false);
            visual.localScale = Vector3.one;
            visual.localPosition = Vector3.up * 0.75f;
            // When the asset supplies its own collision, either COLLISION_ meshes or a layout, the
            // name-based collision fitting below is skipped.
            var optimisedCollision = asset.Meshes.Any(m => m.name.Contains("COLLISION_")) || asset.CollisionLayout != null;
            if (asset.CollisionLayout != null)
                asset.CollisionLayout.Create(visual, pieceLayer);
            for (int i = 0; i < asset.Meshes.Length; i++)
            {
                // A collision layout replaces the COLLISION_ meshes, so they are skipped entirely.
                // Without a layout they become invisible convex colliders.
                if (asset.CollisionLayout != null && asset.Meshes[i].name.Contains("COLLISION_")) continue;
                var part = new GameObject(asset.Meshes[i].name);
                part.transform.SetParent(visual, false);
                if (part.name.Contains("COLLISION_"))
                {
                    part.layer = pieceLayer;
                    var meshCollider = part.AddComponent<MeshCollider>();
                    meshCollider.convex = true;
                    meshCollider.sharedMesh = asset.Meshes[i];
                }
                else
                {
                    // Deck-like parts get collision from their walkable faces only. Hull side
                    // parts get fitted collision along the whole surface.
                    if (!optimisedCollision && (part.name.StartsWith("deck_02") || part.name.StartsWith("rail_wood") || part.name.StartsWith("board_wood_s") || part.name.StartsWith("masts_constructor") || part.name.StartsWith("_model_")))
                        AddDeckFaces(part.transform, asset.Meshes[i], pieceLayer);
                    else if (!optimisedCollision && (part.name.StartsWith("bort_coper") || part.name.StartsWith("z_bort_") || part.name.StartsWith("bort_inside") || part.name.StartsWith("bort_inner_sm") || part.name.StartsWith("board_wood_s") || (PrefabName == "HMSAgamemnon" && part.name.StartsWith("bort_inner_sm"))))
                        FitCollision(part.transform, asset.Meshes[i], pieceLayer);
                    part.AddComponent<MeshFilter>().sharedMesh = asset.Meshes[i];
                    var meshRenderer = part.AddComponent<MeshRenderer>();
                    meshRenderer.sharedMaterial = asset.Materials[asset.MaterialIndices[i]];
                    if (part.name.StartsWith("rope") || part.name.StartsWith("net_")) meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            var body = container.GetComponent<Rigidbody>();
            // Mass and force are both doubled, so the force-to-mass ratio matches the Drakkar.
            // Inertia is doubled on x and z only, so pitch and roll resist twice as much while yaw
            // is unchanged.
            body.mass = sourceBody.mass * 2f;
            ship.m_force *= 2f;
            body.centerOfMass = mass;
            body.inertiaTensorRotation = inertiaRotation;
            body.inertiaTensor = new Vector3(inertia.x * 2f, inertia.y, inertia.z * 2f);
            body.angularDamping = sourceBody.angularDamping;
            body.linearDamping = sourceBody.linearDamping;
            body.maxAngularVelocity = sourceBody.maxAngularVelocity;
            body.constraints = sourceBody.constraints;
            visual.gameObject.AddComponent<ValmodSailVisibility>();
            controls.transform.localPosition = controls.transform.parent.InverseTransformPoint(ship.transform.TransformPoint(cameraHeight + Vector3.up * 0.9f));
            if (controls.m_attachPoint && controls.m_attachPoint != controls.transform) controls.m_attachPoint.position = ship.transform.TransformPoint(cameraHeight + Vector3.back * 0.65f);
            if (ship.m_controlGuiPos && !ship.m_controlGuiPos.IsChildOf(controls.transform)) ship.m_controlGuiPos.position = ship.transform.TransformPoint(cameraHeight + Vector3.up * 0.9f + Vector3.up);
            ship.m_shipControlls = controls;
            controls.m_ship = ship;
            controls.m_maxUseRange = 10f;
            controls.m_hoverText = "Valmod helm";
            var wheelCollider = controls.GetComponent<BoxCollider>();
            if (!wheelCollider) wheelCollider = controls.gameObject.AddComponent<BoxCollider>();
            wheelCollider.enabled = true;
            wheelCollider.isTrigger = false;
            controls.gameObject.layer = pieceLayer;
            var scale = controls.transform.lossyScale;
            wheelCollider.center = Vector3.zero;
            // The size is divided by lossyScale so the helm box measures 3 x 3 x 2 world units
            // whatever the helm's scale. Abs keeps mirrored axes positive.
            wheelCollider.size = new Vector3(3f / Mathf.Abs(scale.x), 3f / Mathf.Abs(scale.y), 2f / Mathf.Abs(scale.z));
            var deckSensor = new GameObject("Deck occupancy");
            deckSensor.layer = container.layer;
            deckSensor.transform.SetParent(visual, false);
            var sensor = deckSensor.AddComponent<BoxCollider>();
            sensor.isTrigger = true;
            // For the ship registered here (deckHeight 8.56, length 75.5) this gives a box 22
            // wide, 16.56 tall and 83.5 long, centred 5.28 above the model root.
            sensor.center = new Vector3(0f, deckHeight * .5f + 1f, 0f);
            sensor.size = new Vector3(22f, deckHeight + 8f, length + 8f);
            var piece = container.GetComponent<Piece>();
            if (piece) { piece.m_name = title; piece.m_description = "A square-rigged sailing ship of the Royal Navy."; }
            ship.m_waterImpactDamage = 0f;
            ship.m_upsideDownDmg = 0f;
            var wear = container.GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_supports = true;
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
                wear.m_burnable = false;
            }
             __instance.m_prefabs.Add(container);
            var namedPrefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
            namedPrefabs[PrefabName.GetStableHashCode()] = container;
            plugin.Logger.LogInfo("Registered " + PrefabName + (asset.CollisionLayout != null ? " with " + asset.CollisionLayout.Shapes.Length + " offline collision shapes; vanilla Drakkar handling." : "."));
        }
        catch (Exception ex) { if (container) { container.name = "Failed ship prefab"; UnityEngine.Object.Destroy(container); } plugin.Logger.LogError(ex); }
    }

    private static void AddDeckFaces(Transform parent, Mesh mesh, int layer)
    {
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        var walkable = new List<Vector3>();
        // Only the first half of the index list is scanned. LoadAsset appends a reversed-winding
        // copy of every render triangle, so the second half would repeat each face with its normal
        // flipped.
        for (int t = 0; t < triangles.Length / 2; t += 3)
        {
            var a = vertices[triangles[t]]; var b = vertices[triangles[t + 1]]; var c = vertices[triangles[t + 2]];
            var normal = Vector3.Cross(b - a, c - a);
            // Zero-area faces and faces whose unit normal has |y| below 0.25 (walls steeper than
            // about 75 degrees) are dropped. Only floor-like and ceiling-like surfaces get deck
            // collision.
            if (normal.sqrMagnitude < 1e-6f || Mathf.Abs(normal.normalized.y) < .25f) continue;
            walkable.Add(a); walkable.Add(b); walkable.Add(c);
        }
        if (walkable.Count == 0) return;
        var deckMesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        deckMesh.SetVertices(walkable);
        deckMesh.SetTriangles(Enumerable.Range(0, walkable.Count).ToArray(), 0);
        FitCollision(parent, deckMesh, layer, false);
        UnityEngine.Object.Destroy(deckMesh);
    }

    /// <summary>
    /// Clips a polygon against the plane at the given z and keeps the side above or below it, one
    /// edge at a time. An intersection is only computed when the two endpoints lie on different
    /// sides, so their z values differ and the lerp never divides by zero.
    /// </summary>
    private static List<Vector3> Clip(List<Vector3> input, float z, bool keepAbove)
    {
        var output = new List<Vector3>();
        if (input.Count == 0) return output;
        var previous = input[input.Count - 1];
        foreach (var current in input)
        {
            bool currentInside = keepAbove ? current.z >= z : current.z <= z;
            bool previousInside = keepAbove ? previous.z >= z : previous.z <= z;
            if (currentInside != previousInside)
                output.Add(Vector3.Lerp(previous, current, (z - previous.z) / (current.z - previous.z)));
            if (currentInside) output.Add(current);
            previous = current;
        }
        return output;
    }

    private static void FitCollision(Transform parent, Mesh original, int layer, bool doubleSided = true)
    {
        var v = original.vertices;
        // Double-sided meshes from LoadAsset carry a mirrored copy of each triangle in their
        // second half, so only the first half is used. AddDeckFaces builds a single-sided mesh and
        // passes false so that every face is kept.
        var triangles = original.triangles.Take(doubleSided ? original.triangles.Length / 2 : original.triangles.Length).ToArray();
        const float Band = 3f;
        var buckets = new Dictionary<Vector3Int, List<Vector3>>();
        for (int t = 0; t < triangles.Length; t += 3)
        {
            var a = v[triangles[t]]; var b = v[triangles[t + 1]]; var c = v[triangles[t + 2]];
            var center = (a + b + c) / 3f;
            // The triangle is split into 3-unit slices along z. For example, z from 4 to 10 gives
            // bands 1..3 and pieces clipped to [3,6], [6,9] and [9,12].
            int firstBand = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Band);
            int lastBand = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Band);
            for (int band = firstBand; band <= lastBand; band++)
            {
                var polygon = Clip(Clip(new List<Vector3> { a, b, c }, band * Band, true), (band + 1) * Band, false);
                // Slices are grouped by z band, by the centroid's x in 3-unit cells and by the
                // centroid's y in 1-unit cells. Each group becomes one convex collider, so small
                // groups keep the convex hull close to the real surface.
                var key = new Vector3Int(band, Mathf.FloorToInt(center.x / Band), Mathf.FloorToInt(center.y));
                if (!buckets.TryGetValue(key, out var tris)) buckets[key] = tris = new List<Vector3>();
                // The clipped polygon is convex, so a fan from its first vertex triangulates it.
                for (int i = 2; i < polygon.Count; i++)
                {
                    var cp0 = polygon[0]; var cp1 = polygon[i - 1]; var cp2 = polygon[i];
                    var n = Vector3.Cross(cp1 - cp0, cp2 - cp0);
                    if (n.sqrMagnitude < 1e-12f) continue;
                    tris.Add(cp0); tris.Add(cp1); tris.Add(cp2);
                    // A copy of the face, reversed and sunk 0.012 units inward, gives each group
                    // some thickness. Without it a flat group would have no volume for a convex
                    // hull.
                    var shell = n.normalized * .012f;
                    tris.Add(cp2 - shell); tris.Add(cp1 - shell); tris.Add(cp0 - shell);
                }
            }
        }
        foreach (var bucket in buckets.Values)
        {
            // Each kept face adds exactly 6 vertices, so a count below 6 means every slice in this
            // group was a sliver and the group is empty.
            if (bucket.Count < 6) continue;
            var collisionMesh = new Mesh { name = "Ship collision section", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            collisionMesh.SetVertices(bucket);
            collisionMesh.SetTriangles(Enumerable.Range(0, bucket.Count).ToArray(), 0);
            var part = new GameObject(collisionMesh.name); part.layer = layer; part.transform.SetParent(parent, false);
            var meshCollider = part.AddComponent<MeshCollider>(); meshCollider.convex = true; meshCollider.sharedMesh = collisionMesh;
        }
    }

    private sealed class AssetParts
    {
        public ValmodCollisionLayout CollisionLayout;
        public Mesh[] Meshes;
        public Material[] Materials;
        public int[] MaterialIndices;
    }

    private static AssetParts LoadAsset(GameObject longship, string prefabName)
    {
        var directory = Path.GetDirectoryName(typeof(RoyalFleet).Assembly.Location);
        // Shaders are taken only from Drakkar materials that have a _MainTex. Standard is
        // preferred, then Custom/Piece, then whichever of them comes first.
        var shader = longship.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && m.shader && m.HasProperty("_MainTex")).Select(m => m.shader).ToArray().FirstOrDefault(s => s.name == "Standard") ?? longship.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && m.shader && m.HasProperty("_MainTex")).Select(m => m.shader).ToArray().FirstOrDefault(s => s.name == "Custom/Piece") ?? longship.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && m.shader && m.HasProperty("_MainTex")).Select(m => m.shader).FirstOrDefault();
        if (!shader) throw new InvalidOperationException("A ship material shader could not be found.");
        var parts = new AssetParts();
        // Layout: texture count, then length-prefixed image bytes per texture; material count,
        // then texture index (negative for none) and RGBA colour per material; mesh count, then
        // per mesh a UTF-8 name, material index, vertices as position, normal and uv, and a
        // triangle index list.
        using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, prefabName + ".bin"))))
        {
            var textures = new Texture2D[reader.ReadInt32()];
            for (int i = 0; i < textures.Length; i++)
            {
                var t = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(t, reader.ReadBytes(reader.ReadInt32()), true)) throw new InvalidDataException("A Melrinex ship texture could not be decoded.");
                t.anisoLevel = 8;
                textures[i] = t;
            }
            parts.Materials = new Material[reader.ReadInt32()];
            for (int i = 0; i < parts.Materials.Length; i++)
            {
                var texture = reader.ReadInt32();
                var m = new Material(shader) { color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                if (texture >= 0) m.mainTexture = textures[texture];
                m.SetFloat("_Glossiness", .13f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                // 0 is Unity's CullMode.Off for shaders that expose _Cull.
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                parts.Materials[i] = m;
            }
            parts.Meshes = new Mesh[reader.ReadInt32()];
            parts.MaterialIndices = new int[parts.Meshes.Length];
            for (int i = 0; i < parts.Meshes.Length; i++)
            {
                var name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                parts.MaterialIndices[i] = reader.ReadInt32();
                var count = reader.ReadInt32();
                var vertices = new Vector3[count]; var normals = new Vector3[count]; var uv = new Vector2[count];
                for (int v = 0; v < count; v++)
                {
                    vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uv[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                var tris = new int[reader.ReadInt32()];
                for (int t = 0; t < tris.Length; t++) tris[t] = reader.ReadInt32();
                // 16-bit indices can address only 65536 vertices, so larger meshes switch to
                // 32-bit.
                var mesh = new Mesh { name = name, indexFormat = count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv;
                if (name.Contains("COLLISION_"))
                { mesh.triangles = tris; mesh.UploadMeshData(false); parts.Meshes[i] = mesh; continue; }
                // Render meshes get each triangle again with its winding reversed, so both faces
                // draw. The first half of the array keeps the original order, which the collision
                // code relies on.
                var doubled = new int[tris.Length * 2];
                Array.Copy(tris, doubled, tris.Length);
                for (int t = 0; t < tris.Length; t += 3) { doubled[tris.Length + t] = tris[t]; doubled[tris.Length + t + 1] = tris[t + 2]; doubled[tris.Length + t + 2] = tris[t + 1]; }
                mesh.triangles = doubled; mesh.UploadMeshData(false);
                parts.Meshes[i] = mesh;
            }
        }
        parts.CollisionLayout = ValmodCollisionLayout.Load(directory, Path.Combine(directory, prefabName + ".bin"));
        return parts;
    }

    private static void RaftHullWeight(Piece piece, ref float __result)
    {
        // Matches placed instances too, since their names start with the prefab name.
        if (piece && piece.name.StartsWith(RaftHullName, StringComparison.Ordinal)) __result = 9000f;
    }

    private static bool IsValmodRaft(VehicleMovementController controller)
    {
        return controller && controller.Manager && controller.Manager.name.StartsWith(RaftName, StringComparison.Ordinal);
    }

    private struct RaftTurnState { public bool Active; public float Rudder; public float Acceleration; }

    private static void TuneRaftTurn(VehicleMovementController __instance, ref float ___m_rudderValue,
        ref float ___YawAccelPerError, out RaftTurnState __state)
    {
        // Active stays false for every other vehicle, so the finalizer leaves their fields alone.
        __state = default;
        if (!IsValmodRaft(__instance)) return;
        __state.Active = true;
        __state.Rudder = ___m_rudderValue;
        __state.Acceleration = ___YawAccelPerError;
        ___m_rudderValue *= 0.05f;
        ___YawAccelPerError *= 0.4f;
        // This cap is not restored afterwards. It holds the raft to 0.12 rad/s, about 6.9 degrees
        // per second.
        if (__instance.m_body) __instance.m_body.maxAngularVelocity = 0.12f;
    }

    private static Exception RestoreRaftTurn(ref float ___m_rudderValue, ref float ___YawAccelPerError,
        RaftTurnState __state, Exception __exception)
    {
        if (__state.Active)
        {
            ___m_rudderValue = __state.Rudder;
            ___YawAccelPerError = __state.Acceleration;
        }
        return __exception;
    }

    private static void TuneRaftWaterSteering(VehicleMovementController __instance)
    {
        if (IsValmodRaft(__instance)) __instance.m_stearForce *= .35f;
    }

    private static void TuneRaftWheel(VehicleMovementController __instance)
    {
        if (IsValmodRaft(__instance)) __instance.m_rudderSpeed *= 0.6f;
    }

    private static void RegisterRaft(ZNetScene scene)
    {
        if (scene.GetPrefab(RaftName)) return;
        var waterVehicle = scene.GetPrefab(PrefabNames.WaterVehicleShip);
        var hull = scene.GetPrefab(PrefabNames.ShipHullCenterWoodPrefabName);
        var mast = scene.GetPrefab(PrefabNames.Tier4RaftMastName);
        if (!waterVehicle || !hull || !mast)
        {
            plugin.Logger.LogError("ValmodRAFT: native vehicle/hull prefabs were not registered.");
            return;
        }
        var names = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        var cachedVehicle = storage.transform.Find(RaftName);
        var cachedHull = storage.transform.Find(RaftHullName);
        var cachedMast = storage.transform.Find(RaftMastName);
        // All three cached clones are reused only when every one of them exists.
        if (cachedVehicle && cachedHull && cachedMast)
        {
            AddRaftPrefab(scene, names, cachedVehicle.gameObject);
            AddRaftPrefab(scene, names, cachedHull.gameObject);
            AddRaftPrefab(scene, names, cachedMast.gameObject);
            return;
        }
        GameObject newHull = null, newVehicle = null, newMast = null;
        try
        {
            // The raft hull reuses the ValmodShip asset and requires its collision layout.
            var roundhouseModel = LoadAsset(scene.GetPrefab("VikingShip_Ashlands"), "ValmodShip");
            newHull = UnityEngine.Object.Instantiate(hull, storage.transform, false);
            newHull.name = RaftHullName;
            // The native hull's colliders and renderers are turned off. The loaded model supplies
            // both.
            foreach (var collider in newHull.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var renderer in newHull.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            var visual = new GameObject("Valmod model").transform;
            visual.SetParent(newHull.transform, false);
            visual.localPosition = Vector3.up * .75f;
            var pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = newHull.layer;

            if (roundhouseModel.CollisionLayout == null) throw new InvalidOperationException("Valmod optimized collision is required.");
            roundhouseModel.CollisionLayout.Create(visual, pieceLayer);
            for (int i = 0; i < roundhouseModel.Meshes.Length; i++)
            {
                var part = new GameObject(roundhouseModel.Meshes[i].name);
                part.transform.SetParent(visual, false);
                part.AddComponent<MeshFilter>().sharedMesh = roundhouseModel.Meshes[i];
                part.AddComponent<MeshRenderer>().sharedMaterial = roundhouseModel.Materials[roundhouseModel.MaterialIndices[i]];
            }
            visual.gameObject.AddComponent<ValmodRaftVisuals>();

            var hullPiece = newHull.GetComponent<Piece>();
            hullPiece.m_name = "Valmod hull";
            var hullWear = newHull.GetComponent<WearNTear>();
            if (hullWear) { hullWear.m_noSupportWear = true; hullWear.m_noRoofWear = true; hullWear.m_supports = true; }

            newMast = UnityEngine.Object.Instantiate(mast, storage.transform, false);
            newMast.name = RaftMastName;
            newMast.AddComponent<ValmodRaftMastProxy>();
            newVehicle = UnityEngine.Object.Instantiate(waterVehicle, storage.transform, false);
            newVehicle.name = RaftName;
            var vehiclePiece = newVehicle.GetComponent<Piece>();
            vehiclePiece.m_name = "Valmod RAFT";
            newVehicle.AddComponent<ValmodRaftSetup>();

            AddRaftPrefab(scene, names, newHull);
            AddRaftPrefab(scene, names, newMast);
            AddRaftPrefab(scene, names, newVehicle);
            plugin.Logger.LogInfo("Registered ValmodRAFT using native vehicle, hull, steering and mast pieces.");
        }
        catch (Exception ex)
        {
            if (newVehicle) UnityEngine.Object.Destroy(newVehicle);
            if (newMast) UnityEngine.Object.Destroy(newMast);
            if (newHull) UnityEngine.Object.Destroy(newHull);
            plugin.Logger.LogError("ValmodRAFT registration failed: " + ex);
        }
    }

    private static void AddRaftPrefab(ZNetScene scene, Dictionary<int, GameObject> names, GameObject prefab)
    {
        // Each prefab is registered with Jotunn, with the scene list without duplicates, and by
        // name hash.
        if (!Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab.name)) Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        names[prefab.name.GetStableHashCode()] = prefab;
        // The raft is also reachable under the hash of the short name ValmodRAFT.
        if (prefab.name == RaftName) names["ValmodRAFT".GetStableHashCode()] = prefab;
    }

    internal static void ReportRaft(string message) { plugin.Logger.LogInfo(message); }
}
