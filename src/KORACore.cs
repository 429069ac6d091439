using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KORA
{
    // The core's shared state: chat memory per home, online state, persona and settings.
    public static class KORACore
    {
        /// <summary>
        /// Log key used while no vessel is active.
        /// </summary>
        const string NoVessel = "none";

        static readonly Dictionary<string, List<ChatEntry>> logs = new Dictionary<string, List<ChatEntry>>();

        public static bool Online;
        public static bool WindowVisible;
        public static int Humor = 50;
        public static int Honesty = 100;
        public static bool TalkMode;

        /// <summary>
        /// Bumped on every change of the shown log, so the window scrolls to the end.
        /// </summary>
        public static int LogVersion;

        static string SettingsPath
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KORA/PluginData/settings.cfg"); }
        }

        // ---- chat memory -----------------------------------------------

        public static string LogKeyNow
        {
            get
            {
                Vessel v = FlightGlobals.ActiveVessel;
                return v != null ? ModuleKORA.LogKey(v) : NoVessel;
            }
        }

        public static List<ChatEntry> Log { get { return LogFor(LogKeyNow); } }

        public static bool HasLog(string home)
        {
            return logs.ContainsKey(home);
        }

        public static List<ChatEntry> LogFor(string home)
        {
            List<ChatEntry> log;
            if (!logs.TryGetValue(home, out log)) logs[home] = log = new List<ChatEntry>();
            return log;
        }

        // Fills a home's log from the save, only when it has no live log yet. An empty log
        // made by an early read counts as none.
        public static void Restore(string home, List<ChatEntry> saved)
        {
            if (LogFor(home).Count > 0) return;
            logs[home] = new List<ChatEntry>(saved);
            LogVersion++;
        }

        public static void CopyLog(string from, string to)
        {
            logs[to] = new List<ChatEntry>(LogFor(from));
            LogVersion++;
        }

        public static ChatEntry AddUser(string text)
        {
            var entry = new ChatEntry("나", text);
            Log.Add(entry);
            LogVersion++;
            return entry;
        }

        public static void Say(string text)
        {
            Log.Add(new ChatEntry("KORA", text));
            LogVersion++;
            Debug.Log("[KORA] " + text);
        }

        public static void ClearLog()
        {
            Log.Clear();
            LogVersion++;
        }

        // After a vessel change the window shows the now active vessel's log.
        public static void Touch()
        {
            LogVersion++;
        }

        // ---- state -----------------------------------------------------

        public static void SetOnline(bool on)
        {
            Online = on;
            // Waking opens the window; asleep, the window shows its Wake button.
            if (on) WindowVisible = true;
            Say(on ? Lines.Wake() : Lines.Sleep());
        }

        public static bool HasCore(Vessel v)
        {
            return v != null && ModuleKORA.CoreCount(v) > 0;
        }

        // The active vessel when it carries a core and can be controlled; otherwise null and why.
        public static Vessel Controllable(out string why)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            why = null;
            if (v == null) why = "조종 중인 기체가 없습니다.";
            else if (!HasCore(v)) why = "이 기체에는 KORA 코어가 없습니다.";
            else if (!v.IsControllable) why = "기체를 조종할 수 없습니다. 승무원, 전력, 통신을 확인해 주세요.";
            return why == null ? v : null;
        }

        // ---- settings --------------------------------------------------

        public static void LoadSettings()
        {
            ConfigNode node = ConfigNode.Load(SettingsPath);
            // A missing file leaves the defaults.
            if (node == null) return;
            int n;
            bool b;
            if (int.TryParse(node.GetValue("humor"), out n)) Humor = n;
            if (int.TryParse(node.GetValue("honesty"), out n)) Honesty = n;
            if (bool.TryParse(node.GetValue("talkMode"), out b)) TalkMode = b;
            if (bool.TryParse(node.GetValue("mechjeb"), out b)) MechJebBridge.Enabled = b;
            Brain.Load(node);
            Router.Load(node);
        }

        public static void SaveSettings()
        {
            var node = new ConfigNode();
            node.SetValue("humor", Humor.ToString(), true);
            node.SetValue("honesty", Honesty.ToString(), true);
            node.SetValue("talkMode", TalkMode.ToString(), true);
            node.SetValue("mechjeb", MechJebBridge.Enabled.ToString(), true);
            Brain.Save(node);
            Router.Save(node);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            node.Save(SettingsPath);
        }
    }
}
