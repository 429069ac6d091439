using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KORA.Example;
using Xunit;

// The mod keeps its state in statics, as the game's one process does: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KORA.Tests
{
    // Starts the example's game in a fresh root folder holding a copy of the repo's GameData.
    public static class Harness
    {
        public static readonly List<string> Printed = new List<string>();

        static string RepoRoot
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "KORA.slnx"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        // Settings lines go into settings.cfg; by default no brain, no router, no MechJeb.
        public static GameHost Start(string settings = "")
        {
            string root = Path.Combine(Path.GetTempPath(), "kora-test-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "GameData"), "*.*", SearchOption.AllDirectories))
            {
                if (file.EndsWith("settings.cfg")) continue;
                string to = Path.Combine(root, Path.GetRelativePath(RepoRoot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // The first value of a name counts, so the test's own settings come first.
            File.WriteAllText(Path.Combine(root, "GameData/KORA/PluginData/settings.cfg"), settings.Replace(";", "\n")
                + "\nllm = off\nllmFallback =\nembedModel = off\nmechjeb = False\nhumor = 50\nhonesty = 100\ntalkMode = False\n");
            return Open(root);
        }

        // A game in an existing root, as a second run of the program.
        public static GameHost Open(string root)
        {
            Printed.Clear();
            // The MechJeb2 stand-in is always registered, as the game loads every assembly in
            // GameData once; the settings' mechjeb switch decides whether it is used.
            var game = new GameHost(root, true, Printed.Add);
            Router.Reset();
            return game;
        }

        public static GameHost Awake(string settings = "")
        {
            GameHost game = Start(settings);
            game.Input("[Wake KORA]");
            return game;
        }

        // Types a line as the pilot and returns what KORA said after it.
        public static string Ask(this GameHost game, string text)
        {
            int before = KORACore.Log.Count;
            game.Input(text);
            game.WaitForBrain();
            return string.Join("\n", KORACore.Log.Skip(before).Where(e => e.Who == "KORA").Select(e => e.Text));
        }

        public static T Module<T>(this GameHost game) where T : PartModule
        {
            foreach (Part p in game.Vessel.parts)
            {
                var list = p.Modules.GetModules<T>();
                if (list.Count > 0) return list[0];
            }
            return null;
        }

        public static void InOrbit(this GameHost game, double apA, double peA)
        {
            Vessel v = game.Vessel;
            double r = v.mainBody.Radius;
            v.situation = Vessel.Situations.ORBITING;
            v.altitude = apA;
            v.CoMD = new Vector3d(0, r + apA, 0);
            v.orbit = new Orbit
            {
                referenceBody = v.mainBody, ApA = apA, PeA = peA, ApR = r + apA, PeR = r + peA,
                semiMajorAxis = r + (apA + peA) / 2, eccentricity = (apA - peA) / (2 * r + apA + peA),
                timeToAp = 600, timeToPe = 1200, period = 2400,
            };
        }
    }
}
