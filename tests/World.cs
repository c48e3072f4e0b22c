/*
 * Sets up the shared test world. Under a lock and only once, it writes a German translation file
 * and a partial config, starts the plug-in, reads the private ServerSync field through reflection
 * and builds the game content. The remaining helpers spawn players with distinct IDs, capture
 * console output, and create prefabs under the plug-in's container. Test parallelisation is turned
 * off because all tests share this global state.
 */
using System;
using System.IO;
using System.Reflection;
using DrameVia.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrameVia.Tests;

// Starts the plug-in once per test run, as the loader does, with a user's setting and a second
// language in the config folder, then builds the example's game content.
public static class World
{
    private static readonly object Gate = new();
    private static bool started;
    /// <summary>
    /// IDs start at 100 and increase with each NewPlayer call, so no two spawned players share an
    /// ID.
    /// </summary>
    private static long nextPlayerId = 100;

    public static object ConfigSync { get; private set; }

    public static void Start()
    {
        lock (Gate)
        {
            if (started)
                return;
            // The flag is set before the setup work, so later calls return at once even if that
            // work throws.
            started = true;
            string config = BepInEx.Paths.ConfigPath;
            Directory.CreateDirectory(Path.Combine(config, "DrameVia-translation"));
            File.WriteAllText(Path.Combine(config, "DrameVia-translation", "German.json"), "{ \"tag_linked\": \"Verbunden\" }");
            File.WriteAllText(Path.Combine(config, Launch.PluginGUID + ".cfg"), "[Portal]\nMaxLinkDistance = 30\n");
            GameWorld.StartPlugin();
            // The field is read only after StartPlugin, which is what fills it.
            ConfigSync = typeof(Launch).Assembly.GetType("DrameVia.ServerSyncBridge")
                .GetField("sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            GameWorld.Build();
        }
    }

    public static Player NewPlayer()
    {
        Start();
        return GameWorld.SpawnPlayer(nextPlayerId++, Vector3.zero);
    }

    public static string Log(Action action)
    {
        TextWriter old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            // The finally block puts the console back even if the action throws; in that case the
            // exception propagates and the captured text is not returned.
            Console.SetOut(old);
        }
        return writer.ToString();
    }

    public static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        // Placing the object under the inactive container keeps it and the components added next
        // out of the active hierarchy, like the other prefabs.
        prefab.transform.parent = Launch.PrefabContainer.transform;
        foreach (Type type in components)
            prefab.AddComponent(type);
        return prefab;
    }
}
