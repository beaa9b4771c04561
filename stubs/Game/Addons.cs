// Plain stand-in for the game's add-on API: the [KSPAddon] attribute, the scenes, HighLogic,
// and the game's add-on starter (AddonLoader), which makes the plug-in's add-ons as the game does.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Marks a MonoBehaviour the game makes by itself, at the moment Startup names.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class KSPAddon : Attribute
{
    /// <summary>When the game makes the add-on.</summary>
    public enum Startup
    {
        Instantly,
        PSystemSpawn,
        MainMenu,
        SpaceCentre,
        TrackingStation,
        Flight,
        EditorAny,
        FlightAndEditor,
        FlightEditorAndKSC,
        AllGameScenes,
        EveryScene
    }

    public Startup startup;

    /// <summary>True: made once per run; false: made again in every scene that fits.</summary>
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

/// <summary>The game's scenes.</summary>
public enum GameScenes
{
    LOADING,
    MAINMENU,
    SPACECENTER,
    EDITOR,
    FLIGHT,
    TRACKSTATION
}

/// <summary>The scene now loaded.</summary>
public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
}

/// <summary>
/// The game's add-on starter: makes one GameObject for each [KSPAddon] class of the plug-in
/// when its Startup comes round.
/// </summary>
public static class AddonLoader
{
    /// <summary>Type names of the add-ons made so far in this run, in the order made.</summary>
    public static readonly List<string> Started = new List<string>();

    private static Assembly plugin;
    private static readonly HashSet<Type> madeOnce = new HashSet<Type>();

    /// <summary>
    /// Starts a run, as the game does at launch: lists the plug-in in AssemblyLoader, makes its
    /// Instantly add-ons, then its PSystemSpawn ones (the planet system is made while loading).
    /// </summary>
    public static void StartAddons(Assembly plugin)
    {
        if (plugin == null) throw new ArgumentNullException(nameof(plugin));
        AddonLoader.plugin = plugin;
        madeOnce.Clear();
        Started.Clear();
        AssemblyLoader.loadedAssemblies.RemoveAll(a => a != null && a.assembly == plugin);
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(plugin));
        Make(s => s == KSPAddon.Startup.Instantly);
        Make(s => s == KSPAddon.Startup.PSystemSpawn);
    }

    /// <summary>
    /// Loads a scene: sets HighLogic.LoadedScene, unloads the old scene's objects (those not kept
    /// by DontDestroyOnLoad), then makes each add-on whose Startup fits the new scene.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        if (plugin == null) throw new InvalidOperationException("AddonLoader.StartAddons must be called first");
        HighLogic.LoadedScene = scene;
        Player.UnloadScene();
        Make(s => Fits(s, scene));
    }

    private static bool Fits(KSPAddon.Startup startup, GameScenes scene)
    {
        switch (startup)
        {
            case KSPAddon.Startup.EveryScene:
                return true;
            case KSPAddon.Startup.AllGameScenes:
                return scene == GameScenes.SPACECENTER || scene == GameScenes.EDITOR
                    || scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION;
            case KSPAddon.Startup.FlightEditorAndKSC:
                return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR || scene == GameScenes.SPACECENTER;
            case KSPAddon.Startup.FlightAndEditor:
                return scene == GameScenes.FLIGHT || scene == GameScenes.EDITOR;
            case KSPAddon.Startup.Flight:
                return scene == GameScenes.FLIGHT;
            case KSPAddon.Startup.EditorAny:
                return scene == GameScenes.EDITOR;
            case KSPAddon.Startup.SpaceCentre:
                return scene == GameScenes.SPACECENTER;
            case KSPAddon.Startup.TrackingStation:
                return scene == GameScenes.TRACKSTATION;
            case KSPAddon.Startup.MainMenu:
                return scene == GameScenes.MAINMENU;
            default:
                return false;
        }
    }

    private static void Make(Func<KSPAddon.Startup, bool> wanted)
    {
        foreach (Type type in AddonTypes())
        {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>(false);
            if (!wanted(addon.startup)) continue;
            if (addon.once && madeOnce.Contains(type)) continue;
            if (addon.once) madeOnce.Add(type);
            // As in the game, an add-on that fails to be made is reported (Console, Player.Errors)
            // and the rest go on.
            try
            {
                GameObject go = new GameObject(type.Name);
                go.AddComponent(type);
                Started.Add(type.Name);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[AddonLoader] " + type.Name + " failed to start: " + e);
                Player.Errors.Add(e);
            }
        }
    }

    private static IEnumerable<Type> AddonTypes()
    {
        Type[] types;
        try
        {
            types = plugin.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types;
        }
        foreach (Type type in types)
        {
            if (type == null || type.IsAbstract || type.IsGenericTypeDefinition) continue;
            if (!typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
            if (type.GetCustomAttribute<KSPAddon>(false) == null) continue;
            yield return type;
        }
    }
}
