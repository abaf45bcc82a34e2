using System;
using System.IO;
using WolfRiding.Example;
using Xunit;

namespace WolfRiding.Tests
{
    // The plugin's state is static: every test runs in this one collection, on one game started the
    // way the example starts it.
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<Game> { }

    public sealed class Game
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "wolfriding-tests-" + Environment.ProcessId);

        public Game()
        {
            Directory.CreateDirectory(ConfigFolder);
            Play.Lines(() => Host.Start(ConfigFolder));
        }
    }

    public static class Play
    {
        // What the game prints while the commands run, one command a line.
        public static string Commands(params string[] lines) => Lines(() => { foreach (var line in lines) Host.Execute(line); });

        public static string Lines(Action action)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }
    }
}
