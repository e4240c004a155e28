// Stand-in for the game's characters and the local player (Character, Humanoid, Player,
// MessageHud): look direction, messages, shelter, what the player steers, and the build tools'
// placement ray, ghost and placing, each as plainly as the plugin's patches need.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f;
    float m_maxAirAltitude;
    float m_fallTimer;
    Vector3 m_lookDir = Vector3.forward;

    protected virtual void Awake() => s_characters.Add(this);
    void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 0.9f;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    enum PlacementStatus { Valid, Invalid }

    public static Player m_localPlayer;
    float m_maxPlaceDistance = 8f;
    int m_placeRayMask;
    GameObject m_placementGhost;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    Piece m_selectedPiece;
    IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    void Update()
    {
        if (this == m_localPlayer) UpdatePlacementGhost(false);
    }

    public long GetPlayerID() => ZDOMan.GetSessionID();
    public Piece GetSelectedPiece() => m_selectedPiece;
    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;
    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_doodadController?.GetControlledComponent() as Ship;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl() => m_doodadController = null;

    /// <summary>Movement input, handed to what the player steers.</summary>
    public void SetControls(Vector3 moveDir) => m_doodadController?.ApplyControlls(moveDir);

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);

    public bool InShelter()
    {
        Cover.GetCoverForPoint(GetCenterPoint(), out float cover, out bool underRoof);
        return underRoof && cover >= 0.8f;
    }

    /// <summary>Casts 50 m from the camera; a hit on a body with a Rigidbody, or out of reach, is no hit.</summary>
    bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap,
                      out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (!GameCamera.instance) return false;
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, m_placeRayMask,
                             QueryTriggerInteraction.Ignore)
            || hit.collider.attachedRigidbody
            || Vector3.Distance(transform.position + Vector3.up * 1.6f, hit.point) > m_maxPlaceDistance) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    /// <summary>Makes and moves the selected piece's ghost; a ground piece over no terrain is invalid.</summary>
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_selectedPiece)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (!m_placementGhost || m_placementGhost.name != m_selectedPiece.name)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(m_selectedPiece.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = m_selectedPiece.name;
            foreach (var collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }
        if (PieceRayTest(out var point, out _, out _, out var heightmap, out _, m_selectedPiece.m_waterPiece))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            m_placementStatus = m_selectedPiece.m_groundPiece && !heightmap ? PlacementStatus.Invalid : PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    void SetPlacementGhostValid(bool valid) => m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(!valid);

    /// <summary>Places the selected piece where a valid ghost stands.</summary>
    public GameObject PlacePiece()
    {
        if (!m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid) return null;
        var placed = Instantiate(m_selectedPiece.gameObject, m_placementGhost.transform.position,
                                 m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return placed;
    }
}

public static class MessageHud
{
    public enum MessageType { Center = 2 }

    /// <summary>Every message shown, oldest first.</summary>
    public static readonly List<string> s_shown = new List<string>();

    /// <summary>
    /// Only records the text and writes it to the console; nothing appears on a screen as it does
    /// in the game.
    /// </summary>
    public static void ShowMessage(MessageType type, string text)
    {
        s_shown.Add(text);
        System.Console.WriteLine("[Message " + type + "] " + text);
    }
}
