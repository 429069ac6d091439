/*
 * Part module for the KORA core, with four jobs. It keeps a chat memory keyed by a home vessel id:
 * OnLoad parses saved entries, OnStart restores them into KORACore on the one keeper core, and
 * OnSave writes the newest entries back. Every half second of real time, Update refreshes the menu
 * events to match KORACore.Online, forks the memory to a new id after a vessel split, and switches
 * a crewed part between probe and crewed command. It also holds an engine on the same part off
 * until the part's inverse stage is activated.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    public class ModuleKORA : PartModule
    {
        /// <summary>
        /// OnSave writes only the newest 60 entries.
        /// </summary>
        const int SavedEntries = 60;
        const string ChatNode = "KORA_CHAT";

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Auto wake"), UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool autoWake = false;

        [KSPField(guiActive = true, guiName = "KORA")]
        public string status = "Offline";

        // Next time the part menu state is refreshed.
        float nextRefresh;

        // Engine on the same part, if any.
        ModuleEngines engine;

        // Set while the engine is held off by inverse-stage sequencing.
        [KSPField(isPersistant = true)]
        public bool engineHeld;

        /// <summary>
        /// Stage number last activated, taken from the stage event or from
        /// StageManager.CurrentStage in OnActive.
        /// </summary>
        int activatedStage;
        /// <summary>
        /// Tells LateUpdate to reconcile the engine against activatedStage.
        /// </summary>
        bool stageCheckPending;
        /// <summary>
        /// True only between OnActive turning the engine module off and the next LateUpdate turning
        /// it back on.
        /// </summary>
        bool engineSuppressed;

        /// <summary>
        /// Vessel id, as 32 hex digits, whose memory this core speaks from; empty until EnsureHome
        /// runs in flight, then kept through splits until ForkIfSplit changes it.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string homeId = "";

        /// <summary>
        /// Entries parsed by OnLoad; handed to KORACore on start and saved again when KORACore
        /// holds no log for this home.
        /// </summary>
        readonly List<ChatEntry> saved = new List<ChatEntry>();

        void EnsureHome()
        {
            // An existing home is never overwritten here, so cores that leave their vessel still
            // point at the old memory until a fork.
            if (homeId.Length == 0 && vessel != null && HighLogic.LoadedSceneIsFlight)
            {
                homeId = vessel.id.ToString("N");
            }
        }

        static List<ModuleKORA> Cores(Vessel v)
        {
            // Collects cores in part order and gives each a home first, so callers compare ids
            // that are set.
            var list = new List<ModuleKORA>();
            for (int i = 0; i < v.parts.Count; i++)
            {
                var cores = v.parts[i].Modules.GetModules<ModuleKORA>();
                for (int j = 0; j < cores.Count; j++)
                {
                    cores[j].EnsureHome();
                    list.Add(cores[j]);
                }
            }
            return list;
        }

        public static int CoreCount(Vessel v)
        {
            return Cores(v).Count;
        }

        // The core whose home file is this vessel's, else any core at all.
        public static ModuleKORA Speaker(Vessel v)
        {
            // The core already homed on this vessel's id wins; otherwise the first core in part
            // order does; null when the vessel has none.
            var cores = Cores(v);
            var id = v.id.ToString("N");
            for (int i = 0; i < cores.Count; i++)
            {
                if (cores[i].homeId == id)
                {
                    return cores[i];
                }
            }
            return cores.Count > 0 ? cores[0] : null;
        }

        public static string LogKey(Vessel v)
        {
            var speaker = Speaker(v);
            // Falls back to the vessel's own id when no core is aboard.
            return speaker != null ? speaker.homeId : v.id.ToString("N");
        }

        // Writes the memory: the first core on the vessel holding this home.
        bool IsKeeper
        {
            // Of the cores sharing this core's home, only the first in part order is the keeper,
            // so one vessel writes and restores each memory once.
            get
            {
                if (vessel == null)
                {
                    return false;
                }
                var cores = Cores(vessel);
                for (int i = 0; i < cores.Count; i++)
                {
                    if (cores[i].homeId == homeId)
                    {
                        return cores[i] == this;
                    }
                }
                return false;
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            saved.Clear();
            var log = node.GetNode(ChatNode);
            if (log == null)
            {
                return;
            }
            // Each value is the speaker and the text, both URI-escaped, joined by '|'. Escaping
            // encodes '|', so the first bar is always the separator; values without one are
            // skipped.
            foreach (string line in log.GetValues("e"))
            {
                int bar = line.IndexOf('|');
                if (bar >= 0)
                {
                    saved.Add(new ChatEntry(Uri.UnescapeDataString(line.Substring(0, bar)),
                                            Uri.UnescapeDataString(line.Substring(bar + 1))));
                }
            }
        }

        public override void OnSave(ConfigNode node)
        {
            // Only the keeper of a set home, in flight, writes anything.
            if (!HighLogic.LoadedSceneIsFlight || homeId.Length == 0 || !IsKeeper)
            {
                return;
            }

            // KORACore's live log is preferred over what was loaded, so entries added this session
            // are saved.
            var log = KORACore.HasLog(homeId) ? KORACore.LogFor(homeId) : saved;
            if (log.Count == 0)
            {
                return;
            }

            var chat = node.AddNode(ChatNode);
            // With 75 entries this writes indices 15 to 74; with 60 or fewer it writes them all.
            for (int i = Math.Max(0, log.Count - SavedEntries); i < log.Count; i++)
            {
                chat.AddValue("e", Uri.EscapeDataString(log[i].Who) + "|"
                                  + Uri.EscapeDataString(log[i].Text));
            }
        }

        [KSPEvent(guiActive = true, guiName = "Wake KORA")]
        public void WakeKORA()
        {
            KORACore.SetOnline(true);
            Refresh();
        }

        [KSPEvent(guiActive = true, guiName = "Sleep KORA", active = false)]
        public void SleepKORA()
        {
            KORACore.SetOnline(false);
            Refresh();
        }

        [KSPEvent(guiActive = true, guiName = "Show/Hide KORA window", active = false)]
        public void ToggleWindow()
        {
            KORACore.WindowVisible = !KORACore.WindowVisible;
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }

            // Crew control runs before the home is set up, then the keeper restores its memory,
            // and auto-wake applies only to the active vessel.
            UpdateCrewControl();

            EnsureHome();
            if (IsKeeper)
            {
                KORACore.Restore(homeId, saved);
            }

            if (autoWake && vessel == FlightGlobals.ActiveVessel)
            {
                KORACore.SetOnline(true);
            }
            Refresh();

            engine = part.FindModuleImplementing<ModuleEngines>();
            if (engine != null)
            {
                // The stage event is watched only when the part carries an engine.
                GameEvents.onStageActivate.Add(OnStageActivate);
            }
        }

        public void OnDestroy()
        {
            GameEvents.onStageActivate.Remove(OnStageActivate);
        }

        // Remembers the activated stage of the active vessel; the check itself
        // runs in LateUpdate.
        void OnStageActivate(int stage)
        {
            // Stage events for other vessels are ignored.
            if (vessel == null || vessel != FlightGlobals.ActiveVessel)
            {
                return;
            }
            activatedStage = stage;
            stageCheckPending = true;
        }

        // When the part is activated before its own inverse stage, the engine is
        // disabled and held until that stage activates.
        public override void OnActive()
        {
            // Without a stage event already pending this frame, the current stage is read
            // directly. Stages count down, so an activated stage above the part's inverse stage is
            // an early one. For example, stage 4 activating a part whose inverse stage is 2
            // disables the engine module and schedules LateUpdate.
            if (!HighLogic.LoadedSceneIsFlight || engine == null)
            {
                return;
            }
            if (!stageCheckPending)
            {
                activatedStage = StageManager.CurrentStage;
            }
            if (activatedStage <= part.inverseStage)
            {
                return;
            }
            engine.isEnabled = false;
            engineSuppressed = true;
            engineHeld = true;
            stageCheckPending = true;
            Debug.Log("[KORA] engine kept off until stage " + part.inverseStage
                      + ": " + part.partInfo.title
                      + " (current stage " + StageManager.CurrentStage + ")");
        }

        // Re-enables an engine this core suppressed and reconciles held ones.
        public void LateUpdate()
        {
            // The pending flag is cleared first, and a suppressed engine is turned back on before
            // the check so that Shutdown or Activate works on an enabled module.
            if (!stageCheckPending)
            {
                return;
            }
            stageCheckPending = false;
            if (engineSuppressed)
            {
                engineSuppressed = false;
                engine.isEnabled = true;
            }
            CheckEngineStage();
        }

        void CheckEngineStage()
        {
            // Worked case with inverse stage 2: stage 4 activated shuts down an ignited engine and
            // marks it held, while an engine that never lit is left alone. When stage 2 or lower
            // is later activated, a held engine is cleared and activated once.
            if (engine == null)
            {
                return;
            }

            if (activatedStage > part.inverseStage)
            {
                if (!engine.EngineIgnited)
                {
                    return;
                }
                engine.Shutdown();
                engineHeld = true;
                Debug.Log("[KORA] engine held until stage " + part.inverseStage
                          + ": " + part.partInfo.title + " (stage " + activatedStage + " activated)");
            }
            else if (engineHeld)
            {
                engineHeld = false;
                engine.Activate();
            }
        }

        public void Update()
        {
            // realtimeSinceStartup keeps the half-second pace independent of time warp.
            if (HighLogic.LoadedSceneIsFlight && Time.realtimeSinceStartup >= nextRefresh)
            {
                nextRefresh = Time.realtimeSinceStartup + 0.5f;
                Refresh();
                ForkIfSplit();
                UpdateCrewControl();
            }
        }

        ModuleCommand command;
        double[] commandRates;

        // Without crew the part works as a probe core: no minimum crew, and its
        // command module draws its usual power. With crew aboard it needs one
        // crew member and draws none.
        void UpdateCrewControl()
        {
            // Parts without crew seats are left as they are.
            if (part.CrewCapacity <= 0)
            {
                return;
            }

            if (command == null)
            {
                command = part.FindModuleImplementing<ModuleCommand>();
            }
            if (command == null)
            {
                return;
            }

            // One crew member aboard sets the minimum crew to 1; an empty part sets it to 0. Power
            // is set before the early return, so it follows the crew even when the minimum already
            // matches.
            int needed = part.protoModuleCrew.Count > 0 ? 1 : 0;
            SetCommandPower(needed == 0);
            if (command.minimumCrew == needed)
            {
                return;
            }

            command.minimumCrew = needed;
            Debug.Log("[KORA] crew control: " + part.partInfo.title + " crew " + part.protoModuleCrew.Count + " -> "
                      + (needed > 0 ? "crewed" : "probe (KORA)"));

            if (vessel != null && vessel.loaded)
            {
                // The crew-changed event is raised only when the minimum actually changed and the
                // vessel is loaded.
                GameEvents.onVesselCrewWasModified.Fire(vessel);
            }
        }

        void SetCommandPower(bool needed)
        {
            // The first call records each input rate; later calls restore those rates when power
            // is drawn and write 0 otherwise.
            var inputs = command.resHandler.inputResources;
            if (commandRates == null)
            {
                commandRates = new double[inputs.Count];
                for (int i = 0; i < inputs.Count; i++)
                {
                    commandRates[i] = inputs[i].rate;
                }
            }
            for (int i = 0; i < inputs.Count && i < commandRates.Length; i++)
            {
                inputs[i].rate = needed ? commandRates[i] : 0;
            }
        }

        // After a split, the speaker of a vessel whose home is still another
        // loaded vessel's takes this vessel as its home and copies the old
        // memory over.
        void ForkIfSplit()
        {
            // Only the vessel's speaker acts, and only when its home is not yet this vessel's own
            // id.
            if (vessel == null || Speaker(vessel) != this)
            {
                return;
            }
            var id = vessel.id.ToString("N");
            if (homeId == id)
            {
                return;
            }

            var vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
            {
                var other = vessels[i];
                // A fork needs another loaded vessel whose speaker shares this home. The log is
                // copied under this vessel's id, every core here on the old home is rehomed, and
                // only the first match counts.
                if (other == vessel || !KORACore.HasCore(other) || Speaker(other).homeId != homeId)
                {
                    continue;
                }

                var old = homeId;
                KORACore.CopyLog(old, id);
                var cores = Cores(vessel);
                for (int j = 0; j < cores.Count; j++)
                {
                    if (cores[j].homeId == old)
                    {
                        cores[j].homeId = id;
                    }
                }
                Debug.Log("[KORA] memory forked " + old + " -> " + id + " (" + vessel.vesselName + ")");
                break;
            }
        }

        void Refresh()
        {
            bool online = KORACore.Online;
            // Wake is offered only while offline; Sleep and the window toggle only while online.
            status = online ? "Online" : "Offline";
            Events["WakeKORA"].active = !online;
            Events["SleepKORA"].active = online;
            Events["ToggleWindow"].active = online;
        }

        public override string GetInfo()
        {
            return "Onboard AI assistant.\nIn flight: right-click > Wake KORA, or use the toolbar button.";
        }
    }
}
