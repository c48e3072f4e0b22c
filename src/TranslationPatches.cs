/*
 * Feeds the add-on's translation tables into the game's Localization at three points: after the
 * start screen GUI is set up, and before SetupLanguage and LoadCSV run. GetTranslations picks the
 * table for the given language from BrivovelTranslator, falling back to English. AddTranslations
 * then adds each pair as a word on the given Localization, or on the global instance when none is
 * given. The prefixes use first priority so they run ahead of other patches on those methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace DrameVia
{
	[HarmonyPatch]
	internal static class TranslationPatches
	{
		private static Dictionary<string, string> GetTranslations(string language)
		{
			// English is loaded on every call, so it is the result for English and for any
			// language whose table is null.
			Dictionary<string, string> chosenTranslation = BrivovelTranslator.getLanguage("English");

			// Example: "english" matches ignoring case, so no second lookup and no log happen;
			// "German" with no table logs and returns English.
			if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase)
				&& BrivovelTranslator.getLanguage(language) is var loaded
				&& loaded != null)
			{
				chosenTranslation = loaded;
			}
			else if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
			{
				Debug.Log($"DrameVia: Did not find translation file for '{language}', loading English");
			}

			return chosenTranslation;
		}

		private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
		{
			// This is reached only when even the English table is null.
			if (translations == null)
			{
				Debug.LogWarning("DrameVia: No translation file found!");
				return;
			}

			// The prefixes pass the instance being set up; the GUI postfix passes none, so
			// Localization.instance is used.
			if (localizationInstance != null)
			{
				foreach (KeyValuePair<string, string> current in translations)
				{
					localizationInstance.AddWord(current.Key, current.Value);
				}
			}
			else
			{
				foreach (KeyValuePair<string, string> current in translations)
				{
					Localization.instance.AddWord(current.Key, current.Value);
				}
			}
		}

		[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
		private class FejdStartup_SetupGUI
		{
			private static void Postfix()
			{
				// Uses the language already selected once the start GUI exists.
				string language = Localization.instance.GetSelectedLanguage();
				Dictionary<string, string> translations = GetTranslations(language);
				AddTranslations(translations);
			}
		}
		
		[HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
		[HarmonyPriority(Priority.First)]
		private class Translation_SetupLanguage
		{
			private static void Prefix(Localization __instance, string language)
			{
				Dictionary<string, string> translations = GetTranslations(language);
				AddTranslations(translations, __instance);
			}
		}
		
		[HarmonyPatch(typeof(Localization), nameof(Localization.LoadCSV))]
		[HarmonyPriority(Priority.First)]
		private class Translation_LoadCSV
		{
			private static void Prefix(Localization __instance, string language)
			{
				Dictionary<string, string> translations = GetTranslations(language);
				AddTranslations(translations, __instance);
			}
		}
	}
}
