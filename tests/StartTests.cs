/*
 * Checks what the plug-in's startup leaves in place: dependencies loaded from memory, settings and
 * their config file, translations, the asset bundle and the Harmony patches. It also checks that
 * destroying the plug-in removes those patches and clears the sync field, and that the ServerSync
 * object carries the plug-in's identity and synchronised entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DrameVia.Example;
using HarmonyLib;
using Xunit;

namespace DrameVia.Tests;

public class StartTests
{
    /// <summary>
    /// The game methods expected to carry this plug-in's patches; the start test and the stop test
    /// both check every one of them.
    /// </summary>
    private static readonly MethodBase[] Patched =
    {
        AccessTools.Method(typeof(ObjectDB), "Awake"), AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"),
        AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(AudioMan), "Awake"),
        AccessTools.Method(typeof(Player), "OnDeath"), AccessTools.Method(typeof(Player), "OnDestroy"),
        AccessTools.Method(typeof(SEMan), "RemoveStatusEffect"), AccessTools.Method(typeof(FejdStartup), "SetupGui"),
        AccessTools.Method(typeof(Localization), "SetupLanguage"), AccessTools.Method(typeof(Localization), "LoadCSV")
    };

    /// <summary>
    /// GetPatchInfo gives null for a method with no patches, so "?." and "== true" turn that case
    /// into false. The owner check counts only patches made under this plug-in's ID.
    /// </summary>
    private static bool IsPatched(MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.Contains(Launch.PluginGUID) == true;

    [Fact]
    public void Start_LoadsDependenciesSettingsBundleAndPatches()
    {
        World.Start();
        foreach (string name in new[] { "LitJson2", "ServerSync" })
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == name && a.Location == "");
        Assert.True(Launch.LockConfiguration.Value);
        Assert.Equal(30f, Launch.MaxLinkDistance.Value);
        // World.Start wrote only MaxLinkDistance, so this value and the lock come from their
        // defaults.
        Assert.Equal(Launch.DefaultPortalBuildRecipe, Launch.PortalBuildRecipe.Value);
        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "brivovel.beldevio.DrameVia.cfg"));
        // The file shows entries that were never written by World.Start, so startup saved the
        // defaults back into it.
        Assert.Contains("LockConfiguration = True", cfg);
        Assert.Contains("MaxLinkDistance = 30", cfg);
        Assert.Contains("BuildRecipe = " + Launch.DefaultPortalBuildRecipe, cfg);
        Assert.Contains("English", BrivovelTranslator.translations.Keys);
        // Prefabs parked under an inactive container do not run as live scene objects.
        Assert.False(Launch.PrefabContainer.activeInHierarchy);
        Assert.NotNull(Launch.modResourceLoader.assetBundle);
        Assert.Contains(Launch.modResourceLoader.buildPrefabs, p => p.name == "piece_obeliskPortal_bal");
        Assert.All(Patched, m => Assert.True(IsPatched(m), m.Name));
    }

    [Fact]
    public void Stop_RemovesPatchesAndResetsBridge()
    {
        World.Start();
        UnityEngine.Object.Destroy(GameWorld.Plugin);
        try
        {
            Assert.All(Patched, m => Assert.False(IsPatched(m), m.Name));
            var sync = typeof(Launch).Assembly.GetType("DrameVia.ServerSyncBridge").GetField("sync", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Null(sync.GetValue(null));
        }
        finally
        {
            // World.Start will not run again, so the patches are put back for the tests that
            // follow.
            new Harmony(Launch.PluginGUID).PatchAll(typeof(Launch).Assembly);
        }
    }

    [Fact]
    public void ServerSync_HoldsLockAndSynchronisedPortalSettings()
    {
        World.Start();
        // ConfigSync is typed object, so dynamic resolves its members by name at run time.
        dynamic sync = World.ConfigSync;
        Assert.Equal(Launch.PluginGUID, (string)sync.Name);
        Assert.Equal(Launch.PluginName, (string)sync.DisplayName);
        Assert.Equal(Launch.PluginVersion, (string)sync.CurrentVersion);
        Assert.Equal(Launch.PluginVersion, (string)sync.MinimumRequiredVersion);
        Assert.Same(Launch.LockConfiguration, (object)sync.LockingConfigEntry);
        var entries = ((System.Collections.IEnumerable)sync.Entries).Cast<dynamic>().ToList();
        // The lock is the locking entry and is not in this list, which holds just these two
        // settings in this order.
        Assert.Equal(new object[] { Launch.MaxLinkDistance, Launch.PortalBuildRecipe }, entries.Select(e => (object)e.SourceConfig));
        Assert.All(entries, e => Assert.True((bool)e.SynchronizedConfig));
    }
}
