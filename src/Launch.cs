/*
 * The BepInEx plugin entry point, whose Awake loads embedded dependencies, sets up server-synced
 * settings, loads translations, creates a hidden prefab container, loads assets and then applies
 * every Harmony patch in the assembly. The nested patches connect mod content to the game at fixed
 * points. The ObjectDB Awake and CopyOtherDB patches add items, status effects and recipes. The
 * ZNetScene Awake patch registers prefabs and, only on its first run, edits build pieces and,
 * except on a dedicated server, fixes materials. Other patches send mod audio to the game's mixer,
 * clear pending portal links for a dying or destroyed player, and follow power-jump removal with a
 * slow-fall effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DrameVia;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class Launch : BaseUnityPlugin
{
    [HarmonyPatch]
    private static class AudioMan_Initialize_Patch
    {
        /// <summary>
        /// Patches the first of Awake, Start and OnEnable that exists on AudioMan, and throws
        /// MissingMethodException instead of returning null when none does.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(AudioMan), "Awake")
                   ?? AccessTools.Method(typeof(AudioMan), "Start")
                   ?? AccessTools.Method(typeof(AudioMan), "OnEnable")
                   ?? throw new MissingMethodException(typeof(AudioMan).FullName, "Awake/Start/OnEnable");
        }

        /// <summary>
        /// Every AudioSource in the mod's prefab lists, including those on inactive children, gets
        /// the master mixer's output group; the lists must be filled already, which loadAssets does
        /// in Awake before patching.
        /// </summary>
        private static void Postfix(AudioMan __instance)
        {
            var prefabLists = new List<List<GameObject>>
            {
                modResourceLoader.itemPrefabs,
                modResourceLoader.buildPrefabs,
                modResourceLoader.monsterPrefabs,
                modResourceLoader.vfxPrefabs,
                modResourceLoader.vegetationPrefabs
            };
            foreach (var prefabs in prefabLists)
            foreach (var prefab in prefabs)
            foreach (var audioSource in prefab.GetComponentsInChildren<AudioSource>(true))
                audioSource.outputAudioMixerGroup = __instance.m_masterMixer.outputAudioMixerGroup;
        }
    }

    public const string PluginGUID = "brivovel.beldevio.DrameVia";
    public const string PluginName = "DrameVia";
    public const string PluginVersion = "1.0.1";
    /// <summary>
    /// Format "PrefabName:Amount" entries separated by commas; used before the setting is bound and
    /// whenever the configured recipe fails to parse.
    /// </summary>
    public const string DefaultPortalBuildRecipe = "Stone:10,Thunderstone:2,GreydwarfEye:4,Iron:2";

    public static GameObject RootObject;
    public static GameObject PrefabContainer;
    public static ConfigEntry<bool> LockConfiguration;
    public static ConfigEntry<float> MaxLinkDistance;
    public static ConfigEntry<string> PortalBuildRecipe;
    public static Vector2 sizeDelta;

    private readonly Harmony harmony = new(PluginGUID);
    public static ModResourceLoader modResourceLoader = new();
    public static DatabaseAddMethods databaseAddMethods = new();
    public static BuildPieceBuilder buildPieceBuilder = new();
    public static string projectName = "DrameVia";
    /// <summary>
    /// Set by the first ZNetScene Awake so that build pieces are edited only once while this stays
    /// true.
    /// </summary>
    public static bool hasSpawned = false;
    public static JsonLoader jsonLoader = new();
    public static RecipeFactory recipeFactory = new();
    public static bool addedWidth = false;

    /// <summary>
    /// Order matters: the dependencies are loaded and the config is bound before the steps that
    /// follow them, and PatchAll runs last, after the assets are loaded.
    /// </summary>
    private void Awake()
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        EmbeddedDependencyResolver.LoadLitJson(executingAssembly);
        var serverSync = EmbeddedDependencyResolver.LoadServerSync(executingAssembly);
        ServerSyncBridge.Initialize(serverSync, PluginGUID, PluginName, PluginVersion);
        BindConfiguration();
        jsonLoader.loadJson();
        createPrefabContainer();
        modResourceLoader.loadAssets();
        harmony.PatchAll();
    }

    private void BindConfiguration()
    {
        LockConfiguration = Config.Bind("Server", "LockConfiguration", true,
            "Lock synchronized DrameVia settings to the server/host values.");
        ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

        MaxLinkDistance = BindSyncedConfig("Portal", "MaxLinkDistance", 50f,
            "Maximum distance in meters between two Twin Stones when linking them.");
        PortalBuildRecipe = BindSyncedConfig("Portal", "BuildRecipe", DefaultPortalBuildRecipe,
            "Build cost for piece_obeliskPortal_bal. Format: PrefabName:Amount,PrefabName:Amount.");
        // Re-applies the portal cost whenever the value changes; before build pieces are set up,
        // the call returns without effect.
        PortalBuildRecipe.SettingChanged += (_, _) => buildPieceBuilder.ApplyPortalRecipeIfReady();
    }

    private ConfigEntry<T> BindSyncedConfig<T>(string group, string name, T value, string description)
    {
        var configEntry = Config.Bind(group, name, value, description);
        ServerSyncBridge.AddConfigEntry(configEntry);
        return configEntry;
    }

    /// <summary>
    /// The fallback is returned only while the setting has not been bound yet.
    /// </summary>
    public static float GetMaxLinkDistance(float fallback)
    {
        return MaxLinkDistance != null ? MaxLinkDistance.Value : fallback;
    }

    public static string GetPortalBuildRecipe()
    {
        return PortalBuildRecipe != null ? PortalBuildRecipe.Value : DefaultPortalBuildRecipe;
    }

    /// <summary>
    /// The container is inactive, so clones placed under it stay inactive in the scene even after
    /// SetActive(true) on themselves; DontDestroyOnLoad keeps the root across scene loads.
    /// </summary>
    public void createPrefabContainer()
    {
        RootObject = new GameObject("_ValheimReforgedRoot");
        DontDestroyOnLoad(RootObject);
        PrefabContainer = new GameObject("Prefabs");
        PrefabContainer.transform.parent = RootObject.transform;
        PrefabContainer.SetActive(false);
    }

    /// <summary>
    /// The clone is parented to the inactive container, renamed, given the source's materials and
    /// activated locally, but it stays inactive in the hierarchy.
    /// </summary>
    public static GameObject cloneMe(GameObject source, string name)
    {
        var gameObject = Instantiate(source, PrefabContainer.transform);
        gameObject.name = name;
        fixMaterials(gameObject, source);
        gameObject.SetActive(true);
        return gameObject;
    }

    /// <summary>
    /// Each source renderer's shared materials go to the first clone renderer whose GameObject has
    /// the same name; clone renderers with no matching name keep their own materials.
    /// </summary>
    public static GameObject fixMaterials(GameObject clone, GameObject source)
    {
        var sourcechildren = source.GetComponentsInChildren<MeshRenderer>();
        var clonechildren = clone.GetComponentsInChildren<MeshRenderer>();
        foreach (var sourcechild in sourcechildren)
        foreach (var clonechild in clonechildren)
            if (sourcechild.name == clonechild.name)
            {
                clonechild.materials = sourcechild.sharedMaterials;
                clonechild.sharedMaterials = sourcechild.sharedMaterials;
                break;
            }

        return clone;
    }

    /// <summary>
    /// Removes only this plugin's patches and resets the sync bridge.
    /// </summary>
    private void OnDestroy()
    {
        harmony.UnpatchSelf();
        ServerSyncBridge.Reset();
    }

    /// <summary>
    /// Both ObjectDB postfixes skip their work until ObjectDB has items and recipes and can return
    /// an "Amber" prefab.
    /// </summary>
    private static bool IsObjectDBValid()
    {
        return ObjectDB.instance != null && ObjectDB.instance.m_items.Count != 0 && ObjectDB.instance.m_recipes.Count != 0 && ObjectDB.instance.GetItemPrefab("Amber") != null;
    }

    [HarmonyPatch(typeof(ObjectDB))]
    [HarmonyPatch("CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Patch
    {
        /// <summary>
        /// Same steps as the Awake patch but without the sort: build-piece DB setup, recipe
        /// creation from ObjectDB items and mod item prefabs, then items, status effects and
        /// recipes are added in that order.
        /// </summary>
        public static void Postfix()
        {
            if (!IsObjectDBValid()) return;
            modResourceLoader.setupBuildPiecesListDB();
            modResourceLoader.recipes = recipeFactory.createRecipes(ObjectDB.instance.m_items, modResourceLoader.itemPrefabs);

            databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
            databaseAddMethods.AddStatuseffects(modResourceLoader.statusEffects);

            databaseAddMethods.AddRecipes(modResourceLoader.recipes);
        }
    }

    [HarmonyPatch(typeof(ObjectDB))]
    [HarmonyPatch("Awake")]
    public static class ObjectDB_Awake_Patch
    {
        public static void Postfix()
        {
            if (!IsObjectDBValid()) return;
            modResourceLoader.setupBuildPiecesListDB();
            modResourceLoader.recipes = recipeFactory.createRecipes(ObjectDB.instance.m_items, modResourceLoader.itemPrefabs);

            databaseAddMethods.AddItems(modResourceLoader.itemPrefabs);
            databaseAddMethods.AddStatuseffects(modResourceLoader.statusEffects);

            databaseAddMethods.AddRecipes(modResourceLoader.recipes);

            // Sorts the whole recipe list, game recipes included, by item name.
            ObjectDB.instance.m_recipes.Sort(SortByItemName);
        }

        /// <summary>
        /// Recipes without an item sort first: a null item compared with "Sword" gives -1, and two
        /// null items give 0.
        /// </summary>
        private static int SortByItemName(Recipe p1, Recipe p2)
        {
            if (p1.m_item == null) return p2.m_item == null ? 0 : -1;
            if (p2.m_item == null) return 1;
            return p1.m_item.name.CompareTo(p2.m_item.name);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// As a prefix, this adds the mod prefabs before the original Awake runs. Prefabs are added
        /// on every call, while the build-piece edit and material fix happen only on the first, and
        /// the material fix is skipped on a dedicated server.
        /// </summary>
        public static void Prefix(ZNetScene __instance)
        {
            if (__instance == null)
            {
                Debug.LogWarning(projectName + ": No ZnetScene found");
                return;
            }

            modResourceLoader.AddPrefabsToZnetScene(__instance);

            if (hasSpawned) return;
            buildPieceBuilder.SetupBuildPieces(__instance.m_prefabs);
            hasSpawned = true;
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
                return;
            ShaderReplacment.runMaterialFix();
        }
    }

    [HarmonyPatch]
    public static class PortalPatches
    {
        /// <summary>
        /// A death clears the player's pending portal link with true, and a destroyed player clears
        /// it with false.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        private static void Player_OnDeath_Prefix(Player __instance)
        {
            if (__instance == null)
            {
                return;
            }

            BrivovelPortalPairPiece.ClearPendingForPlayer(__instance, true);
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Player_OnDestroy_Prefix(Player __instance)
        {
            if (__instance == null)
            {
                return;
            }

            BrivovelPortalPairPiece.ClearPendingForPlayer(__instance, false);
        }
    }

    /// <summary>
    ///     When SE_PowerJump_bal is removed from a living local player, SE_PowerJumpSlowFall_bal is added.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), typeof(int), typeof(bool))]
    public static class SEMan_RemoveStatusEffect_PowerJumpToSlowFall
    {
        /// <summary>
        /// Stable hashes of the effect names, compared with the nameHash argument that
        /// RemoveStatusEffect receives.
        /// </summary>
        private static readonly int PowerJumpHash = "SE_PowerJump_bal".GetStableHashCode();
        private static readonly int SlowFallHash = "SE_PowerJumpSlowFall_bal".GetStableHashCode();

        /// <summary>
        /// Runs before the removal and adds the slow-fall effect only when power jump is the effect
        /// being removed and its owner is a living player that is owned locally. Exceptions are
        /// logged rather than rethrown.
        /// </summary>
        private static void Prefix(SEMan __instance, int nameHash, bool quiet)
        {
            try
            {
                if (nameHash != PowerJumpHash) return;
                var owner = __instance.m_character;
                if (owner == null) return;
                if (!owner.IsPlayer()) return;
                if (!owner.IsOwner()) return;
                if (owner.IsDead()) return;

                __instance.AddStatusEffect(SlowFallHash, true, 0, 0f, -1);
            }
            catch (Exception ex)
            {
                Debug.LogError("[DrameVia] Failed PowerJump -> SlowFall handoff: " + ex);
            }
        }
    }
}
