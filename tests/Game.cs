// The plugin keeps static state and patches once per process, so every test shares one boot of the
// host's part; the console, where the plugin logs, is captured.
using System;
using System.IO;
using System.Linq;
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

    public static GameObject Child(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
}
