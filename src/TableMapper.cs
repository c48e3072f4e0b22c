/*
 * Resolves the game's crafting stations by prefab name into static fields that other code reads,
 * such as the forge used by RecipeFactory. setupTables stores a scene and a prefab list, then
 * fills every field in one pass. When a scene is given, the scene is searched; otherwise the list
 * is. A name that is not found leaves its field null and logs a warning. The values hold until the
 * next setupTables call replaces the sources and runs every lookup again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrameVia
{
    public class TableMapper
    {
		/// <summary>
		/// Each station stays null until setupTables runs, and also when its prefab is missing.
		/// </summary>
		public static CraftingStation cauldron;
        public static CraftingStation workbench;
        public static CraftingStation heavyWorkbench;
        public static CraftingStation forge;
        public static CraftingStation ironworks;
        public static CraftingStation blackforge;
        public static CraftingStation stoneCutter;
        public static CraftingStation artisian;
        public static CraftingStation magetable;
        public static CraftingStation runeforge;
        public static CraftingStation tannery;
        public static CraftingStation fletcher;
        public static CraftingStation grill;
        public static CraftingStation alchemylab;
        public static CraftingStation shamantable;
        public static CraftingStation foodtable;
        public static CraftingStation smeltworks;
        public static ZNetScene zNetScene;
		
        /// <summary>
        /// When no scene is passed, this list must be non-null because FindStation then searches
        /// it.
        /// </summary>
        public static List<GameObject> list = new List<GameObject>();
        public static void setupTables(ZNetScene zNetScene = null, List<GameObject> list = null)
        {
            // Both sources are overwritten on every call, including with null, so a later call
            // that passes only a list stops all scene lookups.
            TableMapper.zNetScene = zNetScene;
            TableMapper.list = list;
            prepareTables();
        }

        private static GameObject FindPrefabInZnet(string name, ZNetScene zNetScene)
        {
            // Try fast cache lookup by full name hash (may fail if prefab name differs).
            GameObject prefab = null;
            // m_namedPrefabs is keyed by the stable hash of the prefab name. On a miss,
            // TryGetValue leaves prefab null, which triggers the linear scan below.
            zNetScene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab);

            // If cache lookup fails, fall back to list search by prefab name.
            if (prefab == null)
            {
                prefab = zNetScene.m_prefabs.Find(x => x.name == name);
            }

            return prefab;
        }

		
        private static CraftingStation FindStation(string name)
        {
            GameObject prefabStation = null;
            // The scene takes precedence, and the list is consulted only when no scene was given.
            if (zNetScene != null)
            {
                prefabStation = FindPrefabInZnet(name, zNetScene);
            }
            else
            {
                prefabStation = list.Find(x => x.name == name);
            }
            // A prefab that is found but has no CraftingStation component yields null without
            // logging a warning.
            if (prefabStation != null) return prefabStation.GetComponent<CraftingStation>();
            Debug.LogWarning($"TableMapper - Station not found: {name}");
            return null;
        }

        private static void prepareTables()
        {
			// Each lookup is independent, so a missing prefab only nulls its own field.
			cauldron = FindStation("piece_cauldron");
            workbench = FindStation("piece_workbench");
			heavyWorkbench = FindStation("piece_heavy_workbench_bal");
            forge = FindStation("forge");
            ironworks = FindStation("piece_metalworks_bal");
			blackforge = FindStation("blackforge");
            stoneCutter = FindStation("piece_stonecutter");
            artisian = FindStation("piece_artisanstation");
			runeforge = FindStation("piece_runeforge_bal");
            magetable = FindStation("piece_magetable");
            tannery = FindStation("piece_tannery");
            fletcher = FindStation("piece_fletcher_bal");
            shamantable = FindStation("piece_shamantable_bal");
            
            foodtable = FindStation("piece_preptable");
            grill = FindStation("piece_grill_bal");
            alchemylab = FindStation("piece_MeadCauldron");
            smeltworks = FindStation("piece_scrapsmelter_bal");
            
        }
    }
}
