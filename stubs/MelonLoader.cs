// Stand-in for MelonLoader (the mod loader inside the game, which can't be had here), with
// MelonHost doing the loader's and the game's part: it loads a mod by its MelonInfo, gives it a
// logger and a Harmony instance, loads scenes and runs frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }

    public string Name { get; }

    public string Version { get; }

    public string Author { get; }
}

public static class MelonLogger
{
    public class Instance
    {
        private readonly string _name;

        public Instance(string name) { _name = name; }

        public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);

        public void Warning(string text) => Msg("Warning: " + text);

        public void Error(string text) => Msg("Error: " + text);
    }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; private set; }

    public HarmonyLib.Harmony HarmonyInstance { get; private set; }

    public virtual void OnInitializeMelon() { }

    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

    public virtual void OnUpdate() { }

    internal void Start(MelonInfoAttribute info)
    {
        LoggerInstance = new MelonLogger.Instance(info.Name);
        HarmonyInstance = new HarmonyLib.Harmony(info.Name);
        OnInitializeMelon();
    }
}

public static class MelonHost
{
    private static readonly List<MelonMod> Mods = new List<MelonMod>();

    public static MelonMod Load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        Console.WriteLine("Loading " + info.Name + " " + info.Version + " by " + info.Author);
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mods.Add(mod);
        mod.Start(info);
        return mod;
    }

    // The old scene goes, build makes the new one, then every mod hears of it.
    public static void LoadScene(int buildIndex, string name, Action build)
    {
        UnityEngine.Object.UnloadScene();
        build();
        Canvas.ForceUpdateCanvases();
        foreach (var mod in Mods) mod.OnSceneWasLoaded(buildIndex, name);
    }

    // One frame; the keys count as pressed in it only.
    public static void Frame(params KeyCode[] keys)
    {
        Input.Press(keys);
        foreach (var mod in Mods) mod.OnUpdate();
        Input.Press(Array.Empty<KeyCode>());
    }
}
