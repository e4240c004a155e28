// Stand-in for the game's build pieces, ships and ladders (Piece, WearNTear, Heightmap, Ship,
// ShipControlls, IDoodadController, Ladder) and for the vanilla prefabs that the plugin looks up,
// each holding what the plugin reads and sets and doing its part plainly.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_waterPiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_noClipping;
    public bool m_canRotate = true;
    ZNetView m_nview;
    bool m_invalidPlacementHighlight;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public bool IsPlacementHighlightedInvalid() => m_invalidPlacementHighlight;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_supports = true;
    public bool m_burnable = true;

    /// <summary>
    /// Health lives only in this field and can drop below zero; nothing is destroyed at zero,
    /// unlike the game, where the piece breaks.
    /// </summary>
    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f || m_health <= 0f) return false;
        m_health -= damage;
        return true;
    }
}

/// <summary>Marks terrain: the placement ray reports it for ground pieces.</summary>
public class Heightmap : MonoBehaviour
{
}

public interface IDoodadController
{
    Component GetControlledComponent();
    void ApplyControlls(Vector3 moveDir);
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    static readonly Speed[] Steps = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    public BoxCollider m_floatCollider;
    public float m_force = 0.5f;
    public Transform m_controlGuiPos;
    public ShipControlls m_shipControlls;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    Speed m_speed = Speed.Stop;

    public bool IsSailUp() => m_speed == Speed.Half || m_speed == Speed.Full;

    /// <summary>Forward raises the sail a step (Back, Stop, Slow, Half, Full), backward lowers it.</summary>
    public void ApplyControlls(Vector3 moveDir)
    {
        int step = moveDir.z > 0.5f ? 1 : moveDir.z < -0.5f ? -1 : 0;
        m_speed = Steps[Mathf.Clamp(System.Array.IndexOf(Steps, m_speed) + step, 0, Steps.Length - 1)];
    }
}

public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Transform m_attachPoint;
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public string m_hoverText = "";

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player)
            || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        player.StartDoodadControl(this);
        return true;
    }

    public Component GetControlledComponent() => m_ship;

    public void ApplyControlls(Vector3 moveDir)
    {
        if (m_ship) m_ship.ApplyControlls(moveDir);
    }
}

public class Ladder : MonoBehaviour
{
    public string m_name = "Ladder";
    public Transform m_targetPos;
    public float m_useDistance = 2f;
    public float m_hoverOffset;

    /// <summary>Moves the character to the target, facing its way, when it stands within reach.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPos
            || Vector3.Distance(character.transform.position, transform.position) > m_useDistance) return false;
        character.transform.SetPositionAndRotation(m_targetPos.position, m_targetPos.rotation);
        character.SetLookDir(m_targetPos.forward);
        return true;
    }
}

/// <summary>The vanilla prefabs that ZNetScene holds: the Ashlands longship and a workbench.</summary>
static class VanillaPrefabs
{
    internal static GameObject Drakkar(Transform assets)
    {
        var ship = Part("VikingShip_Ashlands", assets, Vector3.zero);
        ship.layer = LayerMask.NameToLayer("vehicle");
        var body = ship.AddComponent<Rigidbody>();
        body.mass = 1000f;
        body.centerOfMass = new Vector3(0f, -0.6f, 0f);
        body.inertiaTensor = new Vector3(24000f, 30000f, 6000f);
        body.maxAngularVelocity = 2f;
        body.angularDamping = 0.1f;
        body.linearDamping = 0.05f;
        ship.AddComponent<ZNetView>();
        ship.AddComponent<Piece>().m_name = "Drakkar";
        ship.AddComponent<WearNTear>().m_health = 1000f;
        var visual = Part("visual", ship.transform, Vector3.up);
        visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        Part("hull", ship.transform, Vector3.up).AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 24f);
        var onboard = Part("OnboardTrigger", ship.transform, Vector3.up * 2f).AddComponent<BoxCollider>();
        onboard.isTrigger = true;
        onboard.size = new Vector3(6f, 4f, 24f);
        var controls = Part("controls", ship.transform, new Vector3(0f, 1.5f, -9f)).AddComponent<ShipControlls>();
        controls.gameObject.AddComponent<BoxCollider>();
        controls.m_attachPoint = Part("attachpoint", controls.transform, Vector3.back).transform;
        controls.m_maxUseRange = 4f;
        controls.m_hoverText = "Rudder";
        var component = ship.AddComponent<Ship>();
        component.m_floatCollider = Part("FloatCollider", ship.transform, Vector3.zero).AddComponent<BoxCollider>();
        component.m_floatCollider.size = new Vector3(6f, 1f, 22f);
        component.m_controlGuiPos = Part("ControlGui", ship.transform, new Vector3(0f, 3f, -9f)).transform;
        component.m_shipControlls = controls;
        controls.m_ship = component;
        return ship;
    }

    internal static GameObject Workbench(Transform assets)
    {
        var bench = Part("piece_workbench", assets, Vector3.zero);
        bench.layer = LayerMask.NameToLayer("piece");
        bench.AddComponent<ZNetView>();
        var piece = bench.AddComponent<Piece>();
        piece.m_name = "Workbench";
        piece.m_groundPiece = true;
        bench.AddComponent<WearNTear>();
        var collider = bench.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.5f, 0f);
        collider.size = new Vector3(2f, 1f, 1f);
        bench.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return bench;
    }

    static GameObject Part(string name, Transform parent, Vector3 position)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        return part;
    }
}
