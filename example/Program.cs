using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace WolfRiding.Example
{
    // The start: loads the plugin as BepInEx does, starts the stand-in game, then plays the player's
    // actions from standard input, one command a line.
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Start(ConfigFolder());

            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Host.Execute(line);
            }

            // The end of input: what is still running (the self test) goes on until it is done.
            while (!Application.QuitRequested && EngineLoop.HasWaitingCoroutines)
            {
                EngineLoop.Step();
                Thread.Sleep(5);
            }
            return 0;
        }

        // example/config beside the project file, so the .cfg can be edited by hand between runs.
        private static string ConfigFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "Example.csproj"))) return Path.Combine(dir.FullName, "config");
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "config");
        }
    }
}
