/*
 * Checks how the mod extends a freshly woken ObjectDB: the two cart bundle items gain forge
 * recipes and the portal piece joins the Hammer's build pieces, with nothing added twice, and no
 * items or cart bundle recipes added when Amber is missing from the items. WakeDB fills a new
 * database from the running game's database before its Awake runs. Each test puts
 * ObjectDB.instance back in a finally block so that later tests still see the game's database.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DrameVia.Tests;

public class DatabaseTests
{
    private static ObjectDB WakeDB(IEnumerable<GameObject> items)
    {
        // The object is made inactive before AddComponent so that the stub holds back Awake; the
        // lists are filled first, and SetActive(true) then wakes the database on them.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        // Recipes are copied from the game's database, which supplies the Hammer recipe that the
        // first test expects to keep.
        db.m_recipes.AddRange(ObjectDB.instance.m_recipes);
        main.SetActive(true);
        return db;
    }

    // The mod's bundle holds no items; these stand for the two that get forge recipes.
    private static void AddModItems()
    {
        World.Start();
        var modItems = Launch.modResourceLoader.itemPrefabs;
        // The Exists check keeps repeated calls, one per test, from adding a second copy of an
        // item to the loader's list.
        foreach (string name in new[] { "CartBundleItemPower_bal", "CartBundleItemCargo_bal" })
            if (!modItems.Exists(x => x.name == name))
                modItems.Add(World.Prefab(name, typeof(ZNetView), typeof(ItemDrop)));
    }

    [Fact]
    public void DatabaseAwake_AddsForgeRecipesAndItemsOnce()
    {
        AddModItems();
        var game = ObjectDB.instance;
        try
        {
            var db = WakeDB(game.m_items);
            Assert.NotNull(db.GetItemPrefab("CartBundleItemCargo_bal"));
            // The expected order lists the two mod recipes ahead of the copied Hammer recipe.
            Assert.Equal(new[] { "CartBundleItemCargo_bal", "CartBundleItemPower_bal", "Hammer" }, db.m_recipes.Select(r => r.m_item.name));
            // Copying the database into itself must not add a second cart item or recipe, which
            // the Single checks below confirm.
            db.CopyOtherDB(db);
            Assert.Single(db.m_items, x => x.name == "CartBundleItemPower_bal");
            var power = Assert.Single(db.m_recipes, x => x.name == "Recipe_CartBundleItemPower_bal");
            Assert.Single(db.m_recipes, x => x.name == "Recipe_CartBundleItemCargo_bal");
            Assert.Equal("forge", power.m_craftingStation.name);
            Assert.Same(power.m_craftingStation, power.m_repairStation);
            // The Power bundle's forge cost, read in order as item name and amount pairs.
            Assert.Equal(new[] { "Wood:40", "Wood:10", "Wood:2", "GreydwarfEye:4" },
                power.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            var hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Single(hammer.m_pieces, x => x.name == "piece_obeliskPortal_bal");
            // A list holding only a piece_tannery prefab, with null as the first argument, is
            // enough for TableMapper to set its tannery.
            TableMapper.setupTables(null, new List<GameObject> { World.Prefab("piece_tannery", typeof(CraftingStation)) });
            Assert.NotNull(TableMapper.tannery);
        }
        finally
        {
            ObjectDB.instance = game;
        }
    }

    [Fact]
    public void DatabaseWithoutAmber_GetsNothing()
    {
        AddModItems();
        var game = ObjectDB.instance;
        try
        {
            var db = WakeDB(game.m_items.Where(x => x.name != "Amber"));
            // The database keeps exactly the items it was given, so no cart bundle item was added.
            Assert.Equal(game.m_items.Count - 1, db.m_items.Count);
            Assert.DoesNotContain(db.m_recipes, x => x.name.StartsWith("Recipe_CartBundle"));
        }
        finally
        {
            ObjectDB.instance = game;
        }
    }
}
