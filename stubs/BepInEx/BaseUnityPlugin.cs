// Stand-in for BepInEx's plugin base class, plugin attributes and paths. The host sets the BepInEx
// root; config/ and plugins/ are under it.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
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
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    // Nothing checks dependencies here: the host provides them all.
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
    }
}

public class PluginInfo
{
    // The plugin's dll.
    public string Location { get; internal set; }
}

public static class Paths
{
    /// <summary>
    /// The root starts at the working directory and is whatever SetRoot is given, with plugins and
    /// config straight under it; in BepInEx it is the BepInEx folder in the game's directory.
    /// </summary>
    public static string BepInExRootPath { get; private set; } = Directory.GetCurrentDirectory();

    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
        Info = new PluginInfo { Location = GetType().Assembly.Location };
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }

    public PluginInfo Info { get; }

    protected ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}
