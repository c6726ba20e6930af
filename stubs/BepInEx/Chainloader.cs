// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap): a plain replacement so the plugin runs here.
// It loads one plugin DLL the way the host's start does: one manager object carries the plugin component.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    static GameObject manager;

    // What the next BaseUnityPlugin constructor takes.
    internal static (PluginInfo Info, ManualLogSource Logger, ConfigFile Config) Pending;

    public static BaseUnityPlugin Load(string pluginDllPath, string configDirectory)
    {
        Assembly assembly = Assembly.LoadFrom(pluginDllPath);
        Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
        if (!manager)
        {
            manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
        }
        PluginInfo info = new PluginInfo { Metadata = metadata, Location = pluginDllPath };
        Pending = (info, Logger.CreateLogSource(metadata.Name), new ConfigFile(Path.Combine(configDirectory, metadata.GUID + ".cfg"), metadata));
        try
        {
            return (BaseUnityPlugin)manager.AddComponent(type);
        }
        finally
        {
            Pending = default;
        }
    }
}
