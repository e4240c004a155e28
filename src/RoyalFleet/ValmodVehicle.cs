/*
 * ValmodRaftSetup waits up to 45 s for the vehicle's native controllers, polling every 0.5 s.
 * Then, on the owner only, it makes sure the hull, helm and three mast pieces exist. Each piece is
 * tracked by a ZDOID stored under its key in the vehicle's ZDO. Loaded pieces are re-added to the
 * pieces controller, and missing ones are spawned at fixed offsets. It then puts the proxy on the
 * masts and applies one-time setup and tuning, guarded by ZDO flags. ValmodRaftMastProxy hides a
 * piece and disables its colliders every frame.
 */
using ValheimVehicles.Components;
using ValheimVehicles.SharedScripts;
using UnityEngine;
using System;
using System.Collections;

    /// <summary>Waits for the vehicle's native controllers, then adds the raft's hull, helm and mast pieces.</summary>
    public sealed class ValmodRaftSetup : MonoBehaviour
    {
        /// <summary>
        /// Keys and Positions are parallel by index: 0 is the hull, 1 the wheel and 2–4 the masts.
        /// Positions are in the movement controller's local space.
        /// </summary>
        private static readonly string[] Keys = { "valmod_raft_hull", "valmod_raft_wheel", "valmod_raft_sail0", "valmod_raft_sail1", "valmod_raft_sail2" };
        private static readonly Vector3[] Positions =
        {
            Vector3.zero, new Vector3(0, 9.31f, -17.328f), new Vector3(0, 8f, -20f),
            new Vector3(0, 5f, -1.7f), new Vector3(0, 5f, 29f)
        };

        private VehicleManager manager;
        private ZNetView view;

        private IEnumerator Start()
        {
            manager = GetComponent<VehicleManager>();
            view = GetComponent<ZNetView>();
            if (!manager || !view || !view.IsValid()) yield break;
            float timeout = Time.time + 45f;
            while (!(manager.IsInitialized && manager.PiecesController && manager.MovementController))
            {
                if (!manager || !view || !view.IsValid()) yield break;
                if (Time.time > timeout) { RoyalFleet.ReportRaft("ValmodRAFT setup timed out waiting for native controllers."); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            // Only the owner spawns pieces and writes the ZDO, so other peers do not create
            // duplicates.
            if (!view.IsOwner()) yield break;
            bool configured = view.GetZDO().GetBool("valmod_raft_configured", false);
            // The name is set only before the first configuration, so a later rename is kept.
            if (!configured) manager.VehicleName = "Valmod";
            for (int i = 0; i < Keys.Length; i++)
            {
                ZDOID storedId = view.GetZDO().GetZDOID(Keys[i]);
                // A stored id whose object is not loaded is skipped rather than spawned again.
                if (!storedId.Equals(default(ZDOID)))
                {
                    GameObject found = ZNetScene.instance.FindInstance(storedId);
                    if (found)
                    {
                        ZNetView existingView = found.GetComponent<ZNetView>();
                        // The Contains check keeps a piece from being registered twice.
                        if (existingView && !manager.PiecesController.m_pieces.Contains(existingView)) manager.PiecesController.AddNewPiece(existingView);
                    }
                    continue;
                }
                string prefabName = i == 0 ? RoyalFleet.RaftHullName : i == 1 ? PrefabNames.ShipSteeringWheel : RoyalFleet.RaftMastName;
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (!prefab) { RoyalFleet.ReportRaft("ValmodRAFT is missing native piece " + prefabName); yield break; }
                Transform local = manager.MovementController.transform;
                GameObject child = UnityEngine.Object.Instantiate(prefab, local.TransformPoint(Positions[i]), local.rotation);
                ZNetView childView = child.GetComponent<ZNetView>();
                if (!childView || !childView.IsValid()) { UnityEngine.Object.Destroy(child); RoyalFleet.ReportRaft("ValmodRAFT piece did not receive network state."); yield break; }
                // The id is stored before attaching, so a later run finds the piece instead of
                // spawning another.
                view.GetZDO().Set(Keys[i], childView.GetZDO().m_uid);
                // Mast pieces are hidden behind a proxy.
                if (i >= 2 && !child.GetComponent<ValmodRaftMastProxy>()) child.AddComponent<ValmodRaftMastProxy>();
                try { manager.PiecesController.AddNewPiece(childView); }
                catch (Exception exception) { RoyalFleet.ReportRaft("ValmodRAFT could not attach " + prefabName + ": " + exception); yield break; }
                // Yields one frame between spawns.
                yield return null;
            }
            // Make sure every loaded mast carries the proxy.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                int mastCount = 0;
                for (int i = 2; i < Keys.Length; i++)
                {
                    GameObject mast = ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID(Keys[i]));
                    if (!mast) continue;
                    mastCount++;
                    if (!mast.GetComponent<ValmodRaftMastProxy>()) mast.AddComponent<ValmodRaftMastProxy>();
                }
                if (mastCount == 3) break;
                yield return new WaitForSeconds(0.5f);
            }
            // The tuning level is stored as 1 once applied, so tuning runs once per vehicle.
            bool tuningPending = view.GetZDO().GetInt("valmod_raft_tuning", 0) < 1;
            if (!configured || tuningPending)
            {
                manager.PiecesController.ResetSailCachedValues();
                manager.PiecesController.ForceRebuildBounds();
                if (tuningPending)
                {
                    manager.VehicleConfigSync.Request_SyncFloatationMode(true, -1.5f);
                    view.GetZDO().Set("valmod_raft_tuning", 1);
                    RoyalFleet.ReportRaft("ValmodRAFT tuning applied: raised flotation reference, 9000 hull weight, slower helm.");
                }
                // The anchor is set only on first configuration.
                if (!configured) manager.MovementController.SendSetAnchor(AnchorState.Recovered);
                view.GetZDO().Set("valmod_raft_configured", true);
                RoyalFleet.ReportRaft("ValmodRAFT assembled: optimized hull, native helm and three tier-four sail units.");
            }
        }
    }

    /// <summary>Disables a piece's rendering and direct collision without removing it from native ship simulation.</summary>
    public sealed class ValmodRaftMastProxy : MonoBehaviour
    {
        private Renderer[] renderers;
        private Collider[] colliders;
        /// <summary>
        /// Collects renderers and colliders once, including inactive ones, and applies the hiding
        /// at once so the piece is never drawn on its first frame.
        /// </summary>
        private void Awake() { renderers = GetComponentsInChildren<Renderer>(true); colliders = GetComponentsInChildren<Collider>(true); LateUpdate(); }
        private void LateUpdate()
        {
            // Rechecking every frame turns parts back off if anything enables them again; each
            // value is written only when it differs.
            foreach (Renderer renderer in renderers) if (renderer && renderer.enabled) renderer.enabled = false;
            foreach (Collider collider in colliders)
            {
                if (!collider) continue;
                if (collider.enabled) collider.enabled = false;
                if (collider.gameObject.layer != LayerMask.NameToLayer("Ignore Raycast")) collider.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            }
        }
    }
