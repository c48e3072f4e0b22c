/*
 * Loads per-language translation files from a folder under the BepInEx config path and registers
 * them in BrivovelTranslator.translations. loadJson loads the translations first, which creates
 * the folder if it is absent, and then records the folder path in defaultPath. Each *.json file
 * name, without its extension, becomes a language key, and the file's top-level keys map to string
 * values. A file that cannot be read or parsed is logged and skipped without stopping the others.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using LitJson2;
using UnityEngine;

namespace DrameVia;

public class JsonLoader
{
    /// <summary>
    /// Stays empty until loadJson or createDefaultPath sets it.
    /// </summary>
    public string defaultPath = string.Empty;

    public void loadJson()
    {
        LoadTranslations();
        justDefaultPath();
    }


    public void justDefaultPath()
    {
        var pluginFolder = Paths.ConfigPath;
        var folderPath = System.IO.Path.Combine(pluginFolder, "DrameVia-translation/");
        defaultPath = folderPath;
    }

    public void createDefaultPath()
    {
        var pluginFolder = Paths.ConfigPath;
        var folderPath = System.IO.Path.Combine(pluginFolder, "DrameVia-translation/");

        if (!System.IO.Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log("DrameVia: Folder already exists: " + folderPath);
        }

        defaultPath = folderPath;
    }

    /// <summary>
    /// folderName only labels the log line; extension is a search pattern such as "*.json", and
    /// only files directly in the folder are returned.
    /// </summary>
    private string[] jsonFilePath(string folderName, string extension)
    {
        var pluginFolder = Paths.ConfigPath;
        var folderPath = System.IO.Path.Combine(pluginFolder, "DrameVia-translation/");

        if (!System.IO.Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log("DrameVia: Folder already exists: " + folderPath);
        }

        var filePath = System.IO.Directory.GetFiles(folderPath, extension);

        Debug.Log("DrameVia:" + folderName + " Json Files Found: " + filePath.Length);
        return filePath;
    }

    /// <summary>
    /// Errors are logged and swallowed, not rethrown to the caller.
    /// </summary>
    private static void CreateFolder(string path)
    {
        try
        {
            System.IO.Directory.CreateDirectory(path);
            Debug.Log("DrameVia: Folder created successfully.");
        }
        catch (System.Exception ex)
        {
            Debug.Log("DrameVia: Error creating folder: " + ex.Message);
        }
    }

    /// <summary>
    ///     Load Translations from local files
    /// </summary>
    private void LoadTranslations()
    {
        var i = 0;
        foreach (var configPath in jsonFilePath("Translation", "*.json"))
        {
            var key = System.IO.Path.GetFileNameWithoutExtension(configPath);

            Dictionary<string, string> jsonLanguage;
            try
            {
                var jsonText = System.IO.File.ReadAllText(configPath);

                var jsonData = JsonMapper.ToObject(jsonText);

                jsonLanguage = new Dictionary<string, string>();

                // Each value is stored as its ToString text, so non-string values keep whatever
                // text form that gives.
                foreach (string item in jsonData.Keys) jsonLanguage[item] = jsonData[item].ToString();
            }
            catch (System.Exception)
            {
                jsonLanguage = null;
            }


            if (jsonLanguage != null)
            {
                // A language key can be registered only once: Add throws when the key already
                // exists, and this call is outside the try block.
                BrivovelTranslator.translations.Add(key, jsonLanguage);
                Debug.Log("DrameVia: Json Files Language: " + key);
                i += 1;
            }
            else
            {
                Debug.LogError("DrameVia: Loading FAILED file: " + configPath);
            }
        }

        Debug.Log("DrameVia: Translation JsonFiles Loaded: " + i);
    }
}
