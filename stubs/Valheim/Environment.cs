// Stand-in for the game's camera, weather and cover (GameCamera, EnvMan, EnvSetup, Cover): the
// camera follows the local player, the current environment's weather particles are switched on,
// and cover is measured by rays towards the sky.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate() => UpdateCamera(Time.deltaTime);

    /// <summary>Sits m_distance behind the player's eyes, looking where the player looks.</summary>
    void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var look = player.GetLookDir();
        transform.SetPositionAndRotation(player.transform.position + Vector3.up * 1.6f - look * m_distance,
                                         Quaternion.LookRotation(look));
    }
}

public class EnvSetup
{
    public bool m_isWet;
    public GameObject[] m_psystems;
    public bool m_psystemsOutsideOnly;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv;
    GameObject[] m_currentPSystems;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (m_currentEnv != null) SetEnv(m_currentEnv, Time.deltaTime);
    }

    /// <summary>On a change of weather the old particle roots go off and the new ones come on;
    /// outside-only ones follow the player's shelter on every call, silent while in shelter.</summary>
    void SetEnv(EnvSetup env, float dt)
    {
        var player = Player.m_localPlayer;
        if (ReferenceEquals(m_currentPSystems, env.m_psystems))
        {
            if (m_currentPSystems != null && env.m_psystemsOutsideOnly && player)
                SetParticleArrayEnabled(m_currentPSystems, !player.InShelter());
            return;
        }
        if (m_currentPSystems != null)
            foreach (var root in m_currentPSystems) if (root) root.SetActive(false);
        m_currentPSystems = env.m_psystems;
        if (m_currentPSystems == null) return;
        foreach (var root in m_currentPSystems) if (root) root.SetActive(true);
        SetParticleArrayEnabled(m_currentPSystems, !env.m_psystemsOutsideOnly || !player || !player.InShelter());
    }

    void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (var root in psystems)
        {
            if (!root) continue;
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = system.emission;
                emission.enabled = enabled;
            }
        }
    }
}

public static class Cover
{
    static readonly Vector3[] s_rays = SkyRays();
    static int s_rayMask;

    /// <summary>Cover is the share of rays towards the sky that meet something within 30 m; under
    /// roof means the ray straight up does.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        int hits = 0;
        foreach (var ray in s_rays)
            if (Physics.Raycast(startPos + ray * offset, ray, out _, 30f, s_rayMask, QueryTriggerInteraction.Ignore)) hits++;
        coverPercentage = hits / (float)s_rays.Length;
        underRoof = Physics.Raycast(startPos, Vector3.up, out _, 30f, s_rayMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Straight up, then eight rays each at 60 and at 30 degrees above the horizon.</summary>
    static Vector3[] SkyRays()
    {
        var rays = new Vector3[17];
        rays[0] = Vector3.up;
        for (int i = 0; i < 16; i++)
            rays[i + 1] = Quaternion.Euler(i < 8 ? -60f : -30f, i * 45f, 0f) * Vector3.forward;
        return rays;
    }
}
