/*
 * Builds forge recipes for the two cart bundle items found among newly added prefabs.
 * createRecipes takes the build pieces from the Hammer's item data and hands them to TableMapper
 * to resolve the crafting stations. For each matching new item it then creates a Recipe, which
 * createResources fills with a name, an output and a hard-coded list of material requirements.
 * createReq resolves each material through FindItem, which tries the game's ObjectDB first, then
 * the new-items list stored by createRecipes, then Wood, caching each answer by name. Recipes
 * collect in the public list, which persists across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrameVia
{
    public class RecipeFactory
    {
        /// <summary>
        /// Only new prefabs whose name exactly matches an entry here get a recipe; the comparison
        /// is ordinal and case-sensitive.
        /// </summary>
        private readonly string[] toRecipe = new[]{
            "CartBundleItemPower_bal",
            "CartBundleItemCargo_bal",
        };
        private List<GameObject> pieces;
        public List<Recipe> recipes = new List<Recipe>();
        private List<GameObject> items;
        private List<GameObject> newItems;
        /// <summary>
        /// Maps a material name to the prefab resolved for it, including the Wood substitute, so
        /// repeated names skip ObjectDB and the list scan for the life of this factory.
        /// </summary>
        private Dictionary<string, GameObject> _itemCache = new Dictionary<string, GameObject>();

        public List<Recipe> createRecipes(List<GameObject> items, List<GameObject> newItems)
        {
            this.items = items;
            this.newItems = newItems;
            // The Hammer's build-piece table contains station pieces such as the forge. Passing it
            // with a null scene makes TableMapper search this list by prefab name.
            // ObjectDB.instance must already be loaded.
            this.pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            TableMapper.setupTables(null, this.pieces);
            CraftingStation craftingStation = TableMapper.forge;
            // This is only a default: createResources sets level 1 for both listed items.
            int minStationLevel = 3;


            foreach (GameObject item in newItems)
            {
                if (this.toRecipe.Contains(item.name))
                {
                    if (item.name == "SledgeStagbreakerNEW")
                    {
                        Debug.LogWarning("I found new Stagbreaker");
                    }
                    Recipe newRecipe = ScriptableObject.CreateInstance<Recipe>();
                    newRecipe.m_craftingStation = craftingStation;
                    newRecipe.m_repairStation = craftingStation;
                    newRecipe.m_minStationLevel = minStationLevel;
                    newRecipe = this.createResources(item, newRecipe);
                    // The list is never cleared, so each call appends to it and returns it with
                    // earlier entries still included.
                    this.recipes.Add(newRecipe);
                }
                
            }
            return this.recipes;
        }
        private Recipe createResources(GameObject item, Recipe newRecipe)
        {
            // Example: item CartBundleItemCargo_bal yields the recipe name
            // Recipe_CartBundleItemCargo_bal.
            newRecipe.name = $"Recipe_{item.name}";
            newRecipe.m_item = item.GetComponent<ItemDrop>();
            newRecipe.m_amount = 1;
            newRecipe.m_enabled = true;
            List<Piece.Requirement> reqlist = new List<Piece.Requirement>();




            // Costs are fixed per prefab name. A name with no case leaves reqlist empty and keeps
            // the station and level set in createRecipes.
            switch (item.name)
            {
                case "CartBundleItemPower_bal":
                    newRecipe.m_craftingStation = TableMapper.forge;
                    newRecipe.m_minStationLevel = 1;
                    newRecipe.m_amount = 1;
                    reqlist.Add(createReq("IronNails", 40, 0));
                    reqlist.Add(createReq("FineWood", 10, 0));
                    reqlist.Add(createReq("SurtlingCore", 2, 0));
                    reqlist.Add(createReq("GreydwarfEye", 4, 0));

                    break;
                case "CartBundleItemCargo_bal":
                    newRecipe.m_craftingStation = TableMapper.forge;
                    newRecipe.m_minStationLevel = 1;
                    newRecipe.m_amount = 1;
                    reqlist.Add(createReq("IronNails", 80, 0));
                    reqlist.Add(createReq("FineWood", 10, 0));
                    reqlist.Add(createReq("Wood", 12, 0));
                    reqlist.Add(createReq("GreydwarfEye", 2, 0));
                    break;



            }

            // Copied after the switch so the repair station follows whichever station the chosen
            // case set.
            newRecipe.m_repairStation = newRecipe.m_craftingStation;

            newRecipe.m_resources = reqlist.ToArray();

            return newRecipe;
        }

        /// <summary>
        /// When commonReference is given, the ItemDrop comes straight from it and the name is used
        /// only in the warning.
        /// </summary>
        private Piece.Requirement createReq(string name, int amount, int amountPerLevel, GameObject commonReference = null)
        {
            ItemDrop drop;
            if (commonReference != null)
            {
                drop = commonReference.GetComponent<ItemDrop>();
            }
            else
            {
                drop = FindItem(name)?.GetComponent<ItemDrop>();
            }

            // Returns null when the prefab has no ItemDrop, so callers must be ready for a null
            // requirement.
            if (drop == null)
            {
                Debug.LogWarning($"createReq failed: ItemDrop missing for \"{name}\"");
                return null;
            }

            // Every call in createResources passes 0 for amountPerLevel, so the cost does not rise
            // with item quality.
            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = true
            };
        }

        private GameObject FindItem(string name)
        {
            if (_itemCache.TryGetValue(name, out GameObject cached))
                return cached;

            // Lookup order is the game's ObjectDB, then the newItems list, then Wood.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);

            if (prefab == null && newItems != null)
            {
                prefab = newItems.Find(x => x.name == name);
            }

            if (prefab == null)
            {
                Debug.LogWarning($"FindItem: \"{name}\" not found, using fallback \"Wood\"");
                prefab = ObjectDB.instance.GetItemPrefab("Wood");
            }

            // Only non-null results are cached, so a name that even the Wood fallback cannot
            // resolve is searched again on the next call.
            if (prefab != null)
            {
                _itemCache[name] = prefab;
            }

            return prefab;
        }

        /// <summary>
        /// Sets station, level and amount, then builds requirements from (name, amount,
        /// amountPerLevel) tuples. Entries that resolve to no ItemDrop are dropped, as are later
        /// entries whose ItemDrop was already seen. Example: two unknown names both fall back to
        /// Wood, so the second is dropped as a duplicate.
        /// </summary>
        private Recipe AddRecipe(
            Recipe newRecipe,
            int amount,
            CraftingStation station,
            int stationLevel,
            List<Tuple<string, int, int>> ingredients)
        {
            newRecipe.m_craftingStation = station;
            newRecipe.m_minStationLevel = stationLevel;
            newRecipe.m_amount = amount;

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            HashSet<ItemDrop> seenResources = new HashSet<ItemDrop>();

            foreach (Tuple<string, int, int> ingredient in ingredients)
            {
                Piece.Requirement req = createReq(ingredient.Item1, ingredient.Item2, ingredient.Item3);
                if (req == null)
                {
                    Debug.LogWarning($"Requirement skipped: {ingredient.Item1} is null or invalid.");
                    continue;
                }
                if (seenResources.Contains(req.m_resItem))
                {
                    Debug.LogWarning($"Duplicate ingredient skipped: {req.m_resItem.name}");
                    continue;
                }

                requirements.Add(req);
                seenResources.Add(req.m_resItem);
            }

            // Assigned before the empty check, so the recipe object keeps an empty array even when
            // null is returned.
            newRecipe.m_resources = requirements.ToArray();

            if (requirements.Count == 0)
            {
                Debug.LogWarning($"No valid requirements found for recipe: {newRecipe.name}");
                return null;
            }
            return newRecipe;
        }
    }
}
