/*
 * Loads the mod's asset bundle from a resource embedded in the assembly, pulls named prefabs out
 * of it into per-category lists, and later wires them into the game's networked prefab list and
 * tool piece tables. loadAssets must run first, since it sets assetBundle and fills the lists that
 * every later step reads. AddPrefabsToZnetScene then registers item, build and vfx prefabs,
 * converts the portal prefab and extends the Cultivator's and hammers' piece tables. Every prefab
 * loaded from the bundle is also passed to ShaderReplacment so its materials can be re-pointed to
 * game shaders later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;
using System.Reflection;

namespace DrameVia
{
	public class ModResourceLoader
	{
		/// <summary>
		/// Null until loadAssets runs; each load method dereferences it.
		/// </summary>
		public AssetBundle assetBundle;
		public List<GameObject> buildPrefabs = new List<GameObject>();
		public List<GameObject> plantPrefabs = new List<GameObject>();
		public List<GameObject> itemPrefabs = new List<GameObject>();
		public List<GameObject> monsterPrefabs = new List<GameObject>();
		public List<GameObject> vegetationPrefabs = new List<GameObject>();
		public List<GameObject> clutterPrefabs = new List<GameObject>();
		public List<GameObject> locationPrefabs = new List<GameObject>();
		public List<GameObject> roomPrefabs = new List<GameObject>();
		public List<GameObject> vfxPrefabs = new List<GameObject>();
		public List<Texture2D> texturePrefabs = new List<Texture2D>();
		public List<Recipe> recipes = new List<Recipe>();
		public List<StatusEffect> statusEffects = new List<StatusEffect>();
		public StatusEffect newBarleyStatus = null;
		public ShaderReplacment shaderReplacment = new ShaderReplacment();
		public Sprite newLogo = null;

		public void loadAssets()
		{
			assetBundle = GetAssetBundleFromResources("dramevia");
			// Asset paths are built as mainPath plus folder plus name plus ".prefab", e.g.
			// "Assets/Custom/DrameVia/Pieces/" + name + ".prefab".
			string mainPath = "Assets/Custom/DrameVia/";
			loadPieces(mainPath);
			loadItems(mainPath);
			loadOther(mainPath);
		}

		public void AddPrefabsToZnetScene(ZNetScene zNetScene)
		{
			// Vegetation prefabs are appended without the name check used for the other categories
			// below.
			zNetScene.m_prefabs.AddRange(vegetationPrefabs);

			// Any prefab whose name is already in the scene list is skipped with a warning, so the
			// game's existing entry stays in place.
			foreach (GameObject gm in itemPrefabs)
			{
				GameObject checkPrefab = zNetScene.m_prefabs.Find(x => x.name == gm.name);
				if (!checkPrefab)
				{
					zNetScene.m_prefabs.Add(gm);
				}
				else
				{
					Debug.LogWarning("Object exists: " + gm.name);
				}
			}

			foreach (GameObject gm in buildPrefabs)
			{
				GameObject checkPrefab = zNetScene.m_prefabs.Find(x => x.name == gm.name);
				if (!checkPrefab)
				{
					zNetScene.m_prefabs.Add(gm);
				}
				else
				{
					Debug.LogWarning("Object exists: " + gm.name);
				}
			}

			foreach (GameObject gm in vfxPrefabs)
			{
				GameObject checkPrefab = zNetScene.m_prefabs.Find(x => x.name == gm.name);
				if (!checkPrefab)
				{
					zNetScene.m_prefabs.Add(gm);
				}
				else
				{
					Debug.LogWarning("Object exists: " + gm.name);
				}
			}

			// Drops null or destroyed entries so the name lookups in the setup steps below do not
			// read .name on them.
			zNetScene.m_prefabs.RemoveAll(x => x == null);
			setupNewPortal(zNetScene);
			addPlantstoCultivator(zNetScene);
			setupBuildPiecesList(zNetScene);
		}

		/// <summary>
		/// Turns the portal build piece into a BrivovelPortalPairPiece by copying its output point,
		/// state visuals and connection prefab from the Smelter and StationExtension it ships with.
		/// If the prefab or either source component is missing it logs and returns before adding
		/// anything, leaving the prefab unchanged.
		/// </summary>
		private void setupNewPortal(ZNetScene zNetScene)
		{
			GameObject portalPrefab = buildPrefabs.Find(x => x.name == "piece_obeliskPortal_bal");
			if (portalPrefab == null)
			{
				Debug.LogWarning("[Portal] prefab piece_obeliskPortal_bal not found");
				return;
			}

			Smelter oldSmelter = portalPrefab.GetComponent<Smelter>();
			if (oldSmelter == null)
			{
				Debug.LogError("[Portal] Smelter missing on piece_obeliskPortal_bal");
				return;
			}
			StationExtension oldExt = portalPrefab.GetComponent<StationExtension>();
			if (oldExt == null)
			{
				Debug.LogError("[Portal] StationExtension missing on piece_obeliskPortal_bal");
				return;
			}

			BrivovelPortalPairPiece piece = portalPrefab.GetComponent<BrivovelPortalPairPiece>();
			if (piece == null)
			{
				piece = portalPrefab.AddComponent<BrivovelPortalPairPiece>();
			}
			if (piece == null)
			{
				Debug.LogError("[Portal] Failed to instantiate BrivovelPortalPairPiece on piece_obeliskPortal_bal");
				return;
			}

			piece.m_exitPoint = oldSmelter.m_outputPoint;
			piece.m_visualConnected = oldSmelter.m_enabledObject;
			piece.m_visualUnconnected = oldSmelter.m_disabledObject;
			piece.m_visualPending = oldSmelter.m_haveFuelObject;
			// No fuel item and zero fuel consumption are set on the new component.
			piece.m_fuel = null;
			piece.m_fuelConsume = 0;
			piece.m_shouldConsumeItem = true;
			piece.m_maxLinkDistance = Launch.GetMaxLinkDistance(50f);
			piece.m_connectionPrefab = oldExt.m_connectionPrefab;
			piece.m_connectionOffset = new Vector3(0f, 1f, 0f);

			// Remove the old components only after the new component is fully configured.
			UnityEngine.Object.DestroyImmediate(oldSmelter);
			UnityEngine.Object.DestroyImmediate(oldExt);
		}

		/// <summary>
		/// Requires a "Hammer" prefab with an ItemDrop. Its PieceTable object is assigned to all
		/// listed hammers, so they share one table and the build prefabs added below appear on
		/// every hammer that exists.
		/// </summary>
		private void setupBuildPiecesList(ZNetScene zNetScene)
		{
			string[] list = new[] { "Hammer", "HammerIron", "HammerDverger", "HammerBlackmetal" };
			GameObject hammer = zNetScene.m_prefabs.Find(x => x.name == "Hammer");
			PieceTable pieceTable = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
			foreach (var hammerName in list)
			{
				addBuildpiecesToOtherHammer(hammerName, pieceTable, zNetScene);
			}

			List<GameObject> buildPieces = pieceTable.m_pieces;
			foreach (var buildPrefab in buildPrefabs)
			{
				// Each build piece gets its raven guide set up before being added to the shared
				// table.
				setupRavenGuide(buildPrefab, zNetScene.m_prefabs);
				AddToBuildList(buildPrefab, buildPieces);
			}
			
		}

		/// <summary>
		/// Assigns the table by reference; hammers not present in the scene list are skipped.
		/// </summary>
		private void addBuildpiecesToOtherHammer(string name, PieceTable pieceTable, ZNetScene zNetScene)
		{
			GameObject hammer = zNetScene.m_prefabs.Find(x => x.name == name);
			if (hammer == null)
				return;

			hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable;
		}

		/// <summary>
		/// Copies the raven prefab from the workbench's GuidePoint onto this piece's "GuidePoint"
		/// child. Pieces without that child return at once; if no raven is found a warning is
		/// logged and nothing changes.
		/// </summary>
		public void setupRavenGuide(GameObject gameObject, List<GameObject> gameObjects)
		{
			GameObject raven = null;
			Transform guidePoint = gameObject.transform.Find("GuidePoint");
			if (guidePoint == null)
				return;

			GameObject workbench = gameObjects.Find(x => x.name == "piece_workbench");
			if (workbench != null)
			{
				GameObject workbenchGuidePoint = workbench.transform.Find("GuidePoint").gameObject;
				if (workbenchGuidePoint != null && ((bool)workbenchGuidePoint.GetComponent<GuidePoint>()))
				{
					raven = workbenchGuidePoint.GetComponent<GuidePoint>().m_ravenPrefab;
				}
			}
			
			if (raven == null)
			{
				Debug.LogWarning("Ravens not found");
				return;
			}

			guidePoint.GetComponent<GuidePoint>().m_ravenPrefab = raven;
		}


		/// <summary>
		/// Reads the Hammer from ObjectDB instead of ZNetScene and only adds build prefabs to its
		/// table, without hammer sharing or raven setup.
		/// </summary>
		public void setupBuildPiecesListDB()
		{
			GameObject hammer = ObjectDB.instance.m_items.Find(x => x.name == "Hammer");
			List<GameObject> buildPieces = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
			foreach (var buildPrefab in buildPrefabs)
			{
				AddToBuildList(buildPrefab, buildPieces);
			}
		}

		/// <summary>
		/// Adds only when no piece of the same name is already listed, so repeated calls do not
		/// duplicate entries.
		/// </summary>
		private void AddToBuildList(GameObject prefab, List<GameObject> buildPieces)
		{
			GameObject checkPrefab = buildPieces.Find(x => x.name == prefab.name);
			if (!checkPrefab)
			{
				buildPieces.Add(prefab);
			}
		}

		/// <summary>
		/// Requires a "Cultivator" prefab with an ItemDrop. Unlike AddToBuildList there is no name
		/// check, so each call appends every plant prefab again.
		/// </summary>
		private void addPlantstoCultivator(ZNetScene zNetScene)
		{
			GameObject buildPiece = zNetScene.m_prefabs.Find(x => x.name == "Cultivator");
			PieceTable pieceTable = buildPiece.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
			List<GameObject> buildPieces = pieceTable.m_pieces;
			foreach (var plantPrefab in plantPrefabs)
			{
				buildPieces.Add(plantPrefab);
			}
		}
		
		private void loadItems(string basePath)
		{
			string path = basePath + "Items/";

			string[] list = new string[0];

			addNewPrefabToCollection(list, path, itemPrefabs, "item");
		}

		/// <summary>
		/// Keeps only prefabs that have a ZNetView, except for the "clutter" type, where a ZNetView
		/// is not needed; names the bundle does not contain are logged and skipped.
		/// </summary>
		private void addNewPrefabToCollection(string[] nameList, string mainPath, List<GameObject> prefabList, string typeName)
		{
			foreach (var name in nameList)
			{
				GameObject gameObject = assetBundle.LoadAsset<GameObject>(mainPath + name + ".prefab");
				if (gameObject == null)
				{
					Debug.LogWarning("Could not find " + typeName + " with name: " + name);
					continue;
				}
				if ((bool)gameObject.GetComponent<ZNetView>() || typeName == "clutter")
				{
					// Kept prefabs are recorded for the later shader fix before being added to the
					// list.
					ShaderReplacment.Replace(gameObject);
					prefabList.Add(gameObject);
				}
				else
				{
					Debug.LogWarning("Prefab with name has no ZNetView could not been removed: " + name);
				}
			}
		}

		private AssetBundle GetAssetBundleFromResources(string filename)
		{
			Assembly execAssembly = Assembly.GetExecutingAssembly();
			// Single throws if no resource name, or more than one, ends with the given filename,
			// so exactly one embedded resource such as "<namespace>.dramevia" must match.
			string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

			// The stream is disposed once LoadFromStream has returned.
			using (Stream stream = execAssembly.GetManifestResourceStream(resourceName))
			{
				return AssetBundle.LoadFromStream(stream);
			}
		}

		private void loadPlants(string basePath)
		{
			string path = basePath + "Plants/";

			string[] list = new string[0];

			foreach (var name in list)
			{
				GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + name + ".prefab");
				if (gameObject == null)
				{
					Debug.LogWarning("Could not find plant with name: " + name);
					continue;
				}
				ShaderReplacment.Replace(gameObject);
				plantPrefabs.Add(gameObject);
			}
		}

		private void loadPieces(string basePath)
		{
			string path = basePath + "Pieces/";

			// Piece names come from BuildPieceList.buildPieces.
			string[] list = BuildPieceList.buildPieces;

			foreach (var name in list)
			{
				GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + name + ".prefab");
				if (gameObject == null)
				{
					Debug.LogWarning("Could not find piece with name: " + name);
					continue;
				}
				ShaderReplacment.Replace(gameObject);
				buildPrefabs.Add(gameObject);
			}
		}

		private void loadVegetation(string basePath)
		{
			string path = basePath + "Vegetation/";

			string[] list = new string[0];

			foreach (var name in list)
			{
				GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + name + ".prefab");
				if (gameObject == null)
				{
					Debug.LogWarning("Could not find vegegation with name: " + name);
					continue;
				}
				ShaderReplacment.Replace(gameObject);
				vegetationPrefabs.Add(gameObject);
			}
		}

		private void loadOther(string basePath)
		{
			string path = basePath + "Other/";

			string[] list = new string[0];

			foreach (var name in list)
			{
				// Prefabs from the "Other" folder go into vfxPrefabs, which AddPrefabsToZnetScene
				// registers with the name check.
				GameObject gameObject = assetBundle.LoadAsset<GameObject>(path + name + ".prefab");
				if (gameObject == null)
				{
					Debug.LogWarning("Could not find object with name: " + name);
					continue;
				}
				ShaderReplacment.Replace(gameObject);
				vfxPrefabs.Add(gameObject);
			}
		}

		private void prepareOtherEffects(string mainPath)
		{
			string[] effectList = new string[0];
			foreach (var name in effectList)
			{
				// Assets are loaded as SE_Stats, so a missing asset or one of another type gives
				// null and is skipped.
				StatusEffect status = assetBundle.LoadAsset<SE_Stats>(mainPath + "Status/" + name + ".asset");
				if (status == null)
				{
					Debug.LogWarning("Status not found: " + name);
					continue;
				}
				statusEffects.Add(status);
			}
		}
	}
}
