// Stand-in for the RAFT vehicle mod's vehicles: the manager that builds a placed vehicle's
// controllers, the pieces controller that adds, weighs and bounds its pieces and saves its hull,
// the movement controller's per-frame steering, and the steering wheel the player holds.
using System.Collections.Generic;
using UnityEngine;
using ValheimVehicles.Controllers;
using ValheimVehicles.SharedScripts;

namespace ValheimVehicles.SharedScripts
{
    public static class PrefabNames
    {
        public const string WaterVehicleShip = "ValheimVehicles_WaterVehicleShip";
        public const string ShipHullCenterWoodPrefabName = "ValheimVehicles_ShipHullCenter_Wood";
        public const string Tier4RaftMastName = "ValheimVehicles_Mast_Tier4";
        public const string ShipSteeringWheel = "ValheimVehicles_ShipSteeringWheel";
    }

    public enum AnchorState { Idle, Lowered, Reeling, Recovered }

    public class ConvexHullAPI : MonoBehaviour
    {
        /// <summary>Hands the points to a convex mesh collider, which takes their hull.</summary>
        public void GenerateConvexHullMesh(List<Vector3> points, Transform parentTransform)
        {
            var hull = parentTransform.Find("ConvexHull");
            if (!hull)
            {
                hull = new GameObject("ConvexHull").transform;
                hull.SetParent(parentTransform, false);
                hull.gameObject.AddComponent<MeshCollider>().convex = true;
            }
            var mesh = new Mesh { name = "Vehicle convex hull" };
            mesh.SetVertices(points);
            hull.GetComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}

namespace ValheimVehicles.Components
{
    public class VehicleManager : MonoBehaviour
    {
        public ZNetView m_nview;
        public bool IsInitialized { get; private set; }
        public VehiclePiecesController PiecesController { get; private set; }
        public VehicleMovementController MovementController { get; private set; }
        public VehicleConfigSync VehicleConfigSync { get; private set; }

        public string VehicleName
        {
            get => m_nview.GetZDO().GetString("vehicle_name");
            set => m_nview.GetZDO().Set("vehicle_name", value);
        }

        void Awake() => m_nview = GetComponent<ZNetView>();

        /// <summary>Only a placed vehicle, one with network state, builds its controllers.</summary>
        void Start()
        {
            if (!m_nview || !m_nview.IsValid()) return;
            MovementController = gameObject.AddComponent<VehicleMovementController>();
            MovementController.Manager = this;
            MovementController.m_body = GetComponent<Rigidbody>();
            var pieces = new GameObject("VehiclePieces");
            pieces.transform.SetParent(transform, false);
            pieces.AddComponent<ConvexHullAPI>();
            PiecesController = pieces.AddComponent<VehiclePiecesController>();
            PiecesController.Manager = this;
            PiecesController.MovementController = MovementController;
            VehicleConfigSync = gameObject.AddComponent<VehicleConfigSync>();
            IsInitialized = true;
        }
    }

    public class VehicleConfigSync : MonoBehaviour
    {
        public void Request_SyncFloatationMode(bool useFixedHeight, float height)
        {
            var zdo = GetComponent<ZNetView>().GetZDO();
            zdo.Set("vehicle_flotation_fixed", useFixedHeight);
            zdo.Set("vehicle_flotation_height", height);
        }
    }
}

namespace ValheimVehicles.Controllers
{
    public class VehiclePiecesController : MonoBehaviour
    {
        public ValheimVehicles.Components.VehicleManager Manager;
        public VehicleMovementController MovementController;
        public List<ZNetView> m_pieces = new List<ZNetView>();
        public float m_totalMass;
        /// <summary>Cleared when the sails change; the propulsion reads the sails again then.</summary>
        public bool m_sailCacheValid;

        public void AddNewPiece(ZNetView netView)
        {
            netView.transform.SetParent(transform, true);
            m_pieces.Add(netView);
            var piece = netView.GetComponent<Piece>();
            if (piece) m_totalMass += ComputePieceWeight(piece);
            var wheel = netView.GetComponent<ValheimVehicles.Propulsion.Rudder.SteeringWheelComponent>();
            if (wheel) wheel.Controls = MovementController;
        }

        /// <summary>500 kg for each cubic metre of the piece's boxes, at least 500 kg.</summary>
        public float ComputePieceWeight(Piece piece)
        {
            float volume = 0f;
            foreach (var box in piece.GetComponentsInChildren<BoxCollider>(true))
                volume += Mathf.Abs(box.size.x * box.size.y * box.size.z);
            return Mathf.Max(1f, volume) * 500f;
        }

