/*
 * Adds a large custom ship to Valheim in two forms: a standalone sailing prefab cloned from the
 * Ashlands longship, and a ValheimRAFT vehicle whose hull piece carries the same model. Both are
 * built from a binary mesh file beside the plugin assembly. Awake binds config and installs
 * Harmony patches. The ZNetScene.Awake postfix clones the prefabs into a hidden, persistent
 * storage object, registers them with the scene, and reuses the stored clones on later scenes. The
 * other patches widen placement reach near the ship, drive an orbit camera while steering, damp
 * the raft's turning, shrink its network hull, treat its decks as shelter and rain cover, and keep
 * ladder moves from counting as falls; Update separately polls for loaded Kraken creatures while
 * the local player is aboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using BepInEx;
using BepInEx.Configuration;
using ValheimVehicles.Controllers;
using ValheimVehicles.Propulsion.Rudder;
using ValheimVehicles.SharedScripts;

[BepInPlugin("local.valheim.royalfleet", "Royal Fleet", "3.0.24")]
[BepInDependency("zolantris.ValheimRAFT", "5.1.3")]
public sealed partial class RoyalFleet : BaseUnityPlugin
{
    /// <summary>
    /// Prefab name of the RAFT vehicle clone. Ownership checks compare by ordinal prefix, so
    /// spawned instances whose names carry Unity's clone suffix still match.
    /// </summary>
    internal const string RaftName = "ValheimVehicles_WaterVehicleShip_Valmod";
    /// <summary>
    /// Name of the cloned RAFT hull piece; RaftHullWeight matches pieces by this prefix.
    /// </summary>
    internal const string RaftHullName = "ValmodRAFTHull";
    /// <summary>
    /// The mast clone takes the native tier-4 mast name plus a suffix, so the native mast and the
    /// clone can be registered side by side.
    /// </summary>
    internal static readonly string RaftMastName = PrefabNames.Tier4RaftMastName + "_Valmod";
    /// <summary>
    /// Stable hash of the hull name, the same hashing ZNetScene's named-prefab table is keyed by.
    /// </summary>
    internal static readonly int RaftHullHash = RaftHullName.GetStableHashCode();
    /// <summary>
    /// Set in Awake; the static patch methods reach the plugin's logger through it.
    /// </summary>
    static RoyalFleet plugin;
    /// <summary>
    /// Inactive root that parents every cloned prefab. Because it is inactive and kept across scene
    /// loads, clones do not run as live objects and can be found again by name when a later scene
    /// is created.
    /// </summary>
    static GameObject storage;
    /// <summary>
    /// Ship the orbit camera followed on the previous frame; a change of ship resets the orbit.
    /// </summary>
    static Transform cameraShip;
    /// <summary>
    /// Orbit angles in degrees, plus the player look angles seen last frame, whose frame-to-frame
    /// change steers the orbit.
    /// </summary>
    static float orbitYaw, orbitPitch, previousLookYaw, previousLookPitch;
    /// <summary>
    /// Reflection handles for private game fields: the player's placement reach, and the
    /// character's highest air altitude and fall timer that the ladder postfix resets.
    /// </summary>
    static readonly System.Reflection.FieldInfo PlacementDistanceField = AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
    static readonly System.Reflection.FieldInfo FallAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    static readonly System.Reflection.FieldInfo FallTimer = AccessTools.Field(typeof(Character), "m_fallTimer");
    /// <summary>
    /// Parsed asset for the standalone ship's file, shared by Register and RegisterRaft so a
    /// successful read happens once per session.
    /// </summary>
    static AssetParts cachedValmodAsset;
    /// <summary>
    /// Static so the static placement patches can read it; bound in ConfigureShipBuildRange.
    /// </summary>
    static ConfigEntry<float> shipBuildDistance;
    ConfigEntry<bool> krakenWarnings;
    ConfigEntry<float> krakenWarningRange;
    /// <summary>
    /// Unscaled times before which the next Kraken scan and the next repeated notice may happen.
    /// </summary>
    float nextKrakenScan, nextKrakenNotice;
    /// <summary>
    /// Result of the last scan, so a newly detected Kraken is announced at once rather than after
    /// the notice cooldown.
    /// </summary>
    bool krakenWasNear;
    /// <summary>
    /// Everything LoadAsset reads from a ship file: meshes, materials, the material index of each
    /// mesh by position, and an optional collision layout.
    /// </summary>
    sealed class AssetParts
    {
        public ValmodCollisionLayout CollisionLayout;
        public Mesh[] Meshes;
        public Material[] Materials;
        public int[] MaterialIndices;
    }

    /// <summary>
    /// Config is bound before patching because the patches read those entries. Some game methods
    /// get several patches: PieceRayTest gets a reach prefix, a constant-replacing transpiler, a
    /// restoring finalizer and the DeckRay postfix, and UpdatePlacementGhost gets the same
    /// transpiler plus DeckPlacement.
    /// </summary>
    void Awake()
    {
        plugin = this;
        ConfigureKrakenWarnings();
        ConfigureShipBuildRange();
        var harmony = new Harmony("local.valheim.royalfleet");
        harmony.Patch(
            AccessTools.Method(typeof(EnvMan), "SetEnv"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(UpdateValmodRain))));
        harmony.Patch(
            AccessTools.Method(typeof(Cover), nameof(Cover.GetCoverForPoint)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RecognizeValmodShelter))));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "PieceRayTest"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BeforeValmodPlacementRay))),
            transpiler: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(ExtendValmodPlacementRay))),
            finalizer: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(AfterValmodPlacementRay))));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
            transpiler: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(ExtendValmodPlacementRay))));
        harmony.Patch(
            AccessTools.Method(typeof(Ladder), "Interact"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BeforeShipLadder))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(AfterShipLadder))));
        harmony.Patch(
            AccessTools.Method(typeof(ConvexHullAPI), "GenerateConvexHullMesh"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(LimitValmodNetworkHull))));
        harmony.Patch(
            AccessTools.Method(typeof(VehiclePiecesController), "SaveConvexHullColliderZdoData"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BeforeValmodHullSave))),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(AfterValmodHullSave))));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "PieceRayTest"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DeckRay))));
        harmony.Patch(
            AccessTools.Method(typeof(Piece), "Awake"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BuildingAwake))));
        harmony.Patch(
            AccessTools.Method(typeof(Piece), nameof(Piece.SetCreator)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(BuildingPlaced))));
        harmony.Patch(
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DeckPlacement))));
        harmony.Patch(
            AccessTools.Method(typeof(WearNTear), "ApplyDamage"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(ProtectShipAndCargo))));
        harmony.Patch(
            AccessTools.Method(typeof(GameCamera), "UpdateCamera"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(DrivingCamera))));
        harmony.Patch(
            AccessTools.Method(typeof(VehiclePiecesController), "ComputePieceWeight"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RaftHullWeight))));
        harmony.Patch(
            AccessTools.Method(typeof(VehicleMovementController), "ApplyRudderRotationForce"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftTurn))),
            finalizer: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(RestoreRaftTurn))));
        harmony.Patch(
            AccessTools.Method(typeof(VehicleMovementController), "UpdateWaterStats"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftWaterSteering))));
        harmony.Patch(
            AccessTools.Method(typeof(VehicleMovementController), "UpdateShipWheelTurningSpeed"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(RoyalFleet), nameof(TuneRaftWheel))));
        // Priority.Last and the after list place this postfix behind other ZNetScene.Awake
        // postfixes, including the one with the listed Harmony ID, so it sees the scene as they
        // leave it.
        var registration = new HarmonyMethod(
            AccessTools.Method(typeof(RoyalFleet), nameof(RegisterShip)));
        registration.priority = Priority.Last;
        registration.after = new[] { "marlthon.OdinShip" };
        harmony.Patch(
            AccessTools.Method(typeof(ZNetScene), "Awake"),
            postfix: registration);
    }

    /// <summary>
    /// Every Piece instance that wakes gets an OdinDeckAttachment; BuildingPlaced later asks it to
    /// attach.
    /// </summary>
    static void BuildingAwake(Piece __instance)
    {
        __instance.gameObject.AddComponent<OdinDeckAttachment>();
    }

    /// <summary>
    /// Runs after Piece.SetCreator; the component added in BuildingAwake is asked to attach, and
    /// pieces without it are skipped.
    /// </summary>
    static void BuildingPlaced(Piece __instance)
    {
        var attachment = __instance.GetComponent<OdinDeckAttachment>();
        if (attachment) attachment.Attach();
    }

    /// <summary>
    /// Postfix on PieceRayTest that acts only when the original found no target. It casts its own
    /// 50 m ray from the camera, and if it hits a ValmodShip within reach, measured from a point
    /// 1.6 m above the player's feet, it rewrites the outputs as a piece hit: point, normal, the
    /// ship's Piece, and no heightmap or collider.
    /// </summary>
    static void DeckRay(Player __instance, ref bool __result, ref Vector3 __0,
                       ref Vector3 __1, ref Piece __2, ref Heightmap __3, ref Collider __4,
                       int ___m_placeRayMask, float ___m_maxPlaceDistance)
    {
        if (__result || !GameCamera.instance) return;
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f,
                             ___m_placeRayMask, QueryTriggerInteraction.Ignore)) return;
        var ship = hit.collider.GetComponentInParent<Ship>();
        if (!ship || !ship.name.StartsWith("ValmodShip", StringComparison.Ordinal)
            || Vector3.Distance(__instance.transform.position + Vector3.up * 1.6f,
                                hit.point) > ___m_maxPlaceDistance) return;
        __0 = hit.point;
        __1 = hit.normal;
        __2 = ship.GetComponent<Piece>();
        __3 = null;
        __4 = null;
        __result = true;
    }

    /// <summary>
    /// Postfix on UpdatePlacementGhost. It reads the private placement status by reflection and
    /// acts only when that holds the value 1; after repeating DeckRay's camera ray and reach checks
    /// over a ValmodShip, it writes status 0 and calls SetPlacementGhostValid(true), so the status
    /// and the ghost's look agree.
    /// </summary>
    static void DeckPlacement(Player __instance, GameObject ___m_placementGhost)
    {
        if (!___m_placementGhost || !___m_placementGhost.activeSelf || !GameCamera.instance) return;
        var ghostStatusField = AccessTools.Field(typeof(Player), "m_placementStatus");
        if (Convert.ToInt32(ghostStatusField.GetValue(__instance)) != 1) return;
        var camera = GameCamera.instance.transform;
        int rayMask = (int)AccessTools.Field(typeof(Player), "m_placeRayMask").GetValue(__instance);
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, rayMask,
                             QueryTriggerInteraction.Ignore)) return;
        var ship = hit.collider.GetComponentInParent<Ship>();
        if (!ship || !ship.name.StartsWith("ValmodShip", StringComparison.Ordinal)) return;
        float maxDistance = (float)AccessTools.Field(typeof(Player), "m_maxPlaceDistance").GetValue(__instance);
        if (Vector3.Distance(__instance.transform.position + Vector3.up * 1.6f,
                             hit.point) > maxDistance) return;
        // Enum.ToObject builds a value of the field's own enum type, since reflection SetValue
        // does not convert a plain int to an enum field.
        ghostStatusField.SetValue(__instance, Enum.ToObject(ghostStatusField.FieldType, 0));
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid")
                   .Invoke(__instance, new object[] { true });
    }

    /// <summary>
    /// Postfix on GameCamera.UpdateCamera that replaces the camera pose with an orbit around the
    /// steered ship: a ValmodShip under vanilla ship controls, or else a RAFT vehicle whose
    /// steering wheel belongs to the Valmod prefab. Mouse look still turns the player's look
    /// direction; only its per-frame change in yaw and pitch is added to the orbit, so the camera
    /// turns with the mouse without snapping to the absolute look.
    /// </summary>
    static void DrivingCamera(GameCamera __instance)
    {
        var player = Player.m_localPlayer;
        var controlledShip = player ? player.GetControlledShip() : null;
        Transform ship = controlledShip && controlledShip.name.StartsWith("ValmodShip", StringComparison.Ordinal)
                       ? controlledShip.transform : null;
        var doodad = player
            ? player.GetDoodadController() as SteeringWheelComponent : null;
        if (!ship && doodad && doodad.Controls && doodad.Controls.Manager
            && doodad.Controls.Manager.name.StartsWith(RaftName, StringComparison.Ordinal))
            ship = doodad.Controls.transform;
        // Leaving the helm clears cameraShip, so the next session starts a fresh orbit.
        if (!ship) { cameraShip = null; return; }
        var look = player.GetLookDir().normalized;
        // Yaw is atan2(x, z) and pitch is minus asin(y), in degrees; looking down gives positive
        // pitch, which matches a positive Euler X tilt.
        float lookYaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        float lookPitch = -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Entering or switching ship starts the orbit on the ship's heading at a 65 degree
        // downward pitch, and seeds the previous look angles so the first frame adds no delta.
        if (cameraShip != ship)
        {
            orbitYaw = ship.eulerAngles.y;
            orbitPitch = 65f;
            previousLookYaw = lookYaw;
            previousLookPitch = lookPitch;
        }
        // DeltaAngle returns the shortest signed difference, so a yaw that wraps from 179 to -179
        // adds 2 degrees rather than -358.
        orbitYaw += Mathf.DeltaAngle(previousLookYaw, lookYaw);
        // Pitch is held between 15 and 85 degrees, so the camera stays above the ship and never
        // passes over the top.
        orbitPitch = Mathf.Clamp(orbitPitch + Mathf.DeltaAngle(previousLookPitch, lookPitch), 15f, 85f);
        previousLookYaw = lookYaw;
        previousLookPitch = lookPitch;
        // Pivot 6 m above the ship's origin in its local frame; the camera sits 32 m from it
        // opposite the view direction. At pitch 65 that is about 29 m above the pivot and 13.5 m
        // back horizontally.
        var anchor = ship.TransformPoint(new Vector3(0f, 6f, 0f));
        var rotation = Quaternion.Euler(orbitPitch, orbitYaw, 0f);
        __instance.transform.SetPositionAndRotation(
            anchor - rotation * Vector3.forward * 32f,
            rotation);
        cameraShip = ship;
    }

    /// <summary>
    /// The standalone ship goes first because Register creates the storage object that RegisterRaft
    /// requires.
    /// </summary>
    static void RegisterShip(ZNetScene __instance)
    {
        Register(__instance, "ValmodShip", "Valmod", 8.56f, 75.5f);
        RegisterRaft(__instance);
    }

    /// <summary>
    /// Builds ValmodShip by cloning the Ashlands longship into storage, hiding its meshes and solid
    /// hull colliders, and adding the custom model and its collision under a new child. The float
    /// collider stays, so floating and sailing run through the vanilla Ship with doubled mass and
    /// force. The prefab goes into the scene list and the named-prefab table; a later scene reuses
    /// the stored clone. Any exception is logged and the partial clone destroyed, leaving the scene
    /// without the ship.
    /// </summary>
    static void Register(ZNetScene scene, string prefabName, string title,
                         float deckHeight, float length)
    {
        // Helm anchor in ship space, 0.75 m above deckHeight to match the model root's lift below;
        // with deckHeight 8.56 it is (0, 9.31, -17.328).
        var deckAnchor = new Vector3(0f, deckHeight + 0.75f, -17.328f);
        // A scene that already lists the prefab is left alone, so repeated Awake calls add no
        // duplicates.
        if (scene.m_prefabs.Any(p => p && p.name == prefabName)) return;
        var longship = scene.GetPrefab("VikingShip_Ashlands");
        if (!longship)
        {
            plugin.Logger.LogError("Vanilla Drakkar prefab is unavailable. Valmod registration deferred.");
            return;
        }

        GameObject ship = null;
        try
        {
            // Storage is made once per session and set inactive before any clone is parented under
            // it, so clones instantiated there do not wake.
            if (!storage)
            {
                storage = new GameObject("Ship of the Line Prefab Storage");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
            }
            // On a later scene the clone already exists and is only re-added to the prefab list
            // and the hash table.
            var existing = storage.transform.Find(prefabName);
            if (existing)
            {
                scene.m_prefabs.Add(existing.gameObject);
                var names = (Dictionary<int, GameObject>)
                    AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                names[prefabName.GetStableHashCode()] = existing.gameObject;
                return;
            }
            // Physics values are read from the source so they can be written back after colliders
            // are added, since Unity recomputes automatic centre of mass and inertia when
            // colliders change.
            var sourceBody = longship.GetComponent<Rigidbody>();
            if (!sourceBody) throw new InvalidOperationException("Drakkar Rigidbody is unavailable.");
            var centerOfMass = sourceBody.centerOfMass;
            var origInertia = sourceBody.inertiaTensor;
            var origRot = sourceBody.inertiaTensorRotation;
            // The file is loaded before Instantiate, so a missing or unreadable file throws before
            // any clone exists.
            var customAsset = LoadAsset(longship, prefabName);
            ship = UnityEngine.Object.Instantiate(longship, storage.transform, false);
            ship.name = prefabName;
            var shipComponent = ship.GetComponent<Ship>();
            var originalSteering = shipComponent.GetComponentInChildren<ShipControlls>(true);
            // Later steps move the steering and keep the float collider, so the steering must be a
            // separate child and the float collider must exist.
            if (!originalSteering || originalSteering.transform == shipComponent.transform
                || !shipComponent.m_floatCollider)
                throw new InvalidOperationException("Unexpected longship hierarchy.");
            // Hide the vanilla Drakkar visuals; its float collider keeps handling buoyancy.
            foreach (var visual in ship.GetComponentsInChildren<Renderer>(true))
                if (visual is MeshRenderer || visual is SkinnedMeshRenderer) visual.enabled = false;
            // Starts as the ship's layer and is replaced below by the piece layer when that layer
            // exists.
            int ownerLayer = ship.layer;
            foreach (var collider in ship.GetComponentsInChildren<Collider>(true))
            {
                // The float collider and everything under the steering keep their colliders.
                if (collider == shipComponent.m_floatCollider) continue;
                if (collider.transform.IsChildOf(originalSteering.transform)) continue;
                // Disable the solid vanilla hull colliders; triggers stay.
                // Walking surfaces are added below.
                if (!collider.isTrigger && collider.enabled) collider.enabled = false;
            }
            // New collision goes on Valheim's "piece" layer.
            ownerLayer = LayerMask.NameToLayer("piece");
            // NameToLayer returns -1 for an unknown name; the ship's own layer is the fallback.
            if (ownerLayer < 0) ownerLayer = ship.layer;
            var visualRoot = new GameObject(title).transform;
            visualRoot.SetParent(shipComponent.transform, false);
            visualRoot.localScale = Vector3.one;
            // The whole model sits 0.75 m above the ship origin, the same lift deckAnchor adds.
            visualRoot.localPosition = Vector3.up * 0.75f;
            // ValmodClimbRoutes on the model root is what the shelter, rain-cover and ladder code
            // look for among a collider's parents.
            visualRoot.gameObject.AddComponent<ValmodClimbRoutes>();
            // When the file brings its own collision, either a layout or meshes named COLLISION_,
            // no collision is generated from visual meshes.
            bool externalCollisionLayout = customAsset.CollisionLayout != null || customAsset.Meshes
                .Any(mesh => mesh.name.Contains("COLLISION_"));
            if (customAsset.CollisionLayout != null)
                customAsset.CollisionLayout.Create(visualRoot, ownerLayer);
            for (int i = 0; i < customAsset.Meshes.Length; i++)
            {
                // With a layout present, COLLISION_ meshes are neither rendered nor made into
                // colliders; without one they become convex colliders directly.
                if (customAsset.CollisionLayout != null && customAsset.Meshes[i].name.Contains("COLLISION_")) continue;
                var child = new GameObject(customAsset.Meshes[i].name);
                child.transform.SetParent(visualRoot, false);
                if (child.name.Contains("COLLISION_"))
                {
                    child.layer = ownerLayer;
                    var collider = child.AddComponent<MeshCollider>();
                    collider.convex = true;
                    collider.sharedMesh = customAsset.Meshes[i];
                    continue;
                }
                // Deck-like visual meshes get walkable colliders built from their upward-facing
                // triangles; hull-side meshes get full sliced collision.
                if (!externalCollisionLayout && (child.name.StartsWith("deck_02") || child.name.StartsWith("rail_wood")
                    || child.name.StartsWith("board_wood_s") || child.name.StartsWith("masts_constructor")
                    || child.name.StartsWith("_model_")))
                    AddDeckFaces(child.transform, customAsset.Meshes[i], ownerLayer);
                else if (!externalCollisionLayout && (child.name.StartsWith("bort_coper") || child.name.StartsWith("z_bort_")
                    || child.name.StartsWith("bort_inside") || child.name.StartsWith("bort_inner_sm")
                        || child.name.StartsWith("board_wood_s")
                        || (prefabName == "HMSAgamemnon" && child.name.StartsWith("bort_inner_sm"))))
                    FitCollision(child.transform, customAsset.Meshes[i], ownerLayer);
                child.AddComponent<MeshFilter>().sharedMesh = customAsset.Meshes[i];
                var visual = child.AddComponent<MeshRenderer>();
                // MaterialIndices lines up with Meshes by index, as LoadAsset fills both in the
                // same loop.
                visual.sharedMaterial = customAsset.Materials[customAsset.MaterialIndices[i]];
                // Ropes and nets cast no shadows.
                if (child.name.StartsWith("rope") || child.name.StartsWith("net_"))
                    visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Mass and sail force are both doubled; the inertia tensor doubles on x and z while y
            // keeps the source value, under the source's tensor rotation.
            var body = ship.GetComponent<Rigidbody>();
            body.mass = sourceBody.mass * 2f;
            shipComponent.m_force *= 2f;
            body.centerOfMass = centerOfMass;
            body.inertiaTensorRotation = origRot;
            body.inertiaTensor = new Vector3(origInertia.x * 2f, origInertia.y, origInertia.z * 2f);
            body.angularDamping = sourceBody.angularDamping;
            body.linearDamping = sourceBody.linearDamping;
            body.maxAngularVelocity = sourceBody.maxAngularVelocity;
            body.constraints = sourceBody.constraints;
            // Batching runs once every model child exists; sail_ renderers are left out of it, and
            // sail visibility is added after.
            BatchStaticVisuals(visualRoot);
            visualRoot.gameObject.AddComponent<ValmodSailVisibility>();
            // Converting a ship-space point into the steering parent's local space places the
            // steering 0.9 m above the anchor at any nesting depth.
            originalSteering.transform.localPosition =
                originalSteering.transform.parent.InverseTransformPoint(
                    shipComponent.transform.TransformPoint(deckAnchor + Vector3.up * 0.9f));
            // The attach point is moved only when it is its own transform; the seat then sits 0.65
            // m behind the anchor.
            if (originalSteering.m_attachPoint && originalSteering.m_attachPoint != originalSteering.transform)
                originalSteering.m_attachPoint.position = shipComponent.transform
                    .TransformPoint(deckAnchor + Vector3.back * 0.65f);
            // The GUI point is moved only when it is not already carried along under the steering.
            if (shipComponent.m_controlGuiPos && !shipComponent.m_controlGuiPos.IsChildOf(originalSteering.transform))
                shipComponent.m_controlGuiPos.position = shipComponent.transform
                    .TransformPoint(deckAnchor + Vector3.up * 0.9f + Vector3.up);
            shipComponent.m_shipControlls = originalSteering;
            originalSteering.m_ship = shipComponent;
            originalSteering.m_maxUseRange = 10f;
            originalSteering.m_hoverText = "Valmod helm";

            // Give the helm a solid, reachable hitbox.
            var helmCollider = originalSteering.GetComponent<BoxCollider>() ?? originalSteering.gameObject.AddComponent<BoxCollider>();
            helmCollider.enabled = true;
            helmCollider.isTrigger = false;
            originalSteering.gameObject.layer = ownerLayer;
            var helmScale = originalSteering.transform.lossyScale;
            helmCollider.center = Vector3.zero;
            // Dividing by the lossy scale makes the box 3 by 3 by 2 m in world units; a lossy x
            // scale of 0.5 gives a local x size of 6.
            helmCollider.size = new Vector3(3f / Mathf.Abs(helmScale.x), 3f / Mathf.Abs(helmScale.y), 2f / Mathf.Abs(helmScale.z));

            // Trigger volume spanning the decks on the ship's own layer. With deckHeight 8.56 and
            // length 75.5 its centre is 5.28 m above the model root and it measures 22 by 16.56 by
            // 83.5 m.
            var decks = new GameObject("Deck occupancy");
            decks.layer = ship.layer;
            decks.transform.SetParent(visualRoot, false);
            var occupancy = decks.AddComponent<BoxCollider>();
            occupancy.isTrigger = true;
            occupancy.center = new Vector3(0f, deckHeight * 0.5f + 1f, 0f);
            occupancy.size = new Vector3(22f, deckHeight + 8f, length + 8f);
            var piece = ship.GetComponent<Piece>();
            if (piece)
            {
                piece.m_name = title;
                piece.m_description = "A square-rigged sailing ship of the Royal Navy.";
            }
            // Disable vanilla water impact and upside-down damage.
            shipComponent.m_waterImpactDamage = 0f;
            shipComponent.m_upsideDownDmg = 0f;
            // The hull gets 3000 health, ignores support and roof wear, and cannot burn.
            var condition = ship.GetComponent<WearNTear>();
            if (condition)
            {
                condition.m_health = 3000f;
                condition.m_supports = true;
                condition.m_noSupportWear = true;
                condition.m_noRoofWear = true;
                condition.m_burnable = false;
            }
            // The prefab goes into the list and also into m_namedPrefabs, the table keyed by
            // stable name hash.
            scene.m_prefabs.Add(ship);
            var namedPrefabs = (Dictionary<int, GameObject>)
                AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            namedPrefabs[prefabName.GetStableHashCode()] = ship;
            plugin.Logger.LogInfo("Registered " + prefabName + (customAsset.CollisionLayout != null
                ? " with " + customAsset.CollisionLayout.Shapes.Length + " offline collision shapes; vanilla Drakkar handling." : "."));
        }
        catch (Exception exception)
        {
            // Unity's Destroy is deferred to the end of the frame, so the clone is renamed first;
            // a retry in the same frame cannot then find it in storage by prefab name.
            if (ship)
            {
                ship.name = "Failed ship prefab";
                UnityEngine.Object.Destroy(ship);
            }
            plugin.Logger.LogError(exception);
        }
    }

    /// <summary>
    /// Makes walkable collision from one visual mesh. It reads only the first half of the index
    /// list, which LoadAsset leaves as the stored triangles ahead of their reversed copies, and
    /// keeps faces whose normal has a vertical part of at least 0.25 in size. A face with normal
    /// (0, 0.2, 0.98) is dropped as wall; one with (0, 0.9, 0.44) is kept. The kept faces go to
    /// FitCollision as a single-sided mesh.
    /// </summary>
    static void AddDeckFaces(Transform parent, Mesh mesh, int layer)
    {
        var vertices = mesh.vertices;
        var sourceTriangles = mesh.triangles;
        var faces = new List<Vector3>();
        for (int i = 0; i < sourceTriangles.Length / 2; i += 3)
        {
            var a = vertices[sourceTriangles[i]];
            var b = vertices[sourceTriangles[i+1]];
            var c = vertices[sourceTriangles[i+2]];
            var cross = Vector3.Cross(b - a, c - a);
            // A near-zero cross product marks a degenerate face with no usable normal.
            if (cross.sqrMagnitude < 0.000001f || Mathf.Abs(cross.normalized.y) < 0.25f) continue;
            faces.Add(a); faces.Add(b); faces.Add(c);
        }
        if (faces.Count == 0) return;
        var flooring = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        flooring.SetVertices(faces);
        // Indices run 0 to n-1 because each kept triangle has its own three vertices.
        flooring.SetTriangles(Enumerable.Range(0, faces.Count).ToArray(), 0);
        FitCollision(parent, flooring, layer, false);
        // FitCollision copies the points into meshes of its own, so this temporary carrier is
        // destroyed.
        UnityEngine.Object.Destroy(flooring);
    }

    /// <summary>
    /// Sutherland–Hodgman clip of a polygon against the plane at the given z, keeping the side at
    /// or above it or at or below it: for each edge a crossing point is added where it cuts the
    /// plane, then the current vertex if kept. Clipping a triangle with z 0, 2 and 5 to keep z
    /// &gt;= 3 yields two points at z = 3 and the z = 5 vertex.
    /// </summary>
    static List<Vector3> Clip(List<Vector3> input, float z, bool keepAbove)
    {
        var output = new List<Vector3>();
        if (input.Count == 0) return output;
        // Starting with the last vertex as previous closes the loop, so the edge back to the first
        // vertex is also tested.
        var previous = input[input.Count - 1];
        foreach (var current in input)
        {
            bool currentInside = keepAbove ? current.z >= z : current.z <= z;
            bool previousInside = keepAbove ? previous.z >= z : previous.z <= z;
            if (currentInside != previousInside)
                output.Add(Vector3.Lerp(previous, current,
                    (z - previous.z) / (current.z - previous.z)));
            if (currentInside) output.Add(current);
            previous = current;
        }
        return output;
    }

    /// <summary>
    /// Turns a mesh into many small convex colliders. Each triangle is cut into 3 m slices along z,
    /// and each slice is filed under a key of its z slice, the 3 m column of the triangle
    /// centroid's x and the 1 m band of its y. Each key becomes one convex MeshCollider covering
    /// the hull of everything filed under it. With doubleSided, only the first half of the indices,
    /// the stored faces, is read.
    /// </summary>
    static void FitCollision(Transform parent, Mesh original, int layer, bool doubleSided = true)
    {
        var vertices = original.vertices;
        var triangles = original.triangles.Take(doubleSided ? original.triangles.Length / 2 : original.triangles.Length).ToArray();
        var sections = new Dictionary<Vector3Int, List<Vector3>>();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            var a = vertices[triangles[i]]; var b = vertices[triangles[i + 1]]; var c = vertices[triangles[i + 2]];
            var centroid = (a+b+c)/3f;
            // A triangle spanning z 1 to 7 covers bins 0 to 2 and is clipped to 0–3, 3–6 and 6–9;
            // one spanning -1 to 2 covers bins -1 and 0, as FloorToInt rounds down.
            int firstBin = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / 3f);
            int lastBin = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / 3f);
            for (int bin = firstBin; bin <= lastBin; bin++)
            {
                var outline = Clip(new List<Vector3>{a,b,c},
                    bin * 3f, true);
                outline = Clip(outline, (bin + 1) * 3f, false);
                // The x and y parts come from the whole triangle's centroid, so all slices of one
                // triangle share them and differ only in z.
                var key = new Vector3Int(bin, Mathf.FloorToInt(centroid.x / 3f),
                                         Mathf.FloorToInt(centroid.y));
                if (!sections.TryGetValue(key, out var data))
                    sections[key] = data = new List<Vector3>();
                // Fan triangulation from the first outline point: n points give n minus 2
                // triangles, and none if clipping left fewer than 3.
                for (int j = 2; j < outline.Count; j++)
                {
                    var front = outline[0];
                    var secondEdge = outline[j - 1];
                    var thirdEdge = outline[j];
                    var cross = Vector3.Cross(secondEdge - front, thirdEdge - front);
                    if (cross.sqrMagnitude < 0.000000000001f) continue;
                    data.Add(front); data.Add(secondEdge); data.Add(thirdEdge);
                    // Each triangle gets a copy moved 0.012 m against its normal with reversed
                    // winding, making a thin slab with volume that a convex collider can hold.
                    var offset = cross.normalized * 0.012f;
                    data.Add(thirdEdge - offset);
                    data.Add(secondEdge - offset);
                    data.Add(front - offset);
                }
            }
        }
        foreach (var section in sections.Values)
        {
            // Entries are added six at a time, so this skips keys whose slices all came out
            // degenerate.
            if (section.Count < 6) continue;
            var mesh = new Mesh
            {
                name = "Ship collision section",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.SetVertices(section);
            mesh.SetTriangles(Enumerable.Range(0, section.Count).ToArray(), 0);
            var child = new GameObject(mesh.name);
            child.layer = layer;
            child.transform.SetParent(parent, false);
            var collider = child.AddComponent<MeshCollider>();
            collider.convex = true;
            collider.sharedMesh = mesh;
        }
    }

    /// <summary>
    /// Reads the file named after the prefab from the plugin's folder. In order it holds textures
    /// as length-prefixed image bytes, materials as a texture index and four colour floats, then
    /// meshes as a length-prefixed UTF-8 name, a material index, a vertex count with position,
    /// normal and UV each, and an index count with the indices; all counts are 32-bit integers.
    /// Only the ValmodShip result is cached, and any read or decode error throws to the caller.
    /// </summary>
    static AssetParts LoadAsset(GameObject longship, string prefabName)
    {
        if (prefabName == "ValmodShip" && cachedValmodAsset != null) return cachedValmodAsset;
        string pluginDirectory = System.IO.Path.GetDirectoryName(
            typeof(RoyalFleet).Assembly.Location);
        // The shader comes from the longship's textured materials: the first named Standard, else
        // Custom/Piece, else any whose material has a main texture.
        Shader shader = longship.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .Where(material => material && material.shader && material.HasProperty("_MainTex"))
            .Select(material => material.shader)
            .ToArray()
            .FirstOrDefault(candidate => candidate.name == "Standard")
            ?? longship.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .Where(material => material && material.shader && material.HasProperty("_MainTex"))
                .Select(material => material.shader)
                .ToArray()
                .FirstOrDefault(candidate => candidate.name == "Custom/Piece")
            ?? longship.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .Where(material => material && material.shader && material.HasProperty("_MainTex"))
                .Select(material => material.shader)
                .ToArray()
                .FirstOrDefault();
        if (!shader) throw new InvalidOperationException("A ship material shader could not be found.");
        var asset = new AssetParts();
        using (var reader = new System.IO.BinaryReader(System.IO.File.OpenRead(
               System.IO.Path.Combine(pluginDirectory, prefabName + ".bin"))))
        {
            var textures = new Texture2D[reader.ReadInt32()];
            for (int i = 0; i < textures.Length; i++)
            {
                // LoadImage replaces the initial 2×2 size with the decoded image's size, and
                // passing true marks the texture non-readable after upload.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!texture.LoadImage(reader.ReadBytes(reader.ReadInt32()), true))
                    throw new System.IO.InvalidDataException("A Melrinex ship texture could not be decoded.");
                texture.anisoLevel = 8;
                textures[i] = texture;
            }
            asset.Materials = new Material[reader.ReadInt32()];
            for (int i = 0; i < asset.Materials.Length; i++)
            {
                int textureIndex = reader.ReadInt32();
                var material = new Material(shader);
                var color = new Color(reader.ReadSingle(), reader.ReadSingle(),
                                      reader.ReadSingle(), reader.ReadSingle());
                material.color = color;
                // A negative texture index gives a plain coloured material.
                if (textureIndex >= 0) material.mainTexture = textures[textureIndex];
                // Low gloss, metallic off and culling off where the shader has those properties; a
                // _Cull of 0 draws both faces.
                material.SetFloat("_Glossiness", 0.13f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
                asset.Materials[i] = material;
            }
            asset.Meshes = new Mesh[reader.ReadInt32()];
            asset.MaterialIndices = new int[asset.Meshes.Length];
            for (int i = 0; i < asset.Meshes.Length; i++)
            {
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                asset.MaterialIndices[i] = reader.ReadInt32();
                int vertexCount = reader.ReadInt32();
                var positions = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                for (int j = 0; j < vertexCount; j++)
                {
                    positions[j] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[j] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uvs[j] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
                var sourceTriangles = new int[reader.ReadInt32()];
                for (int j = 0; j < sourceTriangles.Length; j++) sourceTriangles[j] = reader.ReadInt32();
                // 16-bit indices can address at most 65536 vertices, so larger meshes switch to
                // 32-bit indices.
                var mesh = new Mesh { name = name,
                    indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                       : UnityEngine.Rendering.IndexFormat.UInt16 };
                mesh.vertices = positions;
                mesh.normals = normals;
                mesh.uv = uvs;
                // Collision meshes keep their triangles exactly as stored.
                if (name.Contains("COLLISION_"))
                {
                    mesh.triangles = sourceTriangles;
                    mesh.UploadMeshData(false);
                    asset.Meshes[i] = mesh;
                }
                else
                {
                    // Visual meshes get each triangle twice: the stored ones first, then copies
                    // with the second and third index swapped, which reverses winding so the back
                    // also renders. Triangle (4, 5, 6) gains a back copy (4, 6, 5). AddDeckFaces
                    // and FitCollision read only the first half because of this layout.
                    var doubledTriangles = new int[sourceTriangles.Length * 2];
                    Array.Copy(sourceTriangles, doubledTriangles, sourceTriangles.Length);
                    for (int j = 0; j < sourceTriangles.Length; j += 3)
                    {
                        doubledTriangles[sourceTriangles.Length + j] = sourceTriangles[j];
                        doubledTriangles[sourceTriangles.Length + j + 1] = sourceTriangles[j + 2];
                        doubledTriangles[sourceTriangles.Length + j + 2] = sourceTriangles[j + 1];
                    }
                    mesh.triangles = doubledTriangles;
                    // UploadMeshData(false) keeps the CPU copy, which the collision builders and
                    // mesh combining read later.
                    mesh.UploadMeshData(false);
                    asset.Meshes[i] = mesh;
                }
            }
        }
        // The collision layout is loaded from the same file path after the reader has closed it.
        asset.CollisionLayout = ValmodCollisionLayout.Load(pluginDirectory,
            System.IO.Path.Combine(pluginDirectory, prefabName + ".bin"));
        if (prefabName == "ValmodShip") cachedValmodAsset = asset;
        return asset;
    }

    /// <summary>
    /// Makes the RAFT vehicle clone a Hammer build piece through Jotunn's PieceManager and returns
    /// at once if that piece is already known. The piece becomes a water piece free of ground and
    /// clipping rules, borrows the Ashlands longship's icon, and needs a workbench and the listed
    /// materials. If AddPiece fails, the prefab stays registered for existing saves.
    /// </summary>
    static void RegisterValmodBuildPiece(GameObject core, ZNetScene scene)
    {
        if (PieceManager.Instance.GetPiece(RaftName) != null) return;
        var piece = core.GetComponent<Piece>();
        piece.m_waterPiece = true;
        piece.m_groundPiece = false;
        piece.m_groundOnly = false;
        piece.m_noInWater = false;
        piece.m_noClipping = true;
        piece.m_canRotate = true;
        var longshipPiece = scene.GetPrefab("VikingShip_Ashlands");
        if (longshipPiece)
        {
            var source = longshipPiece.GetComponent<Piece>();
            if (source) piece.m_icon = source.m_icon;
        }
        var config = new PieceConfig
        {
            Name = "Valmod Man-o'-War",
            Description = "A large ship of the line. Launch in open water. Hull and sails included; place a steering wheel separately with the Vehicle Hammer.",
            PieceTable = "Hammer",
            Category = "Valmod",
            CraftingStation = "piece_workbench",
            Enabled = true,
            Requirements = new[]
            {
                new RequirementConfig("Wood", 400, 0, true), new RequirementConfig("FineWood", 200, 0, true),
                new RequirementConfig("BronzeNails", 200, 0, true), new RequirementConfig("Bronze", 30, 0, true),
                new RequirementConfig("DeerHide", 100, 0, true), new RequirementConfig("LeatherScraps", 100, 0, true),
                new RequirementConfig("Tar", 40, 0, true)
            }
        };
        if (PieceManager.Instance.AddPiece(new CustomPiece(core, false, config)))
            ReportRaft("Build recipe registered: Hammer > Valmod, workbench, Wood 400 / FineWood 200 / BronzeNails 200 / Bronze 30 / DeerHide 100 / LeatherScraps 100 / Tar 40.");
        else
            plugin.Logger.LogError("Valmod build recipe could not be registered. The ship prefab remains available for saved worlds.");
    }

    /// <summary>
    /// The reach used while the Valmod piece is selected defaults to 80 m and is limited to 10–150
    /// m.
    /// </summary>
    void ConfigureShipBuildRange()
    {
        shipBuildDistance = Config.Bind("Construction", "Ship placement distance", 80f,
            new ConfigDescription(
                "Placement reach in metres, only while selecting Valmod Man-o'-War. Keep the builder near the required workbench.",
                new AcceptableValueRange<float>(10f, 150f)));
    }

    /// <summary>
    /// False for a null player or empty selection; otherwise true when the selected piece's name
    /// starts with the RAFT prefab name.
    /// </summary>
    static bool IsSelectingValmod(Player player)
    {
        var selected = player ? player.GetSelectedPiece() : null;
        return selected && selected.name.StartsWith(RaftName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Carries the original reach from the PieceRayTest prefix to its finalizer; Active stays false
    /// when nothing was changed.
    /// </summary>
    struct PlacementReachState
    {
        public bool Active;
        public float Original;
    }

    /// <summary>
    /// Raises m_maxPlaceDistance to the configured reach while the Valmod piece is selected, never
    /// lowering it; the finalizer restores the saved value even if PieceRayTest throws.
    /// </summary>
    static void BeforeValmodPlacementRay(Player __instance, ref float ___m_maxPlaceDistance,
                                         out PlacementReachState __state)
    {
        __state = default(PlacementReachState);
        if (!IsSelectingValmod(__instance)) return;
        __state.Active = true;
        __state.Original = ___m_maxPlaceDistance;
        ___m_maxPlaceDistance = Mathf.Max(___m_maxPlaceDistance, shipBuildDistance.Value);
    }

    /// <summary>
    /// Returning the incoming exception lets it propagate; null means there was none and the call
    /// ends normally.
    /// </summary>
    static Exception AfterValmodPlacementRay(ref float ___m_maxPlaceDistance,
                                             PlacementReachState __state, Exception __exception)
    {
        if (__state.Active) ___m_maxPlaceDistance = __state.Original;
        return __exception;
    }

    /// <summary>
    /// Length of the placement ray cast from the camera: 50 m for other pieces, and for the Valmod
    /// piece the build reach plus the camera's distance from the player plus 2 m, never below 50. A
    /// reach of 80 with the camera 4 m away gives 86; a reach of 10 with the camera 3 m away gives
    /// 50.
    /// </summary>
    static float ValmodPlacementRayDistance(Player player)
    {
        if (!IsSelectingValmod(player)) return 50f;
        float placementDistance = Mathf.Max(shipBuildDistance.Value,
            (float)PlacementDistanceField.GetValue(player));
        // With no camera, a 10 m offset is assumed.
        float cameraDistance = GameCamera.instance
            ? Vector3.Distance(GameCamera.instance.transform.position, player.transform.position)
            : 10f;
        return Mathf.Max(50f, placementDistance + cameraDistance + 2f);
    }

    /// <summary>
    /// Transpiler that replaces each float constant 50 with a call to
    /// ValmodPlacementRayDistance(this); Ldarg_0 is the Player because both patched methods are
    /// Player instance methods.
    /// </summary>
    static IEnumerable<CodeInstruction> ExtendValmodPlacementRay(
        IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4
                && instruction.operand is float value && value == 50f)
            {
                var player = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                // Labels and exception blocks move onto the first new instruction, so jumps that
                // targeted the constant land on the replacement.
                player.labels.AddRange(instruction.labels);
                player.blocks.AddRange(instruction.blocks);
                yield return player;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(RoyalFleet), nameof(ValmodPlacementRayDistance)));
            }
            else yield return instruction;
        }
    }

    /// <summary>
    /// The range defaults to 250 m and is limited to 25–500 m.
    /// </summary>
    void ConfigureKrakenWarnings()
    {
        krakenWarnings = Config.Bind("Kraken warning", "Enabled", true,
            "Show a local warning for loaded living Kraken creatures while aboard Valmod. No creature mod is required.");
        krakenWarningRange = Config.Bind("Kraken warning", "Range", 250f,
            new ConfigDescription("Detection range in metres. Only loaded creatures can be detected.",
                new AcceptableValueRange<float>(25f, 500f)));
    }

    /// <summary>
    /// Aboard means steering a Valmod RAFT wheel, controlling a ValmodShip, or standing on one: a 3
    /// m downward ray from 0.5 m up on the piece layer must hit the RAFT model or a ValmodShip.
    /// </summary>
    static bool IsAboardValmod(Player player)
    {
        if (player.GetDoodadController() is SteeringWheelComponent wheel
            && IsValmodRaft(wheel.Controls)) return true;
        var controlled = player.GetControlledShip();
        if (controlled && controlled.name.StartsWith("ValmodShip", StringComparison.Ordinal)) return true;
        if (!Physics.Raycast(player.transform.position + Vector3.up * .5f, Vector3.down,
                             out var hit, 3f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)) return false;
        if (hit.collider.GetComponentInParent<ValmodRaftVisuals>()) return true;
        var ship = hit.collider.GetComponentInParent<Ship>();
        return ship && ship.name.StartsWith("ValmodShip", StringComparison.Ordinal);
    }

    /// <summary>
    /// Every 3 s of unscaled time, looks for the nearest loaded living character whose name
    /// contains kraken but not tentacle, within range of the aboard local player. A first sighting
    /// is shown at once, and a continuing presence again every 30 s.
    /// </summary>
    void Update()
    {
        if (Time.unscaledTime < nextKrakenScan) return;
        nextKrakenScan = Time.unscaledTime + 3f;
        var player = Player.m_localPlayer;
        if (!krakenWarnings.Value || !player || player.IsDead() || !IsAboardValmod(player))
        {
            krakenWasNear = false;
            return;
        }
        // Squared distances avoid square roots, and the limit shrinks to each closer hit, so after
        // the loop it holds the nearest one. A range of 250 starts it at 62500; a Kraken 100 m
        // away leaves 10000, shown as 100 m.
        float range = krakenWarningRange.Value * krakenWarningRange.Value;
        bool near = false;
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || character is Player || character.IsDead()
                || character.name.IndexOf("kraken", StringComparison.OrdinalIgnoreCase) < 0
                || character.name.IndexOf("tentacle", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            float distance = (character.transform.position - player.transform.position).sqrMagnitude;
            if (distance > range) continue;
            range = distance;
            near = true;
        }
        // A Kraken that leaves and returns is announced again at once, because krakenWasNear went
        // false in between.
        if (near && (!krakenWasNear || Time.unscaledTime >= nextKrakenNotice))
        {
            player.Message(MessageHud.MessageType.Center,
                "Kraken nearby - " + Mathf.RoundToInt(Mathf.Sqrt(range)) + " m");
            nextKrakenNotice = Time.unscaledTime + 30f;
        }
        krakenWasNear = near;
    }

    /// <summary>
    /// Carries the climber's position from the ladder prefix to the postfix.
    /// </summary>
    struct ShipLadderState
    {
        public bool Active;
        public Vector3 Before;
    }

    /// <summary>
    /// Records the start position only for ladders that have a target and sit under a Valmod model
    /// root.
    /// </summary>
    static void BeforeShipLadder(Ladder __instance, Humanoid __0, out ShipLadderState __state)
    {
        __state = default(ShipLadderState);
        if (!__0 || !__instance || !__instance.m_targetPos
            || !__instance.GetComponentInParent<ValmodClimbRoutes>()) return;
        __state.Active = true;
        __state.Before = __0.transform.position;
    }

    /// <summary>
    /// The interact counts as a ladder move only if the climber moved more than 0.1 m and ended
    /// within 0.1 m of the target; 0.01 is each distance squared.
    /// </summary>
    static void AfterShipLadder(Ladder __instance, Humanoid __0, ShipLadderState __state)
    {
        if (!__state.Active || !__0 || !__instance || !__instance.m_targetPos) return;
        var after = __0.transform.position;
        if ((after - __state.Before).sqrMagnitude < 0.01f
            || (after - __instance.m_targetPos.position).sqrMagnitude > 0.01f) return;
        // A ladder move is not a fall; reset fall tracking so no fall damage is taken.
        FallAltitude.SetValue(__0, after.y);
        FallTimer.SetValue(__0, 0f);
        // Velocity becomes that of the ship body at the new point, so the player keeps pace with a
        // moving ship; with no body other than the player's own it becomes zero.
        var rigidbody = __0.GetComponent<Rigidbody>();
        var connector = __instance.GetComponent<Collider>();
        var mover = connector ? connector.attachedRigidbody : null;
        if (rigidbody) rigidbody.linearVelocity = mover && mover != rigidbody
            ? mover.GetPointVelocity(after) : Vector3.zero;
    }

    /// <summary>
    /// A pieces controller is Valmod's when its vehicle manager object carries the RAFT prefab
    /// name.
    /// </summary>
    static bool IsValmodPieces(VehiclePiecesController pieces)
    {
        return pieces && pieces.Manager && pieces.Manager.name.StartsWith(RaftName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefix on hull generation for a Valmod raft with more than 96 input points. For six axis
    /// directions and 90 more spread over a sphere it keeps the point farthest along each, so at
    /// most 96 distinct points remain, each on the input's convex hull. Fewer than 4 distinct
    /// points, too few for a solid hull, leave the input unchanged.
    /// </summary>
    static void LimitValmodNetworkHull(ConvexHullAPI __instance, ref List<Vector3> __0)
    {
        if (!__instance || !IsValmodPieces(__instance.GetComponent<VehiclePiecesController>())
            || __0 == null || __0.Count <= 96) return;

        var support = new HashSet<Vector3>();
        AddSupport(__0, Vector3.right, support);
        AddSupport(__0, Vector3.left, support);
        AddSupport(__0, Vector3.up, support);
        AddSupport(__0, Vector3.down, support);
        AddSupport(__0, Vector3.forward, support);
        AddSupport(__0, Vector3.back, support);
        for (int i = 0; i < 90; i++)
        {
            // Directions step evenly in y from near 1 to near -1 while the angle around y advances
            // by a fixed step, spreading them over the sphere.
            double y = 1.0 - 2.0 * (i + 0.5) / 90.0;
            double radius = Math.Sqrt(1.0 - y * y);
            double angle = 2.3999632297286535 * i;
            AddSupport(__0, new Vector3(
                (float)(Math.Cos(angle) * radius), (float)y, (float)(Math.Sin(angle) * radius)), support);
        }
        if (support.Count < 4) return;
        int inputCount = __0.Count;
        var reduced = new List<Vector3>(support.Count);
        // Filtering the input keeps its original order, and Remove lets a point listed twice pass
        // only once.
        foreach (var point in __0) if (support.Remove(point)) reduced.Add(point);
        __0 = reduced;
        ReportRaft("Valmod RAFT hull reduced: " + inputCount + " input points -> " + reduced.Count + " support points. Detailed walking collision is unchanged.");
    }

    /// <summary>
    /// Adds the point with the largest dot product along the direction; on ties the earliest wins,
    /// since only a strictly larger value replaces it. The list must not be empty.
    /// </summary>
    static void AddSupport(List<Vector3> points, Vector3 direction, HashSet<Vector3> output)
    {
        var best = points[0];
        float bestDot = Vector3.Dot(best, direction);
        for (int i = 1; i < points.Count; i++)
        {
            float dot = Vector3.Dot(points[i], direction);
            if (dot <= bestDot) continue;
            best = points[i];
            bestDot = dot;
        }
        output.Add(best);
    }

    /// <summary>
    /// Records the hull revision before a Valmod save, or -1 for other vehicles.
    /// </summary>
    static void BeforeValmodHullSave(VehiclePiecesController __instance, out int __state)
    {
        __state = IsValmodPieces(__instance) ? __instance.GetHullRevision() : -1;
    }

    /// <summary>
    /// Logs only when the save raised the revision.
    /// </summary>
    static void AfterValmodHullSave(VehiclePiecesController __instance, int __state)
    {
        if (__state < 0 || !IsValmodPieces(__instance)) return;
        int revision = __instance.GetHullRevision();
        if (revision > __state)
            ReportRaft("Valmod RAFT hull saved and sync requested successfully; revision " + revision + ".");
    }

    /// <summary>
    /// Matching is by prefix, so hull instances count too; other pieces keep the computed weight.
    /// </summary>
    static void RaftHullWeight(Piece piece, ref float __result)
    {
        // The registered Valmod RAFT hull piece gets a fixed weight.
        if (piece && piece.name.StartsWith(RaftHullName, StringComparison.Ordinal))
            __result = 9000f;
    }

    /// <summary>
    /// Same prefix test as IsValmodPieces, applied to the movement controller's manager.
    /// </summary>
    static bool IsValmodRaft(VehicleMovementController controller)
    {
        return controller && controller.Manager
            && controller.Manager.name.StartsWith(RaftName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Carries the rudder value and yaw acceleration from TuneRaftTurn to RestoreRaftTurn.
    /// </summary>
    struct RaftTurnState
    {
        public bool Active;
        public float Rudder;
        public float Acceleration;
    }

    /// <summary>
    /// For the Valmod raft, the rudder is scaled to 5% and the yaw acceleration per error to 40%
    /// for the length of ApplyRudderRotationForce, and the body's angular velocity is capped at
    /// 0.12 rad/s. A rudder of 0.8 acts as 0.04. The finalizer does not undo the cap.
    /// </summary>
    static void TuneRaftTurn(VehicleMovementController __instance,
                              ref float ___m_rudderValue,
                              ref float ___YawAccelPerError,
                              out RaftTurnState __state)
    {
        __state = default(RaftTurnState);
        if (!IsValmodRaft(__instance)) return;
        __state.Active = true;
        __state.Rudder = ___m_rudderValue;
        __state.Acceleration = ___YawAccelPerError;
        ___m_rudderValue *= 0.05f;
        ___YawAccelPerError *= 0.4f;
        if (__instance.m_body) __instance.m_body.maxAngularVelocity = 0.12f;
    }

    /// <summary>
    /// Puts the saved values back even when the method throws, then passes any exception on
    /// unchanged.
    /// </summary>
    static Exception RestoreRaftTurn(ref float ___m_rudderValue,
                                     ref float ___YawAccelPerError,
                                     RaftTurnState __state,
                                     Exception __exception)
    {
        if (__state.Active)
        {
            ___m_rudderValue = __state.Rudder;
            ___YawAccelPerError = __state.Acceleration;
        }
        return __exception;
    }

    /// <summary>
    /// Scales the steering force that the original method left by 0.35.
    /// </summary>
    static void TuneRaftWaterSteering(VehicleMovementController __instance)
    {
        if (IsValmodRaft(__instance)) __instance.m_stearForce *= 0.35f;
    }

    /// <summary>
    /// Scales the rudder speed that the original method left by 0.6.
    /// </summary>
    static void TuneRaftWheel(VehicleMovementController __instance)
    {
        if (IsValmodRaft(__instance)) __instance.m_rudderSpeed *= 0.6f;
    }

    /// <summary>
    /// Builds the RAFT variant from three native ValheimRAFT prefabs: a hull clone with its own
    /// meshes and colliders off, carrying the Valmod model and its required collision layout; a
    /// renamed tier-4 mast; and a vehicle clone that becomes the build piece. It needs the storage
    /// made by Register. Stored clones are re-registered on later scenes, and a failure destroys
    /// whatever clones were made.
    /// </summary>
    static void RegisterRaft(ZNetScene scene)
    {
        // Nothing happens when the scene already has the prefab or when no storage exists to keep
        // clones in.
        if (scene.GetPrefab(RaftName) || !storage) return;
        var vehicle = scene.GetPrefab(PrefabNames.WaterVehicleShip);
        var hull = scene.GetPrefab(PrefabNames.ShipHullCenterWoodPrefabName);
        var sourceMast = scene.GetPrefab(PrefabNames.Tier4RaftMastName);
        if (!vehicle || !hull || !sourceMast)
        {
            plugin.Logger.LogError("ValmodRAFT: native vehicle/hull prefabs were not registered.");
            return;
        }
        var names = (Dictionary<int, GameObject>)
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        var existingVehicle = storage.transform.Find(RaftName);
        var existingHull = storage.transform.Find(RaftHullName);
        var existingMast = storage.transform.Find(RaftMastName);
        // Reuse needs all three stored clones; otherwise new ones are built.
        if (existingVehicle && existingHull && existingMast)
        {
            // Register the stored prefabs again with this scene.
            RegisterValmodBuildPiece(existingVehicle.gameObject, scene);
            AddRaftPrefab(scene, names, existingVehicle.gameObject);
            AddRaftPrefab(scene, names, existingHull.gameObject);
            AddRaftPrefab(scene, names, existingMast.gameObject);
            return;
        }
        GameObject vehicleCopy = null, hullCopy = null, mastCopy = null;
        try
        {
            // Reuses the cached ValmodShip asset when Register loaded it successfully.
            var asset = LoadAsset(scene.GetPrefab("VikingShip_Ashlands"), "ValmodShip");

            hullCopy = UnityEngine.Object.Instantiate(hull, storage.transform, false);
            hullCopy.name = RaftHullName;
            // Hide the native hull piece and disable its colliders; the Valmod model
            // and its collision layout take their place.
            foreach (var collider in hullCopy.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var visual in hullCopy.GetComponentsInChildren<Renderer>(true))
                visual.enabled = false;
            var visualHull = new GameObject("Valmod model").transform;
            visualHull.SetParent(hullCopy.transform, false);
            visualHull.localPosition = Vector3.up * 0.75f;
            visualHull.gameObject.AddComponent<ValmodClimbRoutes>();
            int wallLayer = LayerMask.NameToLayer("piece");
            if (wallLayer < 0) wallLayer = hullCopy.layer;
            // Unlike the standalone ship, the raft has no generated collision fallback; a file
            // without a collision layout aborts registration.
            if (asset.CollisionLayout == null)
                throw new InvalidOperationException("Valmod optimized collision is required.");
            asset.CollisionLayout.Create(visualHull, wallLayer);
            for (int i = 0; i < asset.Meshes.Length; i++)
            {
                // Collision meshes are not rendered here; the layout supplies the raft's
                // collision.
                if (asset.Meshes[i].name.Contains("COLLISION_")) continue;
                var child = new GameObject(asset.Meshes[i].name);
                child.transform.SetParent(visualHull, false);
                child.AddComponent<MeshFilter>().sharedMesh = asset.Meshes[i];
                child.AddComponent<MeshRenderer>()
                     .sharedMaterial = asset.Materials[asset.MaterialIndices[i]];
            }
            BatchStaticVisuals(visualHull);
            visualHull.gameObject.AddComponent<ValmodRaftVisuals>();
            hullCopy.GetComponent<Piece>().m_name = "Valmod hull";
            var condition = hullCopy.GetComponent<WearNTear>();
            if (condition)
            {
                condition.m_health = 3000f;
                condition.m_noSupportWear = true;
                condition.m_noRoofWear = true;
                condition.m_supports = true;
            }

            // Clone the native tier-4 mast under its own name.
            mastCopy = UnityEngine.Object.Instantiate(sourceMast, storage.transform, false);
            mastCopy.name = RaftMastName;
            mastCopy.AddComponent<ValmodRaftMastProxy>();

            vehicleCopy = UnityEngine.Object.Instantiate(vehicle, storage.transform, false);
            vehicleCopy.name = RaftName;
            var piece = vehicleCopy.GetComponent<Piece>();
            piece.m_name = "Valmod RAFT";
            vehicleCopy.AddComponent<ValmodRaftSetup>();
            vehicleCopy.AddComponent<ValmodBuildPreview>();
            RegisterValmodBuildPiece(vehicleCopy, scene);
            AddRaftPrefab(scene, names, hullCopy);
            AddRaftPrefab(scene, names, mastCopy);
            AddRaftPrefab(scene, names, vehicleCopy);
            plugin.Logger.LogInfo("Registered ValmodRAFT using native vehicle, hull, steering and mast pieces.");
        }
        catch (Exception exception)
        {
            if (vehicleCopy) UnityEngine.Object.Destroy(vehicleCopy);
            if (mastCopy) UnityEngine.Object.Destroy(mastCopy);
            if (hullCopy) UnityEngine.Object.Destroy(hullCopy);
            plugin.Logger.LogError("ValmodRAFT registration failed: " + exception);
        }
    }

    /// <summary>
    /// Registers a prefab with Jotunn's PrefabManager, the scene's prefab list and its hash table,
    /// skipping what is already done. The vehicle is also reachable under the hash of ValmodRAFT.
    /// </summary>
    static void AddRaftPrefab(ZNetScene scene, Dictionary<int, GameObject> names, GameObject prefab)
    {
        if (!PrefabManager.Instance.GetPrefab(prefab.name))
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        names[prefab.name.GetStableHashCode()] = prefab;
        if (prefab.name == RaftName) names["ValmodRAFT".GetStableHashCode()] = prefab;
    }

    internal static void ReportRaft(string message)
    {
        plugin.Logger.LogInfo(message);
    }

    /// <summary>
    /// Combined meshes keyed by group key plus source mesh IDs; a later model with the same
    /// material, shadow settings and meshes reuses the combined mesh.
    /// </summary>
    static readonly Dictionary<string, Mesh> renderBatchMeshes = new Dictionary<string, Mesh>();

    /// <summary>
    /// Groups the enabled, non-sail renderers under a model root by material, shadow casting and
    /// shadow receiving. Each group of two or more is merged into one mesh in the root's space
    /// under a new child, and its sources are disabled; single renderers stay as they are.
    /// </summary>
    static void BatchStaticVisuals(Transform visual)
    {
        // Merge renderers that share material and shadow settings into one mesh.
        // Sail renderers stay separate.
        var groups = new Dictionary<string, List<MeshRenderer>>();
        foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!renderer.enabled || renderer.name.StartsWith("sail_", StringComparison.OrdinalIgnoreCase))
                continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh || !renderer.sharedMaterial) continue;
            // Instance IDs identify the exact shared material, so two materials with equal
            // settings still group apart.
            string key = renderer.sharedMaterial.GetInstanceID() + ":" +
                         (int)renderer.shadowCastingMode + ":" + renderer.receiveShadows;
            if (!groups.TryGetValue(key, out var group)) groups[key] =
                group = new List<MeshRenderer>();
            group.Add(renderer);
        }
        int totalRenderers = 0;
        int groupIndex = 0;
        foreach (var entry in groups)
        {
            var group = entry.Value;
            totalRenderers += group.Count;
            ++groupIndex;
            if (group.Count < 2) continue;
            var keyBuilder = new System.Text.StringBuilder(entry.Key);
            foreach (var renderer in group)
                keyBuilder.Append(':').Append(renderer.GetComponent<MeshFilter>()
                    .sharedMesh.GetInstanceID());
            string meshKey = keyBuilder.ToString();
            if (!renderBatchMeshes.TryGetValue(meshKey, out var combined))
            {
                var instances = new CombineInstance[group.Count];
                for (int i = 0; i < group.Count; i++)
                {
                    instances[i].mesh =
                        group[i].GetComponent<MeshFilter>().sharedMesh;
                    // Each source is placed by its transform relative to the root, since the
                    // merged mesh is parented to the root at an identity local transform.
                    instances[i].transform = visual.worldToLocalMatrix *
                        group[i].transform.localToWorldMatrix;
                }
                combined = new Mesh { name = "Valmod shared render batch",
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Merging submeshes is correct here because every source in the group shares the
                // one material.
                combined.CombineMeshes(instances, true, true);
                combined.RecalculateBounds();
                renderBatchMeshes[meshKey] = combined;
            }
            var container = new GameObject("Valmod render batch " + groupIndex);
            container.transform.SetParent(visual, false);
            container.AddComponent<MeshFilter>().sharedMesh = combined;
            var batchRenderer = container.AddComponent<MeshRenderer>();
            batchRenderer.sharedMaterial = group[0].sharedMaterial;
            batchRenderer.shadowCastingMode = group[0].shadowCastingMode;
            batchRenderer.receiveShadows = group[0].receiveShadows;
            // Sources stay in the hierarchy but no longer render.
            foreach (var source in group) source.enabled = false;
        }
        // Both counts include single-renderer groups, so the batch count equals the number of
        // groups, merged or not.
        ReportRaft("Static render groups: " + totalRenderers + " renderers -> " +
                   groupIndex + " material batches. Sail panels remain independent.");
    }

    // A Valmod deck above a point, with a deck below it, counts as rain cover and shelter.
    static readonly RaycastHit[] shelterHits = new RaycastHit[64];
    /// <summary>
    /// Piece and vehicle layer mask, computed on first use; the shared 64-slot buffer caps a cast
    /// at 64 hits.
    /// </summary>
    static int shelterMask;

    /// <summary>
    /// Cover needs a solid Valmod deck within 8 m above the point, the ray starting 5 cm up, and a
    /// deck of the same ship within 3 m below along the ship's down axis, so tilted ships are
    /// handled.
    /// </summary>
    internal static bool HasValmodRainCover(Vector3 point)
    {
        return FindShipSurface(point + Vector3.up * .05f, Vector3.up, 8f, null, true,
            out _, out var roofShip) && FindShipSurface(point,
            -roofShip.transform.up, 3f, roofShip, true, out _, out _);
    }

    /// <summary>
    /// Cover is re-evaluated at most every 0.25 s of unscaled time.
    /// </summary>
    static float nextRainCheck;
    /// <summary>
    /// Weather particle roots hidden while covered and every particle system under them; both are
    /// null when nothing is hidden.
    /// </summary>
    static GameObject[] hiddenRainRoots;
    static ParticleSystem[] hiddenRainSystems;
    static readonly System.Reflection.MethodInfo setWeatherParticles =
        AccessTools.Method(typeof(EnvMan), "SetParticleArrayEnabled");

    /// <summary>
    /// Postfix on EnvMan.SetEnv. In wet weather under Valmod cover, the environment's particle
    /// roots are switched off through EnvMan's own method and their live particles cleared, once
    /// per environment; later checks keep emission off. When cover ends they are switched back on
    /// and made current only if the same environment is active and its particles are not
    /// outside-only or the player is out of shelter.
    /// </summary>
    static void UpdateValmodRain(EnvMan __instance, EnvSetup __0,
                                 ref GameObject[] ___m_currentPSystems)
    {
        // Hide the weather particles while the local player is under a Valmod deck.
        if (Time.unscaledTime < nextRainCheck) return;
        nextRainCheck = Time.unscaledTime + .25f;
        var player = Player.m_localPlayer;
        bool covered = player && __0 != null && __0.m_isWet && __0.m_psystems != null
            && HasValmodRainCover(player.GetCenterPoint());

        if (covered)
        {
            // A new array reference means a change of weather, whose particles are then hidden.
            if (!ReferenceEquals(hiddenRainRoots, __0.m_psystems))
            {
                hiddenRainRoots = __0.m_psystems;
                setWeatherParticles.Invoke(__instance, new object[] { hiddenRainRoots, false });
                var systems = new List<ParticleSystem>();
                foreach (var root in hiddenRainRoots)
                    if (root) systems.AddRange(root.GetComponentsInChildren<ParticleSystem>(true));
                hiddenRainSystems = systems.ToArray();
                // Clear(false) does not recurse, since the list already holds every child system.
                foreach (var system in hiddenRainSystems) system.Clear(false);
            }
            foreach (var system in hiddenRainSystems)
                if (system)
                {
                    var emission = system.emission;
                    if (emission.enabled) emission.enabled = false;
                }
        }
        else if (hiddenRainRoots != null)
        {
            if (__0 != null && ReferenceEquals(hiddenRainRoots, __0.m_psystems)
                && (!__0.m_psystemsOutsideOnly || player && !player.InShelter()))
            {
                setWeatherParticles.Invoke(__instance, new object[] { hiddenRainRoots, true });
                ___m_currentPSystems = hiddenRainRoots;
            }
            // The cache is dropped either way, so particles of an environment no longer active are
            // not switched on here.
            hiddenRainRoots = null;
            hiddenRainSystems = null;
        }
    }

    static bool IsSolidShipDeck(string name)
    {
        // Collider names that count as solid decks.
        return name.StartsWith("Deck_", StringComparison.Ordinal)
            || name.StartsWith("ClosedHatch_", StringComparison.Ordinal)
            || name.StartsWith("AftHatchBox_", StringComparison.Ordinal)
            || name.StartsWith("FloorBox_", StringComparison.Ordinal);
    }

    static bool IsShipWall(string name)
    {
        // Collider names that count as ship walls.
        return name.StartsWith("Hull_", StringComparison.Ordinal)
            || name.StartsWith("Sides_", StringComparison.Ordinal)
            || name.StartsWith("CabinWall_", StringComparison.Ordinal)
            || name.StartsWith("EndInterior_", StringComparison.Ordinal)
            || name.StartsWith("ProbedEndWall_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects every hit along one ray and returns the closest collider of the asked kind, deck or
    /// wall, that sits under a Valmod model root and, when given, under the expected one. Deck
    /// colliders tagged leaky are passed over. The result is true when a ship was found.
    /// </summary>
    static bool FindShipSurface(Vector3 origin, Vector3 direction, float distance,
                                    ValmodClimbRoutes expected, bool deck,
                                    out RaycastHit result, out ValmodClimbRoutes ship)
    {
        result = default(RaycastHit);
        ship = null;
        // A mask of 0 means unset, so GetMask runs once.
        if (shelterMask == 0) shelterMask = LayerMask.GetMask("piece", "vehicle");
        int count = Physics.RaycastNonAlloc(origin, direction, shelterHits, distance,
                                            shelterMask, QueryTriggerInteraction.Ignore);
        float closest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            var hit = shelterHits[i];
            var collider = hit.collider;
            if (!collider || (deck ? !IsSolidShipDeck(collider.name)
                                 : !IsShipWall(collider.name))) continue;
            var routes = collider.GetComponentInParent<ValmodClimbRoutes>();
            if (!routes || (expected && routes != expected) || hit.distance >= closest)
                continue;
            // Decks tagged "leaky" give no cover.
            if (deck && collider.gameObject.CompareTag("leaky")) continue;
            closest = hit.distance;
            result = hit;
            ship = routes;
        }
        // The Unity object converts to false when no ship was found.
        return ship;
    }

    /// <summary>
    /// Postfix on Cover.GetCoverForPoint, where __1 is the cover amount and __2 the under-roof
    /// flag. Points already roofed with at least 0.8 cover keep the original result. Otherwise a
    /// Valmod deck above, the same ship's deck below, and walls within 24 m to both sides, probed
    /// 0.2 m above that deck, mark the point roofed with at least 0.85 cover.
    /// </summary>
    static void RecognizeValmodShelter(Vector3 __0, ref float __1, ref bool __2)
    {
        if (__2 && __1 >= .8f) return;

        // Require a Valmod deck above the point and one of the same ship below it.
        if (!FindShipSurface(__0 + Vector3.up * .05f, Vector3.up, 8f, null, true,
                             out _, out var ship)) return;
        if (!FindShipSurface(__0, -ship.transform.up, 3f, ship,
                             true, out var deck, out _)) return;

        // Also require ship walls to both sides of the deck.
        if (!FindShipSurface(deck.point + ship.transform.up * .2f, ship.transform.right, 24f,
                             ship, false, out _, out _)) return;
        if (!FindShipSurface(deck.point + ship.transform.up * .2f, -ship.transform.right, 24f,
                             ship, false, out _, out _)) return;

        // Max never lowers a higher original cover value.
        __2 = true;
        __1 = Mathf.Max(__1, .85f);
    }
}
