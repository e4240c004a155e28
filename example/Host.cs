// The host's part, as the game and BepInEx do it: loads the plugins, starts a world and runs its
// frames on the stand-ins under stubs/.
using UnityEngine;
using ValheimRAFT;

public static class Host
{
    /// <summary>Loads the RAFT mod and then Royal Fleet, as BepInEx does: components on one kept object.</summary>
    public static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ValheimRaftPlugin>();
        manager.AddComponent<RoyalFleet>();
    }

    /// <summary>Starts a world (or loads it again): the scene's managers, the sea floor, and the local player.</summary>
    public static Player LoadWorld()
    {
        Engine.UnloadScene();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("Main Camera").AddComponent<GameCamera>();
        var seaFloor = new GameObject("Terrain");
        seaFloor.layer = LayerMask.NameToLayer("terrain");
        seaFloor.transform.position = new Vector3(0f, -30f, 0f);
        seaFloor.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
        seaFloor.AddComponent<Heightmap>();
        var player = new GameObject("Player");
        player.AddComponent<Rigidbody>();
        Player.m_localPlayer = player.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    public static GameObject Place(string prefab, Vector3 position)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
    }

    public static void RunFrames(float seconds, float frame = 0.05f)
    {
        for (float time = 0f; time < seconds; time += frame) Engine.RunFrame(frame);
    }
}
