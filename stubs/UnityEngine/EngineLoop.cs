// Stand-in for the Unity engine's player loop, which the host drives: each Step is one frame with
// Start before a script's first Update, then Update, the animators, and LateUpdate, in
// DefaultExecutionOrder order, for enabled scripts on active objects only, and the due destroys last.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    internal static readonly List<GameObject> scene = new();
    private static readonly List<(Object obj, float due)> destroyQueue = new();
    private static readonly Dictionary<Type, Callbacks> callbacks = new();

    private sealed class Callbacks
    {
        public MethodInfo awake, start, update, lateUpdate, onDestroy;
        public int order;
    }

    /// <summary>Runs one frame of the given length in seconds.</summary>
    public static void Step(float deltaTime)
    {
        Time.frameCount++;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Unity.Netcode.NetworkManager.PumpAll();
        var live = scene.SelectMany(g => g.components).OfType<MonoBehaviour>()
            .OrderBy(b => For(b.GetType()).order).ToList();
        foreach (MonoBehaviour b in live)
            if (!b.started && Runs(b))
            {
                b.started = true;
                Call(b, For(b.GetType()).start);
            }
        foreach (MonoBehaviour b in live)
            if (b.started && Runs(b)) Call(b, For(b.GetType()).update);
        foreach (Animator a in scene.SelectMany(g => g.components).OfType<Animator>().ToList())
            if (a.enabled && a.gameObject.activeInHierarchy) a.WritePose();
        foreach (MonoBehaviour b in live)
            if (b.started && Runs(b)) Call(b, For(b.GetType()).lateUpdate);
        var due = destroyQueue.Where(d => d.due <= Time.time).ToList();
        destroyQueue.RemoveAll(d => d.due <= Time.time);
        foreach (var (obj, _) in due) DestroyNow(obj);
    }

    /// <summary>Runs frames of the given step until the given number of seconds has passed.</summary>
    public static void Run(float seconds, float step = 1f / 60f)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += step) Step(step);
    }

    /// <summary>Empties the scene and starts the clock again, as a fresh start of the game does.</summary>
    public static void Reset()
    {
        foreach (GameObject g in scene)
        {
            g.destroyed = true;
            foreach (Component c in g.components) c.destroyed = true;
        }
        scene.Clear();
        destroyQueue.Clear();
        Time.time = Time.deltaTime = 0f;
        Time.frameCount = 0;
        InputSystem.Keyboard.current = new InputSystem.Keyboard();
        InputSystem.Mouse.current = new InputSystem.Mouse();
    }

    private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

    private static Callbacks For(Type t)
    {
        if (!callbacks.TryGetValue(t, out Callbacks c))
        {
            callbacks[t] = c = new Callbacks
            {
                awake = Find(t, "Awake"),
                start = Find(t, "Start"),
                update = Find(t, "Update"),
                lateUpdate = Find(t, "LateUpdate"),
                onDestroy = Find(t, "OnDestroy"),
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
        }
        return c;
    }

    private static MethodInfo Find(Type t, string name)
    {
        for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }

    // An exception in a script is logged and the frame goes on, as in Unity.
    private static void Call(MonoBehaviour b, MethodInfo m)
    {
        if (m == null) return;
        try
        {
            m.Invoke(b, null);
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine("[Error:Unity Log] " + e.InnerException);
        }
    }

    internal static void Awake(Component c)
    {
        if (c is MonoBehaviour b) Call(b, For(b.GetType()).awake);
    }

    internal static void QueueDestroy(Object obj, float due) => destroyQueue.Add((obj, due));

    private static void DestroyNow(Object obj)
    {
        if (!obj) return;
        if (obj is GameObject g)
        {
            var all = g.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (GameObject o in all)
                foreach (MonoBehaviour b in o.components.OfType<MonoBehaviour>().ToList())
                    Call(b, For(b.GetType()).onDestroy);
            g.transform.SetParent(null, false);
            foreach (GameObject o in all)
            {
                foreach (Component c in o.components) c.destroyed = true;
                o.destroyed = true;
                scene.Remove(o);
            }
        }
        else if (obj is Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour b) Call(b, For(b.GetType()).onDestroy);
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }
        else obj.destroyed = true;
    }
}
