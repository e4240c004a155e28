// The plugin keeps static state and patches once per process, so every test shares one boot of the
// host's part; the console, where the plugin logs, is captured.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    static readonly StringWriter log = new StringWriter();
    static bool booted;

    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Console.SetOut(log);
        Host.LoadPlugins();
    }

    /// <summary>A world of its own: no saved objects, a new scene, one frame run.</summary>
    public static Player NewWorld()
    {
        Boot();
        ZDOMan.instance = new ZDOMan();
        MessageHud.s_shown.Clear();
        var player = Host.LoadWorld();
        Engine.RunFrame(0.05f);
        return player;
    }

    public static int Mark => log.GetStringBuilder().Length;
    public static string LogSince(int mark) => log.GetStringBuilder().ToString(mark, Mark - mark);

    public static T Get<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);
    public static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);
    public static T GetStatic<T>(string field) => (T)AccessTools.Field(typeof(RoyalFleet), field).GetValue(null);
    public static void SetStatic(string field, object value) => AccessTools.Field(typeof(RoyalFleet), field).SetValue(null, value);
    public static object Call(object target, string method, params object[] args) =>
        AccessTools.Method(target.GetType(), method).Invoke(target, args);

    public static readonly string Bin = Path.Combine(Path.GetDirectoryName(typeof(RoyalFleet).Assembly.Location), "ValmodShip.bin");
    public static readonly string Json = Bin.Replace("ValmodShip.bin", "ValmodCollision.json");
    public static Transform Storage => GetStatic<GameObject>("storage").transform;

    // Builds the named stored prefabs again on a new world from the given model, with a layout that matches it or none,
    // checks the log, then puts back the files, the stored prefabs and the cached asset.
    public static void Rebuild(string[] names, Action<string> check, byte[] bin = null, bool layout = true, bool keepAsset = false)
    {
        NewWorld();
        var stored = names.Select(name => Storage.Find(name).gameObject).ToArray();
        var (asset, shipped, json) = (GetStatic<object>("cachedValmodAsset"), File.ReadAllBytes(Bin), File.ReadAllText(Json));
        try
        {
            foreach (var prefab in stored) prefab.name += " (kept)";
            if (!keepAsset) SetStatic("cachedValmodAsset", null);
            File.WriteAllBytes(Bin, bin ?? shipped);
            File.WriteAllText(Json, json.Replace(Sha(shipped), Sha(bin ?? shipped)));
            if (!layout) File.Delete(Json);
            int mark = Mark;
            NewWorld();
            check(LogSince(mark));
        }
        finally
        {
            File.WriteAllBytes(Bin, shipped);
            File.WriteAllText(Json, json);
            foreach (var name in names) if (Storage.Find(name) is { } built) UnityEngine.Object.Destroy(built.gameObject);
            Engine.FlushDestroyed();
            foreach (var prefab in stored) prefab.name = prefab.name.Replace(" (kept)", "");
            SetStatic("cachedValmodAsset", asset);
            NewWorld();
        }
    }

    static string Sha(byte[] file) => Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();

    public static GameObject Child(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
}
