using System;
using System.IO;

namespace KORA.Example
{
    // Starts the mod as the game would, in the current folder (it must hold GameData/KORA), and
    // types each line of standard input for the pilot. --mechjeb also loads the MechJeb2 stand-in.
    public static class Program
    {
        public static int Main(string[] args)
        {
            var game = new GameHost(Directory.GetCurrentDirectory(), Array.IndexOf(args, "--mechjeb") >= 0);
            game.RealTime = true;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) game.Input(line);
            }
            game.Finish();
            return 0;
        }
    }
}
