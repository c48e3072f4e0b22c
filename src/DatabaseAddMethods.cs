/*
 * Registers mod items, recipes and status effects into the game's ObjectDB through the three
 * public list methods, which hand each element to a private single-entry method. Each single add
 * first checks that ObjectDB exists and already holds items, recipes and an "Amber" prefab, and
 * otherwise returns without logging. Duplicates are found by name or name hash and logged instead
 * of added. Items are also written into ObjectDB's private item-by-hash dictionary through
 * reflection.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

namespace DrameVia
{
	public class DatabaseAddMethods
	{
		public void AddItems(List<GameObject> items)
		{
			foreach (GameObject item in items)
			{
				AddItem(item);
			}
		}

		public void AddRecipes(List<Recipe> recipes)
		{
			foreach (Recipe recipe in recipes)
			{
				AddRecipe(recipe);
			}
		}

		public void AddStatuseffects(List<StatusEffect> statusEffects)
		{
			foreach (StatusEffect statusEffect in statusEffects)
			{
				AddStatus(statusEffect);
			}
		}

		/// <summary>
		/// ObjectDB only counts as ready when it is non-null, both lists are non-empty and the
		/// "Amber" prefab lookup returns an object.
		/// </summary>
		private bool IsObjectDBValid()
		{
			if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count != 0 && ObjectDB.instance.m_recipes.Count != 0 &&
			    (bool)ObjectDB.instance.GetItemPrefab("Amber"))
			{
				return true;
			}

			return false;
		}
		private void AddStatus(StatusEffect status)
		{
			if (!IsObjectDBValid())
				return;

			if (status != null)
			{
				// The duplicate check uses the effect's name hash, so two effects with the same
				// hash count as one and the second is only logged.
				if ((bool)ObjectDB.instance.GetStatusEffect(status.m_nameHash))
				{
					Debug.Log(Launch.projectName + ":  " + (status.name ?? "") + " - Status already in the game");
				}
				else
				{
					ObjectDB.instance.m_StatusEffects.Add(status);
				}
			}
			else
			{
				Debug.LogError(Launch.projectName + ":  Status not found");
			}
		}
		private void AddRecipe(Recipe recipe)
		{
			if (!IsObjectDBValid())
				return;

			if (recipe != null)
			{
				// Find returns null when no recipe has this name, and the bool cast turns that
				// null into false.
				if ((bool)ObjectDB.instance.m_recipes.Find(x => x.name == recipe.name))
				{
					Debug.Log(Launch.projectName + ":  " + recipe.name + " - Recipe with this name already in the Game");
				}
				else if (recipe.m_item != null)
				{
					ObjectDB.instance.m_recipes.Add(recipe);
				}
			}
			else
			{
				Debug.LogError(Launch.projectName + ":  Recipe not found");
			}
		}

		private void AddItem(GameObject newPrefab)
		{
			if (!IsObjectDBValid())
				return;

			ItemDrop itemDrop = newPrefab.GetComponent<ItemDrop>();
			if ((bool)itemDrop)
			{
				if ((bool)ObjectDB.instance.GetItemPrefab(newPrefab.name))
				{
					Debug.LogWarning(Launch.projectName + ": " + newPrefab.name + " - ItemDrop already exist");
					return;
				}

				ObjectDB.instance.m_items.Add(newPrefab);
				// m_items.Add alone leaves the private hash table without the prefab, so it is
				// also stored under the stable hash of its name; indexer assignment replaces an
				// existing key instead of throwing.
				Dictionary<int, GameObject>
					localItemByHash = (Dictionary<int, GameObject>)typeof(ObjectDB).GetField("m_itemByHash", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ObjectDB.instance);
				localItemByHash[newPrefab.name.GetStableHashCode()] = newPrefab;
			}
			else
			{
				Debug.LogError(Launch.projectName + ": " + newPrefab.name + " - ItemDrop not found on prefab");
			}
		}
	}
}