        public void ResetSailCachedValues() => m_sailCacheValid = false;

        /// <summary>Takes the corners and vertices of the pieces' enabled colliders as the hull's points.</summary>
        public void ForceRebuildBounds()
        {
            var points = new List<Vector3>();
            foreach (var view in m_pieces)
            {
                if (!view) continue;
                foreach (var collider in view.GetComponentsInChildren<Collider>())
                {
                    if (!collider.enabled) continue;
                    if (collider is BoxCollider box)
                        for (int corner = 0; corner < 8; corner++)
                            points.Add(Local(box.transform, box.center + Vector3.Scale(box.size * 0.5f, new Vector3(
                                (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f))));
                    else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh)
                        foreach (var vertex in meshCollider.sharedMesh.vertices) points.Add(Local(meshCollider.transform, vertex));
                }
            }
            GetComponent<ConvexHullAPI>().GenerateConvexHullMesh(points, transform);
            SaveConvexHullColliderZdoData();
        }

        Vector3 Local(Transform source, Vector3 point) => transform.InverseTransformPoint(source.TransformPoint(point));

        void SaveConvexHullColliderZdoData() => Manager.m_nview.GetZDO().Set("vehicle_hull_revision", GetHullRevision() + 1);

        public int GetHullRevision() => Manager.m_nview.GetZDO().GetInt("vehicle_hull_revision");
    }

    public class VehicleMovementController : MonoBehaviour
    {
        static readonly Ship.Speed[] Steps = { Ship.Speed.Back, Ship.Speed.Stop, Ship.Speed.Slow, Ship.Speed.Half, Ship.Speed.Full };
        public ValheimVehicles.Components.VehicleManager Manager;
        public Rigidbody m_body;
        public float m_stearForce = 1f;
        public float m_rudderSpeed = 1f;
        float m_rudderValue;
        float m_rudderTarget;
        float YawAccelPerError = 2f;
        Ship.Speed m_speed = Ship.Speed.Stop;

        void Update()
        {
            UpdateWaterStats();
            UpdateShipWheelTurningSpeed();
            m_rudderValue = Mathf.MoveTowards(m_rudderValue, m_rudderTarget, m_rudderSpeed * Time.deltaTime);
            ApplyRudderRotationForce();
        }

        /// <summary>Afloat, the rudder has its full steering force.</summary>
        public void UpdateWaterStats() => m_stearForce = 1f;

        /// <summary>The wheel turns half as fast under full sail.</summary>
        public void UpdateShipWheelTurningSpeed() => m_rudderSpeed = m_speed == Ship.Speed.Full ? 0.5f : 1f;

        /// <summary>Accelerates the yaw towards the rudder's rate, within the body's angular limit, and turns the vehicle.</summary>
        public void ApplyRudderRotationForce()
        {
            var velocity = m_body.angularVelocity;
            velocity.y += (m_rudderValue * m_stearForce - velocity.y) * YawAccelPerError * Time.deltaTime;
            velocity.y = Mathf.Clamp(velocity.y, -m_body.maxAngularVelocity, m_body.maxAngularVelocity);
            m_body.angularVelocity = velocity;
            transform.rotation = Quaternion.Euler(0f, velocity.y * Time.deltaTime * Mathf.Rad2Deg, 0f) * transform.rotation;
        }

        public Ship.Speed GetSpeedSetting() => m_speed;

        /// <summary>The wheel's input: forward and backward step the sails, sideways sets the rudder.</summary>
        public void ApplyControls(Vector3 moveDir)
        {
            int step = moveDir.z > 0.5f ? 1 : moveDir.z < -0.5f ? -1 : 0;
            m_speed = Steps[Mathf.Clamp(System.Array.IndexOf(Steps, m_speed) + step, 0, Steps.Length - 1)];
            m_rudderTarget = Mathf.Clamp(moveDir.x, -1f, 1f);
        }

        public void SendSetAnchor(AnchorState state) => Manager.m_nview.GetZDO().Set("vehicle_anchor_state", (int)state);
    }
}

namespace ValheimVehicles.Propulsion.Rudder
{
    public class SteeringWheelComponent : MonoBehaviour, IDoodadController
    {
        public VehicleMovementController Controls;

        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            if (repeat || !Controls || !(character is Player player)) return false;
            player.StartDoodadControl(this);
            return true;
        }

        public Component GetControlledComponent() => Controls;

        public void ApplyControlls(Vector3 moveDir)
        {
            if (Controls) Controls.ApplyControls(moveDir);
        }
    }
}
