// The host's part: loads the plug-in as the loader does, then builds and wakes the game content that
// the plug-in looks up, as the game does on the stand-ins in stubs/.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace DrameVia.Example;

/// <summary>
/// Program calls StartPlugin, then Build, then the other methods. PlaceStone needs
/// ZNetScene.instance, which exists only once Build has woken the scene.
/// </summary>
public static class GameWorld
{
    /// <summary>
    /// Each name becomes an item prefab whose shared name is "$item_" plus the lowercased name. For
    /// example, "GreydwarfEye" gives "$item_greydwarfeye".
    /// </summary>
    private static readonly string[] Items = { "Amber", "Wood", "Stone", "Thunderstone", "GreydwarfEye", "Iron" };
    /// <summary>
    /// Parent of every prefab. It is made inactive before any child is added, so the prefabs'
    /// components stay asleep, as in Unity. Only copies made by Object.Instantiate wake, and each
    /// copy gets its own ZDO from ZNetView.Awake.
    /// </summary>
    private static GameObject prefabRoot;

    public static Launch Plugin { get; private set; }

    public static void StartPlugin()
    {
        // Program calls this before Build, so the plug-in exists before the database and scene
        // wake.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Launch>();
    }

    public static void Build()
    {
        prefabRoot = new GameObject("GamePrefabs");
        prefabRoot.SetActive(false);
        var prefabs = new List<GameObject>();

        var raven = Prefab("Raven");
        var workbench = Station("piece_workbench");
        var guidePoint = Prefab("GuidePoint");
        // Moves the guide point from prefabRoot to under the workbench, so it becomes part of that
        // station prefab.
        guidePoint.transform.parent = workbench.transform;
        guidePoint.AddComponent<GuidePoint>().m_ravenPrefab = raven;
        var forge = Station("forge");
        var stonecutter = Station("piece_stonecutter");
        prefabs.AddRange(new[] { raven, workbench, forge, stonecutter });

        var hammer = Item("Hammer");
        var hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        // The Hammer's build table lists the three stations; the Cultivator below gets an empty
        // table.
        hammerTable.m_pieces.AddRange(new[] { workbench, forge, stonecutter });
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
        var cultivator = Item("Cultivator");
        cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Prefab("_CultivatorPieceTable").AddComponent<PieceTable>();
        var items = new List<GameObject> { hammer, Item("HammerIron"), cultivator };
        foreach (string name in Items)
            items.Add(Item(name));
        prefabs.AddRange(items);

        Localization.instance.SetupLanguage("English");
        // With this word, "$KEY_Use" localizes to "E". A key with no word shows as its name in
        // brackets, such as "[item_wood]".
        Localization.instance.AddWord("KEY_Use", "E");
        new GameObject("FejdStartup").AddComponent<FejdStartup>().SetupGui();
        new GameObject("TextInput").AddComponent<TextInput>();

        var audio = new GameObject("AudioMan");
        // Inactive while the mixer is assigned, so that AudioMan's Awake, which runs on
        // SetActive(true), finds it set.
        audio.SetActive(false);
        audio.AddComponent<AudioMan>().m_masterMixer = new AudioMixer { outputAudioMixerGroup = new AudioMixerGroup { name = "Master" } };
        audio.SetActive(true);

        var main = new GameObject("_GameMain");
        // Kept inactive until both lists are filled. On SetActive(true), ObjectDB's Awake hashes
        // m_items and ZNetScene's Awake fills m_namedPrefabs; if they woke at AddComponent, they
        // would register empty lists.
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        // Only items go into the database; the stations and the raven are scene prefabs only.
        db.m_items.AddRange(items);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_Hammer";
        recipe.m_item = hammer.GetComponent<ItemDrop>();
        db.m_recipes.Add(recipe);
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        main.SetActive(true);
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        // Needs prefabRoot from Build. If called earlier, prefabRoot is null and this throws
        // NullReferenceException.
        prefab.transform.parent = prefabRoot.transform;
        return prefab;
    }

    private static GameObject Item(string name)
    {
        var item = Prefab(name);
        item.AddComponent<ZNetView>();
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        return item;
    }

    private static GameObject Station(string name)
    {
        var station = Prefab(name);
        station.AddComponent<ZNetView>();
        station.AddComponent<Piece>();
        station.AddComponent<CraftingStation>();
        return station;
    }

    public static Player SpawnPlayer(long id, Vector3 position)
    {
        var go = new GameObject("Player");
        // Added before Player so that Character.Awake finds the ZNetView. In the other order,
        // m_nview stays null and IsOwner returns false.
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(id);
        player.transform.position = position;
        return player;
    }

    public static BrivovelPortalPairPiece PlaceStone(Vector3 position)
    {
        // The indexer throws KeyNotFoundException when no prefab by this name is in
        // m_namedPrefabs.
        var prefab = ZNetScene.instance.m_namedPrefabs["piece_obeliskPortal_bal".GetStableHashCode()];
        var stone = Object.Instantiate(prefab).GetComponent<BrivovelPortalPairPiece>();
        stone.transform.position = position;
        return stone;
    }

    public static bool Use(Interactable stone, Player player, KeyCode? held = null)
    {
        // The key counts as held only for this one Interact call.
        if (held.HasValue)
            Input.HeldKeys.Add(held.Value);
        try
        {
            return stone.Interact(player, false, false);
        }
        finally
        {
            // Runs even if Interact throws, and clears every held key, not just the one added, so
            // no key carries into the next call.
            Input.HeldKeys.Clear();
        }
    }
}
