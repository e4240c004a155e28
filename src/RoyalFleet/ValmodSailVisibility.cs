/*
 * Finds a ship's renderers whose objects are named "sail_…" and animates them furling and
 * unfurling. When the sail is down they shrink vertically to 6% while their top edge stays in
 * place. The sails are hidden while the local player steers this ship, and disabling the component
 * shows them again.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimVehicles.Components;

namespace RoyalFleet
{
    /// <summary>Hides sails for the local pilot and furls them while the sail is down.</summary>
    public sealed class ValmodSailVisibility : MonoBehaviour
    {
        private Renderer[] sails;
        private Ship ship;
        private bool hidden;
        private float unfurled = 1f;
        private Vector3[] originalPositions;
        private Vector3[] originalScales;
        private float[] sailTops;

        private void Awake()
        {
            ship = GetComponentInParent<Ship>();
            sails = GetComponentsInChildren<MeshRenderer>(true).Where(renderer => renderer.gameObject.name.StartsWith("sail_", StringComparison.OrdinalIgnoreCase)).Cast<Renderer>().ToArray();
            originalPositions = sails.Select(sail => sail.transform.localPosition).ToArray();
            originalScales = sails.Select(sail => sail.transform.localScale).ToArray();
            // Each sail needs a MeshFilter with a mesh; its top is taken in mesh space.
            sailTops = sails.Select(sail => sail.GetComponent<MeshFilter>().sharedMesh.bounds.max.y).ToArray();
        }

        private void LateUpdate()
        {
            bool hide = Player.m_localPlayer && Player.m_localPlayer.GetControlledShip() == ship;
            float target = ship && ship.IsSailUp() ? 1f : 0.06f;
            float previous = unfurled;
            // At 0.4 per second, going from fully open to 0.06 takes 0.94 / 0.4 = 2.35 s.
            unfurled = Mathf.MoveTowards(unfurled, target, Time.deltaTime * 0.4f);
            // Skip the transform writes once the furl has settled.
            for (int i = 0; i < sails.Length && previous != unfurled; i++)
            {
                if (!sails[i])
                    continue;

                Vector3 scale = originalScales[i];
                scale.y *= unfurled;
                sails[i].transform.localScale = scale;
                // Scaling Y about the pivot lowers the top by top × scale × (1 − furl), and this
                // shift cancels that. For example, top 2, scale 1 and furl 0.06 raises the sail by
                // 1.88.
                sails[i].transform.localPosition = originalPositions[i] + Vector3.up * sailTops[i] * originalScales[i].y * (1f - unfurled);
            }
            // Renderers are toggled only when the hide state changes.
            if (hide == hidden) return;
            foreach (Renderer render in sails)
            {
                if (render) render.enabled = !hide;
            }
            hidden = hide;
        }

        private void OnDisable()
        {
            if (sails == null) return;
            foreach (Renderer render in sails)
            {
                if (render) render.enabled = true;
            }
            hidden = false;
        }
    }
}
