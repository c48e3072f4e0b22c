// Stand-in for the plug-in loader: a plug-in is a MonoBehaviour marked with BepInPlugin, and gets its
// own config file, <config>/<GUID>.cfg, where the config folder is BepInEx/config under the program's folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        static BaseUnityPlugin()
        {
            // The game's runtime binds a reference to an assembly already loaded by that name, such as
            // one that a plug-in loaded from its own resources.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(args.Name).Name);
        }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace HarmonyLib
{
    // The loader's own Harmony has UnpatchSelf; Lib.Harmony has UnpatchAll by id.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
