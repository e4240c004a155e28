/*
 * Finds the child sail meshes once and then, each frame, hides them while the local player is
 * steering this vehicle's wheel. It also stretches them vertically to match the vehicle's speed
 * setting. Start records each sail's original transform and mesh top. LateUpdate finds the parent
 * pieces controller lazily, then drives visibility and furling from its movement controller.
 */
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.Propulsion.Rudder;

public sealed class ValmodRaftVisuals : MonoBehaviour
{
    private Sail[] sails;
    private VehiclePiecesController pieces;
    /// <summary>
    /// retry is the number of seconds until the next parent lookup; unfurled is the current sail
    /// fraction, where 1 means fully open.
    /// </summary>
    private float retry, unfurled = 1f;
    private bool hidden;

    private void Start()
    {
        var list = new System.Collections.Generic.List<Sail>();
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
        {
            if (!r.name.StartsWith("sail_", System.StringComparison.OrdinalIgnoreCase)) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh) continue;
            list.Add(new Sail
            {
                Renderer = r,
                Transform = r.transform,
                Position = r.transform.localPosition,
                Scale = r.transform.localScale,
                Top = mf.sharedMesh.bounds.max.y
            });
            r.enabled = true;
        }
        sails = list.ToArray();
    }

    private void LateUpdate()
    {
        if (!pieces)
        {
            // It starts at zero, so the first frame searches at once; after a miss it waits one
            // second before searching again.
            retry -= Time.deltaTime;
            if (retry > 0f) return;
            retry = 1f;
            pieces = GetComponentInParent<VehiclePiecesController>();
            if (!pieces) return;
        }
        var movement = pieces.MovementController;
        if (!movement || sails == null) return;

        var wheel = Player.m_localPlayer ? Player.m_localPlayer.GetDoodadController() as SteeringWheelComponent : null;
        bool steering = wheel && wheel.Controls == movement;
        // Renderers are only touched when the steering state changes.
        if (steering != hidden)
        {
            foreach (var s in sails) if (s.Renderer) s.Renderer.enabled = !steering;
            hidden = steering;
        }

        float target = movement.GetSpeedSetting() == Ship.Speed.Full ? 1f : movement.GetSpeedSetting() == Ship.Speed.Half ? .5f : .06f;
        // At 0.4 per second, furling from Full (1) to the slow setting (0.06) takes about 2.35
        // seconds.
        var next = Mathf.MoveTowards(unfurled, target, Time.deltaTime * .4f);
        if (next == unfurled) return;
        unfurled = next;
        foreach (var s in sails)
        {
            if (!s.Transform) continue;
            var scale = s.Scale;
            scale.y *= unfurled;
            s.Transform.localScale = scale;
            // The upward shift is Top × Scale.y × (1 − unfurled), which keeps an unrotated sail's
            // top edge fixed while its bottom rises.
            s.Transform.localPosition = s.Position + Vector3.up * s.Top * s.Scale.y * (1f - unfurled);
        }
    }

    private void OnDisable()
    {
        // This makes the sails visible again when the component is disabled.
        if (sails != null)
            foreach (var s in sails) if (s.Renderer) s.Renderer.enabled = true;
        hidden = false;
    }

    private sealed class Sail
    {
        public Renderer Renderer;
        public Transform Transform;
        public Vector3 Position, Scale;
        public float Top;
    }
}
