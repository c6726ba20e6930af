// Stand-in for BepInEx's BaseUnityPlugin, PluginInfo, [BepInPlugin] and [BepInDependency] (BepInEx 5):
// a plain replacement so the plugin runs here.
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
    {
        this.DependencyGUID = DependencyGUID;
        MinimumVersion = new Version(MinimumDependencyVersion);
    }

    public string DependencyGUID { get; }
    public Version MinimumVersion { get; }
}

public sealed class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The chainloader prepares these before it adds the component, so they are set when Awake runs.
    protected BaseUnityPlugin()
    {
        Info = Chainloader.Pending.Info;
        Logger = Chainloader.Pending.Logger;
        Config = Chainloader.Pending.Config;
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
