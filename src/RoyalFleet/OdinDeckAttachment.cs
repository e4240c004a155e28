/*
 * Keeps a networked building piece fixed to the ship it was placed on, so it moves with the deck.
 * Attach runs only on the owner: it finds the ship under the piece, records the piece's offset and
 * rotation in the ship's local frame, and writes these and the ship's ZDOID into the piece's ZDO.
 * Start disables the component when the ZDO has no stored parent, and Attach enables it again.
 * LateUpdate on every client resolves the parent from the ZDO, retrying once per second, and then
 * snaps the piece to the ship every frame. Configure runs after each resolve and keeps the piece
 * from colliding with the hull.
 */
using Jotunn.Entities;
using System;
using System.Linq;
using UnityEngine;

namespace RoyalFleet
{
    /// <summary>Client-side native-space anchor for an Odin piece on a Valmod deck.</summary>
    public sealed class OdinDeckAttachment : MonoBehaviour
    {
        private ZNetView view;
        private Transform vessel;
        private Vector3 offset;
        private Quaternion rotation;
        private float timer;

        private void Start()
        {
            view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO().GetZDOID("valmod_parent").Equals(default(ZDOID)))
            {
                enabled = false;
            }
        }

        public void Attach()
        {
            view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner() || GetComponent<Ship>())
            {
                return;
            }
            // RaycastAll returns hits in no set order, so they are sorted by distance to find the
            // nearest surface first. The ray starts 1 unit above the pivot and is 8 long, so it
            // reaches 7 units below the piece; all layers are tested and triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance).ToArray();
            foreach (RaycastHit hit in hits)
            {
                // The piece's own colliders would otherwise be the nearest hit.
                if (hit.collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                Ship parent = hit.collider.GetComponentInParent<Ship>();
                OdinDeckAttachment child = hit.collider.GetComponentInParent<OdinDeckAttachment>();
                // A piece standing on another attached piece takes that piece's ship, so pieces
                // can stack on the deck.
                if (!parent && child && child.vessel)
                {
                    parent = child.vessel.GetComponent<Ship>();
                }
                if (!parent || !parent.name.StartsWith("ValmodShip", StringComparison.Ordinal))
                {
                    continue;
                }

                vessel = parent.transform;
                // Example: a ship at (10,0,0) with no rotation and a piece at (12,1,0) gives an
                // offset of (2,1,0), which LateUpdate turns back into a world position each frame.
                offset = vessel.InverseTransformPoint(transform.position);
                rotation = Quaternion.Inverse(vessel.rotation) * transform.rotation;
                ZDO zdo = view.GetZDO();
                // Storing the ship's uid lets other clients and later loads reconnect in
                // LateUpdate.
                zdo.Set("valmod_parent", parent.GetComponent<ZNetView>().GetZDO().m_uid);
                zdo.Set("valmod_position", offset);
                zdo.Set("valmod_rotation", rotation);
                // Start may have disabled the component because the ZDO had no parent yet.
                enabled = true;
                Configure();
                return;
            }
        }

        private void Configure()
        {
            WearNTear wear = GetComponent<WearNTear>();
            if ((bool)wear)
            {
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
            }

            ValmodCollisionCache cache = vessel.GetComponent<ValmodCollisionCache>();
            if (!cache)
            {
                cache = vessel.gameObject.AddComponent<ValmodCollisionCache>();
            }
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                foreach (Collider hull in cache.Colliders)
                {
                    Physics.IgnoreCollision(own, hull, true);
                }
            }
        }

        private void LateUpdate()
        {
            if (!view || !view.IsValid())
            {
                return;
            }
            // One timer paces both the parent retry (1 s) and the owner's ZDO writes (0.5 s).
            timer -= Time.deltaTime;
            if (!vessel)
            {
                if (timer > 0 || !ZNetScene.instance)
                {
                    return;
                }
                timer = 1f;
                GameObject found = ZNetScene.instance.FindInstance(view.GetZDO().GetZDOID("valmod_parent"));
                if (!found)
                {
                    return;
                }
                vessel = found.transform;
                offset = view.GetZDO().GetVec3("valmod_position", Vector3.zero);
                rotation = view.GetZDO().GetQuaternion("valmod_rotation", Quaternion.identity);
                Configure();
            }

            Vector3 position = vessel.TransformPoint(offset);
            Quaternion target = vessel.rotation * rotation;
            // Writes happen only past 1 mm (squared 1e-6) or 0.01 degrees, so a settled piece is
            // not moved again.
            if ((transform.position - position).sqrMagnitude > 0.000001f || Quaternion.Angle(transform.rotation, target) > 0.01f)
            {
                transform.SetPositionAndRotation(position, target);
            }
            // Only the owner writes the ZDO pose, so the networked position follows the ship
            // without competing writers.
            if (timer <= 0 && view.IsOwner())
            {
                timer = 0.5f;
                view.GetZDO().SetPosition(position);
                view.GetZDO().SetRotation(target);
            }
        }
    }
}
