/*
 * Reads the mods folder from the one argument, loads the mods, runs one frame, then echoes and
 * plays each event line from standard input until it ends.
 */
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        /// <summary>Loads the mods from the folder given, then plays the events typed on standard input.</summary>
        public static int Main(string[] args)
        {
            // A wrong argument count or a missing folder exits with 2, before anything is loaded.
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: GameHost <mods folder>   (events on standard input, one a line)");
                return 2;
            }
            var game = new Game(Console.Out);
            game.LoadMods(args[0]);
            game.RunFrame();
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped without being echoed.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
                Console.WriteLine("> " + line.Trim());
                game.Handle(line);
            }
            return 0;
        }
    }
}
