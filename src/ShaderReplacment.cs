/*
 * Collects materials from mod prefabs and later points those that use "Brivovel" shaders to real
 * game shaders found in loaded asset bundles. Replace runs per prefab at load time and appends the
 * prefab and its renderer materials to static lists. runMaterialFix later gathers shaders from
 * every loaded AssetBundle into a set, then for each recorded material whose shader name contains
 * "Brivovel" it builds a target name and assigns the shader with that name. All of this state is
 * static and shared by every instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrameVia
{
	public class ShaderReplacment
	{
		public static List<GameObject> prefabsToReplaceShader = new List<GameObject>();
		public static List<Material> materialsInPrefabs = new List<Material>();
		public static List<Shader> shaders = new List<Shader>();
		/// <summary>
		/// The HashSet keeps a shader seen in several bundles, or in repeated scans, only once.
		/// </summary>
		private static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();
		public static bool debug = true;

		public string[] shaderlist = { "Custom/AlphaParticle", "Custom/Blob", "Custom/Bonemass", "Custom/Clouds", "Custom/Creature", "Custom/Decal", "Custom/Distortion", "Custom/Flow", "Custom/FlowOpaque", "Custom/Grass", "Custom/GuiScroll", "Custom/Heightmap", "Custom/icon", "Custom/InteriorSide", "Custom/LitGui", "Custom/LitParticles", "Custom/mapshader", "Custom/ParticleDecal", "Custom/Piece", "Custom/Player", "Custom/Rug", "Custom/ShadowBlob", "Custom/SkyboxProcedural", "Custom/SkyObject", "Custom/StaticRock", "Custom/Tar", "Custom/Trilinearmap", "Custom/UI/BGBlur", "Custom/Vegetation", "Custom/Water", "Custom/WaterBottom", "Custom/WaterMask", "Custom/Yggdrasil", "Custom/Yggdrasil/root", "Hidden/BlitCopyHDRTonemap", "Hidden/Dof/DepthOfFieldHdr", "Hidden/Dof/DX11Dof", "Hidden/Internal-Loading", "Hidden/Internal-UIRDefaultWorld", "Hidden/SimpleClear", "Hidden/SunShaftsComposite", "Lux Lit Particles/ Bumped", "Lux Lit Particles/ Tess Bumped", "Particles/Standard Surface2", "Particles/Standard Unlit2", "Standard TwoSided", "ToonDeferredShading2017", "Unlit/DepthWrite", "Unlit/Lighting" };

		/// <summary>
		/// Searches every loaded Shader object; returns null when none are loaded or none has this
		/// exact name.
		/// </summary>
		public static Shader findShader(string name)
		{
			var loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
			if (loadedShaders.Length == 0)
			{
				Debug.LogWarning("SHADER LIST IS EMPTY!");
				return null;
			}
			return System.Array.Find(loadedShaders, x => x.name == name);
		}

		public static Shader GetShaderByName(string name)
		{
			// Searches only the shaders list, which runMaterialFix fills, so it returns null until
			// that has run; the requested name is trimmed, the stored names are not.
			return shaders.Find(x => x.name == name.Trim());
		}

		public static void debugShaderList(List<Shader> shadersRes)
		{
			foreach (var shader in shadersRes)
			{
				Debug.LogWarning("SHADER NAME IS: " + shader.name);
			}
			debug = false;
		}

		public static void Replace(GameObject gameObject)
		{
			prefabsToReplaceShader.Add(gameObject);
			GetMaterialsInPrefab(gameObject);
		}

		public static void GetMaterialsInPrefab(GameObject gameObject)
		{
			// Inactive children are included. A material shared by several renderers is added once
			// per renderer.
			Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
			foreach (Renderer rendererItem in renderers)
			{
				Material[] materials = rendererItem.sharedMaterials;
				if (materials == null || materials.Length == 0)
				{
					continue;
				}
				foreach (Material materialItem in materials)
				{
					if (materialItem == null)
						continue;
					materialsInPrefabs.Add(materialItem);
				}
			}
		}

		public static void getMeShaders()
		{
			AssetBundle[] bundles = Resources.FindObjectsOfTypeAll<AssetBundle>();
			foreach (AssetBundle bundle in bundles)
			{
				IEnumerable<Shader> assets;
				try
				{
					// For streamed scene bundles each asset name is loaded one at a time and nulls
					// are dropped; any bundle that throws here is skipped by the catch below.
					if (bundle.isStreamedSceneAssetBundle && (bool)bundle)
					{
						assets = bundle.GetAllAssetNames().Select(bundle.LoadAsset<Shader>).Where(shader => shader != null);
					}
					else
					{
						assets = bundle.LoadAllAssets<Shader>();
					}
				}
				catch (System.Exception)
				{
					continue;
				}

				if (assets == null)
				{
					continue;
				}

				foreach (Shader shaderFound in assets)
				{
					CachedShaders.Add(shaderFound);
				}
			}
		}

		public static void runMaterialFix()
		{
			getMeShaders();
			// AddRange appends the whole cache, so each call to runMaterialFix adds the cached
			// shaders to the list again.
			shaders.AddRange(CachedShaders);

			foreach (Material matPrefab in materialsInPrefabs)
			{
				Shader shader = matPrefab.shader;
				if (shader == null)
				{
					continue;
				}
				
				string shaderName = shader.name;

				// Materials on the "Standard" shader, or on shaders whose names lack "Brivovel",
				// are left unchanged.
				if (shaderName == "Standard")
				{
					continue;
				}

				if (shaderName.Contains("Brivovel"))
				{
					setProperValue(matPrefab, shaderName);
				}
			}
		}

		private static void setProperValue(Material material, string shaderName)
		{
			// E.g. "Brivovel/Piece" becomes "Custom/Piece"; if no shader of the mapped name is
			// cached, the material keeps its shader and a warning is logged.
			string customShaderName = shaderName.Replace("Brivovel", "Custom");
			customShaderName = checkNaming(customShaderName);
			Shader prefabShader = GetShaderByName(customShaderName);
			if (prefabShader == null)
			{
				Debug.LogWarning("Shader not found " + customShaderName);
				return;
			}
			material.shader = prefabShader;
		}

		/// <summary>
		/// Maps a "Custom/..." name to the family the target shader lives in. E.g. "Custom/ Bumped"
		/// becomes "Lux Lit Particles/ Bumped"; "Custom/Standard Surface" becomes
		/// "Particles/Standard Surface2". The second Replace of each pair undoes a doubled suffix,
		/// so "Custom/Standard Surface2" ends as "Particles/Standard Surface2" rather than
		/// "Standard Surface22".
		/// </summary>
		private static string checkNaming(string name)
		{
			string result = name;
			if (name.Contains("Bumped"))
			{
				result = name.Replace("Custom", "Lux Lit Particles");
			}
			// "Tess Bumped" also contains "Bumped", so this gives the same result as the branch
			// above.
			if (name.Contains("Tess Bumped"))
			{
				result = name.Replace("Custom", "Lux Lit Particles");
			}
			if (name.Contains("Standard Surface"))
			{
				result = name.Replace("Custom", "Particles");
				result = result.Replace("Standard Surface", "Standard Surface2");
				result = result.Replace("Standard Surface22", "Standard Surface2");
			}
			if (name.Contains("Standard Unlit"))
			{
				result = name.Replace("Custom", "Particles");
				result = result.Replace("Standard Unlit", "Standard Unlit2");
				result = result.Replace("Standard Unlit22", "Standard Unlit2");
			}
			return result;
		}
	}
}
