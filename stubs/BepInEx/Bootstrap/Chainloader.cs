// Stand-in for BepInEx's chainloader: the plugins of an assembly are added as components of one
// persistent manager object, which is when their Awake runs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static GameObject ManagerObject { get; private set; }

    public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
    {
        if (!ManagerObject)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(ManagerObject);
        }
        var plugins = new List<BaseUnityPlugin>();
        foreach (Type t in assembly.GetTypes())
        {
            BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
            if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
            Console.WriteLine("[Info:BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
            plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
        }
        return plugins;
    }
}
