// Stand-in for the game (KSP / Unity): game events, staging, toolbar, time warp, scenes, input locks, messages, utilities and addon loading. Plain state, no physics or rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Imitates the game's static hubs in plain memory. Event lists call their handlers in turn. It
/// also holds the loaded scene, a time warp that only records requests, input locks kept in a
/// dictionary, screen messages printed to the console and time formatting. Staging runs from the
/// active vessel, and the toolbar runs from clicks.
/// </summary>
public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire()
    {
        foreach (OnEvent h in handlers.ToArray())
            try { h(); } catch (Exception e) { Debug.LogException(e); }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data)
    {
        foreach (OnEvent h in handlers.ToArray())
            try { h(data); } catch (Exception e) { Debug.LogException(e); }
    }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T1 data0, T2 data1)
    {
        foreach (OnEvent h in handlers.ToArray())
            try { h(data0, data1); } catch (Exception e) { Debug.LogException(e); }
    }
}

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static EventData<int> onStageActivate = new EventData<int>();
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>();
    public static EventData<Vessel, Vessel> onVesselsUndocking = new EventData<Vessel, Vessel>();
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
}

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

public class GameParameters
{
    public class DifficultyParams
    {
        public bool EnableCommNet = true;
    }
    public DifficultyParams Difficulty = new DifficultyParams();
}

public class Game
{
    public GameParameters Parameters = new GameParameters();
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static GUISkin Skin = new GUISkin();
    public static Game CurrentGame = new Game();
}

public class TimeWarp : MonoBehaviour
{
    public static TimeWarp fetch = new TimeWarp();
    public static float fixedDeltaTime = 0.02f;
    public static float CurrentRate = 1f;
    public static int CurrentRateIndex;
    public static readonly float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };

    // What WarpTo asked for (no real warp): target UT, or -1 with none.
    public double warpTarget = -1, warpMaxRate, warpMinTime;

    /// <summary>
    /// The instant and postScreenMessage arguments are ignored here. The rate switches at once,
    /// with no easing and no message, where the game ramps the rate and announces it.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        CurrentRateIndex = Math.Max(0, Math.Min(warpRates.Length - 1, rateIndex));
        CurrentRate = warpRates[CurrentRateIndex];
    }

    public void WarpTo(double UT, double maxTimeWarping = 8, double minimumWarpTime = 2.5)
    {
        warpTarget = UT; warpMaxRate = maxTimeWarping; warpMinTime = minimumWarpTime;
    }

    public void CancelAutoWarp() { warpTarget = -1; }
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1 << 0, ROLL = 1 << 1, YAW = 1 << 2, THROTTLE = 1 << 3, STAGING = 1 << 4,
    SAS = 1 << 5, RCS = 1 << 6, GROUPS_ALL = 1 << 7, LINEAR = 1 << 8, WHEEL_STEER = 1 << 9,
    CAMERACONTROLS = 1 << 10, TOGGLEUI = 1 << 11, MAP = 1 << 12, PAUSE = 1 << 13, TIMEWARP = 1 << 14,
    ALL_SHIP_CONTROLS = PITCH | ROLL | YAW | THROTTLE | STAGING | SAS | RCS | GROUPS_ALL | LINEAR | WHEEL_STEER,
    ALLBUTCAMERAS = ~CAMERACONTROLS,
    All = ~0UL
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID)
    {
        lockStack[lockID] = locks;
        return locks;
    }

    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    /// <summary>
    /// Prints to standard output instead of the screen, and the returned message is never drawn or
    /// timed out.
    /// </summary>
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.Out.WriteLine("[screen] " + message);
        return new ScreenMessage { message = message, duration = duration, style = style };
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = Directory.GetCurrentDirectory().TrimEnd('/') + "/";

    // Kerbin time, as the game shows by default: 6-hour days, 426-day years.
    // 93784 s -> "4d 02:03:04", 123 -> "02:03", 3723 -> "01:02:03".
    public static string PrintTimeCompact(double time, bool explicitPositive)
    {
        string sign = time < 0 ? "-" : explicitPositive ? "+" : "";
        long s = (long)Math.Floor(Math.Abs(time));
        const long Day = 6 * 3600, Year = 426 * Day;
        long years = s / Year; s %= Year;
        long days = s / Day; s %= Day;
        long h = s / 3600, m = s / 60 % 60, sec = s % 60;
        string clock = h > 0 || days > 0 || years > 0
            ? h.ToString("00") + ":" + m.ToString("00") + ":" + sec.ToString("00")
            : m.ToString("00") + ":" + sec.ToString("00");
        if (years > 0) return sign + years + "y " + days + "d " + clock;
        if (days > 0) return sign + days + "d " + clock;
        return sign + clock;
    }
}

public static class ScienceUtil
{
    // No biome maps here.
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) { return ""; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public LoadedAssembly(Assembly assembly, string name) { this.assembly = assembly; this.name = name; }
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, EveryScene, MainMenu, Settings, Credits, SpaceCentre, EditorAny, Flight, TrackingStation, PSystemSpawn }

    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

namespace KSP.UI.Screens
{
    public static class StageManager
    {
        public static int CurrentStage
        {
            get { return FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.currentStage : 0; }
        }

        // Fires the next stage of the active vessel: OnActive on its parts' modules, then their engines ignite.
        public static void ActivateNextStage()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.currentStage <= 0) return;
            int stage = --v.currentStage;
            GameEvents.onStageActivate.Fire(stage);
            List<Part> staged = v.parts.FindAll(p => p.inverseStage == stage);
            foreach (Part p in staged)
                foreach (PartModule m in p.Modules) m.OnActive();
            foreach (Part p in staged)
                foreach (ModuleEngines e in p.Modules.GetModules<ModuleEngines>()) e.Activate();
        }
    }

    public class UIRadioButton
    {
        public enum State { True, False }
        public State CurrentState = State.False;
    }

    public class ApplicationLauncherButton : MonoBehaviour
    {
        public UIRadioButton toggleButton = new UIRadioButton();
        public Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes visibleInScenes;
        public Texture texture;

        public void SetTrue(bool makeCall = true)
        {
            toggleButton.CurrentState = UIRadioButton.State.True;
            if (makeCall && onTrue != null) onTrue();
        }

        public void SetFalse(bool makeCall = true)
        {
            toggleButton.CurrentState = UIRadioButton.State.False;
            if (makeCall && onFalse != null) onFalse();
        }

        // Host API: the player clicks the button.
        public void Click()
        {
            if (toggleButton.CurrentState == UIRadioButton.State.True) SetFalse(true); else SetTrue(true);
        }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }

        public static bool Ready;
        public static ApplicationLauncher Instance;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// onHover, onHoverOut, onEnable and onDisable are dropped, so those callbacks never run
        /// here, unlike the game's launcher.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = new ApplicationLauncherButton
            { onTrue = onTrue, onFalse = onFalse, visibleInScenes = visibleInScenes, texture = texture };
            Buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }
}
