/*
 * Plays the game's part for one flight of the mod. The constructor registers the assemblies,
 * creates the addons, and builds four bodies and one vessel around the part in KORA_Core.cfg. It
 * then restores module fields from the save and starts the modules and addons. Frame runs one
 * Unity-style pass over the flight addons and part modules and prints new lines of KORACore.Log.
 * Input waits for the brain to go idle, then turns each pilot line into a part event, GUI click,
 * field text or chat message; Finish waits again, saves and calls OnDestroy. Assemblies must be
 * registered before any type lookup, and LoadSave runs before OnStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA.Example
{
    // Does the game's part on the stand-in (stubs/KSP): loads the mod's assembly and addons,
    // builds one craft on Kerbin's pad with the KORA core part, runs frames and types for the pilot.
    public class GameHost
    {
        const string SavePath = "saves/persistent.sfs";

        // Addons created once per process (KSPAddon once = true), as the game keeps them.
        static readonly List<MonoBehaviour> kept = new List<MonoBehaviour>();

        public readonly Vessel Vessel;
        public readonly CelestialBody Kerbin, Mun, Minmus;
        public readonly List<MonoBehaviour> Addons = new List<MonoBehaviour>();
        /// <summary>
        /// When set, frames are paced at about 50 a second of real time.
        /// </summary>
        public bool RealTime;
        public readonly Action<string> Output;

        readonly string root;
        /// <summary>
        /// The log list last printed and how many of its entries were printed; PrintChat starts
        /// over at 0 when KORACore.Log becomes another list or gets shorter.
        /// </summary>
        List<ChatEntry> shownLog;
        int shown;

        public GameHost(string root, bool mechjeb, Action<string> output = null)
        {
            this.root = root;
            Output = output ?? Console.WriteLine;
            // TrimEnd removes every trailing slash, so "run", "run/" and "run//" all give "run/".
            KSPUtil.ApplicationRootPath = root.TrimEnd('/') + "/";
            HighLogic.LoadedScene = GameScenes.LOADING;
            Register(typeof(ModuleKORA).Assembly, "KORA");
            if (mechjeb) Register(typeof(MuMech.VesselExtensions).Assembly, "MechJeb2");
            // Instantly addons are made only while kept is empty, so a second host in the same
            // process never makes them again; they get Awake only, since Frame steps Addons alone.
            if (kept.Count == 0) kept.AddRange(Create(KSPAddon.Startup.Instantly));

            HighLogic.LoadedScene = GameScenes.FLIGHT;
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.FLIGHT);
            // The toolbar is made anew with each scene and is ready once the scene is up.
            ApplicationLauncher.Instance = new ApplicationLauncher();
            // Kept false until every flight addon has run Start; it turns true and
            // onGUIApplicationLauncherReady fires only after that.
            ApplicationLauncher.Ready = false;

            // Body takes name, radius, gravitational parameter, atmosphere depth (0 for none),
            // parent, semi-major axis and period; Kerbin's 70000 gives it an atmosphere, Mun and
            // Minmus get none.
            var sun = new CelestialBody { bodyName = "Sun", Radius = 261600000, gravParameter = 1.1723328e18 };
            Kerbin = Body("Kerbin", 600000, 3.5316e12, 70000, sun, 13599840256, 9203545);
            Mun = Body("Mun", 200000, 6.5138398e10, 0, Kerbin, 12000000, 138984);
            Minmus = Body("Minmus", 60000, 1.7658e9, 0, Kerbin, 47000000, 1077311);
            Planetarium.fetch.Sun = sun;
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.AddRange(new[] { sun, Kerbin, Mun, Minmus });

            Vessel = BuildVessel();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Vessels.Add(Vessel);
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.VesselsLoaded.Add(Vessel);
            FlightGlobals.ActiveVessel = Vessel;

            LoadSave();
            foreach (PartModule m in Modules()) m.OnStart(PartModule.StartState.PreLaunch);
            Addons.AddRange(Create(KSPAddon.Startup.Flight));
            foreach (MonoBehaviour a in Addons) Call(a, "Start");
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
            PrintChat();
        }

        static void Register(Assembly assembly, string name)
        {
            // Registering a name twice does nothing, so several hosts can run in one process.
            foreach (var la in AssemblyLoader.loadedAssemblies) if (la.name == name) return;
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(assembly, name));
        }

        // Each KSPAddon class of the loaded assemblies made for this startup, Awake called.
        static List<MonoBehaviour> Create(KSPAddon.Startup startup)
        {
            var list = new List<MonoBehaviour>();
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                foreach (Type t in la.assembly.GetTypes())
                {
                    // Only types marked KSPAddon with this exact startup are made; each needs a
                    // parameterless constructor and gets Awake before the next type is created.
                    var addon = t.GetCustomAttribute<KSPAddon>();
                    if (addon == null || addon.startup != startup) continue;
                    var mb = (MonoBehaviour)Activator.CreateInstance(t);
                    Call(mb, "Awake");
                    list.Add(mb);
                }
            }
            return list;
        }

        // Unity calls these by name, public or not.
        static void Call(object o, string method)
        {
            // Only a parameterless overload matches and a missing method is skipped; a private
            // method declared only on a base class is not found by GetMethod.
            MethodInfo m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(o, null);
        }

        static CelestialBody Body(string name, double radius, double mu, double atmosphere, CelestialBody parent,
                                  double sma, double period)
        {
            var b = new CelestialBody
            {
                bodyName = name, Radius = radius, gravParameter = mu,
                atmosphere = atmosphere > 0, atmosphereDepth = atmosphere, referenceBody = parent,
            };
            // Every body's orbit is circular: ApR and PeR both equal sma, and ApA/PeA count from
            // the parent's surface, e.g. Mun 12000000 − 600000 = 11400000.
            b.orbit = new Orbit { referenceBody = parent, semiMajorAxis = sma, period = period, ApR = sma, PeR = sma,
                                  ApA = sma - parent.Radius, PeA = sma - parent.Radius };
            return b;
        }

        Vessel BuildVessel()
        {
            // CoMD sits at Kerbin.Radius + 70 on the y axis, matching altitude 70. The orbit set
            // just after has ApR 600070 and PeR 1565. That gives a semi-major axis of (600070 +
            // 1565) / 2 ≈ 300817 and an eccentricity of 598505 / 601635 ≈ 0.9948.
            var v = new Vessel
            {
                vesselName = "KORA 시험기", vesselType = VesselType.Ship, situation = Vessel.Situations.PRELAUNCH,
                mainBody = Kerbin, altitude = 70, radarAltitude = 2, totalMass = 6, currentStage = 2,
                loaded = true, directSunlight = true, patchedConicSolver = new PatchedConicSolver(),
                CoMD = new Vector3d(0, Kerbin.Radius + 70, 0),
            };
            // Standing on the pad, turning with Kerbin: a closed orbit whose apoapsis is the pad.
            v.orbit = new Orbit { referenceBody = Kerbin, semiMajorAxis = 300817, eccentricity = 0.9948,
                                  ApA = 70, PeA = 1565 - Kerbin.Radius, ApR = Kerbin.Radius + 70, PeR = 1565 };

            // The PART node supplies the core's name, title, crew, modules and resources; when the
            // file is missing, Load returns null and GetNode throws.
            ConfigNode cfg = ConfigNode.Load(Path.Combine(root, "GameData/KORA/Parts/KORA_Core.cfg")).GetNode("PART");
            // Parts go in as core (stage 2), tank, engine (stage 1), parachute (stage 0); Save and
            // LoadSave match parts by this index order.
            Part core = AddPart(v, cfg.GetValue("name"), cfg.GetValue("title"), 2);
            core.CrewCapacity = int.Parse(cfg.GetValue("CrewCapacity"));
            foreach (ConfigNode mn in cfg.GetNodes("MODULE")) AddModule(core, mn.GetValue("name")).Load(mn);
            foreach (ConfigNode rn in cfg.GetNodes("RESOURCE"))
                AddResource(core, rn.GetValue("name"), double.Parse(rn.GetValue("maxAmount")));

            Part tank = AddPart(v, "fuelTank", "FL-T400 연료 탱크", 1);
            AddResource(tank, "LiquidFuel", 180);
            AddResource(tank, "Oxidizer", 220);
            var engine = (ModuleEngines)AddModule(AddPart(v, "liquidEngine", "LV-T45 엔진", 1), "ModuleEngines");
            engine.maxThrust = 215;
            engine.realIsp = 320;
            AddModule(AddPart(v, "parachuteSingle", "Mk16 낙하산", 0), "ModuleParachute");
            return v;
        }

        static Part AddPart(Vessel v, string name, string title, int stage)
        {
            var p = new Part { partInfo = new AvailablePart { name = name, title = title }, inverseStage = stage, vessel = v };
            v.parts.Add(p);
            return p;
        }

        // The module class named in the part's MODULE node, from the mod or the game.
        static PartModule AddModule(Part p, string name)
        {
            Type t = null;
            // The first loaded assembly with a type "KORA." + name wins. Otherwise the bare name
            // is looked up in the assembly holding PartModule, e.g. ModuleEngines. If neither has
            // it, t stays null and CreateInstance throws.
            foreach (var la in AssemblyLoader.loadedAssemblies) t = t ?? la.assembly.GetType("KORA." + name);
            t = t ?? typeof(PartModule).Assembly.GetType(name);
            var m = (PartModule)Activator.CreateInstance(t);
            m.moduleName = name;
            p.Modules.Add(m);
            return m;
        }

        static void AddResource(Part p, string name, double max)
        {
            p.Resources.Add(new PartResource { resourceName = name, amount = max, maxAmount = max, part = p });
        }

        IEnumerable<PartModule> Modules()
        {
            // Parts in vessel order, modules in part order: the order Save writes and LoadSave
            // reads.
            foreach (Part p in Vessel.parts)
                foreach (PartModule m in p.Modules) yield return m;
        }

        // ---- saves ---------------------------------------------------------

        void LoadSave()
        {
            ConfigNode save = ConfigNode.Load(Path.Combine(root, SavePath));
            ConfigNode vn = save != null ? save.GetNode("VESSEL") : null;
            if (vn == null) return;
            ConfigNode[] parts = vn.GetNodes("PART");
            // Matched by position, never by name, and extras on either side are ignored: a save
            // with 3 PART nodes for 4 parts leaves the fourth untouched.
            for (int i = 0; i < parts.Length && i < Vessel.parts.Count; i++)
            {
                ConfigNode[] modules = parts[i].GetNodes("MODULE");
                for (int j = 0; j < modules.Length && j < Vessel.parts[i].Modules.Count; j++)
                    Vessel.parts[i].Modules[j].Load(modules[j]);
            }
        }

        public void Save()
        {
            // A whole new file each time; the vessel and part names written here are not read back
            // by LoadSave.
            var save = new ConfigNode();
            ConfigNode vn = save.AddNode("VESSEL");
            vn.AddValue("name", Vessel.vesselName);
            foreach (Part p in Vessel.parts)
            {
                ConfigNode pn = vn.AddNode("PART");
                pn.AddValue("name", p.partInfo.name);
                foreach (PartModule m in p.Modules)
                {
                    ConfigNode mn = pn.AddNode("MODULE");
                    mn.AddValue("name", m.moduleName);
                    m.Save(mn);
                }
            }
            Directory.CreateDirectory(Path.Combine(root, "saves"));
            save.Save(Path.Combine(root, SavePath));
        }

        // ---- frames --------------------------------------------------------

        // One frame as Unity runs it; true when a queued click reached a control.
        public bool Frame()
        {
            // Addons go before part modules at each step. Time.FixedStep comes once per frame,
            // just before the fixed updates, so each frame has exactly one fixed step.
            foreach (MonoBehaviour a in Addons) Call(a, "Update");
            foreach (PartModule m in Modules()) Call(m, "Update");
            Time.FixedStep();
            foreach (MonoBehaviour a in Addons) Call(a, "FixedUpdate");
            foreach (PartModule m in Modules()) m.OnFixedUpdate();
            foreach (MonoBehaviour a in Addons) Call(a, "LateUpdate");
            foreach (PartModule m in Modules()) Call(m, "LateUpdate");
            foreach (MonoBehaviour a in Addons) Call(a, "OnGUI");
            // EndFrame drops clicks and typing not taken, so input queued through GUI applies to
            // this frame's OnGUI only.
            bool clicked = GUI.EndFrame();
            MonoBehaviour.StepCoroutines();
            PrintChat();
            // 20 ms on top of the frame's own work, so at most about 50 frames a second.
            if (RealTime) Thread.Sleep(20);
            return clicked;
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // Runs frames until the brain and every coroutine are idle (two minutes at the most).
        public void WaitForBrain()
        {
            // Wall-clock cap: after two minutes it returns even if still busy.
            DateTime until = DateTime.UtcNow.AddMinutes(2);
            while ((Brain.Busy || MonoBehaviour.RunningCoroutines > 0) && DateTime.UtcNow < until)
            {
                Frame();
                if (!RealTime) Thread.Sleep(1);
            }
        }

        void PrintChat()
        {
            List<ChatEntry> log = KORACore.Log;
            if (log != shownLog || log.Count < shown)
            {
                shownLog = log;
                shown = 0;
            }
            for (; shown < log.Count; shown++) Output(log[shown].Who + "> " + log[shown].Text);
        }

        // ---- the pilot's input ---------------------------------------------

        // "[X]" clicks a part-menu event, button or toggle; "NAME=text" types into a field; "?"
        // prints what the windows drew; anything else is typed into the chat field with Enter.
        public void Input(string line)
        {
            // A name that starts with a letter and has only letters and digits, then = and any
            // text: "KORAKey=abc" types abc into KORAKey. It is tested after "?" and brackets, so
            // "[A=B]" stays a click, while chat such as "a=1" goes to field a.
            Match field = Regex.Match(line, "^([A-Za-z][A-Za-z0-9]*)=(.*)$");
            WaitForBrain();
            if (line == "?")
            {
                Frame();
                foreach (string s in GUI.Drawn) Output("  " + s);
            }
            else if (line.StartsWith("[") && line.EndsWith("]"))
            {
                string label = line.Substring(1, line.Length - 2);
                // Active part-menu events are tried before GUI controls, so a label matching both
                // goes to the event.
                if (!PartEvent(label))
                {
                    GUI.Click(label);
                    if (!Frame()) Output("(누를 수 있는 '" + label + "' 없음)");
                }
                Frame();
            }
            else if (field.Success)
            {
                GUI.Type(field.Groups[1].Value, field.Groups[2].Value);
                Frame();
            }
            else
            {
                // Text and Enter go in separate frames because EndFrame clears both; the field
                // takes the text in the first frame, and KeyDown Return is seen in the second.
                GUI.Type("KORAInput", line);
                Frame();
                GUI.PressKey(KeyCode.Return);
                Frame();
            }
        }

        bool PartEvent(string label)
        {
            foreach (PartModule m in Modules())
            {
                foreach (BaseEvent e in m.Events)
                {
                    // Only an active event whose guiName equals the label exactly; the first one
                    // found is invoked.
                    if (!e.active || e.guiName != label) continue;
                    e.Invoke();
                    return true;
                }
            }
            return false;
        }

        // End of input: the brain's answer and the running mission's start, then the save.
        public void Finish()
        {
            WaitForBrain();
            if (MissionRunner.Busy) Frames(300);
            Save();
            foreach (MonoBehaviour a in Addons) Call(a, "OnDestroy");
            foreach (PartModule m in Modules()) Call(m, "OnDestroy");
        }
    }
}
